/*
 * Scrapes a RedTube watch page into a video result with direct MP4 links, a title and a thumbnail.
 * Legacy redtube.php?id= and embed.redtube.com links are turned into a canonical watch URL before
 * ParserBase fetches the page. Once the page is downloaded, ParserContent pulls the title from the
 * title tag, the per-quality stream links and the og:image thumbnail. GetId gives each video a
 * "red"-prefixed key built from the same numeric id either URL form carries.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class RedTubeParser : ParserBase
    {
        public RedTubeParser(AuthenticatorBase authenticator)
            : base(authenticator)
        {
        }

        public override string GetId(string Url)
        {
            string id = "";
            // Legacy and embed URLs carry the id in an id= query parameter; watch URLs carry it as
            // the first path segment, where any fragment or query is cut off, so a segment of
            // 12345#t=10 becomes 12345 and the id red12345.
            if (Url.Contains("redtube.php?") || Url.Contains("embed.redtube.com/"))
                id = FindStringBetween(Url, "id=", "&");
            else
            {
                id = FindStringBetween(Url, "redtube.com/", "/");
                id = id.Split('#')[0].Split('?')[0];
            }
            return "red" + id;
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            // Base headers are applied first so the values below replace any the base sets on the
            // same properties.
            base.AddSourceSpecificHeaders(req);
            req.AutomaticDecompression =
                (DecompressionMethods.GZip | DecompressionMethods.Deflate);
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            if (!parseConfig.Url.Contains("redtube.php?") &&
                !parseConfig.Url.Contains("embed.redtube.com/"))
                return base.ParseUrl(parseConfig);


            parseConfig.Url = "http://www.redtube.com/" + FindStringBetween(parseConfig.Url, "id=", "&");
            return base.ParseUrl(parseConfig);
        }

        public override ParserId GetParserId()
        {
            return ParserId.RedTube;
        }

        public override bool IsUrlSupported(string Url)
        {
            // Besides the host pattern, the string Utils.RemoveAllButNumbers returns for the URL
            // must be longer than two characters, so URLs without a numeric id are refused.
            if (base.IsUrlSupported(Url))
                return ((Url.Contains("redtube.com/"))
                        || (Url.Contains("redtube.php?"))
                       ) && Utils.RemoveAllButNumbers(Url).Length > 2;
            return false;
        }

        public override bool IsTitleSupported(string title)
        {
            return title.Contains(" | ");
        }

        public override string FixTitle(string title)
        {
            // Keeps the text before the first " | ", so "Clip | Site" becomes "Clip"; a title
            // without the separator is returned whole.
            return title.Split(new string[] {" | "}, StringSplitOptions.None)[0];
        }

        private List<VideoLink> ParseVideoLinks(string content)
        {
            var links = new List<VideoLink>();
            // First tries the query-string form quality_720p=<encoded url>& found in the page.
            MatchCollection linkMatches =
                Regex.Matches(content, @"quality_(?<quality>\d*)p=(?<link>[^&]*)&");

            var parsedQualities = new List<int>();
            if (linkMatches.Count == 0)
            {
                // If that form is absent, falls back to JSON-style pairs such as
                // "720p":"...mp4...", where only values containing .mp4 match.
                linkMatches = Regex.Matches(content, @""""+@"(?<quality>\d*)p"""+@"\s*:\s*"+@"""(?<link>[^""]*\.mp4[^""]*)""");
            }


            foreach (Match m in linkMatches)
            {
                int quality = int.Parse(m.Groups["quality"].Value);
                // Only the first link per quality is kept, so duplicate entries for the same
                // resolution are dropped.
                if (parsedQualities.Contains(quality))
                    continue;
                // Undoes URL encoding and JSON-escaped slashes, then gives scheme-relative links
                // an http: scheme.
                string videoUrl = HttpUtility.UrlDecode(m.Groups["link"].Value).Replace(@"\/", "/");
                if (videoUrl.StartsWith("//"))
                    videoUrl = "http:" + videoUrl;

                links.Add(new VideoLink(videoUrl,
                    new FormatInfo("mp4", quality, 128, false, false)));
                parsedQualities.Add(quality);
            }
            return links;
        }

        private string ParseThumbnail(string content)
        {
            // Reads the og:image meta tag; the content is HTML-decoded and made absolute, and an
            // empty string is returned when the tag is missing.
            Match m = Regex.Match(content, @"<meta\s+property=""og:image""[^>]*content=""(?<image>[^""]*)""[^>]*/>");
            if (m.Success)
            {
                string thumbnail = HttpUtility.HtmlDecode(m.Groups["image"].Value);
                if (thumbnail.StartsWith("//"))
                    thumbnail = "http:" + thumbnail;
                return thumbnail;
            }
            return "";
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // The raw title is cut at " | " before HTML entities are decoded.
            string title = HttpUtility.HtmlDecode(FixTitle(FindStringBetween(
                parseConfig.PageContent, "<title>", "</title>")));
            List<VideoLink> links = ParseVideoLinks(parseConfig.PageContent);
            string thumb = ParseThumbnail(parseConfig.PageContent);
            return new VideoParseResult(null, links, GetSource(), title, 0,
                thumb, "", AuthenticationNeededReason.NONE, parseConfig.Url);
        }

        public override string GetSource()
        {
            return "RedTube";
        }

        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "");
        }
    }
}
