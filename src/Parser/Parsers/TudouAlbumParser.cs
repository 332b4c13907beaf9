/*
 * Takes tudou.com/albumplay/ addresses; its second pattern matches single tudou.com/programs/view/
 * pages.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TudouAlbumParser : SiteParser
    {
        public TudouAlbumParser(AuthenticatorBase authenticator)
            : base(authenticator, "Tudou", ParserId.TudouAlbum, @"tudou\.com/albumplay/", @"tudou\.com/programs/view/")
        {
        }
    }
}
