using System.Collections.Generic;
using AuthenticationManager;

namespace Parser.Parsers.Base
{
    public class PlaylistParserResult : ParseResult
    {
        public List<PlaylistVideo> Videos { get; set; }

        public string Author { get; set; }

        public PlaylistParserResult(List<PlaylistVideo> videos, string title, string source, string image,
            AuthenticationNeededReason authenticationNeededReason = AuthenticationNeededReason.None, string url = "", bool isComplete = true, string author = "", bool isChannel = false)
            : base(title, source, image, authenticationNeededReason, url)
        {
            // A null list becomes an empty one, so Videos is not null after construction, though
            // the setter can still assign null.
            Videos = videos ?? new List<PlaylistVideo>();
            Author = author;
        }
    }
}
