/*
 * Sets up the Bilibili parser: addresses containing bilibili.com/video/ match it, under
 * ParserId.Bilibili.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class BilibiliParser : SiteParser
    {
        public BilibiliParser(AuthenticatorBase authenticator)
            : base(authenticator, "Bilibili", ParserId.Bilibili, @"bilibili\.com/video/")
        {
        }
    }
}
