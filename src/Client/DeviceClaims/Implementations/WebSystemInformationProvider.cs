/*
 * Describes a browser-based client from data pushed in by SetWebInformation: locale, OS name,
 * device id and a BrowserInformation object. Until that call, locale, OS name and browser are
 * null, so OsInformation reports an empty family and GetLocale returns null. Network, admin and
 * firewall queries have fixed empty or false answers, and GetLogPaths points at two folders under
 * the log directory given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class WebSystemInformationProvider : ISystemInformationProvider
    {
        private string _logDirectory;
        private string _locale;
        private string _osName;
        private BrowserInformation _browser;
        
        /// <summary>
        /// Created once with the machine name and platform "web"; the same instance is kept, and
        /// SetWebInformation later fills in its DeviceId.
        /// </summary>
        public DeviceInfo DeviceInfo { get; }
        public Os OsInformation
        {
            get
            {
                // The family is derived again on every read, so it follows the latest
                // SetWebInformation call.
                var family = ParseFamily(_osName);
                return new Os(_osName, family, "unknown",
                    _browser?.DeviceType, "unknown", DeviceInfo.MachineName);
            }
        }

        public WebSystemInformationProvider(string logDirectory)
        {
            _logDirectory = logDirectory;
            DeviceInfo = new DeviceInfo
            {
                MachineName = Environment.MachineName,
                Platform = "web"
            };
        }

        public ComparableList GetMacAddresses()
        {
            return new ComparableList();
        }

        public ComparableList GetFilteredMacAddresses()
        {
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

        public string GetClientVersion()
        {
            return ApplicationVersion.Current().Version;
        }

        public ComparableDictionary GetCustomClaims()
        {
            // The value is the browser object itself, or null if SetWebInformation has not yet
            // run.
            return new ComparableDictionary(new Dictionary<string, object>() {{"browser", _browser}});
        }

        private static string ParseFamily(string osName)
        {
            var osNameLower = osName?.ToLower();
            if (osNameLower == null)
            {
                return "";
            }

            // Examples: "Ubuntu 22.04" gives "linux", "macOS 14" gives "macOS", "Windows 11" gives
            // "windows", and an unmatched name such as "Android 14" comes back lowercased as
            // "android 14".
            if (osNameLower.Contains("ubuntu") || osNameLower.Contains("fedora") || osNameLower.Contains("centos"))
            {
                return "linux";
            }
            if (osNameLower.Contains("macos"))
            {
                return "macOS";
            }
            if (osNameLower.Contains("windows"))
            {
                return "windows";
            }
            return osNameLower;
        }

        public string GetLocale()
        {
            return _locale;
        }
        
        public bool IsAdmin()
        {
            return false;
        }

        public bool IsFirewallEnabled()
        {
            return false;
        }

        public void SetWebInformation(string locale, string osName, string deviceId, 
            object browser)
        {
            // A null locale throws NullReferenceException here before any field is set; a browser
            // of any type other than BrowserInformation makes the cast throw InvalidCastException
            // after the locale, OS name and device id are already stored.
            _locale = locale.ToLower();
            _osName = osName;
            DeviceInfo.DeviceId = deviceId;
            _browser = (BrowserInformation) browser;
            if (_browser != null)
            {
                Log.Info($"Browser: {_browser.Name} {_browser.Version}, " +
                         $"Web Engine: {_browser.Engine}, " +
                         $"TimeZone: {_browser.TimeZone}, " +
                         $"DeviceType: {_browser.DeviceType}, " +
                         $"CPUArch: {_browser.CpuArch}, " +
                         $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                         $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                         $"Nr. of Plugins: {_browser.Plugins?.Length}");
            }
        }

        public IEnumerable<(string Path, string FileNamePrefix)> GetLogPaths()
        {
            // Path.Combine throws ArgumentNullException if the constructor received a null log
            // directory; each entry pairs a folder with a file name prefix of the same name.
            return new[]
            {
                (Path.Combine(_logDirectory, "application"), "application"),
                ( Path.Combine(_logDirectory, "driver"), "driver")
            };
        }
    }
}
