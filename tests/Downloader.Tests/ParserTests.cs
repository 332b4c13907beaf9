/*
 * Checks the RedTube, Rutube and SoundCloud parsers one at a time against pages put in advance
 * with Web.Put. Each parser is built with a null argument and run through ParseUrl with a
 * ParseConfig. Each test lays out the chain of addresses the parser is expected to follow, from
 * page to API reply to playlist, then checks title, length, image and links. PutRutubeVideo is
 * shared with ParserManagerTests, and the SoundCloud script helpers are shared by the three
 * SoundCloud tests.
 */
using System.Linq;
using AuthenticationManager;
using Parser.Parsers;
using Parser.Parsers.Base;
using Xunit;

namespace Downloader.Tests
{
    public class ParserTests
    {
        [Fact]
        public void RedTubePageGivesLinksTitleAndThumbnail()
        {
            // The page is put under the watch address, while the parse starts from the embed
            // address with ?id=1234, so the parser is expected to reach the one from the id in the
            // other.
            Web.Put("http://www.redtube.com/1234", "<html><head><title>A clip | RedTube</title>"
                + "<meta property=\"og:image\" content=\"//img.redtube.com/1234.jpg\" /></head>"
                + "<script>var v = \"quality_480p=https%3A%2F%2Fcdn.redtube.com%2F480.mp4&quality_720p=https%3A%2F%2Fcdn.redtube.com%2F720.mp4&\";</script></html>");

            var result = (VideoParseResult)new RedTubeParser(null).ParseUrl(new ParseConfig("http://embed.redtube.com/?id=1234", null));

            // The " | RedTube" tail leaves the title, and the scheme-less og:image gets http. Each
            // quality_NNNp value is URL-decoded into a link of height NNN, in page order.
            Assert.Equal("A clip", result.Title);
            Assert.Equal("http://img.redtube.com/1234.jpg", result.Image);
            Assert.Equal(new[] { "480:https://cdn.redtube.com/480.mp4", "720:https://cdn.redtube.com/720.mp4" },
                result.VideoLinks.Select(l => l.FormatInfo.Height + ":" + l.Url[0]));
        }

        /// <summary>
        /// Puts one Rutube video as a chain: the watch page (title, image_src, duration 95 s), the
        /// play-options JSON naming a master m3u8, the master with a 360 and a 720 variant, and
        /// each variant with two segment files given relative to it.
        /// </summary>
        internal static void PutRutubeVideo(string id)
        {
            Web.Put("http://rutube.ru/video/" + id + "/", "<html><head><title>Clip " + id + " — смотреть онлайн видео, бесплатно</title>"
                + "<link rel=\"image_src\" href=\"http://pic.rutube.ru/" + id + ".jpg\"><meta property=\"og:video:duration\" content=\"95\"></head></html>");
            Web.Put("http://rutube.ru/api/play/options/" + id + "/?format=json", "{\"video_balancer\": {\"m3u8\": \"http://bl.rutube.ru/route/" + id + ".m3u8\"}}");
            Web.Put("http://bl.rutube.ru/route/" + id + ".m3u8", "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1,CODECS=\"avc1\"\nhttp://river.rutube.ru/hls/" + id + "/360.m3u8?i=640x360_1000\n"
                + "#EXT-X-STREAM-INF:BANDWIDTH=2,CODECS=\"avc1\"\nhttp://river.rutube.ru/hls/" + id + "/720.m3u8?i=1280x720_3000\n");
            foreach (string height in new[] { "360", "720" })
            {
                Web.Put("http://river.rutube.ru/hls/" + id + "/" + height + ".m3u8?i=" + (height == "360" ? "640x360_1000" : "1280x720_3000"),
                    "#EXTM3U\n#EXTINF:10,\nseg-" + height + "-1.ts\n#EXTINF:10,\nseg-" + height + "-2.ts\n");
            }
        }

        [Fact]
        public void RutubeWatchAndEmbedPagesGiveSegmentListsByHeight()
        {
            PutRutubeVideo("abc1");
            Web.Put("http://rutube.ru/play/embed/abc1", "<html><link rel=\"canonical\" href=\"http://rutube.ru/video/abc1/\" /></html>");

            // The embed page points to the watch page only by its canonical link, yet both
            // addresses must give the same result.
            foreach (string url in new[] { "http://rutube.ru/video/abc1/", "http://rutube.ru/play/embed/abc1" })
            {
                var result = (VideoParseResult)new RutubeParser(null).ParseUrl(new ParseConfig(url, null));

                Assert.Equal("Clip abc1", result.Title);
                Assert.Equal(95, result.Length);
                Assert.Equal("http://pic.rutube.ru/abc1.jpg", result.Image);
                Assert.Equal(new[] { 360, 720 }, result.VideoLinks.Select(l => l.FormatInfo.Height));
                // The second link is the 720 variant, its relative segments resolved against the
                // variant's folder.
                Assert.Equal(new[] { "http://river.rutube.ru/hls/abc1/seg-720-1.ts", "http://river.rutube.ru/hls/abc1/seg-720-2.ts" }, result.VideoLinks[1].Url);
            }
        }

        /// <summary>
        /// Only the second script holds a client_id, Tok3n, which every later API address in these
        /// tests carries.
        /// </summary>
        private const string SoundCloudScripts = "<script crossorigin src=\"https://a-v2.sndcdn.com/assets/0-1.js\"></script>"
            + "<script crossorigin src=\"https://a-v2.sndcdn.com/assets/app-2.js\">";

        private static void PutSoundCloudScripts()
        {
            Web.Put("https://a-v2.sndcdn.com/assets/0-1.js", "var a=1;");
            Web.Put("https://a-v2.sndcdn.com/assets/app-2.js", "fetch(\"/x?client_id=Tok3n&y\")");
        }

        [Fact]
        public void SoundCloudTrackGivesProgressiveAndHlsLinks()
        {
            PutSoundCloudScripts();
            const string media = "https://api-v2.soundcloud.com/media/soundcloud:tracks:77/";
            // The hydration data lists two transcodings, progressive first and hls second, which
            // become VideoLinks[0] and [1].
            Web.Put("https://soundcloud.com/artist/song", "<html>" + SoundCloudScripts + "<script>window.__sc_hydration = [{\"data\":{\"media\":{\"transcodings\":["
                + "{\"url\":\"" + media + "p/stream/progressive\",\"format\":{\"protocol\":\"progressive\"}},"
                + "{\"url\":\"" + media + "h/stream/hls\",\"format\":{\"protocol\":\"hls\"}}]}}}];</script></html>");
            // The page address sits in the resolve address escaped in lower-case hex. The title in
            // the JSON holds escaped quotes.
            Web.Put("https://api-v2.soundcloud.com/resolve?url=https%3a%2f%2fsoundcloud.com%2fartist%2fsong&client_id=Tok3n",
                "{\"artwork_url\":\"https://i1.sndcdn.com/77.jpg\",\"duration\":215000,\"id\":77,\"title\":\"The \\\"Artist\\\" - Song\"}");
            Web.Put(media + "p/stream/progressive?client_id=Tok3n", "{\"url\":\"https://cf-media.sndcdn.com/77.mp3\"}");
            Web.Put(media + "h/stream/hls?client_id=Tok3n", "{\"url\":\"https://cf-hls-media.sndcdn.com/playlist/77.m3u8\"}");
            Web.Put("https://cf-hls-media.sndcdn.com/playlist/77.m3u8", "#EXTM3U\n#EXTINF:10,\nhttps://cf-hls-media.sndcdn.com/media/0/77.mp3\n#EXTINF:10,\nhttps://cf-hls-media.sndcdn.com/media/1/77.mp3\n");

            var result = (VideoParseResult)new SoundCloudParser(null).ParseUrl(new ParseConfig("https://soundcloud.com/artist/song", null));

            // The artist is the title's part before " - ", and 215000 ms read as 215 s.
            Assert.Equal("The \"Artist\" - Song", result.Title);
            Assert.Equal("The \"Artist\"", result.Artist);
            Assert.Equal(215, result.Length);
            Assert.Equal("https://i1.sndcdn.com/77.jpg", result.Image);
            Assert.Equal(new[] { "https://cf-media.sndcdn.com/77.mp3" }, result.VideoLinks[0].Url);
            Assert.Equal(new[] { "https://cf-hls-media.sndcdn.com/media/0/77.mp3", "https://cf-hls-media.sndcdn.com/media/1/77.mp3" }, result.VideoLinks[1].Url);
            Assert.Equal("mp3", result.VideoLinks[1].FormatInfo.Format);
        }

        [Fact]
        public void SoundCloudPrivateTrackNeedsAuthentication()
        {
            PutSoundCloudScripts();
            // The page has the scripts but no hydration data, and no resolve reply is put, so the
            // parser reports that authentication is needed.
            Web.Put("https://soundcloud.com/artist/secret", "<html>" + SoundCloudScripts + "</html>");

            var result = new SoundCloudParser(null).ParseUrl(new ParseConfig("https://soundcloud.com/artist/secret", null));

            Assert.Equal(AuthenticationNeededReason.PRIVATE_SOUNDCLOUD, result.AuthenticationNeededReason);
        }

        [Fact]
        public void SoundCloudUserPageListsTracksFromTheStreamAndElseFromTheLinks()
        {
            PutSoundCloudScripts();
            // Every user stream request is expected to carry this query; only the user id taken
            // from the page's users urn changes, 42 and 43 here.
            const string stream = "?client_id=Tok3n&limit=10000&offset=0&linked_partitioning=1&app_version=1501758712";
            Web.Put("https://soundcloud.com/singer", "<html><head><title>Singer | SoundCloud</title></head>" + SoundCloudScripts
                + "<script>{\"urn\":\"soundcloud://users:42\"}</script></html>");
            // Of the two stream items, the first is a playlist with no track and is skipped; the
            // track gives the single song, its author from publisher_metadata.
            Web.Put("https://api-v2.soundcloud.com/stream/users/42" + stream, "{\"collection\":[{\"type\":\"playlist\"},{\"track\":{\"title\":\"Song\","
                + "\"permalink_url\":\"https://soundcloud.com/singer/song\",\"duration\":215000,\"artwork_url\":\"https://i1.sndcdn.com/s.jpg\",\"publisher_metadata\":{\"artist\":\"Singer\"}}}]}");
            Web.Put("https://soundcloud.com/quiet", "<html><head><title>Quiet | SoundCloud</title><meta property=\"og:image\" content=\"https://i1.sndcdn.com/q.jpg\"></head>"
                + SoundCloudScripts + "<script>{\"urn\":\"soundcloud://users:43\"}</script><a itemprop=\"url\" href=\"/quiet/first\">First</a><a href=\"/other/x\">X</a></html>");
            Web.Put("https://api-v2.soundcloud.com/stream/users/43" + stream, "{\"collection\":[]}");
            var parser = new SoundCloudPlaylistParser(null, new SoundCloudParser(null));

            // The pages are put only under soundcloud.com, so the m. host is expected to map
            // there.
            var streamed = (PlaylistParserResult)parser.ParseUrl(new ParseConfig("https://m.soundcloud.com/singer", null));
            var linked = (PlaylistParserResult)parser.ParseUrl(new ParseConfig("https://soundcloud.com/quiet", null));

            Assert.Equal("Singer", streamed.Title);
            var song = Assert.Single(streamed.Videos);
            // 215000 ms, that is 215 s, read as 3:35, and the title drops " | SoundCloud".
            Assert.Equal(new[] { "Song", "https://soundcloud.com/singer/song", "3:35", "Singer" }, new[] { song.Title, song.VideoUrl, song.Length, song.Author });
            // With an empty stream the list comes from the page's itemprop=url links. The plain
            // link to /other/x is not listed, and the item takes the page's og:image.
            var first = Assert.Single(linked.Videos);
            Assert.Equal(new[] { "First", "https://soundcloud.com/quiet/first", "https://i1.sndcdn.com/q.jpg" }, new[] { first.Title, first.VideoUrl, first.Image });
        }
    }
}
