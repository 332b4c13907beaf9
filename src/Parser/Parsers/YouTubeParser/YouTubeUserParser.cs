using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    /// <summary>
    /// A channel's page, listed like a playlist.
    /// </summary>
    public class YouTubeUserParser : YoutubePlaylistParser
    {
        public YouTubeUserParser(AuthenticatorBase authenticator)
            : base(authenticator, ParserId.YouTubeUser, @"youtube\.com/(user/|channel/|c/|@)")
        {
        }
    }
}
