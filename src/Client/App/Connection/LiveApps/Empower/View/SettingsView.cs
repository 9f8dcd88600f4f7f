/*
 * Copies a fixed set of AppSettings values into a view for the state push; init-only properties
 * keep it fixed once built. Only the listed fields are sent, so showing another setting in the UI
 * needs both a property here and a line in From.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.App.Connection.LiveApps.Empower.View;

/// <summary>
/// The user settings without the process's crypto key.
/// </summary>
public class SettingsView
{
    public ClientType ClientType { get; init; }
    public bool AutoStart { get; init; }
    public bool AutoSaml { get; init; }
    public bool KeepCredentials { get; init; }
    public bool PinCaching { get; init; }
    public bool NoIntroMessage { get; init; }
    public string BrowserHost { get; init; }
    public SwitchingProfileInformation LastProfileSwitch { get; init; }

    public static SettingsView From(AppSettings settings) => new()
    {
        ClientType = settings.ClientType,
        AutoStart = settings.AutoStart,
        AutoSaml = settings.AutoSaml,
        KeepCredentials = settings.KeepCredentials,
        PinCaching = settings.PinCaching,
        NoIntroMessage = settings.NoIntroMessage,
        BrowserHost = settings.BrowserHost,
        LastProfileSwitch = settings.LastProfileSwitch,
    };
}
