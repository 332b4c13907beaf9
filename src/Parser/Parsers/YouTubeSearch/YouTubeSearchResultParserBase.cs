/*
 * Shared base for the YouTube search parsers. Before parsing, it rewrites any input into a
 * canonical results URL. It adds browser-like request headers and defers title and byte-range
 * behaviour to fixed values or to the wrapped YouTubeParser. Subclasses supply ParserContent and
 * reuse this ParseUrl for their captcha retries.
 */
using System.Net;
using System.Web;
using AuthenticationManager;
using Parser.Parsers.Base;
using Parser.Parsers.YouTubeParser;

namespace Parser.Parsers.YouTubeSearch
{
    public abstract class YouTubeSearchResultParserBase : ParserBase
    {
        protected YouTubeParser.YouTubeParser m_YouTubeParser;

        public YouTubeSearchResultParserBase(AuthenticatorBase authenticator, YouTubeParser.YouTubeParser youTubeParser) : base(authenticator)
        {
            m_YouTubeParser = youTubeParser;
        }

        public override string GetSource()
        {
            return "YouTube";
        }

        public override bool IsTitleSupported(string title)
        {
            // Search parsers never claim titles, so title-based matching goes to other parsers.
            return false;
        }

        public override string FixTitle(string title)
        {
            return title;
        }

        public override ParseResult EmptyParseResult()
        {
            return new PlaylistParserResult(null, "", GetSource(), "");
        }

        /// <summary>
        /// The base headers are set first, then overridden or extended. Gzip and deflate
        /// decompression is enabled so the page text arrives already decoded.
        /// </summary>
        protected override void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            base.AddSourceSpecificHeaders(req);
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            req.Headers.Set("Accept-Language", "en-US,en;q=0.8");
            req.KeepAlive = true;
        }

        /// <summary>
        /// Changes parseConfig.Url in place before delegating, so the caller's config object ends
        /// up holding the results URL.
        /// </summary>
        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            if (IsSearchUrl(parseConfig.Url))
            {
                // get search query from search url and convert to full youtube search query
                string search_query = FindStringBetween(parseConfig.Url, "search_query=", "&");
                if (string.IsNullOrEmpty(search_query))
                {
                    // Accepts a "q=" parameter when search_query is missing or empty.
                    search_query = FindStringBetween(parseConfig.Url, "q=", "&");
                }
                parseConfig.Url = "https://www.youtube.com/results?search_query=" + search_query;
                return base.ParseUrl(parseConfig);
            }
            else
            {
                // just a search string -> use as complete search query
                parseConfig.Url = "https://www.youtube.com/results?search_query=" + HttpUtility.UrlEncode(parseConfig.Url);
                return base.ParseUrl(parseConfig);
            }
        }

        public override bool IsUrlSupported(string Url)
        {
            return base.IsUrlSupported(Url) && IsSearchUrl(Url);
        }

        /// <summary>
        /// Case-sensitive, unlike the host check in YouTubeShare.
        /// </summary>
        bool IsSearchUrl(string Url)
        {
            return Url.Contains("youtube.com/") && Url.Contains("results?");
        }

        /// <summary>
        /// Uses the same request chunk size as plain YouTube downloads.
        /// </summary>
        public override long GetBytesPerRequest(long fileSize, long length)
        {
            return m_YouTubeParser.GetBytesPerRequest(fileSize, length);
        }
    }
}
