/*
 * Takes a Vimeo video address: vimeo.com/ followed by digits, optionally after video/.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class VimeoParser : SiteParser
    {
        public VimeoParser(AuthenticatorBase authenticator)
            : base(authenticator, "Vimeo", ParserId.Vimeo, @"vimeo\.com/(video/)?\d+")
        {
        }
    }
}
