namespace Configuration
{
    /// <summary>
    /// Settings that hold for every user of a release, from the same settings file.
    /// </summary>
    public class GlobalConfiguration
    {
        public static readonly GlobalConfiguration Instance = new GlobalConfiguration();

        /// <summary>
        /// A program older than this version deciphers no YouTube signatures: formats that need one are left out.
        /// </summary>
        public string Fallback { get; set; } = ConfigurationManager.Setting("Fallback", "0.0");

        public bool Limited { get; set; } = bool.Parse(ConfigurationManager.Setting("Limited", "false"));
    }
}
