/*
 * Takes a page's video list, facebook.com/NAME/videos with nothing after it but a query, passing
 * SiteParser the Facebook parser and true.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class FacebookPagesParser : SiteParser
    {
        public FacebookPagesParser(ParserBase facebookParser, AuthenticatorBase authenticator)
            : base(authenticator, "Facebook", ParserId.FacebookPages, @"facebook\.com/[^/?#]+/videos/?(\?|$)", facebookParser, true)
        {
        }
    }
}
