namespace Parser.Parsers.Base
{
    public class PlaylistVideo
    {
        public string Title { get; set; }

        public string VideoUrl { get; set; }

        /// <summary>
        /// Length is text in whatever form the parser gave, unlike the int Length of
        /// VideoParseResult.
        /// </summary>
        public string Length { get; set; }

        public string Image { get; set; }

        public string Author { get; set; }

        public PlaylistVideo(string title, string url, string length, string image, string author)
        {
            Title = title;
            VideoUrl = url;
            Length = length;
            Image = image;
            Author = author;
        }
    }
}
