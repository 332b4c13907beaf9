/*
 * Takes a user's address, vine.co/u/, passing SiteParser the Vine parser and true.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class VineUserParser : SiteParser
    {
        public VineUserParser(ParserBase vineParser, AuthenticatorBase authenticator)
            : base(authenticator, "Vine", ParserId.VineUser, @"vine\.co/u/", vineParser, true)
        {
        }
    }
}
