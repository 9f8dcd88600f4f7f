/*
 * Turns a URI into one whose host is an IP address, skipping DNS when the host is already a
 * literal IP. Every failure is logged and results in null.
 */
namespace Shared.Utility.Url;

using System;
using System.Net;
using Shared.Debug;
using Shared.Extensions;

public static class UrlLookup
{
    /// <summary>
    /// Does a synchronous DNS lookup of the provided URL.
    /// </summary>
    /// <param name="url">The URL to find the IP Address from</param>
    /// <returns>The original URL with the IP Address</returns>
    public static Uri? Lookup(Uri url, out IPAddress[]? ips)
    {
        ips = null;
        try
        {
            var host = url.Host;
            Log.Info("Resolving hostname '" + host + "'");
            if (IPAddress.TryParse(host, out var parsedIp))
            {
                ips = new[] { parsedIp };
            }
            else
            {
                // The 10 is in seconds; DNSLookup raises IOException on timeout, and a lookup
                // error reaches this method wrapped in an AggregateException.
                DNSLookup.Resolve(host, 10, out var entry);
                // The first address in the list becomes the host, while every address is passed
                // back through ips.
                host = entry.AddressList[0].ToString();
                ips = entry.AddressList;
                Log.Info("Resolved IPs: " + ips.ToArrayString());
            }

            var uriBuilder = new UriBuilder(url)
            {
                Host = host
            };
            return uriBuilder.Uri;
        }
        catch (AggregateException ae)
        {
            // The inner exception carries the actual lookup error, so its message is logged in
            // place of the wrapper's.
            Log.Warn("Lookup of '" + url?.Host + "' failed: " + ae.InnerException?.Message);
        }
        catch (Exception ex)
        {
            Log.Warn("Lookup of '" + url?.Host + "' failed: " + ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Same lookup, with the resolved address list discarded.
    /// </summary>
    public static Uri? Lookup(Uri url)
    {
        return Lookup(url, out _);
    }
}
