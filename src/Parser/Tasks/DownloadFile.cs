using System.Collections.Generic;
using System.Xml;

namespace Parser.Tasks
{
    /// <summary>
    /// One file of a download: a part of the video or of its audio.
    /// </summary>
    public class DownloadFile
    {
        public long FileSize { get; set; }

        public string DownloadFilePath { get; set; }

        /// <summary>
        /// False while FileSize is only an estimate.
        /// </summary>
        public bool IsFileSizeRealValue { get; set; }

        public bool IsVideo { get; set; }

        /// <summary>
        /// The segments of a live m3u8 link, the one being read and the bytes read of it.
        /// </summary>
        public List<string> m3u8Links;

        public int m3u8Index;

        public long m3u8Offset;

        public DownloadFile(long size, string path, bool isFileSizeReal, bool isVideo)
        {
            FileSize = size;
            DownloadFilePath = path;
            IsFileSizeRealValue = isFileSizeReal;
            IsVideo = isVideo;
        }

        public DownloadFile(XmlElement element)
            : this(long.Parse(element.GetAttribute("FileSize")), element.GetAttribute("Path"),
                  bool.Parse(element.GetAttribute("IsFileSizeReal")), bool.Parse(element.GetAttribute("IsVideo")))
        {
        }

        public XmlElement GetData(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("DownloadFile");
            element.SetAttribute("FileSize", FileSize.ToString());
            element.SetAttribute("Path", DownloadFilePath);
            element.SetAttribute("IsFileSizeReal", IsFileSizeRealValue.ToString());
            element.SetAttribute("IsVideo", IsVideo.ToString());
            return element;
        }
    }
}
