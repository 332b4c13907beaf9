/*
 * Takes DailyMotion video addresses, both dailymotion.com/video/ and the short dai.ly/ form, under
 * ParserId.DailyMotion.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class DailyMotionParser : SiteParser
    {
        public DailyMotionParser(AuthenticatorBase authenticator)
            : base(authenticator, "DailyMotion", ParserId.DailyMotion, @"dailymotion\.com/video/|\bdai\.ly/")
        {
        }
    }
}
