using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// an MQTT 3.1.1 client that speaks over a transport it is given (it opens no socket itself)
    /// </summary>
    public class SOLNOTECMqtt : IDisposable
    {
        /// <summary>client identifier sent in CONNECT</summary>
        public string clientId = string.Empty;
        /// <summary>user name sent in CONNECT (none when empty)</summary>
        public string username = string.Empty;
        /// <summary>password sent in CONNECT (none when empty)</summary>
        public string password = string.Empty;
        /// <summary>keep-alive in seconds (0: none)</summary>
        public int keepAlive = 60;
        /// <summary>ask the broker for a clean session</summary>
        public bool cleanSession = true;
        /// <summary>console feedback</summary>
        public Action<string> onConsole;
        /// <summary>packet handling or send exception</summary>
        public Action<string, Exception> onException;
        /// <summary>CONNACK accepted: the session is ready</summary>
        public Action onReady;
        /// <summary>a PUBLISH received: topic, UTF-8 payload</summary>
        public Action<string, string> onMessage;
        /// <summary>CONNACK refused: the reason</summary>
        public Action<string> onRefused;
        /// <summary>the session is over (once per session): the reason</summary>
        public Action<string> onClosed;
        /// <summary>true from an accepted CONNACK until the session is over</summary>
        public bool isReady { get => _ready; }

        private readonly object _sync = new object();
        private readonly List<byte> _rx = new List<byte>();
        private Func<byte[], bool> _send;
        private Action _close;
        private Timer _timer;
        private volatile bool _ready;
        // A session runs from CONNECT sent until it is over; the id tells a stale session's work
        // from the current one's.
        private bool _session;
        private int _sessionId;
        private bool _disposed;
        private int _lastSent;
        private int _lastReceived;
        private ushort _packetId;

        /// <summary>the transport to speak over: send a packet (false when it failed), close the connection</summary>
        public void LinkTransport(Func<byte[], bool> send, Action close)
        {
            _send = send;
            _close = close;
        }

        /// <summary>the transport connected: send CONNECT (a session still open on it before is over)</summary>
        public void transportOpened()
        {
            int id;
            lock (_sync)
            {
                if (_disposed) return;
                id = _sessionId;
            }
            EndSession(id, "transport reopened", false);

            List<byte> body = new List<byte>();
            AddString(body, "MQTT");
            byte flags = (byte)(cleanSession ? 0x02 : 0x00);
            if (!string.IsNullOrEmpty(username)) flags |= 0x80;
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password)) flags |= 0x40;
            body.Add(0x04);
            body.Add(flags);
            body.Add((byte)(keepAlive >> 8));
            body.Add((byte)keepAlive);
            AddString(body, clientId ?? string.Empty);
            if ((flags & 0x80) != 0) AddString(body, username);
            if ((flags & 0x40) != 0) AddString(body, password);

            lock (_sync)
            {
                if (_disposed) return;
                id = ++_sessionId;
                _session = true;
                _rx.Clear();
                _lastSent = _lastReceived = Environment.TickCount;
                if (keepAlive > 0) _timer = new Timer(KeepAliveTick, id, 1000, 1000);
            }
            onConsole?.Invoke("mqtt connect " + clientId);
            Send(id, Packet(0x10, body));
        }

        /// <summary>bytes from the transport: packets may be split across calls or several joined in one</summary>
        public void transportReceived(byte[] bytes)
        {
            List<byte[]> packets = new List<byte[]>();
            bool malformed = false;
            int id;
            lock (_sync)
            {
                if (!_session || bytes == null) return;
                id = _sessionId;
                _lastReceived = Environment.TickCount;
                _rx.AddRange(bytes);
                while (true)
                {
                    int taken = TakePacket(out byte[] packet);
                    if (taken == 0) break;
                    if (taken < 0)
                    {
                        malformed = true;
                        break;
                    }
                    packets.Add(packet);
                }
            }
            foreach (byte[] packet in packets)
            {
                try
                {
                    Handle(id, packet);
                }
                catch (Exception ex)
                {
                    onException?.Invoke("mqtt packet", ex);
                }
            }
            if (malformed) EndSession(id, "malformed packet", true);
        }

        /// <summary>subscribe to a topic (false when not ready or the send failed)</summary>
        public bool Subscribe(string topic, int qos)
        {
            int id;
            ushort packetId;
            lock (_sync)
            {
                if (!_ready) return false;
                id = _sessionId;
                packetId = NextPacketId();
            }
            List<byte> body = new List<byte> { (byte)(packetId >> 8), (byte)packetId };
            AddString(body, topic);
            body.Add((byte)qos);
            return Send(id, Packet(0x82, body));
        }

        /// <summary>publish a UTF-8 payload (false when not ready or the send failed)</summary>
        public bool Publish(string topic, string payload, int qos, bool retain)
        {
            int id;
            ushort packetId = 0;
            lock (_sync)
            {
                if (!_ready) return false;
                id = _sessionId;
                if (qos > 0) packetId = NextPacketId();
            }
            List<byte> body = new List<byte>();
            AddString(body, topic);
            if (qos > 0)
            {
                body.Add((byte)(packetId >> 8));
                body.Add((byte)packetId);
            }
            body.AddRange(Encoding.UTF8.GetBytes(payload ?? string.Empty));
            return Send(id, Packet((byte)(0x30 | (qos & 3) << 1 | (retain ? 1 : 0)), body));
        }

        /// <summary>DISCONNECT if ready, then the session is over; nothing runs afterwards</summary>
        public void Dispose()
        {
            int id;
            bool ready;
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                id = _sessionId;
                ready = _ready;
            }
            if (ready) Send(id, new byte[] { 0xE0, 0x00 });
            EndSession(id, "disposed", false);
        }

        /// <summary>one whole packet received: its fixed header's first byte, then its body</summary>
        private void Handle(int id, byte[] packet)
        {
            switch (packet[0] >> 4)
            {
                case 2: // CONNACK
                    int code = packet.Length > 2 ? packet[2] : -1;
                    if (code != 0)
                    {
                        string reason = RefusalReason(code);
                        onConsole?.Invoke("mqtt refused: " + reason);
                        onRefused?.Invoke(reason);
                        EndSession(id, "connection refused: " + reason, true);
                        return;
                    }
                    lock (_sync)
                    {
                        if (!_session || _sessionId != id) return;
                        _ready = true;
                    }
                    onConsole?.Invoke("mqtt ready " + clientId);
                    onReady?.Invoke();
                    break;
                case 3: // PUBLISH
                    int qos = (packet[0] >> 1) & 3;
                    int topicLength = packet[1] << 8 | packet[2];
                    string topic = Encoding.UTF8.GetString(packet, 3, topicLength);
                    int index = 3 + topicLength + (qos > 0 ? 2 : 0);
                    onMessage?.Invoke(topic, Encoding.UTF8.GetString(packet, index, packet.Length - index));
                    if (qos == 1) Send(id, new byte[] { 0x40, 0x02, packet[index - 2], packet[index - 1] });
                    break;
            }
        }

        /// <summary>end the session once: not ready, timer stopped, transport closed if asked, onClosed</summary>
        private void EndSession(int id, string reason, bool closeTransport)
        {
            lock (_sync)
            {
                if (!_session || _sessionId != id) return;
                _session = false;
                _ready = false;
                _rx.Clear();
                _timer?.Dispose();
                _timer = null;
            }
            onConsole?.Invoke("mqtt closed: " + reason);
            if (closeTransport)
            {
                try
                {
                    _close?.Invoke();
                }
                catch (Exception ex)
                {
                    onException?.Invoke("mqtt close", ex);
                }
            }
            onClosed?.Invoke(reason);
        }

        /// <summary>PINGREQ after keepAlive seconds unsent; the session is over after 1.5 x keepAlive unheard</summary>
        private void KeepAliveTick(object state)
        {
            int id = (int)state;
            bool expired;
            bool ping;
            lock (_sync)
            {
                if (!_session || _sessionId != id) return;
                int now = Environment.TickCount;
                expired = unchecked(now - _lastReceived) >= keepAlive * 1500L;
                ping = !expired && _ready && unchecked(now - _lastSent) >= keepAlive * 1000L;
            }
            if (expired) EndSession(id, "keep-alive timeout", true);
            else if (ping) Send(id, new byte[] { 0xC0, 0x00 });
        }

        /// <summary>hand a packet to the transport; a failed send ends the session</summary>
        private bool Send(int id, byte[] packet)
        {
            bool sent = false;
            try
            {
                sent = _send != null && _send(packet);
            }
            catch (Exception ex)
            {
                onException?.Invoke("mqtt send", ex);
            }
            if (!sent)
            {
                EndSession(id, "send failed", false);
                return false;
            }
            lock (_sync)
            {
                if (_sessionId == id) _lastSent = Environment.TickCount;
            }
            return true;
        }

        /// <summary>take one whole packet off the receive buffer: 1 taken, 0 incomplete, -1 malformed</summary>
        private int TakePacket(out byte[] packet)
        {
            packet = null;
            int length = 0;
            int index = 1;
            // Remaining length: up to four bytes, seven bits each, low first.
            while (true)
            {
                if (index >= _rx.Count) return 0;
                byte b = _rx[index];
                length |= (b & 0x7F) << (7 * (index - 1));
                index++;
                if ((b & 0x80) == 0) break;
                if (index > 4) return -1;
            }
            if (_rx.Count < index + length) return 0;
            packet = new byte[1 + length];
            packet[0] = _rx[0];
            _rx.CopyTo(index, packet, 1, length);
            _rx.RemoveRange(0, index + length);
            return 1;
        }

        private ushort NextPacketId()
        {
            _packetId = (ushort)(_packetId % 65535 + 1);
            return _packetId;
        }

        private static string RefusalReason(int code)
        {
            switch (code)
            {
                case 1: return "unacceptable protocol version";
                case 2: return "identifier rejected";
                case 3: return "server unavailable";
                case 4: return "bad user name or password";
                case 5: return "not authorized";
                default: return "refused with code " + code;
            }
        }

        private static void AddString(List<byte> body, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            body.Add((byte)(bytes.Length >> 8));
            body.Add((byte)bytes.Length);
            body.AddRange(bytes);
        }

        /// <summary>fixed header (first byte, remaining length) then the body</summary>
        private static byte[] Packet(byte header, List<byte> body)
        {
            List<byte> packet = new List<byte> { header };
            int length = body.Count;
            do
            {
                byte b = (byte)(length & 0x7F);
                length >>= 7;
                packet.Add(length > 0 ? (byte)(b | 0x80) : b);
            }
            while (length > 0);
            packet.AddRange(body);
            return packet.ToArray();
        }
    }
}
