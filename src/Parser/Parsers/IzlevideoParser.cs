/*
 * Takes any address containing "izlevideo" anywhere, under the Izlevideo source and
 * ParserId.Izlevideo.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class IzlevideoParser : SiteParser
    {
        public IzlevideoParser(AuthenticatorBase authenticator)
            : base(authenticator, "Izlevideo", ParserId.Izlevideo, @"izlevideo")
        {
        }
    }
}
