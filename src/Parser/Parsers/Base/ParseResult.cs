using AuthenticationManager;

namespace Parser.Parsers.Base
{
    /// <summary>
    /// This is the base of video and playlist results. Url is the parsed address, and both
    /// subclasses default it to an empty string.
    /// </summary>
    public abstract class ParseResult
    {
        public string Title { get; set; }

        public string Source { get; set; }

        public string Image { get; set; }

        public string Url { get; set; }

        public AuthenticationNeededReason AuthenticationNeededReason { get; set; }

        protected ParseResult(string title, string source, string image, AuthenticationNeededReason authenticationNeededReason, string url)
        {
            Title = title;
            Source = source;
            Image = image;
            AuthenticationNeededReason = authenticationNeededReason;
            Url = url;
        }
    }
}
