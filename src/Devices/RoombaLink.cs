/*
 * Keeps one MQTT session to a robot over TLS. Link builds a SOLNOTECTcp transport and a
 * SOLNOTECMqtt client and wires them together: the transport's connect, receive and disconnect
 * events feed the client. The client's ready, message, refused and closed events come back to
 * MqttReady, MqttMessage, MqttRefused and InternalClosed, which report through the public
 * callbacks. _sync guards _tcp, _mqtt and _watchdog: ReleaseSession detaches a session under the
 * lock, and the session is disposed after the lock is released. command and settings publish
 * through whichever client is current.
 */
using System;
using System.Threading;
using SOLNOTEC.Platform;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>one robot's MQTT session</summary>
    public class RoombaLink : IDisposable
    {
        private readonly string _blid;
        private readonly string _password;
        private string _address = string.Empty;
        public string address { get => _address; private set => _address = value; }
        private int _port = RoombaDiscovery.cMqttPort;
        public int port { get => _port; set => _port = value; }
        private SOLNOTECTcp _tcp;
        private SOLNOTECMqtt _mqtt;
        private SOLNOTECTimer _watchdog;
        /// <summary>
        /// volatile because Link and InternalClosed read it outside _sync.
        /// </summary>
        private volatile bool _disposed;
        private readonly object _sync = new object();
        /// <summary>console feedback</summary>
        public Action<string> onConsole;
        /// <summary>connection/message exception</summary>
        public Action<string, Exception> onException;
        /// <summary>robot ready (true) / lost (false)</summary>
        public Action<bool> onReady;
        /// <summary>broker refused the password</summary>
        public Action<string> onRefused;
        /// <summary>state.reported (the robot's full state sections)</summary>
        public Action<JObject> onReported;
        /// <summary>
        /// False while no session exists; otherwise this is the client's own readiness.
        /// </summary>
        public bool isReady { get => _mqtt?.isReady ?? false; }
        private bool _refused;
        public bool wasRefused { get => _refused; private set => _refused = value; }
        public string password { get => _password; }

        /// <summary>
        /// The blid serves as client id and username, and the password as the MQTT password, for
        /// every session this link opens.
        /// </summary>
        public RoombaLink(string blid, string password)
        {
            _blid = blid;
            _password = password;
        }

        /// <summary>set the console sink on the live session transport and MQTT client (new links inherit it in Link())</summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            lock (_sync)
            {
                if (_tcp != null) _tcp.onConsole = console;
                if (_mqtt != null) _mqtt.onConsole = console;
            }
        }

        /// <summary>
        /// open a robot session (port 8883: TLS + MQTT). the session rides
        /// its own SOLNOTECTcp and survives disconnects (auto-reconnect); an
        /// open session to another ip is replaced.
        /// </summary>
        public bool Link(string ip)
        {
            onConsole?.Invoke(SOLNOTECPlatform.decodeString(1744295036) + _blid + SOLNOTECPlatform.decodeString(1744296489) + ip);
            // A disposed link or an empty ip fails at once, although the message above is still
            // written.
            if (_disposed || string.IsNullOrEmpty(ip)) return false;

            Action release;
            SOLNOTECTcp tcp;
            lock (_sync)
            {
                // When already linked to the same ip and not refused, the open session is kept. A
                // refused session is rebuilt even for the same ip, and that rebuild is how a new
                // Link call clears wasRefused.
                if (_tcp != null && _tcp.isLinked && address == ip && !wasRefused) return true;

                // release a previous session
                release = ReleaseSession();

                address = ip;
                wasRefused = false;

                // reconnectDelay and connectTimeout set the transport's own redial pace.
                // MqttRefused later turns autoReconnect off when the password is refused.
                tcp = new SOLNOTECTcp()
                {
                    useTls = true,
                    tlsHost = ip,
                    autoReconnect = true,
                    reconnectDelay = 30,
                    connectTimeout = 10,
                    onConsole = onConsole,
                    onException = onException
                };
                // The client is built with cleanSession set. MqttReady runs on every ready event
                // and subscribes again each time.
                SOLNOTECMqtt mqtt = new SOLNOTECMqtt()
                {
                    clientId = _blid,
                    username = _blid,
                    password = _password,
                    keepAlive = 60,
                    cleanSession = true,
                    onConsole = onConsole,
                    onException = onException
                };
                mqtt.onReady = (() => MqttReady(mqtt));
                mqtt.onMessage = MqttMessage;
                // The refused handler receives this session's tcp so that it can turn off that
                // transport's redialling.
                mqtt.onRefused = ((reason) => MqttRefused(tcp, reason));
                mqtt.onClosed = ((reason) => InternalClosed(reason));
                mqtt.LinkTransport((data) => tcp.TxSend(data), (() => tcp.Close()));
                tcp.onConnected = mqtt.transportOpened;
                tcp.onRx = mqtt.transportReceived;
                tcp.onDisconnected = (() => TcpDisconnected(tcp));

                // The new pair becomes current before the lock is released. From here on,
                // disconnects and redials from the old transport fail the tcp != _tcp checks in
                // TcpDisconnected and AttemptConnect.
                _tcp = tcp;
                _mqtt = mqtt;
            }

            // The old session is disposed outside the lock. Any disconnect event from it still
            // reaches TcpDisconnected, and TcpDisconnected and the AttemptConnect it queues both
            // stop early because that transport is no longer _tcp.
            release();
            // Returns the transport's result for this first attempt. Readiness arrives later,
            // through MqttReady and onReady.
            return tcp.Link(ip, port, false);
        }

        /// <summary>MQTT session ready: subscribe and report readiness</summary>
        private void MqttReady(SOLNOTECMqtt mqtt)
        {
            onConsole?.Invoke(SOLNOTECPlatform.decodeString(1744295126) + _blid);
            // Subscribes at QoS 0 and then raises onReady(true).
            mqtt.Subscribe(SOLNOTECPlatform.decodeString(1744292670), 0);
            onReady?.Invoke(true);
        }

        /// <summary>MQTT message: forward the reported state</summary>
        private void MqttMessage(string topic, string payload)
        {
            onConsole?.Invoke(SOLNOTECPlatform.decodeString(1744292662) + _blid + SOLNOTECPlatform.decodeString(1744296489) + topic + SOLNOTECPlatform.decodeString(1744296489) + payload);
            try
            {
                // Only payloads that start with '{' are parsed; anything else is logged above and
                // dropped.
                if (string.IsNullOrEmpty(payload) || payload[0] != '{') return;
                // The null-conditional and the as cast give null when either key is missing or the
                // inner value is not an object, and then no callback fires. Malformed JSON, or an
                // outer value that cannot be indexed by key, throws into the catch.
                JObject reported = JObject.Parse(payload)[SOLNOTECPlatform.decodeString(1744295118)]?[SOLNOTECPlatform.decodeString(1744292636)] as JObject;
                if (reported != null) onReported?.Invoke(reported);
            }
            catch (Exception ex)
            {
                onException?.Invoke(SOLNOTECPlatform.decodeString(1744292717), ex);
            }
        }

        /// <summary>broker refused the connection</summary>
        private void MqttRefused(SOLNOTECTcp tcp, string reason)
        {
            onConsole?.Invoke(SOLNOTECPlatform.decodeString(1744292724) + _blid + SOLNOTECPlatform.decodeString(1744296489) + reason);
            // Only the two reasons compared here mark the link as refused. Any other refusal is
            // only logged, and the transport's autoReconnect stays on.
            if (reason != SOLNOTECPlatform.decodeString(1744292690) && reason != SOLNOTECPlatform.decodeString(1744292787)) return;
            // Stops every further redial, the transport's own included, until Link is called again,
            // so a rejected password is not resent over and over.
            wasRefused = true;
            tcp.autoReconnect = false;
            onRefused?.Invoke(reason);
        }

        /// <summary>transport dropped: retry now and start (or restart) the reconnect watchdog</summary>
        private void TcpDisconnected(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke(SOLNOTECPlatform.decodeString(1744292742) + _blid);
            // An immediate redial is queued even for a transport that is no longer current;
            // AttemptConnect drops it in that case.
            ThreadPool.QueueUserWorkItem((state) => AttemptConnect(tcp));

            lock (_sync)
            {
                // No watchdog is started for a disposed or refused link, or for a transport that
                // has been replaced.
                if (_disposed || wasRefused || tcp != _tcp) return;

                // Each disconnect replaces the previous watchdog. The new timer, given 30 as its
                // interval, calls AttemptConnect again, and that call redials only if the session
                // is still not ready.
                _watchdog?.Dispose();
                _watchdog = new SOLNOTECTimer((state) => AttemptConnect(tcp), 30d, false, false);
            }
        }

        /// <summary>pull the session down without emitting phantom callbacks</summary>
        private Action ReleaseSession()
        {
            // Callers hold _sync while calling this, and both run the returned disposal after
            // releasing the lock. Clearing onClosed stops the detached client from raising
            // onReady(false) through InternalClosed.
            _watchdog?.Dispose();
            _watchdog = null;
            SOLNOTECMqtt mqtt = _mqtt;
            SOLNOTECTcp tcp = _tcp;
            _mqtt = null;
            _tcp = null;
            if (mqtt != null) mqtt.onClosed = null;
            return () =>
            {
                mqtt?.Dispose();
                tcp?.Dispose();
            };
        }

        /// <summary>
        /// redial the current address when the session is still not ready
        /// </summary>
        private void AttemptConnect(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke(SOLNOTECPlatform.decodeString(1744292844) + _blid + SOLNOTECPlatform.decodeString(1744296489) + address);

            lock (_sync)
            {
                // Redials only the current transport of a live link that is neither refused nor
                // ready, and returns quietly in the other cases. The redial runs under _sync, so
                // Link cannot swap the session during the call.
                if (_disposed || wasRefused || tcp != _tcp || isReady) return;
                tcp.Link(address, port, false);
            }
        }

        /// <summary>MQTT closed: readiness lost</summary>
        private void InternalClosed(string reason)
        {
            onConsole?.Invoke(SOLNOTECPlatform.decodeString(1744292811) + _blid + SOLNOTECPlatform.decodeString(1744296489) + reason);
            // Suppressed after Dispose. A replaced session never reports loss here, because
            // ReleaseSession cleared its onClosed.
            if (!_disposed) onReady?.Invoke(false);
        }

        /// <summary>
        /// publish a robot command with the current Unix time (QoS 0)
        /// </summary>
        public bool command(string name)
        {
            onConsole?.Invoke(SOLNOTECPlatform.decodeString(1744294981) + _blid + SOLNOTECPlatform.decodeString(1744296489) + name);
            // For a name x, this publishes a compact object holding x, the current Unix time in
            // seconds and a fixed string, at QoS 0. It returns false when no session exists, and
            // otherwise returns Publish's result.
            JObject message = new JObject();
            message.Add(SOLNOTECPlatform.decodeString(1744295075), new JValue(name));
            message.Add(SOLNOTECPlatform.decodeString(1744295101), new JValue(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            message.Add(SOLNOTECPlatform.decodeString(1744295050), new JValue(SOLNOTECPlatform.decodeString(1744295066)));
            return _mqtt?.Publish(SOLNOTECPlatform.decodeString(1744295147), message.ToString(Formatting.None), 0, false) ?? false;
        }

        /// <summary>publish a settings change wrapping state (QoS 0)</summary>
        public bool settings(JObject state)
        {
            onConsole?.Invoke(SOLNOTECPlatform.decodeString(1744295137) + _blid + SOLNOTECPlatform.decodeString(1744296489) + state.ToString(Formatting.None));
            JObject message = new JObject();
            // The state is wrapped under the same key that MqttMessage reads reported state from.
            // Without a session the call returns false.
            message.Add(SOLNOTECPlatform.decodeString(1744295118), state);
            return _mqtt?.Publish(SOLNOTECPlatform.decodeString(1744295130), message.ToString(Formatting.None), 0, false) ?? false;
        }

        /// <summary>release the session (a disposed link is never relinked)</summary>
        public void Dispose()
        {
            onConsole?.Invoke(SOLNOTECPlatform.decodeString(1744292818) + _blid);
            // Set before the lock so that callbacks already running see it. Nothing resets the
            // flag, so Link fails from now on. Disposal runs outside the lock, as it does in Link.
            _disposed = true;
            Action release;
            lock (_sync) { release = ReleaseSession(); }
            release();
        }
    }
}
