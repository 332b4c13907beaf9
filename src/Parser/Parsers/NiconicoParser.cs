/*
 * Takes nicovideo.jp/watch/ addresses under the Niconico source and ParserId.Niconico, with the
 * given authenticator.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class NiconicoParser : SiteParser
    {
        public NiconicoParser(AuthenticatorBase authenticator)
            : base(authenticator, "Niconico", ParserId.Niconico, @"nicovideo\.jp/watch/")
        {
        }
    }
}
