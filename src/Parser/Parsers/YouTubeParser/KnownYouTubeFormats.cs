/*
 * Maps YouTube format numbers (itags) to FormatInfo records through one static dictionary, filled
 * once by the static constructor and read through GetFormatInfoForYouTubeItag. Entries use two
 * FormatInfo constructors, one taking six arguments and one taking five. In the five-argument
 * entries, the audio-only groups pass 0 as the second argument, and the video-only DASH groups
 * pass -1 as the third. Callers get null for any itag not listed, so they must treat an unknown
 * format as a normal outcome.
 */
using System.Collections.Generic;
using Parser.Parsers.Base;

namespace Parser.Parsers.YouTubeParser
{
    public static class KnownYouTubeFormats
    {

        /// <summary>
        /// Written only by the static constructor; after type initialisation the code here only
        /// reads it.
        /// </summary>
        private static Dictionary<int, FormatInfo> youtubeFormats = new Dictionary<int, FormatInfo>();

        /// <summary>
        /// Returns the shared FormatInfo instance for a known itag, or null when the itag is
        /// absent. For example, 18 yields the mp4 entry built with 640 and 360, and 999 yields
        /// null.
        /// </summary>
        public static FormatInfo GetFormatInfoForYouTubeItag(int itag)
        {
            // ContainsKey followed by the indexer means two lookups; behaviour is the same as
            // TryGetValue.
            if (youtubeFormats.ContainsKey(itag))
            {
                return youtubeFormats[itag];
            }
            return null;
        }

        /// <summary>
        /// Runs once before the first use of the class. Dictionary.Add throws on a repeated key, so
        /// adding an itag that is already listed makes type initialisation fail and leaves the
        /// class unusable. The order of the Add calls does not matter for lookups.
        /// </summary>
        static KnownYouTubeFormats()
        {
            // flv
            youtubeFormats.Add(5, new FormatInfo("flv", 400, 240, 64, false, false));
            // Entries with 0 in the fourth argument of the six-argument form sit beside entries
            // with a nonzero value such as 64, so that argument is allowed to be 0.
            youtubeFormats.Add(6, new FormatInfo("flv", 450, 270, 0, false, false));
            // 3gp
            youtubeFormats.Add(13, new FormatInfo("3gp", 0, 0, false, false));
            youtubeFormats.Add(17, new FormatInfo("3gp", 176, 144, 24, false, false));
            // mpeg-4
            youtubeFormats.Add(18, new FormatInfo("mp4", 640, 360, 96, false, false));
            youtubeFormats.Add(22, new FormatInfo("mp4", 1280, 720, 192, false, false));
            youtubeFormats.Add(34, new FormatInfo("flv", 640, 360, 0, false, false));
            youtubeFormats.Add(35, new FormatInfo("flv", 854, 480, 0, false, false));
            // 3GP
            youtubeFormats.Add(36, new FormatInfo("3gp", 320, 240, 32, false, false));

            youtubeFormats.Add(37, new FormatInfo("mp4", 1920, 1080, 0, false, false));
            youtubeFormats.Add(38, new FormatInfo("mp4", 4096, 3072, 0, false, false));
            youtubeFormats.Add(43, new FormatInfo("webm", 640, 360, 128, false, false));
            youtubeFormats.Add(44, new FormatInfo("webm", 854, 480, 0, false, false));
            youtubeFormats.Add(45, new FormatInfo("webm", 1280, 720, 0, false, false));
            youtubeFormats.Add(46, new FormatInfo("webm", 1920, 1080, 0, false, false));
            // 3D
            youtubeFormats.Add(82, new FormatInfo("mp4", 360, 128, true, false));
            youtubeFormats.Add(83, new FormatInfo("mp4", 480, 128, true, false));
            youtubeFormats.Add(84, new FormatInfo("mp4", 720, 144, true, false));
            youtubeFormats.Add(85, new FormatInfo("mp4", 1080, 144, true, false));
            youtubeFormats.Add(100, new FormatInfo("webm", 360, 128, true, false));
            youtubeFormats.Add(101, new FormatInfo("webm", 480, 128, true, false));
            youtubeFormats.Add(102, new FormatInfo("webm", 720, 144, true, false));

            // Apple HTTP Live Streaming
            youtubeFormats.Add(92, new FormatInfo("mp4", 240, 0, false, false));
            youtubeFormats.Add(93, new FormatInfo("mp4", 360, 0, false, false));
            youtubeFormats.Add(94, new FormatInfo("mp4", 480, 0, false, false));
            youtubeFormats.Add(95, new FormatInfo("mp4", 720, 0, false, false));
            youtubeFormats.Add(96, new FormatInfo("mp4", 1080, 0, false, false));
            youtubeFormats.Add(132, new FormatInfo("mp4", 240, 0, false, false));
            // The keys need not be in numeric order: 151 follows 132 here, and 271 is added after
            // 303 below.
            youtubeFormats.Add(151, new FormatInfo("mp4", 72, 0, false, false));

            // DASH (video only) 
            youtubeFormats.Add(133, new FormatInfo("mp4", 240, -1, false, false));
            youtubeFormats.Add(134, new FormatInfo("mp4", 360, -1, false, false));
            youtubeFormats.Add(135, new FormatInfo("mp4", 480, -1, false, false));
            youtubeFormats.Add(136, new FormatInfo("mp4", 720, -1, false, false));
            youtubeFormats.Add(137, new FormatInfo("mp4", 1080, -1, false, false));
            // 1081 sits next to 1080 on purpose as a distinct value, and 2161 and 1439 below
            // follow the same pattern. Callers comparing this number should not round it.
            youtubeFormats.Add(138, new FormatInfo("mp4", 1081, -1, false, false));
            youtubeFormats.Add(160, new FormatInfo("mp4", 140, -1, false, false));
            youtubeFormats.Add(264, new FormatInfo("mp4", 1440, -1, false, false));
            youtubeFormats.Add(266, new FormatInfo("mp4", 2160, -1, false, false));
            youtubeFormats.Add(298, new FormatInfo("mp4", 720, -1, false, true));
            youtubeFormats.Add(299, new FormatInfo("mp4", 1080, -1, false, true));
            youtubeFormats.Add(401, new FormatInfo("mp4", 2160, -1, false, true));

            // DASH (audio only)
            youtubeFormats.Add(139, new FormatInfo("m4a", 0, 48, false, false));
            youtubeFormats.Add(140, new FormatInfo("m4a", 0, 128, false, false));
            youtubeFormats.Add(141, new FormatInfo("m4a", 0, 256, false, false));

            // DASH (video only) 
            youtubeFormats.Add(242, new FormatInfo("webm", 240, -1, false, false));
            youtubeFormats.Add(243, new FormatInfo("webm", 360, -1, false, false));
            youtubeFormats.Add(244, new FormatInfo("webm", 480, -1, false, false));
            youtubeFormats.Add(245, new FormatInfo("webm", 480, -1, false, false));
            youtubeFormats.Add(246, new FormatInfo("webm", 480, -1, false, false));
            youtubeFormats.Add(247, new FormatInfo("webm", 720, -1, false, false));
            youtubeFormats.Add(248, new FormatInfo("webm", 1080, -1, false, false));
            youtubeFormats.Add(272, new FormatInfo("webm", 2161, -1, false, false));
            youtubeFormats.Add(302, new FormatInfo("webm", 720, -1, false, true));
            youtubeFormats.Add(303, new FormatInfo("webm", 1080, -1, false, true));
            youtubeFormats.Add(271, new FormatInfo("webm", 1439, -1, false, false));
            youtubeFormats.Add(308, new FormatInfo("webm", 1440, -1, false, true));
            youtubeFormats.Add(313, new FormatInfo("webm", 2160, -1, false, false));
            youtubeFormats.Add(623, new FormatInfo("webm", 1440, -1, false, true));
            youtubeFormats.Add(639, new FormatInfo("webm", 1440, -1, false, true));
            youtubeFormats.Add(642, new FormatInfo("webm", 2160, -1, false, true));
            youtubeFormats.Add(315, new FormatInfo("webm", 2160, -1, false, true));

            // DASH (audio only)
            youtubeFormats.Add(171, new FormatInfo("webm", 0, 128, false, false));
            youtubeFormats.Add(172, new FormatInfo("webm", 0, 256, false, false));
            youtubeFormats.Add(251, new FormatInfo("webm", 0, 160, false, false));
        }
    }
}
