/*
 * Parses YouTube share links. It finds the shortlink element in the page and passes that URL to
 * the shared YouTubeParser one depth level deeper. Title handling and the empty result are
 * delegated to the same YouTubeParser, so both parsers report identically.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Parser.Parsers;
using Parser.Parsers.Base;
using AuthenticationManager;

namespace Parser.Parsers.YouTubeParser
{
    public class YouTubeShare : ParserBase
    {
        private YouTubeParser youtubeParser;

        public YouTubeShare(AuthenticatorBase authenticator, YouTubeParser youtubeParser) : base(authenticator)
        {
            this.youtubeParser = youtubeParser;
        }

        public override String GetId(String Url)
        {
            // The id is "share-" followed by the text between "shared?ci=" and the next '&'.
            return "share-" + FindStringBetween(Url, "shared?ci=", '&');
        }

        public override bool IsUrlSupported(string Url)
        {
            // The host and path checks are case-insensitive, and the base class checks must also
            // pass.
            return base.IsUrlSupported(Url) && (Url.ToLower().Contains("youtube.com/") && Url.ToLower().Contains("shared?"));
        }

        public override ParserId GetParserId()
        {
            return ParserId.YouTube;
        }

        public override bool IsTitleSupported(string title)
        {
            return youtubeParser.IsTitleSupported(title);
        }

        public override string FixTitle(string title)
        {
            return youtubeParser.FixTitle(title);
        }


        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // Requires the attributes in the order rel then href and allows no other attributes
            // between them.
            var short_linkExpression = "<link\\s*rel=\"shortlink\"\\s*href=\"(?<link>[^\"]*)\"\\s*>";
            Match match = Regex.Match(parseConfig.PageContent, short_linkExpression);
            if (match.Success)
            {
                // A new ParseConfig carries the same Config and a depth one higher than the
                // current one.
                return youtubeParser.ParseUrl(new ParseConfig(match.Groups["link"].Value, parseConfig.Config, parseConfig.Depth + 1));
            }
            return EmptyParseResult();
        }

        public override string GetSource()
        {
            return "YouTube";
        }

        public override ParseResult EmptyParseResult()
        {
            return youtubeParser.EmptyParseResult();
        }
    }
}
