/*
 * Takes a Facebook video address: a path with /videos/ ending in a number, or watch?v=.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class FacebookParser : SiteParser
    {
        public FacebookParser(AuthenticatorBase authenticator)
            : base(authenticator, "Facebook", ParserId.Facebook, @"facebook\.com/(.+/videos/(.+/)?\d+|watch/?\?v=)")
        {
        }
    }
}
