/*
 * Flattens a Profile into the fields the UI lists. Id is ExtractedId, the value the profile
 * contracts match on, and a missing identity provider or grouping gives null.
 */
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

public class ProfileView
{
    public string Id { get; init; }
    public string Name { get; init; }
    public string IdentityProvider { get; init; }
    public string ConfiguringCollective { get; init; }
    public int? Weight { get; init; }

    public static ProfileView From(Profile profile) => new()
    {
        Id = profile.ExtractedId,
        Name = profile.Name,
        IdentityProvider = profile.IdentityProvider?.Name,
        ConfiguringCollective = profile.ConfiguringCollective,
        Weight = profile.Grouping?.Weight,
    };
}
