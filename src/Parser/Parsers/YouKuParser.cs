/*
 * Takes v.youku.com/v_show/ addresses under the YouKu source and ParserId.YouKu, with the given
 * authenticator.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class YouKuParser : SiteParser
    {
        public YouKuParser(AuthenticatorBase authenticator)
            : base(authenticator, "YouKu", ParserId.YouKu, @"v\.youku\.com/v_show/")
        {
        }
    }
}
