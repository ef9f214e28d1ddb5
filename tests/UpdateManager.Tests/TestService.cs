using System.Configuration;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share the config file that the test host reads, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UpdateManager.Tests
{
    /// <summary>
    /// Points the test host's config, which Updater reads, at an update service on this machine.
    /// </summary>
    static class TestService
    {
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
