using System.Collections.Generic;
using System.Linq;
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

        /// <summary>
        /// A post with a video gives the video; else its pictures (its og:image tags) are one jpg
        /// link, a part a picture, each kept as a file of its own.
        /// </summary>
        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            VideoParseResult result = (VideoParseResult)base.ParserContent(parseConfig);
            List<string> pictures = TagAttributes(parseConfig.PageContent, "meta", "property", "og:image");
            if (result.VideoLinks.Count == 0 && pictures.Count > 0)
            {
                VideoLink link = new VideoLink(pictures, new FormatInfo("jpg", 0, 0, false, false));
                link.ImageNames = pictures.Select((picture, i) => result.Title + " " + (i + 1)).ToList();
                result.VideoLinks.Add(link);
            }
            return result;
        }
    }
}
