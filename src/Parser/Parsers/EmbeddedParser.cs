using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// An embedded player's address of a host that no other parser takes (Rutube's embeds are
    /// registered after this parser, so they are left out here).
    /// </summary>
    public class EmbeddedParser : SiteParser
    {
        public EmbeddedParser(AuthenticatorBase authenticator)
            : base(authenticator, "Embedded", ParserId.Embedded, @"^(?!.*rutube\.ru/).*/embed/")
        {
        }
    }
}
