using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using SOLNOTEC.Devices;
using SOLNOTEC.Stubs;
using Xunit;

namespace SOLNOTEC.Tests
{
    // The cloud login, and the robots it names, against the cloud stand-in on 127.0.0.1
    public sealed class CloudTests : IDisposable
    {
        private const string OWNER = "owner@example.com", OWNER_PASSWORD = "s3cret&pw+1";
        private readonly string address;
        private readonly CloudStandIn cloud;

        public CloudTests()
        {
            int port = freePort();
            address = "http://127.0.0.1:" + port;
            cloud = new CloudStandIn(port, Path.Combine(AppContext.BaseDirectory, "accounts.json"), line => { });
        }

        public void Dispose() => cloud.Dispose();

        private static int freePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void CheckLogin_AcceptsTheAccountAndRefusesAWrongPassword()
        {
            using SOLNOTECRoomba roomba = new SOLNOTECRoomba { cloudAddress = address };
            Assert.True(roomba.checkLogin(OWNER, OWNER_PASSWORD));
            Assert.False(roomba.checkLogin(OWNER, "wrong"));
        }

        [Fact]
        public void CheckLogin_GivesNoVerdictWhenNothingAnswers()
        {
            using SOLNOTECRoomba roomba = new SOLNOTECRoomba { cloudAddress = "http://127.0.0.1:" + freePort() };
            // checkLogin has three outcomes: true for accepted, false for refused, and null when
            // nothing answers at the address.
            Assert.Null(roomba.checkLogin(OWNER, OWNER_PASSWORD));
        }

        [Fact]
        public void ReadRobots_NamesEveryRobotOnTheAccount()
        {
            using RoombaCloud reader = new RoombaCloud { cloudAddress = address };
            // Sorting by name puts Hallway before Kitchen, and the blid, password, SKU and
            // firmware assertions below follow that order.
            var robots = reader.readRobots(OWNER, OWNER_PASSWORD).OrderBy(r => r.name).ToList();
            Assert.Equal(new[] { "9D2E4F6A8B0C1E3F", "3C5A8E0B21F74D6C" }, robots.Select(r => r.blid));
            Assert.Equal(new[] { ":1:1700000001:QrStUvWxYz012345", ":1:1700000000:AbCdEfGhIjKlMnOp" }, robots.Select(r => r.password));
            Assert.Equal(new[] { "Hallway", "Kitchen" }, robots.Select(r => r.name));
            Assert.Equal(new[] { "m611220", "i755020" }, robots.Select(r => r.sku));
            Assert.Equal(new[] { "1.4.2", "3.2.4" }, robots.Select(r => r.firmware));
        }

        [Fact]
        public void ReadRobots_GivesAnEmptyListForAnAccountWithoutRobots()
        {
            using RoombaCloud reader = new RoombaCloud { cloudAddress = address };
            // An account with no robots must give an empty list, not null, which is kept for a
            // failed login.
            Assert.Empty(reader.readRobots("empty@example.com", "s3cret2"));
        }

        [Fact]
        public void ReadRobots_GivesNullWithTheReasonOnAWrongPassword()
        {
            using RoombaCloud reader = new RoombaCloud { cloudAddress = address };
            Assert.Null(reader.readRobots(OWNER, "wrong"));
            Assert.NotEmpty(reader.lastError);
        }
    }
}
