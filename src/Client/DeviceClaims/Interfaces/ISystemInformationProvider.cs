/*
 * The device facts a claim collector reads: identity, OS, privilege, client version, locale,
 * custom claims, network interfaces with their MAC addresses and DNS suffixes, and firewall state,
 * plus a setter for details supplied by a web client.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface ISystemInformationProvider
    {
        DeviceInfo DeviceInfo { get; }
        Os OsInformation { get; }
        bool IsAdmin();
        string GetClientVersion();
        string GetLocale();
        ComparableDictionary GetCustomClaims();
        ComparableList GetFilteredMacAddresses();
        IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();
        IEnumerable<string> GetFilteredDnsSuffixes();
        bool IsFirewallEnabled();
        void SetWebInformation(string locale, string osName, string deviceId, object browser);
    }
}
