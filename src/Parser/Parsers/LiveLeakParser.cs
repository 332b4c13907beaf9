/*
 * Takes liveleak.com/view addresses under the LiveLeak source and ParserId.LiveLeak, with the
 * given authenticator.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class LiveLeakParser : SiteParser
    {
        public LiveLeakParser(AuthenticatorBase authenticator)
            : base(authenticator, "LiveLeak", ParserId.LiveLeak, @"liveleak\.com/view")
        {
        }
    }
}
