/*
 * Takes video.fc2.com/content/ addresses without an authenticator, under ParserId.FC2Online.
 */
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class FC2OnlineParser : SiteParser
    {
        public FC2OnlineParser()
            : base(null, "FC2", ParserId.FC2Online, @"video\.fc2\.com/content/")
        {
        }
    }
}
