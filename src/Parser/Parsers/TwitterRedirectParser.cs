using System.Net;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    /// <summary>
    /// A t.co link: follows it and hands the address it leads to to the Twitter parser, or to the
    /// default parser when that is not a tweet.
    /// </summary>
    public class TwitterRedirectParser : SiteParser
    {
        private ParserBase twitterParser;

        private ParserBase defaultParser;

        public TwitterRedirectParser(ParserBase twitterParser, ParserBase defaultParser, AuthenticatorBase authenticator)
            : base(authenticator, "Twitter", ParserId.TwitterRedirect, @"\bt\.co/")
        {
            this.twitterParser = twitterParser;
            this.defaultParser = defaultParser;
        }

        public override ParseResult ParseUrl(ParseConfig parseConfig)
        {
            string url;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(parseConfig.Url);
                req.Method = "HEAD";
                AddSourceSpecificHeaders(req);
                using (WebResponse response = req.GetResponse())
                {
                    url = response.ResponseUri.AbsoluteUri;
                }
            }
            catch (WebException e)
            {
                return HandleParseException(e, parseConfig.Url, parseConfig.Url);
            }
            ParserBase parser = twitterParser.IsUrlSupported(url) ? twitterParser : defaultParser;
            return parser.ParseUrl(new ParseConfig(url, parseConfig.Config, parseConfig.Depth + 1));
        }
    }
}
