/*
 * Runs password retrieval and the UDP wrapper against real sockets on loopback. Each getPassword
 * test starts a RobotStandIn on its own 127.0.0.x address, since its discovery and password ports
 * are fixed and two robots on one address would collide.
 */
using System.Net;
using System.Threading;
using SOLNOTEC.Devices;
using SOLNOTEC.Stubs;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    // Robots on 127.0.0.4-6 (no broker), UDP on port 15678 via 127.0.0.7.
    public class DiscoveryTests
    {
        [Fact]
        public void getPasswordReturnsTheRobotsPassword()
        {
            using (new RobotStandIn("127.0.0.4", "B4", "secret-4", "Robot", "R1", 0, false, null))
            {
                // A normal answer gives the password, with unsupported left false.
                Assert.Equal("secret-4", RoombaDiscovery.getPassword("127.0.0.4", out bool unsupported, null, null));
                Assert.False(unsupported);
            }
        }

        [Fact]
        public void getPasswordReturnsNullFromFirmwareWithoutThePasswordRequest()
        {
            using (new RobotStandIn("127.0.0.5", "B5", "secret-5", "Robot", "R1", 0, true, null))
            {
                // Firmware that answers with the bare header ending in 03 gives null, with
                // unsupported set to true.
                Assert.Null(RoombaDiscovery.getPassword("127.0.0.5", out bool unsupported, null, null));
                Assert.True(unsupported);
            }
        }

        [Fact]
        public void getPasswordReturnsEmptyWhereNothingListens()
        {
            // With nothing listening, the result is an empty string with unsupported false, which
            // differs from the null returned by unsupported firmware.
            Assert.Equal(string.Empty, RoombaDiscovery.getPassword("127.0.0.6", out bool unsupported, null, null));
            Assert.False(unsupported);
        }

        [Fact]
        public void udpDeliversADatagramWithItsSender()
        {
            IPEndPoint sender = null;
            byte[] received = null;
            using (ManualResetEventSlim arrived = new ManualResetEventSlim())
            using (SOLNOTECUdp udp = new SOLNOTECUdp("test", 15678, false, false, true, true))
            {
                udp.onDataBytes = (from, bytes) => { sender = from; received = bytes; arrived.Set(); };
                udp.Start();
                Assert.True(udp.Send(new byte[] { 1, 2, 3 }, new IPEndPoint(IPAddress.Parse("127.0.0.7"), 15678)));
                Assert.True(arrived.Wait(5000));
            }
            Assert.Equal(new byte[] { 1, 2, 3 }, received);
            Assert.True(IPAddress.IsLoopback(sender.Address));
            Assert.Equal(15678, sender.Port);
        }
    }
}
