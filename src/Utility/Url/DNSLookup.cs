/*
 * Resolves a host name with a timeout given in seconds, and blocks the calling thread while it
 * waits.
 */
namespace Shared.Utility.Url;

using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public static class DNSLookup
{
    public static void Resolve(string host, int timeout, out IPHostEntry entry)
    {
        // IPv6 addresses are requested only when the OS supports IPv6; otherwise only IPv4
        // addresses are requested.
        var entryTask = Dns.GetHostEntryAsync(host, Socket.OSSupportsIPv6 ? AddressFamily.Unspecified : AddressFamily.InterNetwork, CancellationToken.None);

        // The timeout is converted from seconds to milliseconds, so 10 becomes 10000.
        if (!entryTask.Wait(timeout*1000))
        {
            throw new IOException("Timeout when looking up '" + host + "'.");
        }

        entry = entryTask.Result;
    }
}
