/*
 * Turns a collective's configured profile list into profile configurations and sorts them against
 * the stored profiles into new, updated, removed and user-added sets. A configuration matches a
 * stored profile when IsSameProfileAs holds and the identity provider names agree, ignoring case.
 * A profile is owned by a collective when its ConfiguringCollective equals the collective's CA
 * fingerprint, ignoring case. The select methods copy their inputs with ToList so the lambdas
 * don't enumerate a sequence again.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Url;
using Shared.Client.Url.Contracts;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Compares what a collective configures with the stored profiles.
/// </summary>
public static class ProfileSelectionExtensions
{
    /// <summary>
    /// Reads each configured profile from its enrollment URL.
    /// </summary>
    /// <exception cref="ArgumentException">an entry is not a valid enrollment URL</exception>
    public static List<ProfileConfiguration> ToProfileConfigurations(this List<ProfileContract> contracts)
    {
        // A null list yields an empty result.
        return (contracts ?? new List<ProfileContract>()).Select(contract =>
        {
            Uri controllerUrl;
            UrlConfigContract config;
            try
            {
                controllerUrl = UrlFormatter.ValidateControllerUrl(contract.Url, Array.Empty<string>(), out config);
            }
            catch (UrlException e)
            {
                throw new ArgumentException($"Invalid profile configuration: {e.Message}", e);
            }

            // The name falls back from the entry's own name to the URL config's profile name, then
            // to the host and provider name joined by a dash. A grouping exists only when the
            // config names a group.
            return new ProfileConfiguration
            {
                ControllerUrl = new ControllerUrl(controllerUrl, config.Spa),
                CaFingerprint = config.CaFingerprint,
                IdentityProviderName = config.IdentityProviderName,
                Name = contract.Name ?? config.ProfileName ?? $"{controllerUrl.Host}-{config.IdentityProviderName}",
                Grouping = config.Group == null ? null : new Grouping { Name = config.Group, Weight = config.Weight },
            };
        }).ToList();
    }

    private static bool Matches(ProfileConfiguration configured, Profile stored) =>
        configured.IsSameProfileAs(stored) &&
        string.Equals(configured.IdentityProviderName, stored.IdentityProvider.Name, StringComparison.OrdinalIgnoreCase);

    private static bool IsOwnedBy(Profile stored, string caFingerprint) =>
        string.Equals(stored.ConfiguringCollective, caFingerprint, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Configured profiles that are not stored yet. The first configured profile for the
    /// controller of a profile the user added is left to <see cref="SelectProfilesAddedByUser"/>.
    /// </summary>
    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this IEnumerable<ProfileConfiguration> configured, IEnumerable<Profile> stored)
    {
        List<Profile> storedProfiles = stored.ToList();
        List<ProfileConfiguration> configurations = configured.ToList();
        // For each profile the user added, this takes the first configuration for the same
        // profile. FirstOrDefault gives null when there is none, and null matches nothing in the
        // Contains check below.
        List<ProfileConfiguration> takenOver = storedProfiles.Where(s => string.IsNullOrEmpty(s.ConfiguringCollective))
            .Select(s => configurations.FirstOrDefault(c => c.IsSameProfileAs(s))).ToList();
        // New means it is not such a takeover and matches no stored profile by profile and
        // provider name.
        return configurations.Where(c => !takenOver.Contains(c) && !storedProfiles.Any(s => Matches(c, s)));
    }

    /// <summary>
    /// The collective's stored profiles whose name or group changed, merged with their new
    /// configuration.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this IEnumerable<ProfileConfiguration> configured, IEnumerable<Profile> stored, string caFingerprint)
    {
        List<ProfileConfiguration> configurations = configured.ToList();
        foreach (Profile profile in stored.Where(s => IsOwnedBy(s, caFingerprint)))
        {
            // Only the first matching configuration counts.
            ProfileConfiguration configuration = configurations.FirstOrDefault(c => Matches(c, profile));
            if (configuration != null &&
                (configuration.Name != profile.Name ||
                 configuration.Grouping?.Name != profile.Grouping?.Name ||
                 configuration.Grouping?.Weight != profile.Grouping?.Weight))
            {
                // Keeps the stored CA fingerprint, identity provider and ExtractedId. Takes the
                // name, URL and grouping from the configuration and marks the profile as owned by
                // the collective.
                yield return new Profile(configuration.Name, configuration.ControllerUrl, profile.CaFingerprint,
                    profile.IdentityProvider, caFingerprint, configuration.Grouping, profile.ExtractedId);
            }
        }
    }

    /// <summary>
    /// Profiles the user added, with no configuring collective, whose CA fingerprint is this
    /// collective's.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesAddedByUser(this IEnumerable<Profile> stored, ConfiguringCollectiveIdentifier collective) =>
        stored.Where(s => string.IsNullOrEmpty(s.ConfiguringCollective) &&
                          string.Equals(s.CaFingerprint, collective.CaFingerprint, StringComparison.OrdinalIgnoreCase));

    public static IEnumerable<Profile> SelectRemovedProfiles(this IEnumerable<Profile> stored, IEnumerable<ProfileConfiguration> configured, string caFingerprint)
    {
        List<ProfileConfiguration> configurations = configured.ToList();
        // Profiles owned by this collective that no configuration matches any more.
        return stored.Where(s => IsOwnedBy(s, caFingerprint) && !configurations.Any(c => Matches(c, s)));
    }
}
