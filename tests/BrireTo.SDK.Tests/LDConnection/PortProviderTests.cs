/*
 * Tests PortProvider against the real machine. Ports it hands out must bind on loopback and are
 * not handed out twice. Ports already bound on the machine are skipped. Named ports come from just
 * above the starting port, below start + 15.
 */
using System.Net;
using System.Net.Sockets;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.Tests.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.LDConnection
{
    public class PortProviderTests
    {
        /// <summary>
        /// Binds and releases a loopback listener on the port. A SocketException means something
        /// else already holds it.
        /// </summary>
        private static bool FreeOnMachine(ushort port)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void PortHandedOutIsFreeAndNotHandedOutAgainUntilReturned()
        {
            using (var tmp = new TempFolder())
            {
                var options = tmp.NewOptions();
                options.Set("Options", "StartingPort", (ushort)50100);
                var ports = new PortProvider(options);

                ushort a = ports.GetNextAvailablePort();
                ushort b = ports.GetNextAvailablePort();
                // The test expects ordinary ports to start 15 above StartingPort, here at 50115 or
                // later, above the block that the named ports use.
                Assert.True(a >= 50115 && b > a, $"{a} {b}");
                Assert.True(FreeOnMachine(a) && FreeOnMachine(b));
                Assert.False(ports.IsPortAvailable(a));

                // The port just returned is held until the next one comes back.
                ports.ReturnPort(a);
                Assert.NotEqual(a, ports.GetNextAvailablePort());
                ports.ReturnPort(b);
                Assert.Equal(a, ports.GetNextAvailablePort());
            }
        }

        [Fact]
        public void PortsInUseOnTheMachineAreSkippedAndNamedPortsStayInTheirBlock()
        {
            // Port 0 lets the OS pick a free port. The listener stays open until finally, so that
            // port counts as in use for the whole test.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                ushort used = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
                var ports = new PortProvider(used);

                Assert.False(ports.IsPortAvailable(used));
                // The range holds only the busy port, so no port can be given and 0 comes back.
                Assert.Equal(0, ports.GetNextAvailablePort(used, used));

                ushort conn = ports.GetNamedPort(PortName.ConnectionServer);
                ushort hld = ports.GetNamedPort(PortName.Hld);
                Assert.True(conn > used && conn < used + 15 && hld > conn && hld < used + 15, $"{used} {conn} {hld}");
                // Asking again for the same name gives the same port rather than a new one.
                Assert.Equal(conn, ports.GetNamedPort(PortName.ConnectionServer));

                // Named ports are kept when returned.
                ports.ReturnPort(conn);
                ports.ReturnPort(hld);
                Assert.False(ports.IsPortAvailable(conn));
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
