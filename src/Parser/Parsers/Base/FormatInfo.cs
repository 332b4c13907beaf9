namespace Parser.Parsers.Base
{
    /// <summary>
    /// Height 0 with a positive AudioBitrate is the case YouTubeParser picks as sound for
    /// video-only formats.
    /// </summary>
    public class FormatInfo
    {
        public string Format { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        /// <summary>
        /// 0 for a format without sound that is not video-only, -1 for a video-only format.
        /// </summary>
        public int AudioBitrate { get; set; }

        public bool Is3D { get; set; }

        public bool IsHighFrameRate { get; set; }

        public FormatInfo(string format, int height, int audioBitrate, bool is3D, bool isHighFrameRate)
            : this(format, 0, height, audioBitrate, is3D, isHighFrameRate)
        {
        }

        public FormatInfo(string format, int width, int height, int audioBitrate, bool is3D, bool isHighFrameRate)
        {
            Format = format;
            Width = width;
            Height = height;
            AudioBitrate = audioBitrate;
            Is3D = is3D;
            IsHighFrameRate = isHighFrameRate;
        }
    }
}
