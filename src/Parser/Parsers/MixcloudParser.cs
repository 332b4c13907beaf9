using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class MixcloudParser : SiteParser
    {
        /// <summary>
        /// A show's address: mixcloud.com/NAME/SHOW/, but not a user's list of playlists.
        /// </summary>
        internal const string ShowPattern = @"mixcloud\.com/[^/?#]+/(?!playlists/)[^/?#]+/?(\?|$)";

        public MixcloudParser(AuthenticatorBase authenticator)
            : base(authenticator, "Mixcloud", ParserId.Mixcloud, ShowPattern)
        {
        }
    }
}
