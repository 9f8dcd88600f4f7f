/*
 * The data returned after authentication: the claims token, the on-demand claims and device script
 * checksums to act on, verified DNS name tokens, DNS settings, a password warning and inactivity
 * settings. Non-nullable lists default to empty, so they are never null when a field is absent.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class AuthenticationResponseContract
{
    public string ClaimsToken { get; set; }
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();
    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();
    public List<string> VerifiedDnsNamesJwts { get; set; } = new();
    public string? OnBoardingCookie { get; set; }
    public List<string>? DnsServers { get; set; }
    public List<string>? DnsSearchDomains { get; set; }
    public bool BlockLocalDnsRequests { get; set; }
    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }
    public PasswordWarningContract? PasswordWarning { get; set; }
    public int? InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }
}

public class PasswordWarningContract
{
    public string Message { get; set; }
    public DateTime? Expires { get; set; }
}
