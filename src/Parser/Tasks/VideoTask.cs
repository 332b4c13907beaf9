using System.Xml;
using Parser.Parsers.Base;

namespace Parser.Tasks
{
    /// <summary>
    /// Downloads a video, in the configured video format.
    /// </summary>
    public class VideoTask : DownloadTask
    {
        public VideoTask(ParserBase parser, TaskConfig config, string url, TasksManager tasksManager, string referrer)
            : base(parser, config, url, tasksManager, referrer)
        {
        }

        public VideoTask(XmlElement t, ParserBase parser, TasksManager tasksManager)
            : base(t, parser, tasksManager)
        {
        }

        /// <summary>
        /// The link of the highest resolution, of the configured format where two are as high;
        /// a video-only link comes with its Audio.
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
                if (best == null || link.FormatInfo.Height > best.FormatInfo.Height
                    || link.FormatInfo.Height == best.FormatInfo.Height && link.FormatInfo.Format == m_Config.Format)
                {
                    best = link;
                }
            }
            m_ConversionNeeded = best.FormatInfo.Format != m_Config.Format;
            return best;
        }

        public override string GetConversionParams(string originalFile, string convertedFilePath)
        {
            return "-i \"" + originalFile + "\" \"" + convertedFilePath + "\"";
        }
    }
}
