/*
 * Tests SOLNOTECMqtt's packet handling with no network by linking it to lambdas that record each
 * sent buffer and count close calls. xUnit builds a fresh instance per test, so each test starts
 * from a session that has been opened but not yet acknowledged. The tests build MQTT packets byte
 * by byte and feed them to transportReceived. They then compare the recorded callback events, the
 * sent bytes and the ready state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>SOLNOTECMqtt over an in-memory transport (no network)</summary>
    public class MqttTests
    {
        /// <summary>
        /// Session under test, already linked and opened by the constructor.
        /// </summary>
        private readonly SOLNOTECMqtt _mqtt;
        private readonly List<byte[]> _sent = new List<byte[]>();
        private readonly List<string> _events = new List<string>();
        /// <summary>
        /// Return value of the send lambda; setting it false makes every later send report failure.
        /// </summary>
        private bool _sendOk = true;
        /// <summary>
        /// Counts calls to the close action, to show a session is closed only once.
        /// </summary>
        private int _closes;

        public MqttTests()
        {
            _mqtt = new SOLNOTECMqtt { clientId = "blid", username = "blid", password = "pw" };
            _mqtt.onReady = () => _events.Add("ready");
            _mqtt.onMessage = (topic, payload) => _events.Add("message " + topic + " " + payload);
            _mqtt.onRefused = reason => _events.Add("refused " + reason);
            _mqtt.onClosed = reason => _events.Add("closed");
            _mqtt.LinkTransport(bytes => { _sent.Add(bytes); return _sendOk; }, () => _closes++);
            // Opening the transport is expected to send the first packet, the CONNECT checked at
            // _sent[0].
            _mqtt.transportOpened();
        }

        /// <summary>a packet: first byte, remaining length, body</summary>
        private static byte[] Packet(byte header, params byte[] body)
        {
            List<byte> packet = new List<byte> { header };
            int length = body.Length;
            do
            {
                // Remaining length uses 7 bits per byte, with the high bit set while more follow.
                // A 205-byte body gives 0xCD then 0x01. The do loop writes a single zero byte for
                // an empty body.
                packet.Add((byte)(length & 0x7F | (length > 0x7F ? 0x80 : 0)));
                length >>= 7;
            }
            while (length > 0);
            return packet.Concat(body).ToArray();
        }

        private static byte[] Publish(int qos, string topic, string payload, params byte[] packetId)
        {
            byte[] name = Encoding.UTF8.GetBytes(topic);
            // The topic length is written as one low byte after a zero, so topics must be under
            // 256 bytes. The packet id goes in only when the caller passes it, which is for QoS
            // above 0.
            byte[] body = new byte[] { 0, (byte)name.Length }.Concat(name).Concat(packetId).Concat(Encoding.UTF8.GetBytes(payload)).ToArray();
            // QoS sits in bits 1-2 of the PUBLISH type: QoS 1 gives 0x32.
            return Packet((byte)(0x30 | qos << 1), body);
        }

        [Fact]
        public void SplitAndJoinedPacketsAreAllParsed()
        {
            string big = new string('x', 200);
            // An accepted CONNACK, a QoS 0 publish, and a QoS 1 publish with id 0x1234 whose
            // 205-byte body needs a two-byte length.
            byte[] stream = Packet(0x20, 0, 0).Concat(Publish(0, "a/b", "hello")).Concat(Publish(1, "c", big, 0x12, 0x34)).ToArray();

            _mqtt.transportReceived(stream.Take(1).ToArray());
            // Bytes 1-6 finish the 4-byte CONNACK and stop partway into the 12-byte first publish,
            // so the parser must buffer partial packets.
            _mqtt.transportReceived(stream.Skip(1).Take(6).ToArray());
            _mqtt.transportReceived(stream.Skip(7).ToArray());

            Assert.Equal(new[] { "ready", "message a/b hello", "message c " + big }, _events);
            Assert.True(_mqtt.isReady);
            Assert.Equal(0x10, _sent[0][0]);
            // The QoS 1 message must be answered with a PUBACK carrying its packet id.
            Assert.Equal(new byte[] { 0x40, 0x02, 0x12, 0x34 }, _sent.Last());
        }

        [Fact]
        public void RefusedConnackClosesTheSession()
        {
            // CONNACK return code 4, which MQTT defines as bad user name or password.
            _mqtt.transportReceived(Packet(0x20, 0, 4));

            Assert.Equal(new[] { "refused bad user name or password", "closed" }, _events);
            Assert.Equal(1, _closes);
            Assert.False(_mqtt.isReady);
            Assert.False(_mqtt.Publish("t", "p", 0, false));
        }

        [Fact]
        public void FailedSendEndsTheSessionOnce()
        {
            _mqtt.transportReceived(Packet(0x20, 0, 0));
            // From here every send fails, including the two publishes below.
            _sendOk = false;

            Assert.False(_mqtt.Publish("t", "p", 1, false));
            Assert.False(_mqtt.Publish("t", "p", 0, false));
            _mqtt.Dispose();

            // Only one closed event, even after a failed send, a second publish and Dispose.
            Assert.Equal(new[] { "ready", "closed" }, _events);
            Assert.False(_mqtt.isReady);
        }

        [Fact]
        public void SilenceEndsTheSessionAfterOneAndAHalfKeepAlives()
        {
            // A one-second keep-alive, and a send that never fails, so only silence can end this
            // session.
            SOLNOTECMqtt mqtt = new SOLNOTECMqtt { keepAlive = 1 };
            int closes = 0;
            ManualResetEventSlim closed = new ManualResetEventSlim();
            mqtt.onClosed = reason => closed.Set();
            mqtt.LinkTransport(bytes => true, () => closes++);
            mqtt.transportOpened();
            mqtt.transportReceived(Packet(0x20, 0, 0));

            Assert.True(mqtt.isReady);
            // Five seconds leaves room for the silence timeout to fire on its own thread.
            Assert.True(closed.Wait(5000));
            Assert.Equal(1, closes);
            Assert.False(mqtt.isReady);
        }
    }
}
