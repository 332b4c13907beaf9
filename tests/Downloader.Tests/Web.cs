using System;
using System.IO;
using System.Net;
using System.Text;
using WebStandIn;
using Xunit;

namespace Downloader.Tests
{
    /// <summary>
    /// The sites' stand-in, started once for all tests on a free port, with the program's requests
    /// sent through it. Each test puts the pages it needs under addresses of its own.
    /// </summary>
    public static class Web
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));

        private static readonly StandIn standIn = Start();

        private static StandIn Start()
        {
            Directory.CreateDirectory(Folder);
            StandIn site = new StandIn(Folder);
            int port = site.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
            ServicePointManager.DefaultConnectionLimit = 100;
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => certificate.Issuer == site.CaCertificate.Subject;
            return site;
        }

        public static void Put(string url, string content)
        {
            Put(url, Encoding.UTF8.GetBytes(content));
        }

        public static void Put(string url, byte[] content)
        {
            string path = StandIn.FileFor(Folder, new Uri(url));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
        }
    }

    /// <summary>
    /// Tests that change process-wide settings (ParserBase.Online, the configuration) run alone.
    /// </summary>
    [CollectionDefinition("Settings", DisableParallelization = true)]
    public class SettingsCollection
    {
    }
}
