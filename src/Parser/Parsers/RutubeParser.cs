/*
 * Turns a Rutube video or embed page into HLS segment lists, one VideoLink per resolution. Embed
 * pages are first resolved to their canonical video page; the numeric id then drives a call to the
 * play-options API, whose m3u8 master playlist lists the resolution variants. Each variant
 * playlist is downloaded and its .ts segment names are made absolute. When Online is set, only the
 * first variant is kept and the result is wrapped as a playlist, matching IsPlaylist.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;
using System;
using AuthenticationManager;
using Parser.Parsers.Base;

namespace Parser.Parsers
{
    public class RutubeParser : ParserBase
    {
        public RutubeParser(AuthenticatorBase authenticator)
            : base(authenticator)
        {
        }

        public override bool IsPlaylist(string Url)
        {
            // Reports a playlist exactly when Online is set, because ParserContent then returns a
            // PlaylistParserResult instead of a video result.
            if (Online)
                return true;

            return false;
        }

        public override string GetId(string url)
        {
            return "rutube" + ExtractIdFromUrl(url);
        }

        public override ParserId GetParserId()
        {
            return ParserId.Rutube;
        }

        public override bool IsUrlSupported(string Url)
        {
            return (base.IsUrlSupported(Url)) && ((Url.ToLower().Contains("rutube.ru/video/")) ||
                (Url.ToLower().Contains("rutube.ru/play/embed/")));
        }

        public override bool IsTitleSupported(string title)
        {
            return title.Contains("смотреть онлайн видео, бесплатно");
        }

        public override string FixTitle(string title)
        {
            // Keeps the text before the first em dash, trimmed; a title without one is returned
            // trimmed and whole.
            return title.Split('—')[0].Trim();
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            string id = "";

            // Embed pages lack the metadata used below, so the canonical video page is fetched and
            // replaces the page content; without a canonical link the empty result is returned.
            if (parseConfig.Url.ToLower().Contains("rutube.ru/play/embed/"))
            {
                Match canonical = Regex.Match(parseConfig.PageContent, @"<link\s+rel=""canonical""\s+href=""(?<link>https?://rutube.ru/video/[^""]+)""\s*/>");
                if (canonical.Success)
                {
                    parseConfig.PageContent = RetrieveURL(canonical.Groups["link"].Value);
                    id = ExtractIdFromUrl(canonical.Groups["link"].Value);
                } else
                    return EmptyParseResult();
            }
            else
                id = ExtractIdFromUrl(parseConfig.Url);

            // The options API response is matched as text for its "m3u8" value, which is the
            // master playlist URL.
            Match options = Regex.Match(RetrieveURL("http://rutube.ru/api/play/options/" + id + "/?format=json"), "\\\"m3u8\\\"\\s*:\\s*\\\"(?<url>[^\\\"]*)\\\"");
            string master_url = options.Groups["url"].Value;
            // Each variant line is an http URL containing =<width>x<height>_ ending in a line
            // break; the height becomes the link's quality, so "=1280x720_" yields 720.
            MatchCollection variants = Regex.Matches(RetrieveURL(master_url), @"(?<link>http[^""]*=(?<width>\d+)x(?<height>\d+)_[^(\n|\r|\r\n)]*)(\n|\r|\r\n)");
            List<VideoLink> links = new List<VideoLink>();
            foreach (Match m in variants)
            {
                string playlist_url = m.Groups["link"].Value;

                string variant_m3u8 = RetrieveURL(playlist_url);

                string url_prefix = playlist_url.Substring(0, playlist_url.LastIndexOf("/") + 1);

                MatchCollection segments = Regex.Matches(variant_m3u8, @"(\n|\r|\r\n)(?<link>[^\s]*\.ts)(\n|\r|\r\n)");
                List<string> urls = new List<string>();

                foreach (Match m2 in segments)
                {
                    urls.Add(url_prefix + m2.Groups["link"].Value);
                }
                
                VideoLink link = new VideoLink(urls, new FormatInfo("mp4", int.Parse(m.Groups["height"].Value), 128, false, false));
                links.Add(link);
                // In online mode one variant is enough, so the remaining variant playlists are
                // never downloaded.
                if (Online)
                    break;
            }

            string title = ExtractTitle(parseConfig.PageContent);
            string preview = ExtractPreview(parseConfig.PageContent);
            int length = ExtractLength(parseConfig.PageContent);
            // Online mode splits the links into playlist entries through VideoToPlayListVideos;
            // otherwise all variants are returned as one video.
            if (Online)
                return new PlaylistParserResult(VideoToPlayListVideos(links, title, preview, length), title, GetSource(), ExtractPreview(parseConfig.PageContent), AuthenticationNeededReason.NONE, parseConfig.Url, true, "", false);
            else
                return new VideoParseResult(null, links, GetSource(), title, length, preview, "", AuthenticationNeededReason.NONE, parseConfig.Url);
        }

        private string ExtractPreview(string input)
        {
            Match m = Regex.Match(input, @"<link\s*rel=""image_src""\s*href=""(?<image>[^""]*)""");
            if (m.Success)
                return m.Groups["image"].Value;
            // Null, not an empty string, signals that no image_src link was found.
            return null;
        }

        private int ExtractLength(string input)
        {
            // Reads og:video:duration as whole seconds; 0 when the tag is missing.
            Match m = Regex.Match(input, @"<meta\s*property\s*=\s*""og:video:duration""\s*content\s*=\s*""(?<length>\d+)""");
            if (m.Success)
                return int.Parse(m.Groups["length"].Value);
            return 0;
        }

        private string ExtractTitle(string input)
        {
            string value = FindStringBetween(input, "<title", "</title>");
            // Starting at "<title" allows attributes on the tag: for <title lang="x">Name —
            // …</title> the piece after the first '>' is "Name — …", which FixTitle reduces to
            // "Name".
            value = value.Split('>')[1];
            return FixTitle(HttpUtility.HtmlDecode(value));
        }

        private int ExtractHeight(string type)
        {
            // Splits on "i=", takes the second piece and returns the number between "x" and "_",
            // so "…i=1280x720_…" yields 720.
            return int.Parse(FindStringBetween(type.Split("i=".Split(), StringSplitOptions.RemoveEmptyEntries)[1], "x", "_"));
        }

        private string ExtractIdFromUrl(string url)
        {
            // The id is the path segment following either the embed prefix or the video prefix.
            if (url.ToLower().Contains("rutube.ru/play/embed/"))
                return FindStringBetween(url, "rutube.ru/play/embed/", "/");
            return FindStringBetween(url, "rutube.ru/video/", "/");
        }

        public override string GetSource()
        {
            return "Rutube";
        }

        public override ParseResult EmptyParseResult()
        {
            return new VideoParseResult(null, null, GetSource(), "", 0, "", "");
        }
    }
}
