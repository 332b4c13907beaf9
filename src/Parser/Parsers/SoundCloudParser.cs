/*
 * Resolves SoundCloud track pages into audio links through the api-v2 service. A client_id token
 * is scraped from the site's JavaScript assets and kept in ClientIdToken, which the playlist
 * parser also reads. Parsing runs in two passes: the first fetch of the plain page only harvests
 * the token and calls ParseUrl again, which now rewrites the URL into a resolve API request. On
 * the second pass the resolve JSON gives title, duration, artwork and id, and the original page's
 * transcodings list is turned into direct MP3 or HLS links.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using AuthenticationManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class SoundCloudParser : ParserBase
    {
        public SoundCloudParser(AuthenticatorBase authenticator)
            : base(authenticator)
        {
        }

        public override string GetId(string Url)
        {
            // Uses the first path segment after the host, so soundcloud.com/artist/song gives
            // "scartist".
            return "sc" + FindStringBetween(Url, "soundcloud.com/", "/");
        }

        public override ParserId GetParserId()
        {
            return ParserId.SoundCloud;
        }

        /// <summary>
        /// Stays null until TryExtractClientId succeeds; ParseUrl and the playlist parser use null
        /// to mean the token still has to be scraped.
        /// </summary>
        private string ClientIdToken;

        internal bool TryExtractClientId(string baseContent)
        {
            // Downloads each script under /assets/ in page order and stops at the first one
            // containing client_id=<alphanumerics>, storing that token; returns false if none
            // does.
            foreach (Match javascriptFile in Regex.Matches(baseContent, @"<script[^>]*src=""(?<url>https://[^""]*/assets/[^""]*.js)"">"))
            {
                Match clientIdMatch = Regex.Match(RetrieveURL(javascriptFile.Groups["url"].Value), @"client_id=(?<token>[a-zA-Z0-9]+)[^a-zA-Z0-9]");
                if (clientIdMatch.Success)
                {
                    ClientIdToken = clientIdMatch.Groups["token"].Value;
                    return true;
                }
            }
            return false;
        }

        internal string GetClientId()
        {
            return ClientIdToken;
        }

        public override bool IsUrlSupported(string Url)
        {
            // "soundcloud.com/" is 15 characters, so IndexOf + 14 is its trailing slash; requiring
            // a later slash means at least user/track. Searches, groups, sets, track lists and the
            // top chart are left to the playlist parser.
            return base.IsUrlSupported(Url) &&
           Url.Split(new string[] { "soundcloud.com/" }, StringSplitOptions.None).Length > 1
           && Url.LastIndexOf("/") > Url.IndexOf("soundcloud.com/") + 14 &&
           !Url.Contains("?q=") && !Url.Contains("soundcloud.com/groups/") &&
           Url.Split('?')[0].Split(new string[] { "/sets/" }, StringSplitOptions.None).Length<=1
           && !Url.EndsWith("/tracks/") && !Url.EndsWith("/tracks") && !Url.EndsWith("/popular-tracks/") && !Url.EndsWith("/popular-tracks")
           && !Url.EndsWith("://soundcloud.com/charts/top");
        }

        public override bool IsTitleSupported(string title)
        {
            return title.Contains(" | ");
        }

        public override string FixTitle(string title)
        {
            // Splits on "|", drops empty pieces and keeps the first, trimmed.
            return title.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);
            req.AutomaticDecompression = (DecompressionMethods.GZip | DecompressionMethods.Deflate);
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            // Without a token the plain page is fetched so ParserContent can harvest one; with it,
            // the page URL is wrapped in a resolve request carrying the token.
            if (GetClientId() == null)
                return base.ParseUrl(parseConfig);

            parseConfig.Url = "https://api-v2.soundcloud.com/resolve?url=" + HttpUtility.UrlEncode(parseConfig.Url) + "&client_id=" + GetClientId();
            return base.ParseUrl(parseConfig);
        }

        public override ParseResult HandleParseException(Exception e, string url, string lastUrl)
        {
            // An HTTP error status from SoundCloud is reported as a private-track result rather
            // than a generic failure.
            if (e is WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError)
                return new VideoParseResult(null, null, GetSource(), "", 0, "", "", AuthenticationNeededReason.PRIVATE_SOUNDCLOUD);
            return base.HandleParseException(e, url, lastUrl);
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // First pass: the page was the plain track page, so it is only used to find the token
            // and the URL is parsed again through the resolve API.
            if (!parseConfig.Url.StartsWith("https://api-v2.soundcloud.com/resolve?url="))
            {
                if (TryExtractClientId(parseConfig.PageContent))
                    return ParseUrl(parseConfig);
                return EmptyParseResult();
            }

            string pageContent = parseConfig.PageContent;

            int titleStart = pageContent.IndexOf("\"title\":\"");
            string realTitle = "SoundCloud";
            if (titleStart != -1)
            {
                int k;
                // Scans from just after "title":" (9 characters) to the first quote not preceded
                // by a backslash, so escaped quotes stay inside the title.
                for (k = titleStart + 9; k < pageContent.Length; k++)
                    if (pageContent[k] == '\"' && pageContent[k - 1] != '\\')
                        break;

                if (k < pageContent.Length)
                {
                    // If no closing quote exists, the title stays "SoundCloud".
                    realTitle = pageContent.Substring(titleStart + 9, k - titleStart - 9);
                    realTitle = realTitle.Replace("\\\"", "\"");
                }
            }

            int duration = 0;
            // Duration arrives in milliseconds; 215000 becomes 215 seconds, and a failed parse
            // leaves 0.
            int.TryParse(FindStringBetween(pageContent, @"""duration"":", ","), out duration);
            duration /= 1000;

            // Stream links are only looked up when the resolve JSON has a numeric "id" followed by
            // a comma.
            Match m = Regex.Match(pageContent, @"""id""\s*:\s*(?<id>\d+)\,");

            List<VideoLink> links = new List<VideoLink>();
            if (m.Success)
            {
                // The original page URL is recovered from the resolve URL's url= parameter and
                // fetched again to read its "transcodings" JSON array.
                Match transcodings = Regex.Match(RetrieveURL(HttpUtility.UrlDecode(FindStringBetween(parseConfig.Url, "url=", "&"))), "\"transcodings\":(?<links>\\[[^\\]]*\\])");
                if (transcodings.Success)
                {
                    JArray jsonArray = JsonConvert.DeserializeObject(transcodings.Groups["links"].Value) as JArray;
                    foreach (JObject transcoding in jsonArray)
                    {
                        string transcodingUrl =transcoding["url"].ToString();
                        // Each transcoding URL is fetched with the token to get a playable URL;
                        // any exception drops only that transcoding and the rest are still tried.
                        try
                        {
                            JObject stream = JsonConvert.DeserializeObject(RetrieveURL(transcodingUrl + "?client_id=" + GetClientId())) as JObject;
                            string playUrl = stream["url"].ToString();
                            // HLS URLs are expanded into a segment list and kept only if it has
                            // entries; other URLs are added as a single MP3 link.
                            if (playUrl.Contains(".m3u8"))
                            {
                                string playListData = RetrieveURL(playUrl);
                                VideoLink playListM3u8 = PeriscopeParser.ParsePlaylistM3u8("", playListData, 128, "mp3");
                                if (playListM3u8.Url.Count > 0)
                                    links.Add(playListM3u8);
                            }
                            else
                                links.Add(new VideoLink(stream["url"].ToString(), new FormatInfo("mp3", 0, 128, false, false)));
                        }
                        catch { }
                    }
                }
            }

            string preview = FindStringBetween(pageContent, "\"artwork_url\":\"", "\"");
            if (string.IsNullOrEmpty(preview))
                preview = FindStringBetween(pageContent, "\"avatar_url\":\"", "\"");
            string author = "";
            // The text before the first hyphen becomes the author, so "Artist - Song" gives
            // "Artist".
            if (realTitle.Contains("-"))
                author = realTitle.Substring(0, realTitle.IndexOf('-')).Trim();
            // The related-set URL, if any, is passed as the first argument of the result.
            return new VideoParseResult(RetrievePlaylistFromUrl(parseConfig.Url), links, GetSource(), realTitle, duration,
                preview, author, AuthenticationNeededReason.NONE, parseConfig.Url);
        }

        private string RetrievePlaylistFromUrl(string Url)
        {
            Url = FindStringBetween(Url, "url=", "&");
            if (string.IsNullOrEmpty(Url))
                return null;
            Url = HttpUtility.UrlDecode(Url);
            // Looks for an in=<user>/sets/<name> parameter in the decoded page URL and returns it
            // as a full soundcloud.com URL; otherwise null.
            Match m = Regex.Match(Url, @"[\?&]in=(?<relatedSet>[^&\?]*/sets/[^&\?$]*)(&|$)");
            if (m.Success)
                return "https://soundcloud.com/" + m.Groups["relatedSet"].Value;
            return null;
        }

        public override string GetSource()
        {
            return "SoundCloud";
        }

        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "");
        }

        public override bool IsFormatSupported(string format)
        {
            // Every format except "mp4" is accepted, since only audio links are produced.
            return format != "mp4";
        }
    }
}
