/*
 * Resolves a host string to one IP address, returning an IP literal as parsed and otherwise doing
 * a DNS lookup bounded by a timeout and cancellation token, preferring IPv4.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FenneMex.Internet
{
    public static class Dns
    {
        public static async Task<IPAddress> GetOneHostAddress(string host, TimeSpan timeOut, CancellationToken cancellationToken)
        {
            IPAddress address = null;
            if (IPAddress.TryParse(host, out address) && address != null)
                return address;
            var addresses = await AsyncEx.ExecuteWithCancel(@"Dns.GetHostAddressesAsync", System.Net.Dns.GetHostAddressesAsync(host), timeOut, cancellationToken);
            foreach (var candidate in addresses)
            {
                if (candidate.AddressFamily == AddressFamily.InterNetwork)
                    return candidate;
            }
            // With no IPv4 result the first address of any family is returned; an empty result
            // array would throw here.
            return addresses[0];
        }
    }
}
