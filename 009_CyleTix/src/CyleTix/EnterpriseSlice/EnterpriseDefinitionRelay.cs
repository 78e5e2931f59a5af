using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CyleTix.EnterpriseSlice;

internal static class EnterpriseDefinitionRelay
{
    /// <summary>
    /// Upper bound on relay requests handled at once.
    /// </summary>
    private const int MaximumConcurrentRequests = 8;

    /// <summary>
    /// Closing a response or listener that already failed or closed is ignored so one broken client
    /// cannot end the relay.
    /// </summary>
    private static void Abandon(Action finish)
    {
        try { finish(); }
        catch (Exception ex) when (ex is IOException or HttpListenerException or ObjectDisposedException or InvalidOperationException) { }
    }
}
