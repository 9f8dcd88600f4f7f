// Stand-in for the controller's administration data: users, identity providers, sites, device
// scripts and what the controller tells the client at login, read from a small JSON file.
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Utility.Json;

namespace Hosts.Controller;

public class ControllerConfig
{
    public class User
    {
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>Base32 TOTP secret; with one, a new device must pass an on-boarding OTP.</summary>
        public string? OtpSecret { get; set; }
        /// <summary>"push" or "fido2": the second factor a new device must pass instead of a code.</summary>
        public string? SecondFactor { get; set; }
        public string? DistinguishedName { get; set; }
        public List<string> Sites { get; set; } = new();
        /// <summary>With a value, each login warns that the password expires in that many days.</summary>
        public int? PasswordExpiresInDays { get; set; }
    }

    public class Script
    {
        public string Name { get; set; }
        public string Filename { get; set; }
        public string Content { get; set; }
    }

    /// <summary>A site as the entitlement tokens name it, with the gateways that its gateways relay.</summary>
    public class Site : SiteInfo
    {
        /// <summary>Relayed by "gateway-config-relay" instead of the site's Gateways.</summary>
        public List<GatewayInfo>? RelayedGateways { get; set; }
    }

    public List<User> Users { get; set; } = new();
    public List<ProviderNameObject> IdentityProviders { get; set; } = new();
    public List<Site> Sites { get; set; } = new();
    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();
    public List<Script> DeviceScripts { get; set; } = new();
    public int TokenLifetimeSeconds { get; set; } = 3600;
    /// <summary>Whether a next CA exists (served by /certificate-authority/ca/next).</summary>
    public bool NextCa { get; set; }
    /// <summary>Shown to each user once signed in (the message of the day).</summary>
    public string? MessageOfTheDay { get; set; }
    /// <summary>
    /// The profiles the collective configures; each Url is the query of this controller's
    /// enrollment URL (e.g. "idp=local&amp;group=office&amp;weight=0").
    /// </summary>
    public ProfileSettingsContract? ProfileSettings { get; set; }
    /// <summary>The DNS suffix of a network where the client suspends.</summary>
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
    /// <summary>The PIN of the user certificates written at start; none without one.</summary>
    public string? CertificatePin { get; set; }
    /// <summary>The inactivity limit that each authentication answer carries; off unless enabled.</summary>
    public int? InactivityTimeoutMinutes { get; set; }
    public bool NetworkInactivityTimeoutEnabled { get; set; }

    public static ControllerConfig Load(string path) => Serializer.ToObject<ControllerConfig>(File.ReadAllText(path));
}
