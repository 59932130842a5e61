// PLACEHOLDER -- to be replaced
using System;
namespace SOLNOTEC.Stubs
{
    public sealed class CloudStandIn : IDisposable
    {
        public CloudStandIn(int port, string dataPath, Action<string> print) { }
        public void Dispose() { }
    }
}
