/*
 * The contract between the app and one profile's session. It covers the state the UI reads, the
 * periodic ProcessAsync tick, and commands for suspend, resume, logout, automatic login, error
 * clearing and configuration prompts.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The live session of one profile: its login, controller, gateways and VPN device.
/// </summary>
public interface ISessionLogic : IDisposable
{
    /// <summary>Replaced when the stored profile is updated.</summary>
    Profile Profile { get; set; }
    /// <summary>
    /// When the controller was last found unavailable; MinValue while it is available.
    /// </summary>
    DateTimeOffset UnavailableAt { get; set; }
    ConnectionStatus ConnectionStatus { get; }
    bool IsSuspended { get; }
    IActionCenter ActionCenter { get; }
    ControllerDefinedClientSettings ClientSettings { get; }
    string HelpUrl { get; }
    IEnumerable<SiteEntitlement> SiteEntitlements { get; }
    AuthenticationData AuthenticationData { get; }
    SessionDetailsHandler SessionDetailsHandler { get; }
    /// <summary>
    /// The idle time last reported by the VPN driver, in seconds.
    /// </summary>
    uint NetworkIdleSeconds { get; }

    Task ProcessAsync(Time currentTime);
    Task SuspendAsync(bool resumeWhenConnectionAvailable);
    void Resume();
    void Logout(bool removeCredentials, ErrorMessage errorMessage);
    void AutoLogin();
    bool IsLicenseExpiredErrorMessage();
    void ClearLoginErrorMessage();
    void ResetAllSitesDownTimeStamp();
    void PortalBannerShown();
    Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration);
    void AbortPendingUserActions(Type actionType);
    void LogExtraInfo(string systemTempDir);
}
