/*
 * Sets up Bilibili's list parser for bangumi or medialist addresses; its second pattern matches
 * single bilibili.com/video/ addresses.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class BilibiliPlaylistParser : SiteParser
    {
        public BilibiliPlaylistParser(AuthenticatorBase authenticator)
            : base(authenticator, "Bilibili", ParserId.BilibiliPlaylist, @"bilibili\.com/(bangumi/|medialist)", @"bilibili\.com/video/")
        {
        }
    }
}
