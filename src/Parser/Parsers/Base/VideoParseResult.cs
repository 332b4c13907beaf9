using System.Collections.Generic;
using System.Xml;
using AuthenticationManager;

namespace Parser.Parsers.Base
{
    public class VideoParseResult : ParseResult
    {
        /// <summary>
        /// The playlist the video was opened from, or null.
        /// </summary>
        public string PlaylistUrl { get; set; }

        public List<VideoLink> VideoLinks { get; set; }

        public int Length { get; set; }

        public string Artist { get; set; }

        public VideoParseResult(string playlistUrl, List<VideoLink> videoLinks, string source, string title, int length, string image, string artist,
            AuthenticationNeededReason authenticationNeededReason = AuthenticationNeededReason.None, string url = "", string description = "", string date = "")
            : base(title, source, image, authenticationNeededReason, url)
        {
            PlaylistUrl = playlistUrl;
            VideoLinks = videoLinks;
            Length = length;
            Artist = artist;
        }

        /// <summary>
        /// This reads back what GetData writes. VideoLinks stays null, and any missing element
        /// reads as null.
        /// </summary>
        public VideoParseResult(XmlElement element)
            : this(Read(element, "PlaylistUrl"), null, Read(element, "Source"), Read(element, "Title"), Utils.ParseInt(Read(element, "Length")),
                  Read(element, "Image"), Read(element, "Artist"), AuthenticationNeededReason.None, Read(element, "Url"))
        {
        }

        /// <summary>
        /// The title without a leading "Artist - ".
        /// </summary>
        public string GetSongName()
        {
            // For example, Artist "A" and Title "A - Song" give "Song", where the 3 skipped
            // characters are the length of " - ".
            if (!string.IsNullOrEmpty(Artist) && Title != null && Title.StartsWith(Artist + " - "))
            {
                return Title.Substring(Artist.Length + 3);
            }
            return Title;
        }

        /// <summary>
        /// Length is always written, 0 included, while null strings are left out.
        /// </summary>
        public XmlElement GetData(XmlDocument doc)
        {
            XmlElement element = doc.CreateElement("ParseResult");
            Write(doc, element, "PlaylistUrl", PlaylistUrl);
            Write(doc, element, "Source", Source);
            Write(doc, element, "Title", Title);
            Write(doc, element, "Length", Length.ToString());
            Write(doc, element, "Image", Image);
            Write(doc, element, "Artist", Artist);
            Write(doc, element, "Url", Url);
            return element;
        }

        private static void Write(XmlDocument doc, XmlElement element, string name, string value)
        {
            // A null value writes no element, which Read turns back into null.
            if (value != null)
            {
                element.AppendChild(doc.CreateElement(name)).InnerText = value;
            }
        }

        private static string Read(XmlElement element, string name)
        {
            XmlNodeList list = element.GetElementsByTagName(name);
            // GetElementsByTagName searches all descendants, so the first match in document order
            // wins.
            return list.Count > 0 ? list[0].InnerText : null;
        }
    }
}
