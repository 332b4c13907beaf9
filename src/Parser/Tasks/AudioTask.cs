using System.Xml;
using Parser.Parsers.Base;

namespace Parser.Tasks
{
    /// <summary>
    /// Downloads the sound of a video, in the configured audio format.
    /// </summary>
    public class AudioTask : DownloadTask
    {
        public AudioTask(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, string referrer)
            : base(parser, config, url, tasksManager, referrer)
        {
        }

        public AudioTask(XmlElement t, ParserBase parser, TasksManager tasksManager)
            : base(t, parser, tasksManager)
        {
        }

        /// <summary>
        /// The link with the best sound: the audio of a video-only link, and among links of the
        /// same bitrate the one with the least picture.
        /// </summary>
        public override VideoLink FindBestVideoLinkAccordingToConfiguration()
        {
            VideoLink best = base.FindBestVideoLinkAccordingToConfiguration();
            if (best != null)
            {
                return best;
            }
            foreach (VideoLink link in VidParseResult.VideoLinks)
            {
                VideoLink audio = link.FormatInfo.AudioBitrate < 0 ? link.Audio : link;
                if (audio != null && (best == null || audio.FormatInfo.AudioBitrate > best.FormatInfo.AudioBitrate
                    || audio.FormatInfo.AudioBitrate == best.FormatInfo.AudioBitrate && audio.FormatInfo.Height < best.FormatInfo.Height))
                {
                    best = audio;
                }
            }
            m_ConversionNeeded = best != null && best.FormatInfo.Format != m_Config.Format;
            return best;
        }

        public override string GetConversionParams(string originalFile, string convertedFilePath)
        {
            return "-i \"" + originalFile + "\" -vn \"" + convertedFilePath + "\"";
        }
    }
}
