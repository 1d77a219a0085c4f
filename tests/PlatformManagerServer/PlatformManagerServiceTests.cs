using System.Reflection;
using PlatformManagerServer;
using Xunit;

namespace Backend.Tests.PlatformManagerServer
{
    public class PlatformManagerServiceTests
    {
        // Counts the starts a reset asks for, in place of starting a new server.
        private sealed class CountingService : PlatformManagerService
        {
            public int Starts;
            protected override void OnStart(string[] args) { Starts++; }
        }

        [Fact]
        public void OnlyTheCurrentServerResetsTheServiceAndOnlyOnce()
        {
            using (var t = new TestPackage())
            {
                PlatformControllerServer current = t.NewServer();
                var service = new CountingService { server = current };
                MethodInfo reset = typeof(PlatformManagerService).GetMethod("Server_OnResetMessage", BindingFlags.NonPublic | BindingFlags.Instance);

                reset.Invoke(service, new object[] { t.NewServer() });
                Assert.Equal(0, service.Starts);
                Assert.False(current.Closing);

                // Two change events of one settings save reach the service one after the other.
                reset.Invoke(service, new object[] { current });
                reset.Invoke(service, new object[] { current });
                Assert.Equal(1, service.Starts);
                Assert.True(current.Closing);
            }
        }
    }
}
