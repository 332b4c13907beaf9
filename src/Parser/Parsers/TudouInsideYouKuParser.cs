using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TudouInsideYouKuParser : SiteParser
    {
        /// <summary>
        /// The page's YouKu address goes to the YouKu parser. The source is "YouKu" so that a task
        /// re-parses the page when YouKu's links expire, as it does for YouKu's own pages.
        /// </summary>
        public TudouInsideYouKuParser(ParserBase youKuParser, AuthenticatorBase authenticator)
            : base(authenticator, "YouKu", ParserId.TudouInsideYouKu, @"video\.tudou\.com/v/", youKuParser, false)
        {
        }
    }
}
