using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using AuthenticationManager;

namespace Parser.Parsers.Base
{
    public abstract class ParserBase
    {
        /// <summary>
        /// Nested parses pass Depth + 1; past this depth a parse gives an empty result.
        /// </summary>
        private const int MaxDepth = 5;

        /// <summary>
        /// Online mode: the program shows lists of what a page holds rather than downloading it.
        /// </summary>
        public static bool Online;

        private string lastUrl;

        public AuthenticatorBase Authenticator { get; private set; }

        protected ParserBase(AuthenticatorBase authenticator)
        {
            Authenticator = authenticator;
        }

        public abstract string GetSource();

        public abstract ParserId GetParserId();

        /// <summary>
        /// Fetches the page, puts its text into PageContent and reads it with ParserContent.
        /// </summary>
        public virtual ParseResult ParseUrl(ParseConfig parseConfig)
        {
            if (parseConfig.Depth > MaxDepth)
            {
                return EmptyParseResult();
            }
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(parseConfig.Url);
                req.Referer = parseConfig.Referer;
                parseConfig.PageContent = GetResponse(req);
                return ParserContent(parseConfig);
            }
            catch (Exception e)
            {
                return HandleParseException(e, parseConfig.Url, lastUrl);
            }
        }

        public virtual ParseResult HandleParseException(Exception e, string url, string lastUrl)
        {
            return EmptyParseResult();
        }

        /// <summary>
        /// The body of the answer, with the source's headers applied first.
        /// </summary>
        public string GetResponse(HttpWebRequest req)
        {
            AddSourceSpecificHeaders(req);
            lastUrl = req.RequestUri.ToString();
            using (WebResponse response = req.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        protected string RetrieveURL(string url)
        {
            return GetResponse((HttpWebRequest)WebRequest.Create(url));
        }

        protected virtual void AddSourceSpecificHeaders(HttpWebRequest req)
        {
            req.UserAgent = AuthenticatorBase.GetDefaultUserAgent();
            if (Authenticator != null)
            {
                req.CookieContainer = Authenticator.Cookies;
            }
        }

        /// <summary>
        /// The text after the first start up to the next end (to the end of the text when end is
        /// absent); "" when start is absent.
        /// </summary>
        public static string FindStringBetween(string text, string start, string end)
        {
            int from = text.IndexOf(start);
            if (from == -1)
            {
                return "";
            }
            from += start.Length;
            int to = text.IndexOf(end, from);
            return to == -1 ? text.Substring(from) : text.Substring(from, to - from);
        }

        public static string FindStringBetween(string text, string start, char end)
        {
            return FindStringBetween(text, start, end.ToString());
        }

        /// <summary>
        /// True for a web address: an absolute http or https URL with a dotted host.
        /// </summary>
        public virtual bool IsUrlSupported(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && uri.Host.Contains(".");
        }

        public virtual bool IsPlaylist(string url)
        {
            return false;
        }

        public virtual bool IsFormatSupported(string format)
        {
            return true;
        }

        public virtual string GetId(string url)
        {
            return url;
        }

        public virtual long GetBytesPerRequest(long fileSize, long length)
        {
            return fileSize;
        }

        public virtual bool IsTitleSupported(string title)
        {
            return false;
        }

        public virtual string FixTitle(string title)
        {
            return title;
        }

        public virtual ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "");
        }

        protected List<PlaylistVideo> VideoToPlayListVideos(List<VideoLink> links, string title, string preview, int length)
        {
            List<PlaylistVideo> videos = new List<PlaylistVideo>();
            foreach (VideoLink link in links)
            {
                videos.Add(new PlaylistVideo(title, link.Url[0], Utils.SecondsToString(length), preview, ""));
            }
            return videos;
        }

        /// <summary>
        /// Reads a page generically: its title, its picture and a link for each video address
        /// in its og:video tags and its video and source elements. An rtmp:// address is given as
        /// rtmpdump's arguments, which write the stream (FLV) to the file named by {0}.
        /// </summary>
        protected virtual ParseResult ParserContent(ParseConfig parseConfig)
        {
            string page = parseConfig.PageContent;
            List<VideoLink> links = new List<VideoLink>();
            List<string> addresses = TagAttributes(page, "meta", "property", "og:video", "og:video:url", "og:video:secure_url");
            addresses.AddRange(TagAttributes(page, "video", null));
            addresses.AddRange(TagAttributes(page, "source", null));
            foreach (string address in addresses)
            {
                Uri uri = new Uri(new Uri(parseConfig.Url), address);
                string url = uri.Scheme == "rtmp" ? "-r \"" + uri.AbsoluteUri + "\" -o \"{0}\"" : uri.AbsoluteUri;
                if (!links.Exists(link => link.Url[0] == url))
                {
                    string format = uri.Scheme == "rtmp" ? "flv" : Path.GetExtension(uri.AbsolutePath).TrimStart('.').ToLower();
                    links.Add(new VideoLink(url, new FormatInfo(format == "" ? "mp4" : format, 0, 128, false, false)));
                }
            }
            return new VideoParseResult(null, links, GetSource(), PageTitle(page), 0, PageImage(page), "", AuthenticationNeededReason.None, parseConfig.Url);
        }

        /// <summary>
        /// A list of every link on the page whose address matches the pattern, named by the
        /// link's text.
        /// </summary>
        protected ParseResult ParseLinkList(ParseConfig parseConfig, string itemPattern)
        {
            List<PlaylistVideo> videos = new List<PlaylistVideo>();
            foreach (Match m in Regex.Matches(parseConfig.PageContent, @"<a\s[^>]*href\s*=\s*[""'](?<link>[^""']*)[""'][^>]*>(?<text>(.|\n)*?)</a>", RegexOptions.IgnoreCase))
            {
                string url = new Uri(new Uri(parseConfig.Url), HttpUtility.HtmlDecode(m.Groups["link"].Value)).AbsoluteUri;
                if (Regex.IsMatch(url, itemPattern) && !videos.Exists(video => video.VideoUrl == url))
                {
                    string title = HttpUtility.HtmlDecode(Regex.Replace(m.Groups["text"].Value, "<[^>]*>", "")).Trim();
                    videos.Add(new PlaylistVideo(title, url, "", "", ""));
                }
            }
            string page = parseConfig.PageContent;
            return new PlaylistParserResult(videos, PageTitle(page), GetSource(), PageImage(page), AuthenticationNeededReason.None, parseConfig.Url);
        }

        private string PageTitle(string page)
        {
            List<string> titles = TagAttributes(page, "meta", "property", "og:title");
            string title = titles.Count > 0 ? titles[0] : HttpUtility.HtmlDecode(Regex.Match(page, "<title[^>]*>(?<title>[^<]*)</title>").Groups["title"].Value);
            return IsTitleSupported(title) ? FixTitle(title) : title;
        }

        private static string PageImage(string page)
        {
            List<string> images = TagAttributes(page, "meta", "property", "og:image");
            return images.Count > 0 ? images[0] : "";
        }

        /// <summary>
        /// For each tag of that name whose key attribute (property, or name for meta tags) has one
        /// of the values, its content attribute; with no key, each such tag's src attribute.
        /// </summary>
        protected static List<string> TagAttributes(string page, string tag, string key, params string[] values)
        {
            List<string> result = new List<string>();
            foreach (Match tagMatch in Regex.Matches(page, "<" + tag + @"\s[^>]*>", RegexOptions.IgnoreCase))
            {
                Dictionary<string, string> attributes = new Dictionary<string, string>();
                foreach (Match a in Regex.Matches(tagMatch.Value, @"(?<name>[\w:-]+)\s*=\s*(""(?<value>[^""]*)""|'(?<value>[^']*)')"))
                {
                    attributes[a.Groups["name"].Value.ToLower()] = HttpUtility.HtmlDecode(a.Groups["value"].Value);
                }
                string keyValue;
                string value;
                if (key == null)
                {
                    if (attributes.TryGetValue("src", out value) && value != "")
                    {
                        result.Add(value);
                    }
                }
                else if ((attributes.TryGetValue(key, out keyValue) || attributes.TryGetValue("name", out keyValue))
                    && Array.IndexOf(values, keyValue) != -1 && attributes.TryGetValue("content", out value) && value != "")
                {
                    result.Add(value);
                }
            }
            return result;
        }
    }
}
