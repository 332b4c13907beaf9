/*
 * Turns a YouTube search results page into a playlist result. When the page contains an artist
 * watch card with a "PL" playlist id, that playlist is parsed instead. Otherwise the scraped
 * videos are returned under the decoded search query as the name. Captcha pages are retried in the
 * same way as in DownloadByNameParser.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Web;
using AuthenticationManager;
using Parser.Parsers.Base;
using Parser.Parsers.YouTubeParser;
using Newtonsoft.Json;

namespace Parser.Parsers.YouTubeSearch
{
    public class YouTubeSearchResultParser : YouTubeSearchResultParserBase
    {
        YoutubePlaylistParser YoutubePlaylistParser;

        public YouTubeSearchResultParser(AuthenticatorBase authenticator, YouTubeParser.YouTubeParser youTubeParser, YoutubePlaylistParser youtubePlaylistParser): base(authenticator, youTubeParser)
        {
            this.YoutubePlaylistParser = youtubePlaylistParser;
        }

        /// <summary>
        /// Reports every URL as a playlist, because even a single hit is returned as a
        /// PlaylistParserResult.
        /// </summary>
        public override bool IsPlaylist(string Url)
        {
            return true;
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            if (YouTubeParser.YouTubeParser.CheckCaptcha(parseConfig, Authenticator))
            {
                ParseConfig retryConfig = parseConfig.Clone();
                retryConfig.Depth -= 1;
                return ParseUrl(retryConfig);
            }

            // IndexOf returns -1 when the text is absent, and the > 0 test also rejects position
            // 0. The playlist id is searched only after the artist card marker.
            int startArtistIndex = parseConfig.PageContent.IndexOf("artistWatchCardRenderer");
            if (startArtistIndex > 0)
            {
                int start = parseConfig.PageContent.IndexOf("\"playlistId\":\"PL", startArtistIndex);
                if (start > 0)
                {
                    start += "\"playlistId\":\"".Length;
                    int end = parseConfig.PageContent.IndexOf("\"", start);
                    // The id runs up to the next double quote, for example "PLabc" from
                    // "playlistId":"PLabc".
                    string playlistId = parseConfig.PageContent.Substring(start, end - start);
                    return YoutubePlaylistParser.ParseUrl(new ParseConfig("https://www.youtube.com/playlist?list=" + playlistId, parseConfig.Config, parseConfig.Depth + 1));
                }
            }

            List<PlaylistVideo> videos = YouTubeResultsScraper.ParseVideos(parseConfig.PageContent);
            if (videos.Count > 0)
            {
                // The search text is decoded for display, for example "cat+videos" becomes "cat
                // videos".
                string name = HttpUtility.UrlDecode(ParserBase.FindStringBetween(parseConfig.Url, "?search_query=", "&"));
                // The thumbnail and author of the result come from the first video.
                return new PlaylistParserResult(videos, name, GetSource(), videos[0].Image, AuthenticationNeededReason.None, parseConfig.Url,true, videos[0].Author);
            }
            return EmptyParseResult();
        }

        public override ParserId GetParserId()
        {
            return ParserId.YouTubeBySearch;
        }

        public override ParseResult EmptyParseResult()
        {
            return new PlaylistParserResult(null, "", GetSource(), "");
        }
    }
}
