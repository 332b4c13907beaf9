using System.Collections.Generic;

namespace Parser.Parsers.Base
{
    public class VideoLink
    {
        /// <summary>
        /// This is a list so that one link can hold several addresses, such as m3u8 segments. The
        /// single-address constructor wraps its one address.
        /// </summary>
        public List<string> Url { get; set; }

        public FormatInfo FormatInfo { get; set; }

        /// <summary>
        /// The audio to mux with a video-only link.
        /// </summary>
        public VideoLink Audio { get; set; }

        public string Referer { get; set; }

        public bool IsLive { get; set; }

        public bool BinaryMerge { get; set; }

        public List<string> ImageNames { get; set; }

        public int Itag { get; set; }

        public bool IsFirstFileIsMetaDataFile { get; set; }

        public VideoLink(string url, FormatInfo formatInfo)
            : this(new List<string> { url }, formatInfo)
        {
        }

        public VideoLink(List<string> urls, FormatInfo formatInfo)
        {
            Url = urls;
            FormatInfo = formatInfo;
        }
    }
}
