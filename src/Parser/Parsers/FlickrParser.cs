/*
 * Takes flickr.com/photos/ addresses under the Flickr source and ParserId.Flickr, with the given
 * authenticator.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class FlickrParser : SiteParser
    {
        public FlickrParser(AuthenticatorBase authenticator)
            : base(authenticator, "Flickr", ParserId.Flickr, @"flickr\.com/photos/")
        {
        }
    }
}
