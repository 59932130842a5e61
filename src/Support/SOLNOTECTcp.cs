using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// a TCP client connection, optionally over TLS, with a receive loop on its
    /// own thread and an optional reconnect after a drop
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        /// <summary>wrap the connection in TLS (any server certificate is accepted)</summary>
        public bool useTls;
        /// <summary>TLS target name (the host when empty)</summary>
        public string tlsHost = string.Empty;
        /// <summary>dial again after a drop or a failed background connect</summary>
        public bool autoReconnect;
        /// <summary>seconds before dialling again</summary>
        public int reconnectDelay = 30;
        /// <summary>seconds allowed for connect and TLS handshake</summary>
        public int connectTimeout = 10;
        /// <summary>console feedback</summary>
        public Action<string> onConsole;
        /// <summary>connection exception</summary>
        public Action<string, Exception> onException;
        /// <summary>connected (after every successful connect, before any onRx)</summary>
        public Action onConnected;
        /// <summary>a live connection ended</summary>
        public Action onDisconnected;
        /// <summary>a chunk of received data</summary>
        public Action<byte[]> onRx;

        private readonly object _sync = new object();
        private readonly object _writeSync = new object();
        private string _host;
        private int _port;
        // Raised by every new dial and by Close; a dial, receive loop or reconnect timer that
        // carries an older number has been superseded and does nothing more.
        private volatile int _attempt;
        private bool _connecting;
        private volatile bool _linked;
        private volatile bool _disposed;
        private TcpClient _client;
        private Stream _stream;
        private SOLNOTECTimer _reconnect;

        /// <summary>connected (and TLS handshake done)</summary>
        public bool isLinked { get => _linked; private set => _linked = value; }

        /// <summary>
        /// connect to host:port. wait: return once connected or failed;
        /// otherwise connect in the background and return true at once.
        /// already linked or connecting to host:port: nothing more, true.
        /// </summary>
        public bool Link(string host, int port, bool wait)
        {
            int attempt;
            bool wasLinked;
            lock (_sync)
            {
                if (_disposed) return false;
                if ((isLinked || _connecting) && host == _host && port == _port) return true;

                // Another target (or nothing in progress): any old connection and pending
                // reconnect give way to this dial.
                wasLinked = isLinked;
                Release();
                _host = host;
                _port = port;
                _connecting = true;
                attempt = ++_attempt;
            }
            if (wasLinked) onDisconnected?.Invoke();

            if (wait) return Dial(attempt, host, port, false);
            new Thread(() => Dial(attempt, host, port, true)) { IsBackground = true, Name = "tcp dial " + host }.Start();
            return true;
        }

        /// <summary>connect, handshake, report and start the receive loop (background: redial on failure)</summary>
        private bool Dial(int attempt, string host, int port, bool background)
        {
            onConsole?.Invoke("tcp: connecting to " + host + ":" + port + (useTls ? " (TLS)" : string.Empty));
            TcpClient client = new TcpClient();
            Stream stream = null;
            try
            {
                // One deadline covers both the connect and the TLS handshake.
                DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, connectTimeout));
                Await(client.ConnectAsync(host, port), deadline);
                stream = client.GetStream();
                if (useTls)
                {
                    // Robots have only self-signed certificates, so any certificate is accepted;
                    // SslProtocols.None lets the OS choose the version.
                    SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
                    stream = ssl;
                    Await(ssl.AuthenticateAsClientAsync(string.IsNullOrEmpty(tlsHost) ? host : tlsHost, null, SslProtocols.None, false), deadline);
                }
            }
            catch (Exception ex)
            {
                stream?.Dispose();
                client.Dispose();
                bool current;
                bool redial = false;
                lock (_sync)
                {
                    current = attempt == _attempt && !_disposed;
                    if (current)
                    {
                        _connecting = false;
                        if (background) redial = ScheduleReconnect(attempt);
                    }
                }
                if (current) onException?.Invoke("tcp: connect to " + host + ":" + port + " failed", ex);
                if (redial) onConsole?.Invoke("tcp: reconnecting to " + host + ":" + port + " in " + reconnectDelay + " s");
                return false;
            }

            lock (_sync)
            {
                // Closed or replaced while dialling: this connection is dropped unannounced.
                if (attempt != _attempt || _disposed)
                {
                    stream.Dispose();
                    client.Dispose();
                    return false;
                }
                _client = client;
                _stream = stream;
                _connecting = false;
                isLinked = true;
            }

            onConsole?.Invoke("tcp: connected to " + host + ":" + port);
            try
            {
                onConnected?.Invoke();
            }
            catch (Exception ex)
            {
                onException?.Invoke("tcp: connected handler failed", ex);
            }
            new Thread(() => Receive(attempt, stream)) { IsBackground = true, Name = "tcp rx " + host }.Start();
            return true;
        }

        /// <summary>wait for a connect step until the deadline</summary>
        private static void Await(Task task, DateTime deadline)
        {
            TimeSpan left = deadline - DateTime.UtcNow;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            try
            {
                if (!task.Wait(left)) throw new TimeoutException("tcp: connect timed out");
            }
            catch (AggregateException ex)
            {
                throw ex.GetBaseException();
            }
        }

        /// <summary>receive loop: hands each chunk to onRx until the connection ends</summary>
        private void Receive(int attempt, Stream stream)
        {
            byte[] buffer = new byte[8192];
            Exception error = null;
            while (true)
            {
                int count;
                try
                {
                    count = stream.Read(buffer, 0, buffer.Length);
                }
                catch (Exception ex)
                {
                    error = ex;
                    count = 0;
                }
                if (count <= 0) break;
                // Closed, replaced or disposed: no more callbacks from this connection.
                if (attempt != _attempt || _disposed) return;

                byte[] chunk = new byte[count];
                Buffer.BlockCopy(buffer, 0, chunk, 0, count);
                try
                {
                    onRx?.Invoke(chunk);
                }
                catch (Exception ex)
                {
                    onException?.Invoke("tcp: receive handler failed", ex);
                }
            }
            Dropped(attempt, error);
        }

        /// <summary>a live connection ended by itself: release it, report it, maybe redial</summary>
        private void Dropped(int attempt, Exception error)
        {
            bool redial;
            lock (_sync)
            {
                // Already closed or replaced; Close and Link announce their own endings.
                if (attempt != _attempt || !isLinked || _disposed) return;
                Release();
                redial = ScheduleReconnect(attempt);
            }
            if (error != null) onException?.Invoke("tcp: connection to " + _host + ":" + _port + " lost", error);
            else onConsole?.Invoke("tcp: connection to " + _host + ":" + _port + " closed by remote");
            if (redial) onConsole?.Invoke("tcp: reconnecting to " + _host + ":" + _port + " in " + reconnectDelay + " s");
            onDisconnected?.Invoke();
        }

        /// <summary>with autoReconnect, dial again after reconnectDelay (under _sync); true when scheduled</summary>
        private bool ScheduleReconnect(int attempt)
        {
            if (!autoReconnect || _disposed) return false;
            _reconnect?.Dispose();
            _reconnect = new SOLNOTECTimer(() => Reconnect(attempt), reconnectDelay, false, false);
            return true;
        }

        /// <summary>reconnect timer: dial the same target unless something newer happened</summary>
        private void Reconnect(int attempt)
        {
            string host;
            int port;
            lock (_sync)
            {
                if (attempt != _attempt || _disposed || isLinked || _connecting) return;
                _reconnect?.Dispose();
                _reconnect = null;
                _connecting = true;
                attempt = ++_attempt;
                host = _host;
                port = _port;
            }
            Dial(attempt, host, port, true);
        }

        /// <summary>drop the connection and any pending reconnect (under _sync)</summary>
        private void Release()
        {
            _reconnect?.Dispose();
            _reconnect = null;
            isLinked = false;
            _connecting = false;
            Stream stream = _stream;
            TcpClient client = _client;
            _stream = null;
            _client = null;
            // Closing the stream also ends a Read waiting in the receive loop.
            try { stream?.Dispose(); } catch { }
            client?.Dispose();
        }

        /// <summary>send data; false when not linked or the write failed (a failed write is a drop)</summary>
        public bool TxSend(byte[] data)
        {
            Stream stream;
            int attempt;
            lock (_sync)
            {
                if (!isLinked) return false;
                stream = _stream;
                attempt = _attempt;
            }
            try
            {
                lock (_writeSync)
                {
                    stream.Write(data, 0, data.Length);
                    stream.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                Dropped(attempt, ex);
                return false;
            }
        }

        /// <summary>end the connection and any reconnecting</summary>
        public void Close()
        {
            bool wasLinked;
            lock (_sync)
            {
                wasLinked = isLinked;
                _attempt++;
                Release();
            }
            if (wasLinked)
            {
                onConsole?.Invoke("tcp: closed " + _host + ":" + _port);
                if (!_disposed) onDisconnected?.Invoke();
            }
        }

        /// <summary>Close, with no callbacks afterwards</summary>
        public void Dispose()
        {
            _disposed = true;
            Close();
        }
    }
}
