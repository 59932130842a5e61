using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using SOLNOTEC.Devices;
using SOLNOTEC.Stubs;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>Opening the robots, and the transport of their commands, against the cloud and two robot stand-ins at 127.0.0.2 and .3.</summary>
    public class LinkTests
    {
        /// <summary>
        /// Blids of the two robots; the cloud's account data and the saved address list both key
        /// robots by these values.
        /// </summary>
        const string kitchen = "3C5A8E0B21F74D6C", bedroom = "7B1D3F5A9C2E4B6D";
        const string kitchenPassword = ":1:1700000000:AbCdEfGhIjKlMnOp", bedroomPassword = ":1:1700000002:ZyXwVuTsRqPoNmLk";
        /// <summary>
        /// Both robots share one port because each listens on its own loopback address.
        /// </summary>
        const int robotPort = 18884;

        /// <summary>
        /// Binding to port 0 makes the OS choose an unused port, which is read back and released so
        /// the cloud can bind it.
        /// </summary>
        static int freePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 100 ms until the condition holds or the time runs out, then checks once more
        /// so a condition met right at the deadline still counts.
        /// </summary>
        static bool waitFor(Func<bool> done, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < seconds) Thread.Sleep(100);
            return done();
        }

        [Fact]
        public void LinkOpensEveryRobotWithAnAddressAndPassword()
        {
            int cloudPort = freePort();
            ConcurrentQueue<string> printed = new ConcurrentQueue<string>(), bedroomPrinted = new ConcurrentQueue<string>();
            using CloudStandIn cloud = new CloudStandIn(cloudPort, System.IO.Path.Combine(AppContext.BaseDirectory, "accounts.json"), _ => { });
            // Not in a using, because the test disposes this robot partway through to cut its
            // session.
            RobotStandIn kitchenRobot = new RobotStandIn("127.0.0.2", kitchen, kitchenPassword, "Kitchen", "i755020", robotPort, false, printed.Enqueue);
            using RobotStandIn bedroomRobot = new RobotStandIn("127.0.0.3", bedroom, bedroomPassword, "Bedroom", "j755020", robotPort, false, bedroomPrinted.Enqueue);

            // The roomba reaches the cloud on its own port and the robots on robotPort.
            SOLNOTECRoomba roomba = new SOLNOTECRoomba() { cloudAddress = "http://127.0.0.1:" + cloudPort, robotPort = robotPort };
            string token = null;
            List<string> errors = new List<string>();
            ConcurrentQueue<string> added = new ConcurrentQueue<string>();
            roomba.onToken = text => token = text;
            // Errors are locked here and when read, because the callbacks may run on other
            // threads.
            roomba.onError = text => { lock (errors) errors.Add(text); };
            roomba.onAdd = device => added.Enqueue(device.ID);
            // Saved blid-to-ip pairs passed to Link; they give each robot an address.
            string saved = "[{\"blid\":\"" + kitchen + "\",\"ip\":\"127.0.0.2\"},{\"blid\":\"" + bedroom + "\",\"ip\":\"127.0.0.3\"}]";
            DateTime linked = DateTime.UtcNow;

            Assert.True(roomba.Link("owner@example.com", "s3cret&pw+1", null, saved));

            // both passwords handed on: one from the cloud, one from the robot itself
            Dictionary<string, string> passwords = JsonConvert.DeserializeObject<List<RoombaRobotInfo>>(token).ToDictionary(robot => robot.blid, robot => robot.password);
            // The token is a JSON list of RoombaRobotInfo, turned here into a blid-to-password
            // map.
            Assert.Equal(kitchenPassword, passwords[kitchen]);
            Assert.Equal(bedroomPassword, passwords[bedroom]);
            // the cloud's second robot has no address: reported, and given no device
            lock (errors) Assert.Contains(errors, text => text.Contains("Hallway"));
            // Sorted so the check holds whatever order the devices were added in.
            Assert.Equal(new[] { kitchen, bedroom }, roomba.Devices.Keys.OrderBy(blid => blid));
            RoombaVacuum device = roomba.Devices[kitchen];
            // Every device must become available within 15 seconds.
            Assert.True(waitFor(() => roomba.Devices.Values.All(robot => robot.isAvailable), 15));

            // a command travels over the robot's MQTT session to its broker
            device.setStart();
            // The kitchen robot's printed lines show whether the broker received the publish.
            Assert.True(waitFor(() => printed.Any(line => line.Contains("published")), 10));

            // the fallback announces each robot once
            Assert.True(waitFor(() => added.Count == 2, 40 - (int)(DateTime.UtcNow - linked).TotalSeconds));
            // The short pause lets a duplicate announcement arrive before the count is checked
            // again.
            Thread.Sleep(500);
            // Exactly two entries, one per blid, so a repeated announcement would fail here.
            Assert.Equal(new[] { kitchen, bedroom }, added.OrderBy(blid => blid));

            // a lost session takes the robot offline
            kitchenRobot.Dispose();
            // Each poll sends another stop command while the robot is gone, until the device
            // reports itself unavailable.
            Assert.True(waitFor(() => { device.setStop(); return !device.isAvailable; }, 15));

            // Disposed explicitly rather than by using, so its effect on the bedroom robot can be
            // checked.
            roomba.Dispose();
            // the other robot's session is closed with the link
            Assert.True(waitFor(() => bedroomPrinted.Any(line => line.StartsWith("disconnected")), 10));
        }

        [Fact]
        public void RefusedLoginRaisesInvalidLogin()
        {
            int cloudPort = freePort();
            using CloudStandIn cloud = new CloudStandIn(cloudPort, System.IO.Path.Combine(AppContext.BaseDirectory, "accounts.json"), _ => { });
            using SOLNOTECRoomba roomba = new SOLNOTECRoomba() { cloudAddress = "http://127.0.0.1:" + cloudPort };
            bool invalid = false;
            List<string> errors = new List<string>();
            roomba.onInvalidLogin = () => invalid = true;
            roomba.onError = errors.Add;

            // Link returns false when the cloud refuses the credentials.
            Assert.False(roomba.Link("owner@example.com", "wrong", null));
            // A refusal must show in all of these: the callback, wasRefused and at least one
            // error.
            Assert.True(invalid);
            Assert.True(roomba.wasRefused);
            Assert.NotEmpty(errors);
        }
    }
}
