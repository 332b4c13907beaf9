/*
 * Handles YouTube's short forms, youtu.be, embed and shorts addresses. It pulls out the video id
 * and passes the matching watch address to YouTubeParser, one level deeper, so this parser never
 * fetches a page itself.
 */
using System.Text.RegularExpressions;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    public class YouTubeLinkParser : ParserBase
    {
        private YouTubeParser youTubeParser;

        public YouTubeLinkParser(AuthenticatorBase authenticator, YouTubeParser youTubeParser)
            : base(authenticator)
        {
            this.youTubeParser = youTubeParser;
        }

        public override string GetSource()
        {
            return "YouTube";
        }

        public override ParserId GetParserId()
        {
            return ParserId.YouTubeLink;
        }

        public override bool IsUrlSupported(string Url)
        {
            // An address of one of these forms with no id after the slash yields "" and is
            // refused.
            return base.IsUrlSupported(Url) && GetId(Url) != "";
        }

        public override string GetId(string Url)
        {
            return Regex.Match(Url, @"(youtu\.be|youtube\.com/embed|youtube\.com/shorts)/(?<id>[\w-]+)", RegexOptions.IgnoreCase).Groups["id"].Value;
        }

        /// <summary>
        /// The short address is not fetched: the watch address of its video is parsed instead.
        /// </summary>
        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            // The source stays "YouTube", matching the watch parser it hands over to.
            return youTubeParser.ParseUrl(new ParseConfig("https://www.youtube.com/watch?v=" + GetId(parseConfig.Url), parseConfig.Config, parseConfig.Depth + 1));
        }
    }
}
