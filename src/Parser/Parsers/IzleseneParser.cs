/*
 * Takes izlesene.com/video/ addresses under the Izlesene source and ParserId.Izlesene, with the
 * given authenticator.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class IzleseneParser : SiteParser
    {
        public IzleseneParser(AuthenticatorBase authenticator)
            : base(authenticator, "Izlesene", ParserId.Izlesene, @"izlesene\.com/video/")
        {
        }
    }
}
