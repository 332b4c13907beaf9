using System.IO;

namespace Core
{
    public static class FileUtils
    {
        /// <summary>
        /// The full path with the extension, or with " (n)" before it for the first n not taken.
        /// (Under Mono with MONO_IOMAP=all the full path has the system's separators, so that
        /// ffmpeg and rtmpdump are handed paths they can open.)
        /// </summary>
        public static string GetAvailableFileName(string pathWithoutExtension, string extension)
        {
            pathWithoutExtension = Path.GetFullPath(pathWithoutExtension);
            string path = pathWithoutExtension + "." + extension;
            for (int n = 1; File.Exists(path); n++)
            {
                path = pathWithoutExtension + " (" + n + ")." + extension;
            }
            return path;
        }
    }
}
