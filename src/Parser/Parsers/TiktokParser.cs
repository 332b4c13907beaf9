/*
 * Takes a TikTok video address, tiktok.com/@USER/video/, under the TikTok source and
 * ParserId.Tiktok.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TiktokParser : SiteParser
    {
        public TiktokParser(AuthenticatorBase authenticator)
            : base(authenticator, "TikTok", ParserId.Tiktok, @"tiktok\.com/@[^/]+/video/")
        {
        }
    }
}
