/*
 * Checks the YouTube parsers against small pages. WatchPage puts a watch page holding the player
 * script address and an ytInitialPlayerResponse with the given formats. Tests parse such pages
 * with ParseUrl or download through a TaskRun. The expected signature and n values come from
 * working PlayerScript's steps by hand. Search, playlist, channel and share parsers are built
 * around one YouTubeParser and fed listing pages. Some tests change GlobalConfiguration, which is
 * why the class is in the Settings collection.
 */
using System;
using System.Linq;
using System.Net;
using AuthenticationManager;
using Configuration;
using Parser;
using Parser.Parsers.Base;
using Parser.Parsers.YouTubeParser;
using Parser.Parsers.YouTubeSearch;
using Xunit;

namespace Downloader.Tests
{
    /// <summary>
    /// The YouTube parsers against small pages shaped like the site's. One class, so the tests
    /// that change the process-wide configuration never run beside the ones that read it.
    /// </summary>
    [Collection("Settings")]
    public class YouTubeTests
    {
        /// <summary>
        /// One parser with its own cookie adder, shared by every test; the other YouTube parsers
        /// are built around it.
        /// </summary>
        private readonly YouTubeParser youTube = new YouTubeParser(new CookieAdder());

        // A player script with a decipher function whose helper object reverses, splices and
        // swaps, and an n function picked from an array; s "0123456789ABCDEF" deciphers to
        // "7BA98C6543210", and the n function gives its input reversed followed by its length.
        private const string PlayerScript = "var Ab={rv:function(a){a.reverse()},\nsp:function(a,b){a.splice(0,b)},\n"
            + "sw:function(a,b){var c=a[0];a[0]=a[b%a.length];a[b%a.length]=c}};\n"
            + "if((b=c.get(\"n\"))!=null)&&(b=Nq[0](b));var Nq=[Zq];\n"
            + "Zq=function(a){return a.split(\"\").reverse().join(\"\")+a.length};\n"
            + "Xy=function(a){a=a.split(\"\");Ab.rv(a,2);Ab.sp(a,3);Ab.sw(a,5);return a.join(\"\")};\n"
            + "c.set(\"signature\",Xy(s));\n";

        /// <summary>
        /// A signatureCipher in query form: s is the scrambled signature, sp names the parameter it
        /// goes into, and url is the percent-encoded address ending at "id=", so each test appends
        /// its own id.
        /// </summary>
        private const string Cipher = "s=0123456789ABCDEF&sp=sig&url=https%3A%2F%2Frr.googlevideo.com%2Fvideoplayback%3Fid%3D";

        /// <summary>
        /// Puts a watch page whose player response holds these formats, with the player script at
        /// a path of the video's own; returns the page's address.
        /// </summary>
        private static string WatchPage(string id, string adaptiveFormats)
        {
            // Each id gets its own player script path, so each page points at its own copy of the
            // script.
            string player = "/s/player/" + id + "/player_ias.vflset/en_US/base.js";
            Web.Put("https://www.youtube.com" + player, PlayerScript);
            string url = "https://www.youtube.com/watch?v=" + id;
            Web.Put(url, "<html><head><title>Clip - YouTube</title><script>ytcfg.set({\"jsUrl\":\"" + player + "\"});</script>"
                + "</head><body><script>var ytInitialPlayerResponse = {\"streamingData\":{\"formats\":[{\"itag\":18,\"url\":\"https://rr.googlevideo.com/videoplayback?id="
                + id + "\\u0026itag=18\"}],\"adaptiveFormats\":[" + adaptiveFormats + "]},\"videoDetails\":{\"videoId\":\"" + id
                + "\",\"title\":\"Rock \\u0026 Roll\",\"lengthSeconds\":\"213\",\"author\":\"The Band\",\"thumbnail\":{\"thumbnails\":"
                + "[{\"url\":\"https://i.ytimg.com/vi/" + id + "/default.jpg\"},{\"url\":\"https://i.ytimg.com/vi/" + id
                + "/maxres.jpg\"}]}}};var meta = {};</script></body></html>");
            return url;
        }

        /// <summary>
        /// One search result in the videoRenderer shape, with id, thumbnail, title runs and a
        /// published time.
        /// </summary>
        private static string VideoRenderer(string id, string title)
        {
            return "{\"videoRenderer\":{\"videoId\":\"" + id + "\",\"thumbnail\":{\"thumbnails\":[{\"url\":\"https://i.ytimg.com/vi/" + id
                + "/hq.jpg\"}]},\"title\":{\"runs\":[{\"text\":\"" + title + "\"}]},\"publishedTimeText\":{\"simpleText\":\"1 day ago\"}}}";
        }

        /// <summary>
        /// Wraps entries in the contents array of an ytInitialData object inside a script.
        /// </summary>
        private static string ResultsPage(string items)
        {
            return "<html><body><script>var ytInitialData = {\"contents\":[" + items + "]};</script></body></html>";
        }

        /// <summary>
        /// Single throws unless exactly one link has the itag, so a missing or doubled format fails
        /// the test.
        /// </summary>
        private static VideoLink Link(ParseResult result, int itag)
        {
            return ((VideoParseResult)result).VideoLinks.Single(link => link.Itag == itag);
        }

        [Fact]
        public void VideoIsDownloadedInRangesOfTheSizeItsHeadGives()
        {
            byte[] video = TaskRun.Bytes(200000);
            // The address of format 18 on the dl11 watch page.
            Web.Put("https://rr.googlevideo.com/videoplayback?id=dl11&itag=18", video);
            var run = new TaskRun();

            run.Start(new Parser.Tasks.VideoTask(youTube, new Parser.Tasks.TaskConfig(run.Dir, "mp4"), WatchPage("dl11", ""), run.Manager, null));

            Assert.Equal("Complete " + run.Dir + "/Rock & Roll.mp4", run.WaitForEnd());
            Assert.Equal(video, System.IO.File.ReadAllBytes(run.Dir + "/Rock & Roll.mp4"));
        }

        [Fact]
        public void WatchPageGivesItsDetailsAndAKnownLinkForEachFormat()
        {
            string url = WatchPage("w1", "{\"itag\":140,\"url\":\"https://rr.googlevideo.com/videoplayback?id=w1\\u0026itag=140\"},"
                + "{\"itag\":9999,\"url\":\"https://rr.googlevideo.com/videoplayback?id=w1\\u0026itag=9999\"}");

            VideoParseResult result = (VideoParseResult)youTube.ParseUrl(new ParseConfig(url, null));

            Assert.Equal(new[] { "Rock & Roll", "213", "The Band", "https://i.ytimg.com/vi/w1/maxres.jpg", "YouTube", url },
                new[] { result.Title, result.Length.ToString(), result.Artist, result.Image, result.Source, result.Url });
            // 9999 is absent, so a format with an itag the parser doesn't know is dropped. The
            // muxed 18 comes first, then 140.
            Assert.Equal(new[] { 18, 140 }, result.VideoLinks.Select(link => link.Itag));
            Assert.Equal(new[] { "mp4", "m4a" }, result.VideoLinks.Select(link => link.FormatInfo.Format));
            Assert.Equal("https://rr.googlevideo.com/videoplayback?id=w1&itag=140", Link(result, 140).Url.Single());
        }

        [Fact]
        public void SignatureCipherIsDecipheredWithThePlayerScriptSteps()
        {
            string url = WatchPage("v2", "{\"itag\":22,\"signatureCipher\":\"" + Cipher + "v2\"}");

            ParseResult result = youTube.ParseUrl(new ParseConfig(url, null));

            // Traced by hand: reversing gives "FEDCBA9876543210" and removing the first three
            // gives "CBA9876543210". Swapping the first character with index 5 % 13 = 5 gives
            // "7BA98C6543210", appended as "sig" to the decoded url ending "id=v2".
            Assert.Equal("https://rr.googlevideo.com/videoplayback?id=v2&sig=7BA98C6543210", Link(result, 22).Url.Single());
        }

        [Fact]
        public void PlainAddressFormatIsDownloadedWhenTheFallbackIsNewerThanTheProgram()
        {
            byte[] video = TaskRun.Bytes(1000);
            Web.Put("https://rr.googlevideo.com/videoplayback?id=f3&itag=18", video);
            string url = WatchPage("f3", "{\"itag\":22,\"signatureCipher\":\"" + Cipher + "f3\"}");
            // Fallback is process-wide, so it is saved and restored in finally for later tests.
            string fallback = GlobalConfiguration.Instance.Fallback;
            // "99.0" is newer than the program, so the ciphered format 22 is passed over and the
            // plain-address format 18 must be downloaded, without any "Reconnecting" state.
            GlobalConfiguration.Instance.Fallback = "99.0";
            try
            {
                var run = new TaskRun();

                run.Start(new Parser.Tasks.VideoTask(youTube, new Parser.Tasks.TaskConfig(run.Dir, "mp4"), url, run.Manager, null));

                Assert.Equal("Complete " + run.Dir + "/Rock & Roll.mp4", run.WaitForEnd());
                Assert.Equal(video, System.IO.File.ReadAllBytes(run.Dir + "/Rock & Roll.mp4"));
                Assert.DoesNotContain("Reconnecting", run.Events);
            }
            finally
            {
                GlobalConfiguration.Instance.Fallback = fallback;
            }
        }

        [Fact]
        public void NParameterIsRewrittenByThePlayersNFunction()
        {
            string url = WatchPage("n4", "{\"itag\":22,\"url\":\"https://rr.googlevideo.com/videoplayback?id=n4\\u0026n=abcdef\\u0026x=1\"}");

            ParseResult result = youTube.ParseUrl(new ParseConfig(url, null));

            // "abcdef" reversed is "fedcba", followed by its length 6, giving "fedcba6". The other
            // parameters keep their places.
            Assert.Equal("https://rr.googlevideo.com/videoplayback?id=n4&n=fedcba6&x=1", Link(result, 22).Url.Single());
        }

        [Fact]
        public void VideoOnlyFormatGetsTheBestAudioFromAResponseGivenAsAnEscapedString()
        {
            string url = "https://www.youtube.com/watch?v=a5";
            Web.Put(url, "<script>var ytInitialPlayerResponse = \"{\\\"streamingData\\\":{\\\"adaptiveFormats\\\":["
                + "{\\\"itag\\\":137,\\\"url\\\":\\\"https:\\/\\/rr.googlevideo.com\\/v?itag=137\\\"},{\\\"itag\\\":139,\\\"url\\\":\\\"https:\\/\\/rr.googlevideo.com\\/v?itag=139\\\"},"
                + "{\\\"itag\\\":251,\\\"url\\\":\\\"https:\\/\\/rr.googlevideo.com\\/v?itag=251\\\"},{\\\"itag\\\":140,\\\"url\\\":\\\"https:\\/\\/rr.googlevideo.com\\/v?itag=140\\\"}]},"
                + "\\\"videoDetails\\\":{\\\"title\\\":\\\"Caf\\u00e9\\\",\\\"shortDescription\\\":\\\"Saved in C:\\\\\\\\users\\\"}}\";</script>");

            VideoParseResult result = (VideoParseResult)youTube.ParseUrl(new ParseConfig(url, null));

            Assert.Equal("Café", result.Title);
            // The video-only 137 gets format 251 as its audio, the very same object, picked over
            // 140; the audio format 140 gets none.
            Assert.Same(Link(result, 251), Link(result, 137).Audio);
            Assert.Null(Link(result, 140).Audio);
        }

        [Fact]
        public void ShareLinkGivesTheSharedVideo()
        {
            string url = WatchPage("sh6", "");
            // Puts the watch page address under the short link's ".redirect" entry; the shared
            // page names that short link as its shortlink.
            Web.Put("https://youtu.be/sh6.redirect", url);
            Web.Put("https://www.youtube.com/shared?ci=sh6ci", "<html><head><link rel=\"shortlink\" href=\"https://youtu.be/sh6\"></head></html>");

            // YouTubeShare goes from the shared page through the short link to the watch page,
            // parsed by youTube.
            VideoParseResult result = (VideoParseResult)new YouTubeShare(null, youTube).ParseUrl(new ParseConfig("https://www.youtube.com/shared?ci=sh6ci", null));

            Assert.Equal("Rock & Roll", result.Title);
            Assert.Equal("https://rr.googlevideo.com/videoplayback?id=sh6&itag=18", Link(result, 18).Url.Single());
        }

        [Fact]
        public void ShortAndEmbedLinksGiveTheirWatchPagesVideo()
        {
            WatchPage("ln7", "");
            YouTubeLinkParser parser = new YouTubeLinkParser(null, youTube);

            foreach (string url in new[] { "https://youtu.be/ln7", "https://www.youtube.com/embed/ln7?start=3" })
            {
                // Both the youtu.be form and an embed with ?start=3 must come out as the plain
                // watch address.
                ParseResult result = parser.ParseUrl(new ParseConfig(url, null));

                Assert.Equal("https://www.youtube.com/watch?v=ln7", result.Url);
                Assert.Equal("https://rr.googlevideo.com/videoplayback?id=ln7&itag=18", Link(result, 18).Url.Single());
            }
        }

        [Fact]
        public void SearchByAddressAndByWordsListsTheResultsOfBothPageLayouts()
        {
            Web.Put("https://www.youtube.com/results?search_query=new+layout", ResultsPage(VideoRenderer("sr1", "First") + "," + VideoRenderer("sr2", "Second")));
            Web.Put("https://www.youtube.com/results?search_query=old+layout", "<html><body><ol id=\"item-section-1\" class=\"item-section\"><li><div>"
                + "<a href=\"/watch?v=old1\" class=\"yt-uix-tile-link\">Old &amp; One</a><span class=\"video-time\">3:05</span>"
                + "<a href=\"/user/someone\">Someone</a></div></li></ol></body></html>");
            // The search parser gets the video parser and a playlist parser, which artist cards
            // need.
            YouTubeSearchResultParser parser = new YouTubeSearchResultParser(null, youTube, new YoutubePlaylistParser(null, youTube));

            // The request must reach the page put without sp=x, since only that results page
            // exists.
            PlaylistParserResult byAddress = (PlaylistParserResult)parser.ParseUrl(new ParseConfig("https://www.youtube.com/results?search_query=new+layout&sp=x", null));
            // The words become results?search_query=old+layout, the page put above.
            PlaylistParserResult byWords = (PlaylistParserResult)parser.ParseUrl(new ParseConfig("old layout", null));

            Assert.Equal(new[] { "First", "Second" }, byAddress.Videos.Select(video => video.Title));
            Assert.Equal("https://www.youtube.com/watch?v=sr2", byAddress.Videos[1].VideoUrl);
            // The listing's image is the first result's thumbnail.
            Assert.Equal("https://i.ytimg.com/vi/sr1/hq.jpg", byAddress.Image);
            PlaylistVideo old = byWords.Videos.Single();
            // In the old HTML layout, the title link, video-time and author link are read, with
            // &amp; decoded. The listing's title is the search words.
            Assert.Equal(new[] { "old layout", "Old & One", "https://www.youtube.com/watch?v=old1", "3:05", "Someone" },
                new[] { byWords.Title, old.Title, old.VideoUrl, old.Length, old.Author });
        }

        [Fact]
        public void ArtistCardInSearchResultsGivesTheArtistsPlaylist()
        {
            // The artist card's playlistId leads to the playlist page. The plain video after the
            // card is not listed.
            Web.Put("https://www.youtube.com/results?search_query=card+artist", ResultsPage("{\"artistWatchCardRenderer\":{\"title\":{\"simpleText\":\"Artist\"},"
                + "\"navigationEndpoint\":{\"watchEndpoint\":{\"videoId\":\"pl1\",\"playlistId\":\"PLcard9\"}}}}," + VideoRenderer("other", "Other")));
            Web.Put("https://www.youtube.com/playlist?list=PLcard9", "<html><head><meta property=\"og:title\" content=\"Artist Mix\"></head><body><script>var ytInitialData = "
                + "{\"contents\":[{\"playlistVideoRenderer\":{\"videoId\":\"pl1\",\"title\":{\"runs\":[{\"text\":\"Track One\"}]},\"index\":{\"simpleText\":\"1\"}}},"
                + "{\"playlistVideoRenderer\":{\"videoId\":\"pl2\",\"title\":{\"runs\":[{\"text\":\"Track Two\"}]},\"index\":{\"simpleText\":\"2\"}}}]};</script></body></html>");

            PlaylistParserResult result = (PlaylistParserResult)new YouTubeSearchResultParser(null, youTube, new YoutubePlaylistParser(null, youTube))
                .ParseUrl(new ParseConfig("card artist", null));

            // The title comes from the playlist page's og:title, and the videos from its
            // playlistVideoRenderer entries in index order.
            Assert.Equal("Artist Mix", result.Title);
            Assert.Equal(new[] { "https://www.youtube.com/watch?v=pl1", "https://www.youtube.com/watch?v=pl2" }, result.Videos.Select(video => video.VideoUrl));
            Assert.Equal(new[] { "Track One", "Track Two" }, result.Videos.Select(video => video.Title));
        }

        [Fact]
        public void ChannelPageListsItsVideos()
        {
            // The entry is nested in a richItemRenderer's content; the title comes from og:title.
            Web.Put("https://www.youtube.com/@chan10", "<meta property=\"og:title\" content=\"The Channel\">"
                + ResultsPage("{\"richItemRenderer\":{\"content\":" + VideoRenderer("ch1", "Upload") + "}}"));

            PlaylistParserResult result = (PlaylistParserResult)new YouTubeUserParser(null).ParseUrl(new ParseConfig("https://www.youtube.com/@chan10", null));

            Assert.Equal("The Channel", result.Title);
            Assert.Equal("https://www.youtube.com/watch?v=ch1", result.Videos.Single().VideoUrl);
        }

        [Fact]
        public void DownloadByNameParsesTheFirstHitAsAVideo()
        {
            WatchPage("dbn1", "");
            Web.Put("https://www.youtube.com/results?search_query=by+name+song", ResultsPage(VideoRenderer("dbn1", "Hit") + "," + VideoRenderer("dbn2", "Miss")));

            // dbn1, the first of two hits, must be parsed as a video; dbn2 is ignored.
            VideoParseResult result = (VideoParseResult)new DownloadByNameParser(null, youTube).ParseUrl(new ParseConfig("by name song", null));

            Assert.Equal("https://www.youtube.com/watch?v=dbn1", result.Url);
            Assert.Equal("https://rr.googlevideo.com/videoplayback?id=dbn1&itag=18", Link(result, 18).Url.Single());
        }

        [Fact]
        public void ConsentInterstitialIsPassedOnceByItsCookie()
        {
            // CheckCaptcha adds its cookie through this authenticator.
            AuthenticatorBase authenticator = new CookieAdder();
            ParseConfig consent = new ParseConfig("https://www.youtube.com/watch?v=c11", null, "<html><form action=\"https://consent.youtube.com/save\" method=\"POST\">"
                + "<input type=\"hidden\" name=\"v\" value=\"cb.20240101-00-p0.en+FX+123\"><button>Accept all</button></form></html>", null, 0, null);

            // A page that already holds the player response is not an interstitial.
            Assert.False(YouTubeParser.CheckCaptcha(new ParseConfig("", null, "<html>var ytInitialPlayerResponse = {};</html>", null, 0, null), authenticator));
            Assert.True(YouTubeParser.CheckCaptcha(consent, authenticator));
            // The CONSENT cookie is "YES+" followed by the hidden input v's value.
            Assert.Equal("YES+cb.20240101-00-p0.en+FX+123", authenticator.Cookies.GetCookies(new Uri("https://www.youtube.com/watch"))["CONSENT"].Value);
            // A second call with the same page returns false once the cookie exists.
            Assert.False(YouTubeParser.CheckCaptcha(consent, authenticator));
        }

        [Fact]
        public void EachYouTubeParserTakesOnlyItsOwnAddressesInTheManagersOrder()
        {
            // The same order as the manager's. FindIndex gives the first parser that takes each
            // address.
            ParserBase[] parsers = { new YoutubePlaylistParser(null, youTube), new YouTubeLinkParser(null, youTube), youTube, new YouTubeShare(null, youTube), new YouTubeUserParser(null) };
            string[] urls = { "https://www.youtube.com/playlist?list=PL1", "https://www.youtube.com/shorts/abc", "https://m.youtube.com/watch?feature=share&v=abc",
                "https://www.youtube.com/shared?ci=x", "https://www.youtube.com/channel/UC1", "https://www.youtube.com/feed/trending" };

            // Each address must be taken by the parser at its own index, including a mobile watch
            // address with feature before v. The trending feed matches none and gives -1.
            Assert.Equal(new[] { 0, 1, 2, 3, 4, -1 }, urls.Select(url => Array.FindIndex(parsers, parser => parser.IsUrlSupported(url))));
        }

        [Fact]
        public void IsNewerVersionComparesDottedVersionsNumerically()
        {
            Assert.True(Utils.IsNewerVersion("1.9", "1.10"));
            Assert.True(Utils.IsNewerVersion("1.0.0.0", "2"));
            Assert.False(Utils.IsNewerVersion("1.10", "1.9"));
            // A trailing ".0" doesn't make a version newer: "1.0.0" is not newer than "1.0".
            Assert.False(Utils.IsNewerVersion("1.0", "1.0.0"));
        }
    }
}
