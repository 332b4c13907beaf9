/*
 * Checks how ParserManager picks a parser for an address and repairs typed addresses, and how the
 * chosen parsers read pages put in advance with Web.Put. NewManager builds a fresh manager for
 * each case, and Parse resolves a parser for an address and runs it with a ParseConfig. Most tests
 * put page text under the addresses a parser is expected to request, parse, then check the
 * result's fields. One test switches the static ParserBase.Online flag and restores it afterwards.
 */
using System;
using System.IO;
using AuthenticationManager;
using Parser;
using Parser.Parsers;
using Parser.Parsers.Base;
using Parser.Parsers.YouTubeSearch;
using Xunit;

namespace Downloader.Tests
{
    /// <summary>
    /// xUnit keeps this class from running at the same time as other classes of the Settings
    /// collection. That matters because OnlineModePrefersListParsers changes the static
    /// ParserBase.Online.
    /// </summary>
    [Collection("Settings")]
    public class ParserManagerTests
    {
        /// <summary>
        /// The manager is handed ParserBase.Online when built, so a test that needs online mode
        /// sets the flag before calling this.
        /// </summary>
        private static ParserManager NewManager()
        {
            return new ParserManager(new CookieAdder(), null, null, null, null, null, null, ParserBase.Online);
        }

        private static ParseResult Parse(ParserManager manager, string url)
        {
            return manager.GetParserForUrl(url).ParseUrl(new ParseConfig(url, null));
        }

        /// <summary>
        /// Only the chosen parser type is checked, and no page is fetched. Close addresses must
        /// part: a Vine video (/v/) from a user (/u/), a Facebook video from a page's video list,
        /// and an Instagram user from their stories and from one story item. An address of no known
        /// site falls to DefaultParser.
        /// </summary>
        [Theory]
        [InlineData("https://rutube.ru/video/0123abcd/", typeof(RutubeParser))]
        [InlineData("https://rutube.ru/play/embed/0123abcd", typeof(RutubeParser))]
        [InlineData("https://www.dailymotion.com/embed/video/x7", typeof(EmbeddedParser))]
        [InlineData("https://www.redtube.com/123456", typeof(RedTubeParser))]
        [InlineData("https://vine.co/v/eXaMpLe", typeof(VineParser))]
        [InlineData("https://vine.co/u/12345", typeof(VineUserParser))]
        [InlineData("https://www.facebook.com/someone/videos/1234567/", typeof(FacebookParser))]
        [InlineData("https://www.facebook.com/someone/videos/", typeof(FacebookPagesParser))]
        [InlineData("https://www.instagram.com/someone/", typeof(InstagramUserParser))]
        [InlineData("https://www.instagram.com/stories/someone/", typeof(InstagramStoryParser))]
        [InlineData("https://www.instagram.com/stories/someone/3141", typeof(InstagramParser))]
        [InlineData("https://www.example.org/some/page.html", typeof(DefaultParser))]
        public void EachAddressReachesItsParser(string url, Type parser)
        {
            Assert.IsType(parser, NewManager().GetParserForUrl(url));
        }

        /// <summary>
        /// A scheme cut at its start is rebuilt (ttp to http, tps to https), and a missing one
        /// becomes http. An address is also picked out of surrounding text, quoted or not.
        /// </summary>
        [Theory]
        [InlineData("ttp://vine.co/v/a", "http://vine.co/v/a")]
        [InlineData("tps://vine.co/v/a", "https://vine.co/v/a")]
        [InlineData("vine.co/v/a", "http://vine.co/v/a")]
        [InlineData("look at \"http://vine.co/v/a\" here", "http://vine.co/v/a")]
        [InlineData("look at http://vine.co/v/a here", "http://vine.co/v/a")]
        public void FixUrlRepairsAddresses(string text, string url)
        {
            Assert.Equal(url, ParserManager.FixUrl(text));
        }

        [Fact]
        public void PlainWordsReachTheSearchParserHandedInAndGiveItsList()
        {
            // The search address carries the words with the space as '+'. The page holds one
            // videoRenderer, whose videoId fc1 becomes the watch address.
            Web.Put("https://www.youtube.com/results?search_query=funny+cats", "<script>var d = {\"videoRenderer\":{\"videoId\":\"fc1\",\"title\":{\"runs\":[{\"text\":\"Cat\"}]}}};</script>");
            ParserManager manager = NewManager();
            YouTubeSearchResultParser search = manager.GetYouTubeSearchResultParser();
            // Words that are no address go to the search parser passed in, and that very instance
            // comes back.
            ParserBase parser = manager.GetParserForUrl("funny cats", search);
            Assert.Same(search, parser);
            PlaylistVideo video = Assert.Single(((PlaylistParserResult)parser.ParseUrl(new ParseConfig("funny cats", null))).Videos);
            Assert.Equal("https://www.youtube.com/watch?v=fc1", video.VideoUrl);
        }

        [Fact]
        public void OnlineModePrefersListParsers()
        {
            // The redirect target is put under the address with .redirect appended, matching
            // StandIn's rule that a missing file with a .redirect sibling answers 302 to that
            // file's text.
            Web.Put("http://t.co/tweet.redirect", "http://twitter.com/someone/status/77");
            Web.Put("http://twitter.com/someone/status/77", "<meta property=\"og:video\" content=\"http://video.twimg.com/77.mp4\">");
            // The flag is static, so its value is saved here and put back in the finally block,
            // whatever the asserts do.
            bool online = ParserBase.Online;
            try
            {
                ParserBase.Online = true;
                ParserManager manager = NewManager();
                // Rutube reads a list of its first variant in online mode; the single-item parsers
                // come only after the lists.
                ParserTests.PutRutubeVideo("onl2");
                PlaylistVideo video = Assert.Single(((PlaylistParserResult)Parse(manager, "http://rutube.ru/video/onl2/")).Videos);
                // The single item is the 360 variant: its first segment is the address, the title
                // drops the site's suffix, and 95 seconds read as 1:35.
                Assert.Equal(new[] { "Clip onl2", "http://river.rutube.ru/hls/onl2/seg-360-1.ts", "1:35" }, new[] { video.Title, video.VideoUrl, video.Length });
                Assert.IsType<VineParser>(manager.GetParserForUrl("https://vine.co/v/eXaMpLe"));
                Assert.IsType<FC2OnlineParser>(manager.GetParserForUrl("https://video.fc2.com/content/20200101abc"));
                // Only online mode has the t.co parser, which follows the link to the tweet.
                VideoParseResult result = (VideoParseResult)Parse(manager, "http://t.co/tweet");
                Assert.Equal("Twitter", result.Source);
                Assert.Equal("http://video.twimg.com/77.mp4", result.VideoLinks[0].Url[0]);
            }
            finally
            {
                ParserBase.Online = online;
            }
        }

        [Fact]
        public void DefaultParserHandsAnEmbeddedPlayerToItsParser()
        {
            // The iframe address has no scheme; completed with the page's http, it is where the
            // player page is put, and the result comes from the Vimeo parser.
            Web.Put("http://blog.example.org/post/1", "<p>Look:</p><iframe width=\"640\" src=\"//player.vimeo.com/video/42\"></iframe>");
            Web.Put("http://player.vimeo.com/video/42", "<meta property=\"og:title\" content=\"Clip 42\"><meta property=\"og:video\" content=\"http://vod.example.net/42.mp4\">");
            VideoParseResult result = (VideoParseResult)Parse(NewManager(), "http://blog.example.org/post/1");
            Assert.Equal("Vimeo", result.Source);
            Assert.Equal("Clip 42", result.Title);
            Assert.Equal("http://vod.example.net/42.mp4", Assert.Single(result.VideoLinks).Url[0]);
        }

        [Fact]
        public void DefaultParserReadsAPageWithoutAKnownPlayerItself()
        {
            // The frame is of no known site: it is not followed.
            Web.Put("http://home.example.org/clip", "<title>Home clip</title><iframe src=\"http://ads.example.org/frame\"></iframe><video src=\"/media/clip.webm\"></video>");
            // The relative video address is resolved against the page's host, and the format
            // matches the .webm extension. Source stays Default since the frame was not followed.
            VideoParseResult result = (VideoParseResult)Parse(NewManager(), "http://home.example.org/clip");
            Assert.Equal("Default", result.Source);
            Assert.Equal("Home clip", result.Title);
            VideoLink link = Assert.Single(result.VideoLinks);
            Assert.Equal("http://home.example.org/media/clip.webm", link.Url[0]);
            Assert.Equal("webm", link.FormatInfo.Format);
        }

        [Theory]
        [InlineData("http://vine.co/u/someone", "http://vine.co/v/one", "One")]
        [InlineData("http://www.dailymotion.com/search/cats", "http://www.dailymotion.com/video/x2", "Two")]
        public void ListParserListsItsItems(string url, string item, string title)
        {
            // One page serves both lists. The Vine list keeps only /v/ links, the Dailymotion list
            // only /video/ links, and /about is in neither. The repeated /v/one is listed once
            // under its first text, and the <b> around Two is stripped from the title.
            Web.Put(url, "<a href=\"/v/one\">One</a> <a href=\"/video/x2\"><b>Two</b></a> <a href=\"/about\">About</a> <a href=\"/v/one\">again</a>");
            PlaylistParserResult result = Assert.IsType<PlaylistParserResult>(Parse(NewManager(), url));
            PlaylistVideo video = Assert.Single(result.Videos);
            Assert.Equal(item, video.VideoUrl);
            Assert.Equal(title, video.Title);
        }

        [Fact]
        public void ConversionParserGivesALocalFileAsOneFileLink()
        {
            // A fresh folder under the temp path keeps the file name from clashing between runs.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "My song.ogg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "not really audio");
            ConversionParser parser = new ConversionParser();
            Assert.False(parser.IsUrlSupported(path + ".gone"));
            Assert.True(parser.IsUrlSupported(path));
            VideoParseResult result = (VideoParseResult)parser.ParseUrl(new ParseConfig(path, null));
            // The title is the file name without extension, the link is the path behind "file:",
            // and the format is the extension.
            Assert.Equal("My song", result.Title);
            VideoLink link = Assert.Single(result.VideoLinks);
            Assert.Equal("file:" + path, Assert.Single(link.Url));
            Assert.Equal("ogg", link.FormatInfo.Format);
        }
    }
}
