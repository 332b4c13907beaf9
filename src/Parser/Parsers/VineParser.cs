/*
 * Takes vine.co/v/ addresses under the Vine source and ParserId.Vine.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class VineParser : SiteParser
    {
        public VineParser(AuthenticatorBase authenticator)
            : base(authenticator, "Vine", ParserId.Vine, @"vine\.co/v/")
        {
        }
    }
}
