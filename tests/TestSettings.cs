using System.Net;
using System.Net.Sockets;
using Xunit;

// The parts under test keep process-wide state (DBCore's connection, ServicePointManager's
// certificate check), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    public static class TestPorts
    {
        // A port that nothing on this machine listens on now.
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
