using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    public class YoutubePlaylistParser : SiteParser
    {
        public YoutubePlaylistParser(AuthenticatorBase authenticator, YouTubeParser youTubeParser)
            : this(authenticator, ParserId.YouTubePlaylist, @"youtube\.com/playlist\?list=")
        {
        }

        protected YoutubePlaylistParser(AuthenticatorBase authenticator, ParserId parserId, string addressPattern)
            : base(authenticator, "YouTube", parserId, addressPattern, "$^")
        {
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            if (YouTubeParser.CheckCaptcha(parseConfig, Authenticator))
            {
                ParseConfig retryConfig = parseConfig.Clone();
                retryConfig.Depth -= 1;
                return ParseUrl(retryConfig);
            }
            // Title and picture are read the generic way (no link is listed); the videos sit in
            // videoRenderer blocks (playlistVideoRenderer in a playlist), read like search results.
            // A search result's title ends at its publishedTimeText, a playlist entry's at its index.
            PlaylistParserResult result = (PlaylistParserResult)base.ParserContent(parseConfig);
            result.Videos = YouTubeResultsScraper.ParseVideos(parseConfig.PageContent.Replace("\"playlistVideoRenderer\"", "\"videoRenderer\"")
                .Replace("\"index\":{", "\"publishedTimeText\":{"));
            return result;
        }
    }
}
