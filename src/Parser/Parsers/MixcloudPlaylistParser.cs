/*
 * Takes a user's playlists address, mixcloud.com/NAME/playlists/, with MixcloudParser's show
 * pattern as its second pattern.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class MixcloudPlaylistParser : SiteParser
    {
        public MixcloudPlaylistParser(AuthenticatorBase authenticator)
            : base(authenticator, "Mixcloud", ParserId.MixcloudPlaylist, @"mixcloud\.com/[^/?#]+/playlists/", MixcloudParser.ShowPattern)
        {
        }
    }
}
