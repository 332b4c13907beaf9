/*
 * Resolves a search by name to one video. It parses the results page, takes the first video found
 * and hands its URL to the YouTube parser. URL normalization and request headers come from
 * YouTubeSearchResultParserBase.
 */
using System.Collections.Generic;
using AuthenticationManager;
using Parser.Parsers.Base;
using Parser.Parsers.YouTubeParser;

namespace Parser.Parsers.YouTubeSearch
{
    public class DownloadByNameParser : YouTubeSearchResultParserBase
    {
        public DownloadByNameParser(AuthenticatorBase authenticator, YouTubeParser.YouTubeParser youTubeParser) : base(authenticator, youTubeParser)
        {
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // When CheckCaptcha returns true, the same URL is parsed again through ParseUrl with
            // Depth lowered by one. The URL is already a results URL, so the base ParseUrl
            // rebuilds the same address.
            if (YouTubeParser.YouTubeParser.CheckCaptcha(parseConfig, Authenticator))
            {
                ParseConfig retryConfig = parseConfig.Clone();
                retryConfig.Depth -= 1;
                return ParseUrl(retryConfig);
            }
            List<PlaylistVideo> videos = YouTubeResultsScraper.ParseVideos(parseConfig.PageContent);
            if (videos.Count > 0)
            {
                // Only the first result is used, and it starts from a fresh ParseConfig at depth
                // 0.
                return m_YouTubeParser.ParseUrl(new ParseConfig(videos[0].VideoUrl, parseConfig.Config, null, null, 0, null));
            }
            return EmptyParseResult();
        }

        public override ParseResult EmptyParseResult()
        {
            // Returns a video-shaped empty result rather than the playlist-shaped one from the
            // base class, matching this parser's single-video output.
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.None, "", "", "");
        }

        public override ParserId GetParserId()
        {
            return ParserId.YouTubeByName;
        }
    }
}
