// PLACEHOLDER -- to be replaced
using System;
namespace SOLNOTEC.Stubs
{
    public sealed class RobotStandIn : IDisposable
    {
        public RobotStandIn(string address, string blid, string password, string name, string sku, int robotPort, bool unsupported, Action<string> print) { }
        public void Dispose() { }
    }
}
