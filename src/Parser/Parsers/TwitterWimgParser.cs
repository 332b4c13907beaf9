using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TwitterWimgParser : SiteParser
    {
        public TwitterWimgParser(AuthenticatorBase authenticator)
            : base(authenticator, "Twitter", ParserId.TwitterWimg, @"pbs\.twimg\.com/media/")
        {
        }
    }
}
