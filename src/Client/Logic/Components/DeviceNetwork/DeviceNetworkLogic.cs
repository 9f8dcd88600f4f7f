/*
 * Watches the device's network and suspends or resumes operations depending on whether a trusted
 * DNS suffix from the authorization data is present. Initialize records the starting set of usable
 * adapter addresses and subscribes to OS address-change notifications, which reset the check
 * timer; it must run before Process, which dereferences that set. Process is called repeatedly
 * with the current time and does nothing until the timer times out. It then compares the current
 * addresses with the stored ones, raising OnIpAddressChange on a difference, restarts the timer
 * and checks the DNS suffix. OnSuspend and OnResume fire only on a transition, tracked by
 * _suspended.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

using System.Net.Sockets;
using System.Net.NetworkInformation;

using Base.Types;

using Client.DeviceClaims.Interfaces;
using Client.Logic.Provider;
using Client.Logic.Provider.Interfaces;
using Debug;
using Extensions;

/// <summary>
/// Feature to Suspend and Resume all operations. 
/// 
/// Implements a "Check Device Network Timer", which if activated through its <see cref="IRetryTimer.HasTimedOut()"/>
/// method, will check if the device's network interface has changed, and thereafter either suspend (if running on a trusted network)
/// or resume (if running on an untrusted network) or do nothing (if already suspended or if running on an untrusted network). 
///
/// Expects tp be activated by the Application Logic. 
/// </summary>
public class DeviceNetworkLogic : IDeviceNetworkLogic {
    private readonly ITokenProvider _tokenProvider;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly ISystemInformationProvider _systemInformationProvider;
    private const int NetworkCheckFrequency = 30;
    /// <summary>
    /// Created with the Inactive behavior; Process restarts it with Normal after every timed-out
    /// check, and address-change notifications reset it through ResetTimer.
    /// </summary>
    private readonly RetryTimer _checkDeviceNetworkRetryTimer; 
    /// <summary>
    /// True only while this component has raised OnSuspend without a later OnResume, which tells
    /// its own suspension apart from one recorded elsewhere in the site status.
    /// </summary>
    private bool _suspended;
    /// <summary>
    /// Static, so shared by all instances: the last DNS-check error text, used to log each distinct
    /// error once as a warning and its repeats at debug level.
    /// </summary>
    private static string? _loggedErrorMessage;    
    /// <summary>
    /// Pairs of (lower-cased adapter description, address text) from the last accepted scan; null
    /// until Initialize runs.
    /// </summary>
    private HashSet<(string name, string address)>? _adapterIps;
    private NetworkChangeSubscription? _networkChangeSubscription;

    public DeviceNetworkLogic(ITokenProvider tokenProvider, 
        SiteStatusProvider siteStatusProvider,
        ISystemInformationProvider systemInformationProvider) {
        _tokenProvider = tokenProvider;
        _siteStatusProvider = siteStatusProvider;
        _systemInformationProvider = systemInformationProvider;
        _checkDeviceNetworkRetryTimer = new RetryTimer(NetworkCheckFrequency, RetryTimer.Behavior.Inactive);
    }
    
    public event Suspend? OnSuspend;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public void Initialize() {
        Log.Debug("Getting initial network info.");
        _adapterIps = GetValidAdapterIps();
        Log.Info($"Initial network: {string.Join(", ", _adapterIps)}");
        // Each OS address-change notification resets the check timer and adds a buffer of 3
        // through ResetTimer.
        _networkChangeSubscription = new NetworkChangeSubscription(ResetTimer);
    }

    /// <summary>
    /// Returns the usable unicast addresses of the filtered interfaces; any exception is logged and
    /// yields an empty set, which Process ignores rather than treating as a change.
    /// </summary>
    private HashSet<(string, string)> GetValidAdapterIps() {
        try {
            var hashSet = new HashSet<(string name, string address)>();

            foreach (var networkInterface in _systemInformationProvider.GetFilteredNetworkInterfaces()) {
                Log.Debug($"Checking adapter {networkInterface.Name}.");
                // The lower-cased description is the adapter key in each pair, so a description
                // differing only in case does not count as a change.
                var description = networkInterface.Description.ToLower();
                
                // Only adapters that are Up contribute addresses, so a down adapter's addresses
                // drop out of the set.
                if (networkInterface.OperationalStatus != OperationalStatus.Up) {
                    Log.Debug($"Adapter {networkInterface.Name} is ignored.");
                    continue;
                }

                foreach (var unicastIpAddressInformation in networkInterface.GetIPProperties().UnicastAddresses) {
                    Log.Debug($"Processing address {unicastIpAddressInformation.Address} for adapter {networkInterface.Name}.");
                    
                    var addressBytes = unicastIpAddressInformation.Address.GetAddressBytes();
                    var addressAsString = unicastIpAddressInformation.Address.ToString();
                    
                    if (unicastIpAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork) {
                        // Ignore localhost and zeros, allow anything else, just like PCoIP logic
                        if (addressAsString.StartsWith("0.") ||
                            addressAsString.StartsWith("127.") ||
                            addressAsString.StartsWith("169.254.") || // APIPA addresses
                            addressAsString == "255.255.255.255") {
                            continue;
                        }

                        // Check if we have a multicast with a highest byte in 224/4 range
                        // Ref: https://github.com/dotnet/runtime/blob/2e10e57e6f7a3445db5fa96c24cb29651b02b3fc/src/libraries/System.Net.Sockets/src/System/Net/Sockets/SocketAddress.cs#LL335C17-L351C18
                        if ((addressBytes[0] & 0xF0) == 0xE0)
                            continue; // This is a multicast address
                    }
                    else if (unicastIpAddressInformation.Address.AddressFamily == AddressFamily.InterNetworkV6) {
                        // Ignore localhost and empty
                        // allow everything else, just like in the PCoIP logic
                        // 2001:: are Teredo https://docs.microsoft.com/en-us/windows/win32/api/iphlpapi/ns-iphlpapi-ip_adapter_unicast_address_lh#members

                        var isLoopbackOrEmpty = addressBytes.All(x => x == 0) || addressAsString == "::1";
                        // Checking highest 10 bits, skip IPv6 link local (fe80::) auto assigned
                        // https://docs.microsoft.com/en-us/windows/win32/api/iphlpapi/ns-iphlpapi-ip_adapter_unicast_address_lh
                        var isLinkLocalAutoAssigned = addressBytes[0] == 0xFE && (addressBytes[1] & 0xC0) == 0x80;

                        // Link-local example: fe80::1 has bytes 0xFE, 0x80 and 0x80 & 0xC0 = 0x80,
                        // so it is skipped; text starting with "2001::" is skipped too, and other
                        // addresses are kept.
                        if (isLoopbackOrEmpty || isLinkLocalAutoAssigned || addressAsString.StartsWith("2001::")) {
                            continue;
                        }
                    }
                    else {
                        // Any address family other than IPv4 or IPv6 is ignored.
                        continue;
                    }

                    // The HashSet collapses duplicate pairs, such as the same address reported
                    // twice on one adapter.
                    hashSet.Add((description, addressAsString));
                }
            }
            return hashSet;
        }
        catch (Exception e) {
            Log.Warn($"GetValidAdapterIps exception: {e}");
        }

        return new HashSet<(string, string)>();
    }

    public void Process(Time currentTime) {
        // While the site is suspended by something other than this component, no checks run; once
        // this component has suspended, checks continue so it can later resume.
        if (_siteStatusProvider.Suspended && !_suspended) {
            return;
        }

        if (!_checkDeviceNetworkRetryTimer.HasTimedOut(currentTime)) {
            return;
        }

        var adapterIps = GetValidAdapterIps();
        
        if (adapterIps.Any() && !_adapterIps!.SetEquals(adapterIps)) {
            Log.Info($"Device IP address has changed.\n" +
                     $"Before: {string.Join(", ", _adapterIps)}\n" +
                     $"After: {string.Join(", ", adapterIps)}");

            _adapterIps = adapterIps;
            OnIpAddressChange?.Invoke();
        }

        // Restarted after every timed-out check, whether or not the addresses changed, with Normal
        // behavior for the checks that follow.
        _checkDeviceNetworkRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);

        var trustedDnsSuffix = _tokenProvider.AuthorizationData?.TrustedNetworkCheckDnsSuffix;
        Log.Debug($"Checking trusted DNS Suffix '{trustedDnsSuffix}'.");
        // Only log the first time
        var logWhatYouFind = !_suspended;
        var trustedDnsSuffixPresent = IsDnsSuffixPresent(trustedDnsSuffix, logWhatYouFind);

        // Not suspended with a trusted suffix raises OnSuspend; suspended without one raises
        // OnResume; the other two cases return with no event. _suspended changes after the
        // handlers run, so a handler still sees the old state.
        if (trustedDnsSuffixPresent) {
            if (_suspended) {
                return;
            }
            Log.Info("Running on a trusted network. Suspending.");
            OnSuspend?.Invoke();
            _suspended = true;
        }
        else {
            if (!_suspended) {
                return;
            }
            Log.Info("Running on an untrusted network. Resuming.");
            OnResume?.Invoke();
            _suspended = false;
        }
    }

    /// <summary>
    /// A failure to read DNS suffixes counts as untrusted, so a suspended device resumes on that
    /// check.
    /// </summary>
    private bool IsDnsSuffixPresent(string? trustedDnsSuffix, bool logWhatYouFind) {
        try {
            return _systemInformationProvider.GetFilteredDnsSuffixes().ContainsMatchingDnsSuffix(trustedDnsSuffix, logWhatYouFind);
        }
        catch (Exception e) {
            var message = $"Error when trying to check if DnsSuffix is set to verify if running in a trusted network. {e.Message}";
            // The exception message is part of the text, so a new error logs one warning and
            // identical repeats log at debug level.
            if (message != _loggedErrorMessage) {
                _loggedErrorMessage = message;
                Log.Warn(message);
            } else {
                Log.Debug(message);
            }
            return false;
        }
    }

    private void ResetTimer() {
        _checkDeviceNetworkRetryTimer.Reset();
        _checkDeviceNetworkRetryTimer.AddTimeoutBuffer(3);
    }

    /// <summary>
    /// Does nothing if Initialize never ran, since the subscription is then null.
    /// </summary>
    public void Dispose() {
        _networkChangeSubscription?.Dispose();
    }
}
