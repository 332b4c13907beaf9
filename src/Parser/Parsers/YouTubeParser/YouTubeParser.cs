/*
 * Reads a YouTube watch page. It gets past the consent page by setting a cookie and retrying, then
 * takes the player response JSON out of the page script. From that JSON it builds one link per
 * known format, working out signatures and the "n" parameter from the page's script. Video-only
 * links are paired with the best audio-only link, and title, length, thumbnail and author come
 * from videoDetails.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using AuthenticationManager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    public class YouTubeParser : ParserBase
    {
        public YouTubeParser(AuthenticatorBase authenticator)
            : base(authenticator)
        {
        }

        public override string GetSource()
        {
            return "YouTube";
        }

        public override ParserId GetParserId()
        {
            return ParserId.YouTube;
        }

        public override bool IsUrlSupported(string Url)
        {
            // The v parameter may come after other parameters: "watch?list=L&v=abc" matches.
            return base.IsUrlSupported(Url) && Regex.IsMatch(Url, @"youtube\.com/watch\?(.*&)?v=", RegexOptions.IgnoreCase);
        }

        public override string GetId(string Url)
        {
            // The id runs to the next "&" or "#": "watch?feature=x&v=abc&t=1" gives "abc", and an
            // address without v gives "".
            return Regex.Match(Url, @"[?&]v=(?<id>[^&#]*)").Groups["id"].Value;
        }

        public override bool IsTitleSupported(string title)
        {
            // The check is case-sensitive and needs the leading space.
            return title.EndsWith(" - YouTube");
        }

        public override string FixTitle(string title)
        {
            // Drops the suffix IsTitleSupported matched: "Song - YouTube" becomes "Song".
            return title.Substring(0, title.Length - " - YouTube".Length);
        }

        /// <summary>
        /// True when the page is the consent interstitial and the authenticator was just given the
        /// cookie that passes it; false when it already holds that cookie.
        /// </summary>
        public static bool CheckCaptcha(ParseConfig parseConfig, AuthenticatorBase authenticator)
        {
            string page = parseConfig.PageContent;
            // Without an authenticator no cookie can be stored, so the page is treated as a normal
            // one.
            if (authenticator == null || !Regex.IsMatch(page, @"<form[^>]*action=""https://consent\.youtube\.com/"))
            {
                return false;
            }
            // Older interstitials carry the consent version in a hidden "v" field for a CONSENT
            // cookie; newer ones are passed by a SOCS cookie.
            Match v = Regex.Match(page, @"name=""v""\s+value=""(?<v>[^""]+)""");
            // A hidden v value of "abc" gives CONSENT=YES+abc; without it a SOCS cookie is used.
            Cookie cookie = v.Success ? new Cookie("CONSENT", "YES+" + v.Groups["v"].Value, "/", ".youtube.com") : new Cookie("SOCS", "CAI", "/", ".youtube.com");
            Cookie held = authenticator.Cookies.GetCookies(new Uri("https://www.youtube.com/"))[cookie.Name];
            // An identical cookie already held means it did not get past the page, so false stops
            // another retry.
            if (held != null && held.Value == cookie.Value)
            {
                return false;
            }
            authenticator.Cookies.Add(cookie);
            // The cookie is in the jar now, so the caller fetches the page again.
            return true;
        }

        protected override ParseResult ParserContent(ParseConfig parseConfig)
        {
            if (CheckCaptcha(parseConfig, Authenticator))
            {
                // The retry reads the same address again with the new cookie, on a clone whose
                // Depth is one lower than this call's. It cannot repeat without end, because a
                // second consent page finds the cookie held and returns false.
                ParseConfig retryConfig = parseConfig.Clone();
                retryConfig.Depth -= 1;
                return ParseUrl(retryConfig);
            }
            string page = parseConfig.PageContent;
            // The player response is a JSON object, or a JSON string holding it whose escapes are
            // undone first.
            Match m = Regex.Match(page, @"ytInitialPlayerResponse\s*=\s*(?<quoted>""?)\{");
            if (!m.Success)
            {
                // Without a player response there are no links, so an empty result is returned.
                return EmptyParseResult();
            }
            // The match ends on the "{", so the text starts at the object. Text after it is not
            // read, because JObject.Load stops at the object's end.
            string json = page.Substring(m.Index + m.Length - 1);
            // In the quoted form the JSON sits inside a string literal, so its escapes must be
            // undone before parsing.
            if (m.Groups["quoted"].Value != "")
            {
                json = UnicodeUnescaper.UnescapeJsonString(json);
            }
            JObject player = JObject.Load(new JsonTextReader(new StringReader(json)));
            List<VideoLink> links = new List<VideoLink>();
            // Visits every entry of both streamingData.formats and streamingData.adaptiveFormats;
            // a missing array just gives no entries.
            foreach (JToken format in player.SelectTokens("streamingData['formats','adaptiveFormats'][*]"))
            {
                FormatInfo formatInfo = KnownYouTubeFormats.GetFormatInfoForYouTubeItag((int)format["itag"]);
                if (formatInfo == null)
                {
                    // Itags without a known FormatInfo are left out.
                    continue;
                }
                string url = (string)format["url"];
                if (url == null)
                {
                    // Without a plain url the format has signatureCipher, a query string with s,
                    // sp and url; a missing cipher parses as empty.
                    NameValueCollection cipher = HttpUtility.ParseQueryString((string)format["signatureCipher"] ?? "");
                    string signature = null;
                    try
                    {
                        signature = VevoDecryptionUtils.decryptVevo(cipher["s"], page, this);
                    }
                    catch (Exception)
                    {
                    }
                    // A format whose signature could not be worked out, or whose decryption threw,
                    // is left out rather than failing the whole page.
                    if (signature == null)
                    {
                        continue;
                    }
                    // Cipher url "U", sp "sig" and signature "X" give "U&sig=X"; without sp the
                    // parameter is named "signature".
                    url = cipher["url"] + "&" + (cipher["sp"] ?? "signature") + "=" + signature;
                }
                // Only the value after "n=" is replaced, with the result of running it through the
                // page's script; the lookbehind leaves the name and the other parameters as they
                // were.
                url = Regex.Replace(url, "(?<=[?&]n=)[^&]*", n => JavaScriptSignatureDecryptor.DecryptSignature(n.Value, page, this));
                VideoLink link = new VideoLink(url, formatInfo);
                // The itag is kept on the link as well as its FormatInfo.
                link.Itag = (int)format["itag"];
                links.Add(link);
            }
            // Video-only formats are muxed with the audio-only format of the highest bitrate.
            VideoLink audio = null;
            foreach (VideoLink link in links)
            {
                // Height 0 marks an audio-only format. The strict ">" keeps the first of equal
                // bitrates and never picks a bitrate of 0 or below, so audio stays null when no
                // audio-only format qualifies.
                if (link.FormatInfo.Height == 0 && link.FormatInfo.AudioBitrate > (audio == null ? 0 : audio.FormatInfo.AudioBitrate))
                {
                    audio = link;
                }
            }
            foreach (VideoLink link in links)
            {
                // A bitrate of -1 marks a video-only format, which gets the chosen audio link, or
                // null when there is none.
                if (link.FormatInfo.AudioBitrate == -1)
                {
                    link.Audio = audio;
                }
            }
            // Missing videoDetails becomes an empty object, so the lookups below give null and the
            // length gives 0.
            JToken details = player["videoDetails"] ?? new JObject();
            // thumbnails[-1:] takes the last thumbnail in the list; a missing lengthSeconds gives
            // 0.
            return new VideoParseResult(null, links, GetSource(), (string)details["title"], (int?)details["lengthSeconds"] ?? 0,
                (string)details.SelectToken("thumbnail.thumbnails[-1:].url"), (string)details["author"], AuthenticationNeededReason.None, parseConfig.Url);
        }
    }
}
