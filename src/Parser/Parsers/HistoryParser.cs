/*
 * Identifies the History source and ParserId.History; it takes no authenticator and overrides only
 * these two identifying methods.
 */
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class HistoryParser : ParserBase
    {
        public HistoryParser()
            : base(null)
        {
        }

        public override string GetSource()
        {
            return "History";
        }

        public override ParserId GetParserId()
        {
            return ParserId.History;
        }
    }
}
