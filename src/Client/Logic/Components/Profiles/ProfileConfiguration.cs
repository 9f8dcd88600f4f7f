using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile as a collective configures it, before its identity provider is fetched.
/// </summary>
public class ProfileConfiguration
{
    public ControllerUrl ControllerUrl { get; init; }
    public string CaFingerprint { get; init; }
    public string IdentityProviderName { get; init; }
    public string Name { get; init; }
    public Grouping Grouping { get; init; }

    /// <summary>
    /// The same controller under the same CA; the identity provider may differ.
    /// </summary>
    public bool IsSameProfileAs(Profile profile) =>
        string.Equals(ControllerUrl.Url.Authority, profile.ControllerUrl.Url.Authority, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(CaFingerprint, profile.CaFingerprint, StringComparison.OrdinalIgnoreCase);

    public string ToLogString() => $"profile configuration '{Name}' ({ControllerUrl.Url.Authority}, {IdentityProviderName})";
}
