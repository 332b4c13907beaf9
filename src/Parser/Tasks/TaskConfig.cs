namespace Parser.Tasks
{
    public class TaskConfig
    {
        /// <summary>
        /// The folder the file is saved in.
        /// </summary>
        public string Dir { get; set; }

        /// <summary>
        /// The wanted file format, such as "mp4" or "mp3".
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Put before the title in the file's name.
        /// </summary>
        public string Prefix { get; set; } = "";

        public TaskConfig(string dir, string format)
        {
            Dir = dir;
            Format = format;
        }
    }
}
