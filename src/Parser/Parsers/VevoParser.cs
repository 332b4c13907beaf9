/*
 * Takes vevo.com/watch/ addresses under the Vevo source, passing SiteParser the YouTube parser and
 * false.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class VevoParser : SiteParser
    {
        public VevoParser(ParserBase youTubeParser, AuthenticatorBase authenticator)
            : base(authenticator, "Vevo", ParserId.Vevo, @"vevo\.com/watch/", youTubeParser, false)
        {
        }
    }
}
