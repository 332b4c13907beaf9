using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class InstagramPhotoBulk : SiteParser
    {
        public InstagramPhotoBulk(AuthenticatorBase authenticator)
            : base(authenticator, "Instagram Photos", ParserId.InstagramPhotoBulk, InstagramParser.PostPattern + @".*img_index=")
        {
        }
    }
}
