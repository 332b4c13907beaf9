/*
 * Takes any address containing ixigua.com/ under the Ixigua source and ParserId.Ixigua.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class IxiguaParser : SiteParser
    {
        public IxiguaParser(AuthenticatorBase authenticator)
            : base(authenticator, "Ixigua", ParserId.Ixigua, @"ixigua\.com/")
        {
        }
    }
}
