using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class InstagramParser : SiteParser
    {
        /// <summary>
        /// A post's or a reel's address.
        /// </summary>
        internal const string PostPattern = @"instagram\.com/(p|reel)/";

        /// <summary>
        /// A post's address naming one of its several photos (img_index) goes to InstagramPhotoBulk;
        /// a story's item is read here.
        /// </summary>
        public InstagramParser(AuthenticatorBase authenticator)
            : base(authenticator, "Instagram", ParserId.Instagram, PostPattern + "(?!.*img_index=)|" + InstagramStoryParser.ItemPattern)
        {
        }
    }
}
