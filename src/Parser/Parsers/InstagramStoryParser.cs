/*
 * Takes a story's own address, instagram.com/stories/NAME/ with at most a query after it, under
 * ParserId.InstagramStory; its second pattern, ItemPattern, matches one item of a story.
 */
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class InstagramStoryParser : SiteParser
    {
        /// <summary>
        /// An item of a story, which InstagramParser reads.
        /// </summary>
        internal const string ItemPattern = @"instagram\.com/stories/[^/]+/\d+";

        public InstagramStoryParser(AuthenticatorBase authenticator, bool onlineMode)
            : base(authenticator, "Instagram", ParserId.InstagramStory, @"instagram\.com/stories/[^/?#]+/?(\?|$)", ItemPattern)
        {
        }
    }
}
