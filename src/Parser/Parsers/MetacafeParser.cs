/*
 * Takes metacafe.com/watch/ addresses under the Metacafe source and ParserId.Metacafe, with the
 * given authenticator.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class MetacafeParser : SiteParser
    {
        public MetacafeParser(AuthenticatorBase authenticator)
            : base(authenticator, "Metacafe", ParserId.Metacafe, @"metacafe\.com/watch/")
        {
        }
    }
}
