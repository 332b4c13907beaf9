using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// Any other web address: an embedded player that another parser supports goes to that parser,
    /// else the page is read generically.
    /// </summary>
    public class DefaultParser : SiteParser
    {
        private ParserManager parserManager;

        private ZapkolikParser zapkolikParser;

        public DefaultParser(ParserManager parserManager, ZapkolikParser zapkolikParser)
            : base(null, "Default", ParserId.Default, "")
        {
            this.parserManager = parserManager;
            this.zapkolikParser = zapkolikParser;
        }

        /// <summary>
        /// Leaves the addresses of list parsers to them: the manager tries every single-item parser,
        /// this one among them, before any list parser.
        /// </summary>
        public override bool IsUrlSupported(string url)
        {
            return base.IsUrlSupported(url) && parserManager.GetParserForUrl(url, true) == null;
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            return HandOver(parseConfig, true, link => zapkolikParser.IsUrlSupported(link) ? zapkolikParser : ParserForPlayer(parserManager, this, link))
                ?? base.ParserContent(parseConfig);
        }

        /// <summary>
        /// The manager's parser for an embedded player's address, unless that is the given parser
        /// or the DefaultParser.
        /// </summary>
        internal static ParserBase ParserForPlayer(ParserManager parserManager, ParserBase parser, string url)
        {
            ParserBase found = parserManager.GetParserForUrl(url);
            return found is DefaultParser || found == parser ? null : found;
        }
    }
}
