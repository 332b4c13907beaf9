/*
 * Takes tumblr.com/audio_file/ addresses under the Tumblr source and ParserId.TumblrAudio, with
 * the given authenticator.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TumblrAudioParser : SiteParser
    {
        public TumblrAudioParser(AuthenticatorBase authenticator)
            : base(authenticator, "Tumblr", ParserId.TumblrAudio, @"tumblr\.com/audio_file/")
        {
        }
    }
}
