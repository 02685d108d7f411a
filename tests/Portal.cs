using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
namespace SyleRen.AgentPortalLauncher.Tests
{
    // Runs the portal stand-in (stubs/PortalServer) on a free loopback port; returns the install.cfg it wrote once listening.
    internal static class Portal
    {
        internal static string Start(params string[] release)
        {
            // Port 0 lets the OS choose a free loopback port. The probe is stopped so the server
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string port = ((IPEndPoint)probe.LocalEndpoint).Port.ToString();
            probe.Stop();
            string installConfig = Path.Combine(Path.GetTempPath(), "syleren-test-" + port + ".cfg");
            // A stale file would end the wait before this server is listening.
            File.Delete(installConfig);
            string[] args = new string[] { port, installConfig };
            // A background thread does not keep the test process alive after the run.
            new Thread(() => PortalServer.Main(args.Concat(release).ToArray())) { IsBackground = true }.Start();
            while (!File.Exists(installConfig)) Thread.Sleep(50);
            return installConfig;
        }
    }
}
