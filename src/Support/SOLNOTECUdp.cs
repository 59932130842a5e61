// PLACEHOLDER -- to be replaced
using System;
using System.Collections.Generic;
using System.Net;
namespace SOLNOTEC.Support
{
    public class SOLNOTECUdp : IDisposable
    {
        public SOLNOTECUdp(string name, int port, bool a, bool b, bool broadcast, bool reuseAddress) { }
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<IPEndPoint, byte[]> onDataBytes;
        public void Start() => throw new NotImplementedException();
        public bool Send(byte[] data, IPEndPoint to) => throw new NotImplementedException();
        public static List<IPEndPoint> broadcastTargets(int port, Action<string> onConsole, Action<string, Exception> onException) => throw new NotImplementedException();
        public void Dispose() { }
    }
}
