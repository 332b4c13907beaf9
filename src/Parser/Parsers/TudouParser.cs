/*
 * Takes tudou.com/programs/view/ addresses under the Tudou source and ParserId.Tudou, with the
 * given authenticator.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TudouParser : SiteParser
    {
        public TudouParser(AuthenticatorBase authenticator)
            : base(authenticator, "Tudou", ParserId.Tudou, @"tudou\.com/programs/view/")
        {
        }
    }
}
