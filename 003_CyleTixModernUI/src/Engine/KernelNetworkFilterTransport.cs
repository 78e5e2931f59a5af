/*
 * Declares a network filter transport that reports enforcement ability and status, and a provider
 * of recent network events.
 */
using System.Net.Sockets;
using System.Security.Principal;
using Microsoft.Win32;

namespace CyleTix.ModernUI.Engine;
public interface INetworkFilterTransport
{
    bool CanEnforce { get; }
    string Status { get; }
}
public interface IIpsEventProvider
{
    IReadOnlyList<NetworkEvent> RecentEvents { get; }
}
