/*
 * Declares the parser for Zapkolik video pages; it overrides nothing, so all its parsing comes
 * from SiteParser.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class ZapkolikParser : SiteParser
    {
        public ZapkolikParser(AuthenticatorBase authenticator)
            : base(authenticator, "Zapkolik", ParserId.Zapkolik, @"zapkolik\.com/video/")
        {
        }
    }
}
