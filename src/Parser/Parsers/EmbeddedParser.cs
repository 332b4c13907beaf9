using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class EmbeddedParser : SiteParser
    {
        public EmbeddedParser(AuthenticatorBase authenticator)
            : base(authenticator, "Embedded", ParserId.Embedded, @"/embed/")
        {
        }
    }
}
