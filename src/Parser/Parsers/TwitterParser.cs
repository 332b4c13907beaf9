using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TwitterParser : SiteParser
    {
        private ParserBase twitterWimgParser;

        private ParserManager parserManager;

        public TwitterParser(ParserBase twitterWimgParser, ParserManager parserManager, AuthenticatorBase authenticator)
            : base(authenticator, "Twitter", ParserId.Twitter, @"\b(twitter|x)\.com/.+/status/")
        {
            this.twitterWimgParser = twitterWimgParser;
            this.parserManager = parserManager;
        }

        /// <summary>
        /// Another site's player in the tweet goes to that site's parser; a tweet without a video of
        /// its own hands its picture (pbs.twimg.com/media) to the TwitterWimg parser.
        /// </summary>
        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            ParseResult player = HandOver(parseConfig, true, link => DefaultParser.ParserForPlayer(parserManager, this, link));
            if (player != null)
            {
                return player;
            }
            VideoParseResult own = (VideoParseResult)base.ParserContent(parseConfig);
            if (own.VideoLinks.Count == 0)
            {
                return HandOver(parseConfig, twitterWimgParser) ?? own;
            }
            return own;
        }
    }
}
