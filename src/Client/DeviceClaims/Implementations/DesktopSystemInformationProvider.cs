/*
 * Reports desktop machine facts for device claims, using .NET runtime and network APIs.
 * OsInformation is built fresh on each read from the stored DeviceInfo plus live runtime values.
 * Network facts come only from interfaces that are up and not loopback, and the MAC list and DNS
 * suffixes both derive from that same filter. Custom claims and firewall state return fixed
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Facts of the machine the desktop client runs on, as .NET reports them. The DeviceId is made
    /// once and kept in the data folder, so the device stays the same across restarts.
    /// </summary>
    public class DesktopSystemInformationProvider : ISystemInformationProvider
    {
        private const string DeviceIdFile = "device-id";

        public DeviceInfo DeviceInfo { get; }

        /// <summary>
        /// A new Os object is returned on every access. The architecture name is lowercased, so X64
        /// becomes x64.
        /// </summary>
        public Os OsInformation => new Os(RuntimeInformation.OSDescription, DeviceInfo.Platform,
            Environment.OSVersion.Version.ToString(), "desktop", RuntimeInformation.OSArchitecture.ToString().ToLower(),
            DeviceInfo.MachineName);

        public DesktopSystemInformationProvider(string dataFolder)
        {
            var deviceIdPath = Path.Combine(dataFolder, DeviceIdFile);
            // The file is created only when missing. An existing file is reused as it is, with
            // surrounding whitespace trimmed on read.
            if (!File.Exists(deviceIdPath))
            {
                Directory.CreateDirectory(dataFolder);
                File.WriteAllText(deviceIdPath, Guid.NewGuid().ToString());
            }
            DeviceInfo = new DeviceInfo
            {
                DeviceId = File.ReadAllText(deviceIdPath).Trim(),
                MachineName = Environment.MachineName,
                Platform = PlatformInformation.DetectOs().ToString().ToLower()
            };
        }

        public bool IsAdmin()
        {
            return Environment.IsPrivilegedProcess;
        }

        public string GetClientVersion()
        {
            return ApplicationVersion.Current().Version;
        }

        public string GetLocale()
        {
            // Example: a UI culture named en-US becomes en_us.
            return CultureInfo.CurrentUICulture.Name.Replace('-', '_').ToLower();
        }

        // .NET tells nothing of custom claims or of the firewall, so these keep their plain defaults.
        public ComparableDictionary GetCustomClaims()
        {
            return new ComparableDictionary();
        }

        public bool IsFirewallEnabled()
        {
            return false;
        }

        public ComparableList GetFilteredMacAddresses()
        {
            return ToMacAddresses(GetFilteredNetworkInterfaces());
        }

        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
        {
            // The query runs again on every call, so results follow interfaces going up or down
            // between calls.
            return NetworkInterface.GetAllNetworkInterfaces().Where(networkInterface =>
                networkInterface.OperationalStatus == OperationalStatus.Up &&
                networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        }

        public IEnumerable<string> GetFilteredDnsSuffixes()
        {
            // Empty suffixes are dropped and duplicates across interfaces collapse to one.
            return GetFilteredNetworkInterfaces().Select(networkInterface => networkInterface.GetIPProperties().DnsSuffix)
                .Where(suffix => !string.IsNullOrEmpty(suffix)).Distinct();
        }

        public void SetWebInformation(string locale, string osName, string deviceId, object browser)
        {
        }

        private static ComparableList ToMacAddresses(IEnumerable<NetworkInterface> networkInterfaces)
        {
            // Interfaces with no address or an all-zero address are dropped. The rest become
            // uppercase colon-separated hex, so bytes 00 1A 2B 3C 4D 5E give 00:1A:2B:3C:4D:5E.
            return new ComparableList(networkInterfaces
                .Select(networkInterface => networkInterface.GetPhysicalAddress().GetAddressBytes())
                .Where(bytes => bytes.Length > 0 && bytes.Any(b => b != 0))
                .Select(bytes => string.Join(":", bytes.Select(b => b.ToString("X2")))));
        }
    }
}
