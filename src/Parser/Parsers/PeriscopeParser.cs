/*
 * Takes periscope.tv/w/ and pscp.tv/w/ addresses, and offers a helper that turns an m3u8
 * playlist's text into one multi-part link. The helper splits the text into lines, keeps each line
 * that is not a tag, and resolves relative segments against the playlist's address.
 */
using System;
using System.Collections.Generic;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class PeriscopeParser : SiteParser
    {
        public PeriscopeParser(AuthenticatorBase authenticator)
            : base(authenticator, "Periscope", ParserId.Periscope, @"(periscope|pscp)\.tv/w/")
        {
        }

        /// <summary>
        /// The segment addresses of an m3u8 playlist, relative ones joined to baseUrl.
        /// </summary>
        public static VideoLink ParsePlaylistM3u8(string baseUrl, string playlistText, int audioBitrate, string format)
        {
            List<string> urls = new List<string>();
            // Splitting on both CR and LF with empty entries removed handles Windows and Unix line
            // ends alike.
            foreach (string line in playlistText.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string segment = line.Trim();
                // Lines starting with "#" are playlist tags, not segments, so only the remaining
                // lines become parts.
                if (segment != "" && !segment.StartsWith("#"))
                {
                    urls.Add(baseUrl == "" ? segment : new Uri(new Uri(baseUrl), segment).AbsoluteUri);
                }
            }
            // Every segment goes into one link, in playlist order, with the caller's format and
            // audio bitrate.
            return new VideoLink(urls, new FormatInfo(format, 0, audioBitrate, false, false));
        }
    }
}
