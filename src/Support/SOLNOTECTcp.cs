// PLACEHOLDER -- to be replaced
using System;
namespace SOLNOTEC.Support
{
    public class SOLNOTECTcp : IDisposable
    {
        public bool useTls;
        public string tlsHost = string.Empty;
        public bool autoReconnect;
        public int reconnectDelay = 30;
        public int connectTimeout = 10;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onConnected;
        public Action onDisconnected;
        public Action<byte[]> onRx;
        public bool isLinked { get; private set; }
        public bool Link(string host, int port, bool wait) => throw new NotImplementedException();
        public bool TxSend(byte[] data) => throw new NotImplementedException();
        public void Close() { }
        public void Dispose() { }
    }
}
