using Parser.Tasks;

namespace Parser.Parsers.Base
{
    public class ParseConfig
    {
        public string Url { get; set; }

        public TaskConfig Config { get; set; }

        public string PageContent { get; set; }

        public string Referer { get; set; }

        /// <summary>
        /// How many parses this one is nested in; ParserBase stops past its limit.
        /// </summary>
        public int Depth { get; set; }

        public ParseConfig(string url, TaskConfig config)
            : this(url, config, 0)
        {
        }

        public ParseConfig(string url, TaskConfig config, int depth)
            : this(url, config, null, null, depth, null)
        {
        }

        public ParseConfig(string url, TaskConfig config, string pageContent, string referer, int depth, string lastUrl)
        {
            Url = url;
            Config = config;
            PageContent = pageContent;
            Referer = referer;
            // lastUrl is not stored.
            Depth = depth;
        }

        /// <summary>
        /// This is a shallow copy. Config is shared with the original, so changes to it show in
        /// both, while Depth and the strings are set per copy.
        /// </summary>
        public ParseConfig Clone()
        {
            return (ParseConfig)MemberwiseClone();
        }
    }
}
