using System.Text.RegularExpressions;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    public class YouTubeUserParser : ParserBase
    {
        public YouTubeUserParser(AuthenticatorBase authenticator)
            : base(authenticator)
        {
        }

        public override string GetSource()
        {
            return "YouTube";
        }

        public override ParserId GetParserId()
        {
            return ParserId.YouTubeUser;
        }

        public override bool IsUrlSupported(string Url)
        {
            return base.IsUrlSupported(Url) && Regex.IsMatch(Url, @"youtube\.com/(user/|channel/|c/|@)", RegexOptions.IgnoreCase);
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
            // Title and picture are read the generic way (no link is listed).
            PlaylistParserResult result = (PlaylistParserResult)ParseLinkList(parseConfig, "$^");
            result.Videos = YouTubeResultsScraper.ParseVideos(parseConfig.PageContent);
            return result;
        }
    }
}
