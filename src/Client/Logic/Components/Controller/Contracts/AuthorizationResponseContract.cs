/*
 * The data returned after authorization: entitlement tokens, an optional claims token,
 * entitlements per site, ringfence rules, proxy auto-config, a trusted network DNS suffix,
 * controller client settings, administrator profiles, a help URL and a message of the day.
 */
using System.Text.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class AuthorizationResponseContract
{
    public List<string> EntitlementTokens { get; set; } = new();
    public string? ClaimsToken { get; set; }
    public List<SiteEntitlement> SiteEntitlements { get; set; } = new();
    /// <summary>
    /// Kept as raw JsonElement values, so the rules are carried without a fixed shape here.
    /// </summary>
    public List<JsonElement>? RingfenceRules { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
    public ControllerDefinedClientSettings? ClientSettings { get; set; }
    public ProfileSettingsContract? ProfileSettings { get; set; }
    public string? HelpUrl { get; set; }
    public string? MessageOfTheDay { get; set; }
}

public class SiteEntitlement
{
    public string SiteName { get; set; }
    public List<Entitlement> Entitlements { get; set; } = new();

    /// <summary>
    /// Example: site A with entitlements X and Y gives "Site 'A': X, Y". With no entitlements it
    /// gives "Site 'A': ".
    /// </summary>
    public string ToEntitlementLogString() =>
        $"Site '{SiteName}': {string.Join(", ", Entitlements.Select(entitlement => entitlement.Name))}";
}

public class Entitlement
{
    public string Name { get; set; }
    public List<string> PolicyNames { get; set; } = new();
}

public class ControllerDefinedClientSettings
{
    public bool? KeepMeSignedIn { get; set; }

    public override string ToString() => $"KeepMeSignedIn: {KeepMeSignedIn}";
}

public class ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }
    public bool Force { get; set; }
    public bool Silent { get; set; }
    public List<ProfileContract> Profiles { get; set; } = new();

    /// <summary>
    /// Gives only the profile count, so no profile URLs appear in the text.
    /// </summary>
    public override string ToString() =>
        $"ControlledByAdmin: {ControlledByAdmin}, Force: {Force}, Silent: {Silent}, Profiles: {Profiles.Count}";
}

/// <summary>
/// One profile configured by an administrator: the enrollment URL it is made from and its name.
/// </summary>
public class ProfileContract
{
    /// <summary>
    /// The URL is required, while the name may be absent.
    /// </summary>
    public string Url { get; set; }
    public string? Name { get; set; }
}
