/*
 * Takes veoh.com/watch/ addresses under the Veoh source and ParserId.Veoh.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class VeohParser : SiteParser
    {
        public VeohParser(AuthenticatorBase authenticator)
            : base(authenticator, "Veoh", ParserId.Veoh, @"veoh\.com/watch/")
        {
        }
    }
}
