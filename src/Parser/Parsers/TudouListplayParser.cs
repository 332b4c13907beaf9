/*
 * Takes tudou.com/listplay/ addresses; its second pattern matches single tudou.com/programs/view/
 * pages.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TudouListplayParser : SiteParser
    {
        public TudouListplayParser(AuthenticatorBase authenticator)
            : base(authenticator, "Tudou", ParserId.TudouListplay, @"tudou\.com/listplay/", @"tudou\.com/programs/view/")
        {
        }
    }
}
