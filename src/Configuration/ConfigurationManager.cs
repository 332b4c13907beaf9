using System;
using System.IO;
using System.Xml;

namespace Configuration
{
    /// <summary>
    /// The user's settings, read from Downloader.config.xml beside the program; a value the
    /// file lacks keeps its default.
    /// </summary>
    public class ConfigurationManager
    {
        public static readonly ConfigurationManager Instance = new ConfigurationManager();

        private static XmlDocument settings;

        public string Version { get; set; } = typeof(ConfigurationManager).Assembly.GetName().Version.ToString();

        public bool AttachImageToMp3 { get; set; } = bool.Parse(Setting("AttachImageToMp3", "true"));

        /// <summary>
        /// Download speed limit in KB per second; 0 for none.
        /// </summary>
        public long SpeedLimit { get; set; } = long.Parse(Setting("SpeedLimit", "0"));

        internal static string Setting(string name, string defaultValue)
        {
            if (settings == null)
            {
                settings = new XmlDocument();
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloader.config.xml");
                if (File.Exists(path))
                {
                    settings.Load(path);
                }
            }
            XmlNode node = settings.DocumentElement?.SelectSingleNode(name);
            return node != null ? node.InnerText.Trim() : defaultValue;
        }
    }
}
