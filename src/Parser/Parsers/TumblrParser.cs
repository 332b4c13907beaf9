/*
 * Takes tumblr.com/post/ addresses under the Tumblr source and ParserId.Tumblr, with the given
 * authenticator.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TumblrParser : SiteParser
    {
        public TumblrParser(AuthenticatorBase authenticator)
            : base(authenticator, "Tumblr", ParserId.Tumblr, @"tumblr\.com/post/")
        {
        }
    }
}
