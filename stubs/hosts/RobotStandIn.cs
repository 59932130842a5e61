// Stand-in for a robot on the local network: answers discovery over UDP, hands out its password over TLS, and optionally runs its MQTT broker.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Stubs
{
    /// <summary>a robot on 127.0.0.x: discovery on UDP 5678, password request on TLS 8883</summary>
    public sealed class RobotStandIn : IDisposable
    {
        private const int cDiscoveryPort = 5678;
        private const int cPasswordPort = 8883;
        private static readonly byte[] passwordRequest = { 0xF0, 0x05, 0xEF, 0xCC, 0x3B, 0x29, 0x00 };

        private readonly string _address;
        private readonly byte[] _discoveryAnswer;
        private readonly byte[] _passwordAnswer;
        private readonly Action<string> _print;
        private readonly Socket _udp;
        private readonly TcpListener _listener;
        private readonly RobotBroker _broker;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private volatile bool _disposed;

        /// <summary>the robot's self-signed certificate (CN = its hostname), with private key</summary>
        public X509Certificate2 certificate { get; }

        /// <summary>start the robot on address (127.0.0.x)</summary>
        public RobotStandIn(string address, string blid, string password, string name, string sku, int robotPort, bool unsupported, Action<string> print)
        {
            _address = address;
            _print = print;
            IPAddress ip = IPAddress.Parse(address);
            string hostname = "Roomba-" + blid;
            certificate = MakeCertificate(hostname);

            // Answer in a robot's public discovery format.
            _discoveryAnswer = Encoding.UTF8.GetBytes(new JObject
            {
                ["ver"] = "3",
                ["hostname"] = hostname,
                ["robotname"] = name,
                ["robotid"] = blid,
                ["ip"] = address,
                ["mac"] = "02:00:00:00:00:" + ip.GetAddressBytes()[3].ToString("x2"),
                ["sw"] = "v3.0.0-standin",
                ["sku"] = sku,
                ["nc"] = 0,
                ["proto"] = "mqtt",
                ["cap"] = new JObject { ["pose"] = 1, ["ota"] = 2, ["multiPass"] = 2, ["pp"] = 1, ["binFullDetect"] = 1, ["maps"] = 1, ["edge"] = 1, ["eco"] = 1 }
            }.ToString(Newtonsoft.Json.Formatting.None));

            // Header F0, length of what follows, EF CC 3B 29 00, then the password and a NUL;
            // firmware without the request answers the bare header ending in 03.
            if (unsupported) _passwordAnswer = new byte[] { 0xF0, 0x05, 0xEF, 0xCC, 0x3B, 0x29, 0x03 };
            else
            {
                byte[] secret = Encoding.UTF8.GetBytes(password);
                _passwordAnswer = new byte[7 + secret.Length + 1];
                Buffer.BlockCopy(passwordRequest, 0, _passwordAnswer, 0, 7);
                _passwordAnswer[1] = (byte)(_passwordAnswer.Length - 2);
                Buffer.BlockCopy(secret, 0, _passwordAnswer, 7, secret.Length);
            }

            try
            {
                _udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Set before binding, so the library's discovery socket on Any:5678 can share the port.
                _udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _udp.Bind(new IPEndPoint(ip, cDiscoveryPort));
                new Thread(ServeDiscovery) { IsBackground = true, Name = "robot udp " + address }.Start();

                _listener = new TcpListener(ip, cPasswordPort);
                _listener.Start();
                new Thread(AcceptPasswordRequests) { IsBackground = true, Name = "robot tls " + address }.Start();

                if (robotPort > 0) _broker = new RobotBroker(ip, robotPort, blid, password, certificate, print);
            }
            catch
            {
                Dispose();
                throw;
            }
            _print?.Invoke("robot " + hostname + " on " + address + (unsupported ? " (no password request)" : string.Empty));
        }

        /// <summary>a self-signed RSA certificate, loaded through PFX so SslStream can serve it on every OS</summary>
        private static X509Certificate2 MakeCertificate(string hostname)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=" + hostname, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)))
                    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
            }
        }

        /// <summary>answer each datagram, to its sender, with the robot's details</summary>
        private void ServeDiscovery()
        {
            byte[] buffer = new byte[65536];
            while (!_disposed)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int count;
                try { count = _udp.ReceiveFrom(buffer, ref from); }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                catch { return; }
                // A JSON object is another robot's answer (or our own, when the sender shares our
                // address): answering it would start an endless exchange.
                if (count > 0 && buffer[0] == (byte)'{') continue;
                try
                {
                    _udp.SendTo(_discoveryAnswer, from);
                    _print?.Invoke("robot " + _address + ": answered discovery from " + from);
                }
                catch (Exception ex)
                {
                    _print?.Invoke("robot " + _address + ": discovery answer to " + from + " failed: " + ex.Message);
                }
            }
        }

        /// <summary>accept TLS connections until disposed</summary>
        private void AcceptPasswordRequests()
        {
            while (!_disposed)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch { return; }
                lock (_clients)
                {
                    if (_disposed) { client.Dispose(); return; }
                    _clients.Add(client);
                }
                Task.Run(() => ServePassword(client));
            }
        }

        /// <summary>one connection: answer each 7-byte password request in one write</summary>
        private void ServePassword(TcpClient client)
        {
            EndPoint remote = client.Client.RemoteEndPoint;
            try
            {
                using (SslStream ssl = new SslStream(client.GetStream(), false))
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.None, false);
                    byte[] request = new byte[passwordRequest.Length];
                    while (ReadExactly(ssl, request))
                    {
                        if (!((ReadOnlySpan<byte>)request).SequenceEqual(passwordRequest)) break;
                        // One write, since the library wakes on the first chunk it receives.
                        ssl.Write(_passwordAnswer, 0, _passwordAnswer.Length);
                        ssl.Flush();
                        _print?.Invoke("robot " + _address + ": served password request from " + remote);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_disposed) _print?.Invoke("robot " + _address + ": connection from " + remote + " failed: " + ex.Message);
            }
            finally
            {
                lock (_clients) _clients.Remove(client);
                client.Dispose();
            }
        }

        /// <summary>fill buffer; false at end of stream</summary>
        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int count = stream.Read(buffer, offset, buffer.Length - offset);
                if (count <= 0) return false;
                offset += count;
            }
            return true;
        }

        /// <summary>close the sockets, open connections and the broker</summary>
        public void Dispose()
        {
            _disposed = true;
            _udp?.Dispose();
            _listener?.Stop();
            _broker?.Dispose();
            lock (_clients)
            {
                foreach (TcpClient client in _clients) client.Dispose();
                _clients.Clear();
            }
        }
    }
}
