/*
 * Holds the result of an authorization as plain settable properties with no logic; the collections
 * start empty, while the optional settings start null.
 */
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What the authorization call gives: the entitlement tokens and the settings that came with them.
/// </summary>
public class AuthorizationData
{
    /// <summary>
    /// Starts as an empty list, so an answer without tokens gives no entries rather than null.
    /// </summary>
    public List<EntitlementToken> Tokens { get; set; } = new();
    public IEnumerable<SiteEntitlement> SiteEntitlements { get; set; } = new List<SiteEntitlement>();
    /// <summary>
    /// The rules stay raw JSON elements and are not parsed here.
    /// </summary>
    public ICollection<JsonElement>? RingfenceRules { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
    public ControllerDefinedClientSettings? ClientSettings { get; set; }
    public ProfileSettingsContract? ProfileSettings { get; set; }
    public string? HelpUrl { get; set; }
    public string? MessageOfTheDay { get; set; }
    public ClaimsToken? ClaimsToken { get; set; }
}
