/*
 * Takes soundcloud.com/groups/ addresses; its second pattern matches a single track,
 * soundcloud.com/USER/TRACK, leaving out groups and sets.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class SoundCloudGroupParser : SiteParser
    {
        public SoundCloudGroupParser(AuthenticatorBase authenticator)
            : base(authenticator, "SoundCloud", ParserId.SoundCloudGroup, @"soundcloud\.com/groups/", @"soundcloud\.com/(?!groups/)[^/?#]+/(?!sets/)[^/?#]+/?$")
        {
        }
    }
}
