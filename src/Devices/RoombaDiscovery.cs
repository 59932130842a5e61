/*
 * Finds robots on the local network and reads a robot's password. find opens a UDP endpoint on
 * cDiscoveryPort and sends one fixed ASCII datagram to the broadcast targets and to any given
 * addresses, in up to three one-second rounds. Each incoming datagram goes to parse, which turns a
 * JSON answer into a RoombaRobotInfo or returns null, and answers are gathered by blid until the
 * deadline, when the socket is disposed. getPassword makes a single TLS connection to cMqttPort,
 * sends passwordRequest and takes the password from the bytes after a seven-byte header. str turns
 * JSON tokens into strings for parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using SOLNOTEC.Platform;
using SOLNOTEC.Support;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>Parts of a robot that is on the local network.</summary>
    public class RoombaRobotInfo
    {
        /// <summary>
        /// Each property is backed by a field that starts as an empty string, so an unset value
        /// reads as empty rather than null. The JsonProperty names keep the serialized keys equal
        /// to the property names.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("blid")]
        public string blid { get => _blid;      set { _blid     = value; } }
        private string _blid     = string.Empty;
        [Newtonsoft.Json.JsonProperty("password")]
        public string password { get => _password;   set { _password  = value; } }
        private string _password = string.Empty;
        [Newtonsoft.Json.JsonProperty("name")]
        public string name { get => _name;       set { _name      = value; } }
        private string _name     = string.Empty;
        [Newtonsoft.Json.JsonProperty("sku")]
        public string sku { get => _sku;        set { _sku       = value; } }
        private string _sku      = string.Empty;
        [Newtonsoft.Json.JsonProperty("ip")]
        public string ip { get => _ip;         set { _ip        = value; } }
        private string _ip       = string.Empty;
        [Newtonsoft.Json.JsonProperty("mac")]
        public string mac { get => _mac;        set { _mac       = value; } }
        private string _mac      = string.Empty;
        [Newtonsoft.Json.JsonProperty("firmware")]
        public string firmware { get => _firmware;   set { _firmware  = value; } }
        private string _firmware = string.Empty;

        /// <summary>display line for a robot list</summary>
        public override string ToString()
        {
            // Joins name, sku, blid and ip with the same separator string, so a field that was
            // never set shows as an empty slot.
            return name + SOLNOTECPlatform.decodeString(1744296489) + sku + SOLNOTECPlatform.decodeString(1744296489) + blid + SOLNOTECPlatform.decodeString(1744296489) + ip;
        }
    }

    /// <summary>
    /// finds iRobot Roombas on the local network (UDP broadcast on 5678) and
    /// retrieves a robot's MQTT password over TLS (port 8883).
    /// </summary>
    public static class RoombaDiscovery
    {
        /// <summary>iRobot discovery port (UDP)</summary>
        public const int cDiscoveryPort = 5678;
        /// <summary>iRobot MQTT port (TCP/TLS)</summary>
        public const int cMqttPort = 8883;
        /// <summary>the robots' manufacturer, as their devices show it</summary>
        public const string cManufacturer = "iRobot";

        // the password request the robot answers over TLS
        private static readonly byte[] passwordRequest = new byte[] { 0xF0, 0x05, 0xEF, 0xCC, 0x3B, 0x29, 0x00 };
        // serialises discovery runs
        private static readonly object findLock = new object();

        /// <summary>
        /// discover robots: send the discovery datagram to the broadcast
        /// targets and each supplied address (up to three rounds), collecting
        /// answers for seconds
        /// </summary>
        /// <param name="addresses">extra robot addresses (may be empty)</param>
        /// <param name="seconds">how long to listen for answers</param>
        /// <param name="onConsole">optional console feedback</param>
        /// <param name="onException">optional exception feedback</param>
        /// <returns>the robots that answered</returns>
        public static List<RoombaRobotInfo> find(IEnumerable<string> addresses, int seconds,
            Action<string> onConsole, Action<string, Exception> onException)
        {
            // Keyed by the lowercased blid. A robot that answers in each of the three rounds, or
            // to both a broadcast and a direct address, keeps one entry, and the latest answer
            // replaces the earlier ones.
            Dictionary<string, RoombaRobotInfo> robots = new Dictionary<string, RoombaRobotInfo>();
            if (onConsole != null) onConsole(string.Format(SOLNOTECPlatform.decodeString(1744295637), seconds));

            // Concurrent calls run one after another. A caller may wait through another run's
            // whole listening window before its own run begins.
            lock (findLock)
            {
                SOLNOTECUdp udp = null;

                try
                {
                    udp = new SOLNOTECUdp(SOLNOTECPlatform.decodeString(1744295220), cDiscoveryPort, false, false, true, true);
                    udp.onConsole = onConsole;
                    udp.onException = onException;
                    // Called for each received datagram, and answers that parse rejects are
                    // dropped. robots is locked here and at the final read, so this callback and
                    // the return can use the dictionary from different threads.
                    udp.onDataBytes = delegate (IPEndPoint from, byte[] data) {
                        RoombaRobotInfo robot = parse(data, from);
                        if (robot == null) return;
                        lock (robots) { robots[robot.blid.ToLowerInvariant()] = robot; }
                    };
                    udp.Start();

                    byte[] bytes = Encoding.ASCII.GetBytes(SOLNOTECPlatform.decodeString(1744295198));
                    List<IPEndPoint> targets = SOLNOTECUdp.broadcastTargets(cDiscoveryPort, onConsole, onException);
                    // A null list counts as empty. Null, blank or unparsable entries are skipped
                    // without any feedback, and valid ones join the broadcast targets, so each
                    // round sends them the same datagram.
                    foreach (string address in addresses ?? new string[0])
                    {
                        IPAddress parsed;
                        if (IPAddress.TryParse((address ?? string.Empty).Trim(), out parsed))
                            targets.Add(new IPEndPoint(parsed, cDiscoveryPort));
                    }

                    // Math.Max keeps the listen time at one second or more when seconds is zero or
                    // negative. With seconds = 5, rounds go out at about 0, 1 and 2 s and the loop
                    // then idles in 250 ms steps until 5 s. With seconds = 1 there is one round,
                    // because the deadline has passed when the first one-second sleep ends.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, seconds));
                    for (int i = 0; i < 3 && DateTime.UtcNow < deadline; i++)
                    {
                        foreach (IPEndPoint endpoint in targets) udp.Send(bytes, endpoint);
                        Thread.Sleep(1000);
                    }
                    while (DateTime.UtcNow < deadline) Thread.Sleep(250);
                }
                catch (Exception ex)
                {
                    // A failure is reported here and ends the sending early, but the answers
                    // already collected are still returned below.
                    if (onException != null) onException(SOLNOTECPlatform.decodeString(1744295278), ex);
                }
                finally
                {
                    if (udp != null) udp.Dispose();
                }
            }

            lock (robots) return robots.Values.ToList();
        }

        /// <summary>decode a discovery answer (null when not an iRobot answer)</summary>
        public static RoombaRobotInfo parse(byte[] data, IPEndPoint from)
        {
            try
            {
                // Null data decodes as an empty string, which fails the prefix test and gives
                // null.
                string text = Encoding.UTF8.GetString(data ?? new byte[0]).Trim();
                if (!text.StartsWith(SOLNOTECPlatform.decodeString(1744295243))) return null;

                // JObject.Parse throws on malformed or non-object text, and the catch at the end
                // turns that into null like any other rejected answer, so find ignores the
                // datagram.
                JObject answer = JObject.Parse(text);
                string hostname = str(answer[SOLNOTECPlatform.decodeString(1744295235)]);
                // dash <= 0 rejects a hostname with no '-' (IndexOf returns -1), including a
                // missing hostname read as an empty string. It also rejects a hostname that starts
                // with '-', where the kind part would be empty.
                int dash = hostname.IndexOf('-');
                if (dash <= 0) return null;

                string kind = hostname.Substring(0, dash).ToLowerInvariant();
                string blid = str(answer[SOLNOTECPlatform.decodeString(1744295260)]);
                // Without a blid field, the part after the first dash is used: hostname K-ABC
                // gives blid ABC. The answer is still dropped unless K, lowercased, equals one of
                // the two accepted kinds.
                if (blid.Length == 0) blid = hostname.Substring(dash + 1);
                if ((kind != SOLNOTECPlatform.decodeString(1744295342) && kind != SOLNOTECPlatform.decodeString(1744295353)) || blid.Length == 0) return null;

                string ip = str(answer[SOLNOTECPlatform.decodeString(1744295348)]);
                // When the answer carries no ip, the sender's address is used in its place.
                if (ip.Length == 0 && from != null) ip = from.Address.ToString();

                return new RoombaRobotInfo()
                {
                    blid = blid,
                    name = str(answer[SOLNOTECPlatform.decodeString(1744295299)]),
                    sku = str(answer[SOLNOTECPlatform.decodeString(1744294534)]),
                    ip = ip,
                    mac = str(answer[SOLNOTECPlatform.decodeString(1744295315)]),
                    firmware = str(answer[SOLNOTECPlatform.decodeString(1744295401)])
                };
            }
            catch { return null; }
        }

        /// <summary>retrieve the MQTT password from a robot over TLS; null = firmware has no password request</summary>
        public static string getPassword(string ip, out bool unsupported, Action<string> onConsole, Action<string, Exception> onException)
        {
            if (onConsole != null) onConsole(SOLNOTECPlatform.decodeString(1744295392) + ip);
            // unsupported becomes true only in the short-reply case below, and that case is the
            // only one that returns null.
            unsupported = false;
            List<byte> received = new List<byte>();
            // Set by the first received chunk or by a disconnect, whichever comes first. The outer
            // finally disposes it only after the using block has disposed the connection whose
            // callbacks set it.
            ManualResetEvent answeredOrClosed = new ManualResetEvent(false);
            try
            {
                using (SOLNOTECTcp tcp = new SOLNOTECTcp())
                {
                    try
                    {
                        tcp.useTls = true;
                        tcp.tlsHost = ip;
                        // With autoReconnect off, a refused or dropped connection ends the
                        // exchange instead of dialling again.
                        tcp.autoReconnect = false;
                        tcp.connectTimeout = 5;
                        tcp.onConsole = onConsole;
                        tcp.onException = onException;
                        tcp.onDisconnected = (() => answeredOrClosed.Set());
                        tcp.onRx = delegate (byte[] data)
                        {
                            lock (received) { received.AddRange(data); }
                            answeredOrClosed.Set();
                        };
                        // A failed link or send returns an empty string, which means no password,
                        // as distinct from null.
                        if (!tcp.Link(ip, cMqttPort, true) || !tcp.TxSend(passwordRequest)) return string.Empty;

                        // Waits up to 5000 ms. The reply is whatever bytes have arrived by then,
                        // which may be none after a timeout.
                        answeredOrClosed.WaitOne(5000);
                        byte[] reply;
                        lock (received) { reply = received.ToArray(); }
                        if (onConsole != null) onConsole(string.Format(SOLNOTECPlatform.decodeString(1744295365), ip, reply.Length));

                        // A reply of exactly seven bytes that starts with 0xF0 and ends in 3 gives
                        // null with unsupported set.
                        if (reply.Length == 7 && reply[6] == 3 && reply[0] == 0xF0)
                        {
                            unsupported = true;
                            return null;
                        }
                        // A reply that does not start with 0xF0, or has no bytes past the
                        // seven-byte header, gives an empty string. For example, 11 bytes whose
                        // last four are a, b, c and NUL return abc once the NUL is trimmed.
                        if (reply.Length <= 7 || reply[0] != 0xF0) return string.Empty;
                        return Encoding.UTF8.GetString(reply, 7, reply.Length - 7).TrimEnd('\0').Trim();
                    }
                    catch (Exception ex)
                    {
                        if (onException != null) onException(SOLNOTECPlatform.decodeString(1744294964), ex);
                        return string.Empty;
                    }
                }
            }
            finally
            {
                answeredOrClosed.Dispose();
            }
        }

        /// <summary>string value of a JSON token ("" when absent/null)</summary>
        public static string str(JToken t)
        {
            // A missing key (a null token) and a JSON null both give an empty string, so callers
            // can test Length instead of checking for null.
            if (t == null || t.Type == JTokenType.Null) return string.Empty;
            // A string token abc gives abc without quotes. The number 42 gives 42, true gives
            // true, and an object gives its compact JSON text.
            return t.Type != JTokenType.String ? t.ToString(Newtonsoft.Json.Formatting.None) : (string)t;
        }
    }
}
