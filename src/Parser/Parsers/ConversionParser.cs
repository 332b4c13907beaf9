/*
 * Turns a local media file into a one-link result, so a file on disk takes the same path as a
 * parsed web video. IsUrlSupported accepts only paths of files that exist. ParseUrl builds the
 * link and title from the full path without reading the file.
 */
using System.Collections.Generic;
using System.IO;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// A local media file: one "file:" link that the task copies and converts.
    /// </summary>
    public class ConversionParser : ParserBase
    {
        public ConversionParser()
            : base(null)
        {
        }

        public override bool IsUrlSupported(string url)
        {
            // Web addresses and paths of missing files fail this test, so only real files on disk
            // reach ParseUrl.
            return File.Exists(url);
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            string path = Path.GetFullPath(parseConfig.Url);
            // The extension without its dot, lowercased: "C:\v\Clip.MP4" gives "mp4".
            string format = Path.GetExtension(path).TrimStart('.').ToLower();
            // The third FormatInfo argument is the audio bitrate, as in PeriscopeParser, so the
            // file is described as 128.
            List<VideoLink> links = new List<VideoLink> { new VideoLink("file:" + path, new FormatInfo(format, 0, 128, false, false)) };
            // The file name without its extension is the title, e.g. "Clip" for the path above;
            // there is no duration, thumbnail or author.
            return new VideoParseResult(null, links, GetSource(), Path.GetFileNameWithoutExtension(path), 0, "", "", AuthenticationNeededReason.None, parseConfig.Url);
        }

        public override string GetSource()
        {
            return "Conversion";
        }

        public override ParserId GetParserId()
        {
            return ParserId.Conversion;
        }
    }
}
