using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class InstagramStoryParser : SiteParser
    {
        public InstagramStoryParser(AuthenticatorBase authenticator, bool onlineMode)
            : base(authenticator, "Instagram", ParserId.InstagramStory, @"instagram\.com/stories/", @"instagram\.com/stories/[^/]+/\d+")
        {
        }
    }
}
