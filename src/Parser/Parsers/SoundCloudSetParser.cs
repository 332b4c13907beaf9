/*
 * Takes a set's address, soundcloud.com/USER/sets/, passing SiteParser the given SoundCloud parser
 * and true, as VKWallParser and VineUserParser do.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class SoundCloudSetParser : SiteParser
    {
        public SoundCloudSetParser(AuthenticatorBase authenticator, ParserBase soundCloudParser)
            : base(authenticator, "SoundCloud", ParserId.SoundCloudSet, @"soundcloud\.com/[^/?#]+/sets/", soundCloudParser, true)
        {
        }
    }
}
