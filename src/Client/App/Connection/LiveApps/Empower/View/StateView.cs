/*
 * Builds the full snapshot of client state that is pushed to the UI, reading every value from the
 * status provider in one pass. Profiles and actions are turned into their own views and copied
 * into new lists, so later changes on the provider do not alter a view that is already built. The
 * selected profile is the one value the caller supplies.
 */
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// What the UI shows, read from the status provider each time the state is pushed.
/// </summary>
public class StateView
{
    public ConnectionStatus ConnectionStatus { get; init; }
    public bool Suspended { get; init; }
    public bool ProfileSelectionOngoing { get; init; }
    public bool IsProfileGroup { get; init; }
    public string CurrentCollective { get; init; }
    public string HelpUrl { get; init; }
    /// <summary>
    /// Entitlements, shortcuts, client settings and session details are typed as object and passed
    /// on as the provider holds them.
    /// </summary>
    public object SiteEntitlements { get; init; }
    public bool IsSessionFallback { get; init; }
    public DateTimeOffset? FirstUnavailableAtInGroup { get; init; }
    public bool ShouldAutoLogin { get; init; }
    public string SelectedProfile { get; init; }
    public List<ProfileView> Profiles { get; init; }
    public List<ActionView> Actions { get; init; }
    public SettingsView Settings { get; init; }
    public IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; init; }
    public object AppShortcuts { get; init; }
    public object ClientSettings { get; init; }
    public object SessionDetails { get; init; }

    public static StateView From(StatusProvider statusProvider, string selectedProfile)
    {
        // Each push builds a new view; no earlier one is reused. FirstUnavailableAtInGroup is
        // filled only for a fallback session, so a normal session sends IsSessionFallback false
        // and a null time.
        return new StateView
        {
            ConnectionStatus = statusProvider.ConnectionStatus,
            Suspended = statusProvider.Suspended,
            ProfileSelectionOngoing = statusProvider.ProfileSelectionOngoing,
            IsProfileGroup = statusProvider.IsProfileGroup,
            CurrentCollective = statusProvider.CurrentCollective,
            HelpUrl = statusProvider.HelpUrl,
            SiteEntitlements = statusProvider.SiteEntitlements,
            IsSessionFallback = statusProvider.IsSessionFallback(),
            FirstUnavailableAtInGroup = statusProvider.IsSessionFallback() ? statusProvider.GetFirstUnavailableAtInGroup() : null,
            ShouldAutoLogin = statusProvider.ShouldAutoLogin,
            SelectedProfile = selectedProfile,
            Profiles = statusProvider.SetupLogic.ListProfiles().Select(ProfileView.From).ToList(),
            Actions = statusProvider.GetPendingConsumerActions().Select(ActionView.From).ToList(),
            Settings = SettingsView.From(statusProvider.AppSettings),
            ProfilesControlledByAdminCollectives = statusProvider.ProfilesControlledByAdminCollectives,
            AppShortcuts = statusProvider.AppShortcutStore,
            ClientSettings = statusProvider.ClientSettings,
            SessionDetails = statusProvider.SessionDetailsHandler.SessionDetails,
        };
    }
}
