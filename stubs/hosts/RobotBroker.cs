// Stand-in for a robot's own MQTT broker (TLS only), the part of the robot stand-in that the library's MQTT session talks to.
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace SOLNOTEC.Stubs
{
    /// <summary>a robot's MQTT broker: TLS on one address and port, one user (the blid) and its password</summary>
    public sealed class RobotBroker : IDisposable
    {
        private readonly MqttServer _server;

        /// <summary>
        /// This broker only checks the login and logs traffic; it publishes nothing of its own,
        /// unlike a robot's broker, which sends its state reports unprompted.
        /// </summary>
        public RobotBroker(IPAddress address, int port, string blid, string password, X509Certificate2 certificate, Action<string> print)
        {
            MqttServerFactory factory = new MqttServerFactory();
            MqttServerOptions options = factory.CreateServerOptionsBuilder()
                .WithoutDefaultEndpoint()
                .WithEncryptedEndpoint()
                .WithEncryptedEndpointBoundIPAddress(address)
                .WithEncryptedEndpointBoundIPV6Address(IPAddress.None)
                .WithEncryptedEndpointPort(port)
                .WithEncryptionCertificate(certificate)
                .Build();
            _server = factory.CreateMqttServer(options);
            _server.ValidatingConnectionAsync += e =>
            {
                if (e.UserName != blid || e.Password != password) e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                return Task.CompletedTask;
            };
            _server.ClientConnectedAsync += e =>
            {
                print("connected " + e.ClientId + " " + e.RemoteEndPoint);
                return Task.CompletedTask;
            };
            _server.ClientDisconnectedAsync += e =>
            {
                print("disconnected " + e.ClientId + " " + e.DisconnectType);
                return Task.CompletedTask;
            };
            _server.InterceptingPublishAsync += e =>
            {
                print("published " + e.ApplicationMessage.Topic + " " + e.ApplicationMessage.ConvertPayloadToString());
                return Task.CompletedTask;
            };
            _server.StartAsync().GetAwaiter().GetResult();
            print("mqtt broker on " + address + ":" + port);
        }

        public void Dispose()
        {
            _server.StopAsync(new MqttServerStopOptions()).GetAwaiter().GetResult();
            _server.Dispose();
        }
    }
}
