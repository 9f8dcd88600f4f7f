/*
 * Provides placeholder system information: the OS name comes from the running platform through
 * PlatformInformation, while admin status, firewall, version, locale and custom claims are
 * constants, and all network queries return empty collections.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        public Os OsInformation
        {
            get
            {
                // use .NET framework to determine OS name and version and other properties have a default value
                var osName = PlatformInformation.PrintOs();
                const string arch = "x64";
                const string productClass = "desktop";
                
                // DeviceInfo.MachineName is always null here, so the Os built on each read carries
                // a null machine name.
                return new Os(osName, osName, "x", productClass, arch, DeviceInfo.MachineName);
            }
        }
        /// <summary>
        /// Computed on every access, so each read creates a new DeviceInfo with a new random
        /// DeviceId and two reads give different ids.
        /// </summary>
        public DeviceInfo DeviceInfo => new DeviceInfo { DeviceId = Guid.NewGuid().ToString(), MachineName = null, Platform = "all" };

        public bool IsAdmin()
        {
            return false;
        }

        public string GetClientVersion()
        {
            return "1.0";
        }

        public string GetLocale()
        {
            return "en_us";
        }

        public ComparableDictionary GetCustomClaims()
        {
            return new ComparableDictionary(new Dictionary<string, object> {{"custom", "custom1"}});
        }

        public ComparableList GetMacAddresses()
        {
            return new ComparableList();
        }

        public ComparableList GetFilteredMacAddresses()
        {
            // Returns the same empty list as GetMacAddresses, because there is nothing to filter.
            return GetMacAddresses();
        }

        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces()
        {
            return Array.Empty<NetworkInterface>();
        }

        public IEnumerable<string> GetFilteredDnsSuffixes()
        {
            return Array.Empty<string>();
        }

        public bool IsFirewallEnabled()
        {
            return false;
        }

        // Browser facts only exist for the web client.
        public void SetWebInformation(string locale, string osName, string deviceId, object browser)
        {
        }
    }
}
