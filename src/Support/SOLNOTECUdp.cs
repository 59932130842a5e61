using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// a UDP socket bound to every address on one port: sends datagrams and
    /// hands each one received to onDataBytes (receive loop on its own thread)
    /// </summary>
    public class SOLNOTECUdp : IDisposable
    {
        private readonly string _name;
        private readonly int _port;
        private readonly Socket _socket;
        private Thread _thread;
        private volatile bool _disposed;
        /// <summary>console feedback</summary>
        public Action<string> onConsole;
        /// <summary>socket exception</summary>
        public Action<string, Exception> onException;
        /// <summary>a datagram received, with its sender</summary>
        public Action<IPEndPoint, byte[]> onDataBytes;

        /// <summary>
        /// open the socket and bind it to Any:port
        /// </summary>
        /// <param name="name">the socket's name in console lines</param>
        /// <param name="port">local port</param>
        /// <param name="multicastLoopback">receive our own multicast datagrams</param>
        /// <param name="ipv6">bind IPv6Any rather than Any</param>
        /// <param name="broadcast">allow sending to broadcast addresses</param>
        /// <param name="reuseAddress">let other sockets bind the same port</param>
        public SOLNOTECUdp(string name, int port, bool multicastLoopback, bool ipv6, bool broadcast, bool reuseAddress)
        {
            _name = name;
            _port = port;
            _socket = new Socket(ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Set before binding, so a socket already on the port does not block this one.
                if (reuseAddress) _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _socket.EnableBroadcast = broadcast;
                _socket.MulticastLoopback = multicastLoopback;
                _socket.Bind(new IPEndPoint(ipv6 ? IPAddress.IPv6Any : IPAddress.Any, port));
            }
            catch
            {
                _socket.Dispose();
                throw;
            }
        }

        /// <summary>start the receive loop</summary>
        public void Start()
        {
            if (_disposed || _thread != null) return;
            onConsole?.Invoke(_name + ": listening on UDP port " + _port);
            _thread = new Thread(Receive) { IsBackground = true, Name = _name };
            _thread.Start();
        }

        /// <summary>receive loop: runs until Dispose closes the socket</summary>
        private void Receive()
        {
            byte[] buffer = new byte[65536];
            while (!_disposed)
            {
                EndPoint from = new IPEndPoint(_socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int count;
                try
                {
                    count = _socket.ReceiveFrom(buffer, ref from);
                }
                catch (Exception ex)
                {
                    if (_disposed) return;
                    // An ICMP port unreachable for an earlier send shows up as a reset; the
                    // socket itself is still good.
                    if (ex is SocketException se && se.SocketErrorCode == SocketError.ConnectionReset) continue;
                    onException?.Invoke(_name + ": receive failed", ex);
                    return;
                }

                byte[] bytes = new byte[count];
                Buffer.BlockCopy(buffer, 0, bytes, 0, count);
                try
                {
                    onDataBytes?.Invoke((IPEndPoint)from, bytes);
                }
                catch (Exception ex)
                {
                    onException?.Invoke(_name + ": datagram handler failed", ex);
                }
            }
        }

        /// <summary>send a datagram; false when it could not be sent</summary>
        public bool Send(byte[] bytes, IPEndPoint to)
        {
            if (_disposed) return false;
            try
            {
                _socket.SendTo(bytes, to);
                return true;
            }
            catch (Exception ex)
            {
                onException?.Invoke(_name + ": send to " + to + " failed", ex);
                return false;
            }
        }

        /// <summary>
        /// the broadcast address (address | ~mask) on port of each up,
        /// non-loopback IPv4 interface
        /// </summary>
        /// <returns>a new list, which the caller may add to</returns>
        public static List<IPEndPoint> broadcastTargets(int port, Action<string> onConsole, Action<string, Exception> onException)
        {
            List<IPEndPoint> targets = new List<IPEndPoint>();
            try
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation unicast in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(unicast.Address) || unicast.IPv4Mask == null) continue;
                        byte[] address = unicast.Address.GetAddressBytes();
                        byte[] mask = unicast.IPv4Mask.GetAddressBytes();
                        for (int i = 0; i < address.Length; i++) address[i] |= (byte)~mask[i];
                        IPEndPoint target = new IPEndPoint(new IPAddress(address), port);
                        // Two addresses on one subnet share a broadcast address; it is sent to once.
                        if (targets.Contains(target)) continue;
                        targets.Add(target);
                        onConsole?.Invoke("broadcast target " + target + " (" + networkInterface.Name + ")");
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("broadcast targets failed", ex);
            }
            return targets;
        }

        /// <summary>stop the receive loop and release the port</summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Closing the socket ends a ReceiveFrom that is waiting.
            _socket.Dispose();
        }
    }
}
