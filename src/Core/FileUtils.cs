using System.IO;

namespace Core
{
    public static class FileUtils
    {
        /// <summary>
        /// The path with the extension, or with " (n)" before it for the first n not taken.
        /// </summary>
        public static string GetAvailableFileName(string pathWithoutExtension, string extension)
        {
            string path = pathWithoutExtension + "." + extension;
            for (int n = 1; File.Exists(path); n++)
            {
                path = pathWithoutExtension + " (" + n + ")." + extension;
            }
            return path;
        }
    }
}
