/*
 * Lists the tracks of SoundCloud user pages, track tabs and the top chart as playlist entries. It
 * relies on the SoundCloudParser passed in, whose scraped client_id it shares and fills when still
 * null. Entries come first from the api-v2 stream endpoint for the user id found in the page; if
 * that yields nothing, track anchors in the page HTML are matched against the URL's last path
 * segment. Mobile m. hosts are rewritten to the main host before fetching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using AuthenticationManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class SoundCloudPlaylistParser : ParserBase
    {
        /// <summary>
        /// The shared track parser holds the client_id token, so scraping it here also lets later
        /// track parses skip that step.
        /// </summary>
        SoundCloudParser SoundCloudParser;

        public SoundCloudPlaylistParser(AuthenticatorBase authenticator, SoundCloudParser soundCloudParser)
            : base(authenticator)
        {
            SoundCloudParser = soundCloudParser;
        }

        public override bool IsUrlSupported(string Url)
        {
            // The first test matches profile URLs where the only slash after the host is the one
            // right after "soundcloud.com/", such as soundcloud.com/artist; the others match
            // tracks, popular-tracks and the top chart.
            if (base.IsUrlSupported(Url) && (
               Url.Split(new string[] { "soundcloud.com/" }, StringSplitOptions.None).Length > 1
               && Url.LastIndexOf("/") == Url.IndexOf("soundcloud.com/") + 14 || Regex.Match(Url, @"soundcloud.com/[^/]+/tracks/?").Success ||
               Regex.Match(Url, @"soundcloud.com/[^/]+/popular\-tracks/?").Success ||
               Url.EndsWith("://soundcloud.com/charts/top"))
               )
                return true;
            return false;
        }

        public override bool IsTitleSupported(string title)
        {
            return title.Contains(" | ");
        }

        public override string FixTitle(string title)
        {
            return title.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        }

        public override bool IsPlaylist(string Url)
        {
            // Every URL this parser accepts is treated as a playlist.
            return true;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            if (parseConfig.Url.StartsWith("http://m."))
                parseConfig.Url = "http://" + parseConfig.Url.Substring(9);
            if (parseConfig.Url.StartsWith("https://m."))
                parseConfig.Url = "https://" + parseConfig.Url.Substring(10);
            return base.ParseUrl(parseConfig);
        }

        public override ParserId GetParserId()
        {
            return ParserId.SoundCloudPlaylist;
        }

        public override string GetSource()
        {
            return "SoundCloud";
        }

        public override ParseResult EmptyParseResult()
        {
            return new PlaylistParserResult(null, "", GetSource(), "");
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            // Returns the empty playlist when no token is cached and none can be scraped from this
            // page.
            if (SoundCloudParser.GetClientId() == null && !SoundCloudParser.TryExtractClientId(parseConfig.PageContent))
                return EmptyParseResult();
            string title = FixTitle(HttpUtility.HtmlDecode(FindStringBetween(parseConfig.PageContent, "<title>", "</title>")));
            // The last path segment, regex-escaped, restricts HTML anchors to that path, so for
            // soundcloud.com/artist only hrefs starting with /artist/ match.
            string graphId = Regex.Escape(parseConfig.Url.Split('?')[0].Split('/').Last());
            string preview = FixPreview(parseConfig.PageContent);
            List<PlaylistVideo> list = ExtractUrlFromJSON(parseConfig.PageContent);
            // The HTML anchors are only a fallback for when the stream API gives no tracks.
            if (list.Count == 0)
            {
                if (parseConfig.Url.EndsWith("://soundcloud.com/charts/top"))
                    graphId = "[^\\/]+";
                list = ExtractUrlFromContent(parseConfig.PageContent, graphId, preview);
            }

            return new PlaylistParserResult(list, title, GetSource(), preview, AuthenticationNeededReason.NONE, parseConfig.Url, true, "", false);
        }

        private List<PlaylistVideo> ExtractUrlFromJSON(string pageContent)
        {
            List<PlaylistVideo> vid = new List<PlaylistVideo>();
            Match userMatch = Regex.Match(pageContent, @"soundcloud:\/\/users:(?<userId>\d+)\""");
            if (userMatch.Success)
            {
                foreach (JToken jc in ((JToken)JsonConvert.DeserializeObject(RetrieveURL("https://api-v2.soundcloud.com/stream/users/" + userMatch.Groups["userId"].Value + "?client_id=" + SoundCloudParser.GetClientId() + "&limit=10000&offset=0&linked_partitioning=1&app_version=1501758712")))["collection"])
                {
                    // Items without a track or permalink are skipped; artist, artwork and duration
                    // are each optional.
                    if (jc["track"] != null && jc["track"]["permalink_url"] != null)
                    {
                        string author = "";
                        if (jc["track"]["publisher_metadata"] is JObject && jc["track"]["publisher_metadata"]["artist"] != null)
                            author = jc["track"]["publisher_metadata"]["artist"].ToString();
                        string preview = "";
                        if (jc["track"]["artwork_url"] != null)
                            preview = jc["track"]["artwork_url"].ToString();
                        string duration = "";
                        int durationSeconds = 0;
                        // Duration is in milliseconds and is formatted as seconds, so 215000
                        // passes 215 to Utils.SecondsToString.
                        if (jc["track"]["duration"] != null && int.TryParse(jc["track"]["duration"].ToString(), out durationSeconds))
                            duration = Utils.SecondsToString(durationSeconds / 1000);
                        vid.Add(new PlaylistVideo(jc["track"]["title"].ToString(), jc["track"]["permalink_url"].ToString(), duration, preview, author));
                    }
                }
            }
            return vid;
        }

        private List<PlaylistVideo> ExtractUrlFromContent(string content, string relatedSet, string preview)
        {
            List<PlaylistVideo> vid = new List<PlaylistVideo>();
            foreach (Match m in Regex.Matches(content, "<a\\s*itemprop=\"url\"\\s*href=\"(?<link>\\/" + relatedSet + "\\/[^\"]*)\"\\s*>(?<title>[^<]*)<\\/"))
            {
                vid.Add(new PlaylistVideo(m.Groups["title"].Value, "https://soundcloud.com" + m.Groups["link"].Value, "", preview, ""));
            }
            return vid;
        }

        private string FixPreview(string input)
        {
            // Returns the og:image content, or an empty string when no such tag matches.
            Match m = Regex.Match(input, @"<meta[^>]*property=""og:image""[^>]content=""(?<image>[^""]*)""");
            if (m.Success)
                return m.Groups["image"].Value;
            return "";
        }

        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);
            req.AutomaticDecompression =
                (DecompressionMethods.GZip | DecompressionMethods.Deflate);
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }

        public override bool IsFormatSupported(string format)
        {
            // Any format other than "mp4" is accepted, as for the track parser.
            return format != "mp4";
        }
    }
}
