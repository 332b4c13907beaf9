/*
 * Takes viki.com/videos/ addresses under the Viki source and ParserId.Viki.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class VikiParser : SiteParser
    {
        public VikiParser(AuthenticatorBase authenticator)
            : base(authenticator, "Viki", ParserId.Viki, @"viki\.com/videos/")
        {
        }
    }
}
