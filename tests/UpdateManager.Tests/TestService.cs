using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using UpdateServer;
using Xunit;

// The tests share the config file that the test host reads, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateManager.Tests
{
    /// <summary>
    /// Starts the stand-in update service in-process on a free port, and points the test host's config,
    /// which Updater reads, at it.
    /// </summary>
    static class TestService
    {
        public const string Id = "42";
        public const string Version = "1.2.0";

        public static UpdateService Start(string id, string zipPath, TextWriter log = null)
        {
            int port = FreePort();
            var service = new UpdateService(port, id, Version, zipPath, "http://localhost/readme.txt", "Please update", log ?? TextWriter.Null);
            service.Start();
            PointServiceAt(port);
            return service;
        }

        /// <summary>
        /// Packs setup/setup.bin (300 KB) and setup/readme.txt into folder/zipName.
        /// </summary>
        public static string MakeZip(string folder, string zipName)
        {
            string content = Path.Combine(folder, "content");
            Directory.CreateDirectory(Path.Combine(content, "setup"));
            var setup = new byte[300000];
            new System.Random(1).NextBytes(setup);
            File.WriteAllBytes(Path.Combine(content, "setup", "setup.bin"), setup);
            File.WriteAllText(Path.Combine(content, "setup", "readme.txt"), "readme");
            string zipPath = Path.Combine(folder, zipName);
            ZipFile.CreateFromDirectory(content, zipPath);
            return zipPath;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void PointServiceAt(int port)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings["Updater_ServiceUrl"].Value = "http://localhost:" + port + "/update";
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
