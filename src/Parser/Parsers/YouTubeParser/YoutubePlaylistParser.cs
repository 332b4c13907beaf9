using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    public class YoutubePlaylistParser : ParserBase
    {
        public YoutubePlaylistParser(AuthenticatorBase authenticator, YouTubeParser youTubeParser)
            : base(authenticator)
        {
        }

        public override string GetSource()
        {
            return "YouTube";
        }

        public override ParserId GetParserId()
        {
            return ParserId.YouTubePlaylist;
        }

        public override bool IsUrlSupported(string Url)
        {
            return base.IsUrlSupported(Url) && Url.ToLower().Contains("youtube.com/playlist?list=");
        }

        public override bool IsPlaylist(string Url)
        {
            return true;
        }

        public override ParseResult EmptyParseResult()
        {
            return new PlaylistParserResult(null, "", GetSource(), "");
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            if (YouTubeParser.CheckCaptcha(parseConfig, Authenticator))
            {
                ParseConfig parseConfig2 = parseConfig.Clone();
                parseConfig2.Depth -= 1;
                return ParseUrl(parseConfig2);
            }
            // Title and picture are read the generic way (no link is listed); the videos sit in
            // playlistVideoRenderer blocks, read like the search results' videoRenderer blocks.
            PlaylistParserResult result = (PlaylistParserResult)ParseLinkList(parseConfig, "$^");
            result.Videos = YouTubeResultsScraper.ParseVideos(parseConfig.PageContent.Replace("\"playlistVideoRenderer\"", "\"videoRenderer\""));
            return result;
        }
    }
}
