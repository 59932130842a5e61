// PLACEHOLDER -- to be replaced
using System;
namespace SOLNOTEC.Support
{
    public class SOLNOTECMqtt : IDisposable
    {
        public string clientId = string.Empty;
        public string username = string.Empty;
        public string password = string.Empty;
        public int keepAlive = 60;
        public bool cleanSession = true;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onReady;
        public Action<string, string> onMessage;
        public Action<string> onRefused;
        public Action<string> onClosed;
        public bool isReady { get; private set; }
        public void LinkTransport(Func<byte[], bool> send, Action close) { }
        public void transportOpened() { }
        public void transportReceived(byte[] data) { }
        public bool Subscribe(string topic, int qos) => false;
        public bool Publish(string topic, string payload, int qos, bool retain) => false;
        public void Dispose() { }
    }
}
