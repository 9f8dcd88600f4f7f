/*
 * Contract for persisted user settings. The flags, the selected profile and the admin-controlled
 * profile list are writable, while the service and web modes, scripts path, default profiles and
 * controller URL are read-only. Wipe clears them.
 */
namespace Shared.Client.App.Interfaces;

/// <summary>
/// The user's settings, kept across restarts.
/// </summary>
public interface ISettingsManager
{
    bool IsService { get; }
    bool IsWeb { get; }
    string ScriptsPath { get; }
    string? Profile { get; set; }
    List<string>? DefaultProfiles { get; }
    Uri? ControllerUrl { get; }
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }
    bool AutoStart { get; set; }
    bool AutoSaml { get; set; }
    bool KeepCredentials { get; set; }
    bool PinCaching { get; set; }
    bool NoIntroMessage { get; set; }
    void Wipe();
}
