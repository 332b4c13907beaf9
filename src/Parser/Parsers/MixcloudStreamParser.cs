/*
 * Takes a user's own address, mixcloud.com/NAME/ with at most a query after it, with
 * MixcloudParser's show pattern as its second pattern.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class MixcloudStreamParser : SiteParser
    {
        public MixcloudStreamParser(AuthenticatorBase authenticator)
            : base(authenticator, "Mixcloud", ParserId.MixcloudStream, @"mixcloud\.com/[^/?#]+/?(\?|$)", MixcloudParser.ShowPattern)
        {
        }
    }
}
