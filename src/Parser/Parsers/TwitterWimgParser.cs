/*
 * Turns a pbs.twimg.com/media/ picture address straight into a result without fetching any page.
 * The result has one jpg link to the address itself, a title taken from the file name in its path,
 * and the address again as its thumbnail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class TwitterWimgParser : SiteParser
    {
        public TwitterWimgParser(AuthenticatorBase authenticator)
            : base(authenticator, "Twitter", ParserId.TwitterWimg, @"pbs\.twimg\.com/media/")
        {
        }

        /// <summary>
        /// The address is the picture's own: one jpg link, with no page to read.
        /// </summary>
        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            // The address is already the picture, so it is the only link.
            List<VideoLink> links = new List<VideoLink> { new VideoLink(parseConfig.Url, new FormatInfo("jpg", 0, 0, false, false)) };
            // Only the path counts, so a query is ignored: ".../media/ABC.jpg?name=large" gives
            // the title "ABC".
            string title = Path.GetFileNameWithoutExtension(new Uri(parseConfig.Url).AbsolutePath);
            // The sixth argument is the thumbnail, the slot YouTubeParser fills with a thumbnail
            // address, so the picture is its own thumbnail.
            return new VideoParseResult(null, links, GetSource(), title, 0, parseConfig.Url, "", AuthenticationNeededReason.None, parseConfig.Url);
        }
    }
}
