/*
 * Takes a profile address, instagram.com/NAME/ with at most a query after it; its second pattern
 * is InstagramParser's post-or-reel pattern.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class InstagramUserParser : SiteParser
    {
        public InstagramUserParser(AuthenticatorBase authenticator, bool onlineMode)
            : base(authenticator, "Instagram", ParserId.InstagramUser, @"instagram\.com/[^/?#]+/?(\?|$)", InstagramParser.PostPattern)
        {
        }
    }
}
