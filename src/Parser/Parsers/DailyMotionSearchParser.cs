/*
 * Takes dailymotion.com/search/ addresses under ParserId.DailyMotionSearch; its second pattern
 * matches single dailymotion.com/video/ addresses.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class DailyMotionSearchParser : SiteParser
    {
        public DailyMotionSearchParser(AuthenticatorBase authenticator)
            : base(authenticator, "DailyMotion", ParserId.DailyMotionSearch, @"dailymotion\.com/search/", @"dailymotion\.com/video/")
        {
        }
    }
}
