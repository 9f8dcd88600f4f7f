/*
 * Holds what one successful authentication returns: the claims token, plus the device, DNS,
 * password and inactivity settings that came with it. The constructor fixes every value except
 * ClaimsToken, which has a setter and can be swapped on the same object. The lists are kept by
 * reference, so their contents can still change.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What a successful authentication gives: the claims token and the settings that came with it.
/// </summary>
public class AuthenticationData
{
    public ClaimsToken ClaimsToken { get; set; }
    public List<OnDemandClaimContract> OnDemandClaims { get; }
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; }
    public string? OnBoardingCookie { get; }
    public List<string>? DnsServers { get; }
    public List<string>? DnsSearchDomains { get; }
    public bool BlockLocalDnsRequests { get; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; }
    public PasswordWarningContract? PasswordWarning { get; }
    public int? InactivityTimeoutMinutes { get; }
    public bool NetworkInactivityTimeoutEnabled { get; }

    /// <summary>
    /// Stores each argument as it is, with no copying and no null checks. A null list passed for a
    /// non-nullable parameter therefore stays null here.
    /// </summary>
    public AuthenticationData(ClaimsToken claimsToken, List<OnDemandClaimContract> onDemandClaims,
        List<DeviceScriptChecksumContract> deviceScriptChecksums, string? onBoardingCookie, List<string>? dnsServers,
        List<string>? dnsSearchDomains, bool blockLocalDnsRequests, bool enforceWindowsNetworkProfileAsDomain,
        PasswordWarningContract? passwordWarning, int? inactivityTimeoutMinutes, bool networkInactivityTimeoutEnabled)
    {
        ClaimsToken = claimsToken;
        OnDemandClaims = onDemandClaims;
        DeviceScriptChecksums = deviceScriptChecksums;
        OnBoardingCookie = onBoardingCookie;
        DnsServers = dnsServers;
        DnsSearchDomains = dnsSearchDomains;
        BlockLocalDnsRequests = blockLocalDnsRequests;
        EnforceWindowsNetworkProfileAsDomain = enforceWindowsNetworkProfileAsDomain;
        PasswordWarning = passwordWarning;
        InactivityTimeoutMinutes = inactivityTimeoutMinutes;
        NetworkInactivityTimeoutEnabled = networkInactivityTimeoutEnabled;
    }
}
