/*
 * Takes vk.com/video addresses. Before reading a page itself, it looks for another site's player
 * on that page and hands the player's address to that site's parser.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class VKParser : SiteParser
    {
        /// <summary>
        /// Used to find a parser for a player's address; set once in the constructor.
        /// </summary>
        private ParserManager parserManager;

        public VKParser(AuthenticatorBase authenticator, ParserManager parserManager)
            : base(authenticator, "VK", ParserId.VK, @"\bvk\.com/video")
        {
            this.parserManager = parserManager;
        }

        /// <summary>
        /// Another site's player on the page goes to that site's parser.
        /// </summary>
        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // ParserForPlayer ignores this parser and DefaultParser, so the page never loops back
            // to itself. When no player is handed over, HandOver yields null and the page is read
            // by SiteParser.
            return HandOver(parseConfig, true, link => DefaultParser.ParserForPlayer(parserManager, this, link))
                ?? base.ParserContent(parseConfig);
        }
    }
}
