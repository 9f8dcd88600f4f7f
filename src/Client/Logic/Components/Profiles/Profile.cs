using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// One controller with one of its identity providers. ConfiguringCollective is empty when the user
/// added the profile, else the CA fingerprint of the collective that configures it.
/// </summary>
public class Profile
{
    public Profile(string name, ControllerUrl controllerUrl, string caFingerprint, IdentityProvider identityProvider,
        string configuringCollective = null, Grouping grouping = null, string extractedId = null)
    {
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProvider = identityProvider;
        ConfiguringCollective = configuringCollective;
        Grouping = grouping;
        // Kept when the CA fingerprint migrates, so the stored selection still finds the profile.
        ExtractedId = extractedId ?? Crypto.ComputeSha256Hash(
            $"{controllerUrl.Url.Authority}|{identityProvider.Name}|{caFingerprint}".ToLowerInvariant())[..16];
    }

    public Profile(ProfileConfiguration configuration, IdentityProvider identityProvider, string configuringCollectiveCaFingerprint)
        : this(configuration.Name, configuration.ControllerUrl, configuration.CaFingerprint, identityProvider,
            configuringCollectiveCaFingerprint, configuration.Grouping)
    {
    }

    public string ExtractedId { get; }
    public string Name { get; }
    public ControllerUrl ControllerUrl { get; }
    public string CaFingerprint { get; set; }
    public IdentityProvider IdentityProvider { get; }
    public string ConfiguringCollective { get; set; }
    public Grouping Grouping { get; }

    public bool IsInGroupOf(Profile other) =>
        Grouping != null && string.Equals(Grouping.Name, other.Grouping?.Name, StringComparison.OrdinalIgnoreCase);

    public string ToLogString() => $"profile '{Name}' ({ControllerUrl.Url.Authority}, {IdentityProvider.Name})";
}
