using System.Net;
using System.Net.Sockets;

namespace CyleTix.Tests;

/// <summary>A loopback port that was free a moment ago, for the stand-in servers the tests start.</summary>
static class LoopbackPort
{
    internal static int Free()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }
}
