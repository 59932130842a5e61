// PLACEHOLDER -- to be replaced
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
namespace SOLNOTEC.Stubs
{
    public sealed class RobotBroker : IDisposable
    {
        public RobotBroker(IPAddress address, int port, string blid, string password, X509Certificate2 certificate, Action<string> print) { }
        public void Dispose() { }
    }
}
