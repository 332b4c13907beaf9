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
            Web.Put("http://www.redtube.com/1234", "<html><head><title>A clip | RedTube</title>"
                + "<meta property=\"og:image\" content=\"//img.redtube.com/1234.jpg\" /></head>"
                + "<script>var v = \"quality_480p=https%3A%2F%2Fcdn.redtube.com%2F480.mp4&quality_720p=https%3A%2F%2Fcdn.redtube.com%2F720.mp4&\";</script></html>");

            var result = (VideoParseResult)new RedTubeParser(null).ParseUrl(new ParseConfig("http://embed.redtube.com/?id=1234", null));

            Assert.Equal("A clip", result.Title);
            Assert.Equal("http://img.redtube.com/1234.jpg", result.Image);
            Assert.Equal(new[] { "480:https://cdn.redtube.com/480.mp4", "720:https://cdn.redtube.com/720.mp4" },
                result.VideoLinks.Select(l => l.FormatInfo.Height + ":" + l.Url[0]));
        }
    }
}
