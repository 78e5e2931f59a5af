/*
 * Authorize throws UnauthorizedAccessException unless no PIN is set, the screen is already
 * unlocked, or the typed PIN verifies; it then stays unlocked and clears the box. UsesFamilyDns
 * inspects an interface's DNS servers.
 */
using CyleTix.ModernUI.Engine; using System.Diagnostics; using System.Linq; using System.Net.NetworkInformation; using System.Windows.Forms; namespace CyleTix.ModernUI.Screens;
sealed partial class ParentalControlScreen:FeatureTabsScreen{ParentalControlPolicy _policy;bool _unlocked;TextBox _pin;void Authorize(){if(_policy.HasPin&&!_unlocked&&!_policy.VerifyPin(_pin.Text))throw new UnauthorizedAccessException();_unlocked=true;_pin.Clear();}
 /// <summary>
 /// True when any DNS server's string form exactly equals one of the four listed addresses; an
 /// empty DNS list gives false.
 /// </summary>
 internal static bool UsesFamilyDns(NetworkInterface n){return n.GetIPProperties().DnsAddresses.Any(d=>{string a=d.ToString();return a is "1.1.1.3" or "1.0.0.3" or "2606:4700:4700::1113" or "2606:4700:4700::1003";});}
}
