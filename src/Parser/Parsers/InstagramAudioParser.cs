/*
 * Takes instagram.com/reels/audio/ addresses under ParserId.InstagramAudio; its second pattern is
 * InstagramParser's pattern for a post or a reel.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class InstagramAudioParser : SiteParser
    {
        public InstagramAudioParser(AuthenticatorBase authenticator)
            : base(authenticator, "Instagram", ParserId.InstagramAudio, @"instagram\.com/reels/audio/", InstagramParser.PostPattern)
        {
        }
    }
}
