using System;
using System.Text.RegularExpressions;
using System.Web;
using AuthenticationManager;

namespace Parser.Parsers.Base
{
    /// <summary>
    /// A parser with no site code of its own: it takes the web addresses its pattern matches and
    /// reads their pages generically. A list parser lists the page's links to its items instead.
    /// </summary>
    public abstract class SiteParser : ParserBase
    {
        private readonly string source;

        private readonly ParserId parserId;

        private readonly string addressPattern;

        /// <summary>
        /// The pattern of the items' addresses; null for a parser that is not a list parser.
        /// </summary>
        private readonly string itemPattern;

        /// <summary>
        /// The parser the page's links are handed to, or null.
        /// </summary>
        private readonly ParserBase linkParser;

        protected SiteParser(AuthenticatorBase authenticator, string source, ParserId parserId, string addressPattern, string itemPattern = null)
            : base(authenticator)
        {
            this.source = source;
            this.parserId = parserId;
            this.addressPattern = addressPattern;
            this.itemPattern = itemPattern;
        }

        /// <summary>
        /// A parser whose page's links go to linkParser: a list parser lists the links it supports,
        /// another parser hands it the first such link and reads the page itself when there is none.
        /// </summary>
        protected SiteParser(AuthenticatorBase authenticator, string source, ParserId parserId, string addressPattern, ParserBase linkParser, bool isList)
            : this(authenticator, source, parserId, addressPattern, isList ? "" : null)
        {
            this.linkParser = linkParser;
        }

        public override string GetSource()
        {
            return source;
        }

        public override ParserId GetParserId()
        {
            return parserId;
        }

        public override bool IsUrlSupported(string url)
        {
            return base.IsUrlSupported(url) && Regex.IsMatch(url, addressPattern, RegexOptions.IgnoreCase);
        }

        public override bool IsPlaylist(string url)
        {
            return itemPattern != null;
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            if (itemPattern != null)
            {
                PlaylistParserResult list = (PlaylistParserResult)ParseLinkList(parseConfig, itemPattern);
                if (linkParser != null)
                {
                    list.Videos.RemoveAll(video => !linkParser.IsUrlSupported(video.VideoUrl));
                }
                return list;
            }
            return (linkParser != null ? HandOver(parseConfig, linkParser) : null) ?? base.ParserContent(parseConfig);
        }

        public override ParseResult EmptyParseResult()
        {
            if (itemPattern != null)
            {
                return new PlaylistParserResult(null, "", GetSource(), "");
            }
            return base.EmptyParseResult();
        }

        /// <summary>
        /// Parses the first address on the page that the parser supports with that parser
        /// (Depth + 1); null when the page holds none.
        /// </summary>
        protected ParseResult HandOver(ParseConfig parseConfig, ParserBase parser)
        {
            return HandOver(parseConfig, false, link => parser.IsUrlSupported(link) ? parser : null);
        }

        /// <summary>
        /// Parses the first address on the page for which parserFor names a parser with that parser
        /// (Depth + 1); null when there is none. With playersOnly only the addresses of the page's
        /// embedded players (iframe and embed sources, og:video) are tried, else every address in it.
        /// </summary>
        protected ParseResult HandOver(ParseConfig parseConfig, bool playersOnly, Func<string, ParserBase> parserFor)
        {
            string page = parseConfig.PageContent;
            MatchCollection links = playersOnly
                ? Regex.Matches(page, @"<(iframe|embed)\s[^>]*?\bsrc\s*=\s*[""'](?<link>[^""']+)"
                    + @"|<meta\s[^>]*?og:video(:url|:secure_url)?[""'][^>]*?\bcontent\s*=\s*[""'](?<link>[^""']+)"
                    + @"|<meta\s[^>]*?\bcontent\s*=\s*[""'](?<link>[^""']+)[""'][^>]*?og:video(:url|:secure_url)?[""']", RegexOptions.IgnoreCase)
                : Regex.Matches(page.Replace("\\/", "/"), @"(?<link>(https?:)?//[^\s""'<>\\]+)");
            foreach (Match m in links)
            {
                Uri uri;
                if (Uri.TryCreate(new Uri(parseConfig.Url), HttpUtility.HtmlDecode(m.Groups["link"].Value), out uri))
                {
                    ParserBase parser = parserFor(uri.AbsoluteUri);
                    if (parser != null)
                    {
                        return parser.ParseUrl(new ParseConfig(uri.AbsoluteUri, parseConfig.Config, parseConfig.Depth + 1));
                    }
                }
            }
            return null;
        }
    }
}
