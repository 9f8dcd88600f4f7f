/*
 * Links the UI to the current session. It forwards events from the session's action center and
 * details handler as its own events, and turns UI requests such as ready, logout, suspend and
 * settings changes into calls on SetupLogic, the session collection logic, secure storage and the
 * settings manager. When the collection raises OnSessionChanging, HandleSessionChanging moves
 * every forwarded subscription to the new session. Most getters that read the session fall back to
 * defaults kept per instance while no session is current. SessionCollectionLogic must be assigned
 * after construction and before the members that use it are called. Most changes end with
 * OnSendCurrentState so the UI can pull the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Service.Exceptions;
using Shared.Utility.Json;
using Profile = Shared.Client.Logic.Components.Profiles.Profile;

namespace Shared.Client.Logic.Components.Ui;

public class StatusProvider : IActionCenterConsumer
{
    private readonly LogPackageHandler _logPackageHandler;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly ISystemInformationProvider _systemInformationProvider;
    public readonly AppSettings AppSettings;
    /// <summary>
    /// Set when a web-profile reload is requested while the connection is not idle. Logout clears
    /// the flag and performs the deferred reload.
    /// </summary>
    private bool _profilesNeedReload = false;

    private readonly SessionCollection _sessionCollection;
    /// <summary>
    /// Only the SessionCollectionLogic setter wires this up; the constructor does not.
    /// </summary>
    private SessionCollectionLogic _sessionCollectionLogic;

    public event SuspendOrResumeDelegate OnSuspendOrResume;
    public event CleanUpStateDelegate OnCleanUpState;
    public event SendCurrentStateDelegate OnSendCurrentState;
    public event SendStoredSettingsDelegate OnSendStoredSettings;
    public event ShutdownDelegate OnShutdown;
    public event ReadyDelegate OnReady;
    public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    public event SamlLinkDelegate OnSendSamlLink;
    public event WeblinkActivatedDelegate OnSendWeblink;
    public event LogoutDelegate OnLogout;
    public event System.Action OnWebStatusUpdated;
    public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
    public event AppTriggeredDelegate OnAppTriggered;
    public event AppCancelledDelegate OnAppCancelled;
    public event AutoLoginCancelledDelegate OnAutoLoginCancelled;
    public event MessageOfTheDayConfirmedDelegate OnMessageOfTheDayConfirmed;

    public SetupLogic SetupLogic { get; }

    /// <summary>
    /// Its getter is private, so from outside it can only be assigned. Each assignment subscribes
    /// to the new instance's state, profile-switch-finish and profile-selection events, and the
    /// selected profile id goes straight into the settings manager. Logout, AbortProfileSelection
    /// and ProfileSelectionOngoing dereference the field, so it must be set before they run.
    /// </summary>
    public SessionCollectionLogic SessionCollectionLogic
    {
        private get => _sessionCollectionLogic;

        set
        {
            _sessionCollectionLogic = value;
            _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
            _sessionCollectionLogic.OnFinishProfileSwitch += HandleOnFinishProfileSwitch;
            _sessionCollectionLogic.OnProfileSelected += profileId => { _settingsManager.Profile = profileId; };
        }
    }
    public bool IsSessionFallback()
    {
        return _sessionCollectionLogic.IsFallbackSession();
    }

    public DateTimeOffset GetFirstUnavailableAtInGroup()
    {
        return _sessionCollectionLogic.GetFirstUnavailableAtInGroup();
    }

    /// <summary>
    /// This is null while no session is current, so every getter built on it uses null-conditional
    /// access.
    /// </summary>
    private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

    public IActionCenter ActionCenter => CurrentSessionLogic?.ActionCenter;

    /// <summary>
    /// Created once per StatusProvider, so repeated reads without a session return the same store
    /// rather than a new one each time.
    /// </summary>
    private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();

    public AppShortcutStore AppShortcutStore => ActionCenter?.AppShortcutStore ?? _defaultShortcutStore;

    private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();

    public ControllerDefinedClientSettings ClientSettings => CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault;

    public string HelpUrl => CurrentSessionLogic?.HelpUrl;

    public IEnumerable<SiteEntitlement> SiteEntitlements => CurrentSessionLogic?.SiteEntitlements;

    public bool ShouldAutoLogin { get; set; } = false;
    /// <summary>
    /// With no session, the null-conditional chain stops at CurrentSessionLogic and yields null.
    /// null != null is false, so the result is false.
    /// </summary>
    public bool IsProfileGroup => CurrentSessionLogic?.Profile.Grouping != null;

    private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();

    public SessionDetailsHandler SessionDetailsHandler => CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault;

    /// <summary>
    /// Idle when no session exists, which lets ReloadWebProfiles reload at once in that case.
    /// </summary>
    public ConnectionStatus ConnectionStatus => CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle;
    public bool Suspended => CurrentSessionLogic?.IsSuspended ?? false;
    public string CurrentCollective => CurrentSessionLogic?.Profile.CaFingerprint;

    public IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        get => _settingsManager.ProfilesControlledByAdminCollectives;
        set => _settingsManager.ProfilesControlledByAdminCollectives = value;
    }

    /// <summary>
    /// Subscribes to setup updates, log saving, secure storage reloads, session changes and
    /// profile-switch starts. SessionCollectionLogic events are attached later, in its setter.
    /// </summary>
    public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager, ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, AppSettings appSettings, SessionCollection sessionCollection)
    {
        SetupLogic = setupLogic;
        SetupLogic.OnSetupUpdated += SendCurrentState;

        _logPackageHandler = logPackageHandler;
        _logPackageHandler.OnSaveLogs += HandleSaveLogs;
        _settingsManager = settingsManager;
        _secureStorage = secureStorage;
        _secureStorage.OnReload += ReloadWebProfiles;
        _systemInformationProvider = systemInformationProvider;
        AppSettings = appSettings;

        _sessionCollection = sessionCollection;
        _sessionCollection.OnSessionChanging += HandleSessionChanging;
        _sessionCollection.OnStartProfileSwitch += HandleOnStartProfileSwitch;
    }

    /// <summary>
    /// Without a session this returns a fresh empty list rather than null.
    /// </summary>
    public List<IAction> GetPendingConsumerActions()
    {
        if (ActionCenter is not null)
        {
            return ActionCenter.GetPendingConsumerActions();
        }

        return [];
    }

    public IUserAction GetUserActionFromId(string id)
    {
        return ActionCenter?.GetUserActionFromId(id);
    }

    /// <summary>
    /// Records the switch as in progress with the local time, then pushes state so the UI can show
    /// the switch while it runs.
    /// </summary>
    private void HandleOnStartProfileSwitch()
    {
        AppSettings.LastProfileSwitch = new SwitchingProfileInformation()
        {
            SwitchingStatus = ProfileSwitching.Switching,
            Timestamp = new DateTimeOffset(DateTime.Now),
        };
        SendCurrentState();
    }

    /// <summary>
    /// Only a record still marked Switching moves to Done, so a finish without a start leaves
    /// LastProfileSwitch unchanged. No state push is made here.
    /// </summary>
    private void HandleOnFinishProfileSwitch()
    {
        if (AppSettings.LastProfileSwitch.SwitchingStatus == ProfileSwitching.Switching)
        {
            AppSettings.LastProfileSwitch = new SwitchingProfileInformation()
            {
                SwitchingStatus = ProfileSwitching.Done,
                Timestamp = new DateTimeOffset(DateTime.Now),
            };
        }
    }

    /// <summary>
    /// Unsubscribes from the session that is current now, then subscribes to the given one, so each
    /// event is forwarded only once.
    /// The given one logs in by itself where it can once the UI asked for it.
    /// </summary>
    private void HandleSessionChanging(ISessionLogic sessionLogic)
    {
        // In C#, removing a handler that was never added does nothing, so this is harmless on the
        // first change.
        if (ActionCenter is not null)
        {
            ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
            ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
            ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
            ActionCenter.OnSendCurrentState -= SendCurrentState;
            ActionCenter.OnAppShortcutLaunched -= NotifyOnAppShortcutLaunched;
            ActionCenter.OnAppTriggered -= NotifyOnAppTriggered;
            ActionCenter.OnAppCancelled -= NotifyOnAppCancelled;
            ActionCenter.OnAutoLoginCancelled -= NotifyOnAutoLoginCancelled;
            ActionCenter.OnMessageOfTheDayConfirmed -= NotifyOnMessageOfTheDayConfirmed;
        }

        // With no current session this is the default handler, and this class never subscribes
        // that one, so the removal has no effect there.
        if (SessionDetailsHandler != null)
        {
            SessionDetailsHandler.OnWebStatusUpdated -= RaiseWebStatusUpdated;
        }

        // A null session leaves every forwarder detached, so no session events reach the UI until
        // another session arrives.
        if (sessionLogic == null)
        {
            Log.Info("No session currently in use");
            return;
        }

        sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += RaiseWebStatusUpdated;

        // Raised at once so the UI refreshes the web status for the new session without waiting
        // for the session's own first update.
        OnWebStatusUpdated?.Invoke();
        Log.Debug("Session has been updated");

        sessionLogic.ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
        sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
        sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
        sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        sessionLogic.ActionCenter.OnAppShortcutLaunched += NotifyOnAppShortcutLaunched;
        sessionLogic.ActionCenter.OnAppTriggered += NotifyOnAppTriggered;
        sessionLogic.ActionCenter.OnAppCancelled += NotifyOnAppCancelled;
        sessionLogic.ActionCenter.OnAutoLoginCancelled += NotifyOnAutoLoginCancelled;
        sessionLogic.ActionCenter.OnMessageOfTheDayConfirmed += NotifyOnMessageOfTheDayConfirmed;
        // ShouldAutoLogin stays set across changes; Ready or a directly applied profile
        // configuration sets it. While it is true, each later non-null session logs in on its own
        // here.
        if (ShouldAutoLogin)
        {
            sessionLogic.AutoLogin();
        }
    }

    private void RaiseWebStatusUpdated() => OnWebStatusUpdated?.Invoke();

    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    public void CleanState()
    {
        Log.Debug("Clean state");
        OnCleanUpState?.Invoke();
    }

    /// <summary>
    /// The session collection logs out before OnLogout is raised. A reload deferred by
    /// ReloadWebProfiles runs only after both, and it is started without being awaited.
    /// </summary>
    public void Logout(bool clearCredentials)
    {
        Log.Debug("Logging out");
        _sessionCollectionLogic.Logout(clearCredentials, null);
        OnLogout?.Invoke(clearCredentials, null);

        if (_profilesNeedReload)
        {
            _profilesNeedReload = false;
            SetupLogic.ReloadProfilesForWebAsync();
        }
    }

    /// <summary>
    /// Listeners hear about the suspension only after every session has finished suspending.
    /// </summary>
    public async Task SuspendAsync()
    {
        Log.Debug("Suspending");
        await SessionCollectionLogic.SuspendAsync();
        NotifyOnSuspendOrResume();
    }

    /// <summary>
    /// Resume is synchronous, so listeners are notified as soon as it returns.
    /// </summary>
    public void Resume()
    {
        Log.Debug("Resuming");
        SessionCollectionLogic.Resume();
        NotifyOnSuspendOrResume();
    }

    public void Shutdown()
    {
        Log.Debug("Shutting down");
        OnShutdown?.Invoke();
    }

    /// <summary>
    /// Starts the profile change without awaiting it, so this returns before the switch completes.
    /// </summary>
    public void SwitchProfile(string id)
    {
        Log.Debug("Switch profile " + id);

        SetupLogic.SetProfileAsync(id);
    }

    public void AbortProfileSelection()
    {
        _sessionCollectionLogic.AbortProfileSelection();
    }

    public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

    /// <summary>
    /// Subscribed to secure storage reloads. When ConnectionStatus is Idle, which includes having
    /// no session, profiles reload now; otherwise the flag defers the reload to the next Logout.
    /// </summary>
    public void ReloadWebProfiles()
    {
        Log.Info("Signal received for reloading web profiles.");
        if (ConnectionStatus == ConnectionStatus.Idle)
        {
            SetupLogic.ReloadProfilesForWebAsync();
        }
        else
        {
            _profilesNeedReload = true;
        }
    }

    /// <summary>
    /// Each removal is started without awaiting, so this returns before the removals are known to
    /// finish.
    /// </summary>
    public void ClearProfiles()
    {
        foreach (var profile in _sessionCollection.Profiles)
        {
            SetupLogic.RemoveProfileAsync(profile);
        }
    }

    /// <summary>
    /// Clears secure storage first, then settings. Neither step pushes state here.
    /// </summary>
    public void WipeData()
    {
        Log.Debug("Wiping data");
        _secureStorage.Wipe();
        _settingsManager.Wipe();
    }

    public void Ready(ReadyParams readyParams)
    {
        // The guard stops the message string from being built when debug logging is off.
        if (Log.IsDebugEnabled)
        {
            Log.Debug("NotifyOnReady with autoLogin '" + readyParams.AutoLogin + "', stored settings received: " + !String.IsNullOrEmpty(readyParams.StoredSettingsBlob));
        }

        Log.Trace("Received ready");
        ISessionLogic replaced = null;
        // A blob from the UI replaces secure storage. replaced remembers the session that was
        // current before that, and the settings manager values loaded from the blob are then
        // copied into AppSettings.
        if (!String.IsNullOrEmpty(readyParams.StoredSettingsBlob))
        {
            replaced = CurrentSessionLogic;
            Log.Info("Received storage blob from the UI.");
            _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
            AppSettings.AutoSaml = _settingsManager.AutoSaml;
            AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
            // With the intro message turned off, the banner is marked as shown on the current
            // session's details, or on the default handler when no session exists.
            if (AppSettings.NoIntroMessage)
            {
                SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
            }
        }
        OnReady?.Invoke();
        SendCurrentState();

        // Stored before the check so that later session changes through HandleSessionChanging also
        // honour it. Example: with no blob and session A current, replaced is null, so A logs in
        // here. With a blob and A still current afterwards, replaced equals A, so A does not log
        // in here.
        ShouldAutoLogin = readyParams.AutoLogin;
        // A blob reloads the profiles: the session that the reload replaces does not log in, the one it selects does.
        if (ShouldAutoLogin && CurrentSessionLogic is { } current && current != replaced)
        {
            current.AutoLogin();
        }
    }

    /// <summary>
    /// Each setter changes AppSettings in memory and then persists through UpdateSettings. In the
    /// service process only the in-memory change remains.
    /// </summary>
    public void SetAutoStart(bool autoStart)
    {
        AppSettings.AutoStart = autoStart;
        UpdateSettings(AppSettings);
    }

    public void SetAutoSaml(bool autoSaml)
    {
        AppSettings.AutoSaml = autoSaml;
        UpdateSettings(AppSettings);
    }

    /// <summary>
    /// Turning this off erases the stored credentials of every profile, keyed by controller host
    /// and identity provider name. Turning it on leaves stored credentials as they are.
    /// </summary>
    public void SetKeepCredentials(bool value)
    {
        AppSettings.KeepCredentials = value;
        if (!value)
        {
            foreach (var profile in _sessionCollection.Profiles)
            {
                _secureStorage.StoreCredentials(profile.ControllerUrl.Url.Host, profile.IdentityProvider.Name, null);
            }
        }

        UpdateSettings(AppSettings);
    }

    public void SetPinCaching(bool pinCaching)
    {
        AppSettings.PinCaching = pinCaching;
        UpdateSettings(AppSettings);
    }

    public void SetLocale(string locale)
    {
        Log.Info($"Setting locale to {locale}.");
        I18NHelper.SetLanguageFromLocale(locale);
    }

    public void SetNoIntroMessage(bool noIntroMessage)
    {
        AppSettings.NoIntroMessage = noIntroMessage;
        UpdateSettings(AppSettings);
    }

    /// <summary>
    /// The version is only logged. The host goes to AppSettings and is not passed to the system
    /// information provider.
    /// </summary>
    public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
    {
        Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");

        _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
        AppSettings.BrowserHost = host;
    }

    public string SaveLogs()
    {
        return _logPackageHandler.SaveLogs();
    }

    public void PortalIntroductionShown()
    {
        SessionCollectionLogic.PortalBannerShown();
    }

    public void SendStoredSettings(string secureStorageBlob)
    {
        OnSendStoredSettings?.Invoke(secureStorageBlob);
    }

    private void UpdateSettings(AppSettings settings)
    {
        Log.Trace("[NotifyOnSettingsUpdated]");

        // The settings are in two files, one managed by the service and one by the client.
        // We don't want to add a dependency between the two systems to handle these settings, because it would mean that if
        // one is down the other one wouldn't respond anymore. Therefore, if this is the service we ignore this call and when
        // the UI is loaded will notify the service when its settings differ from the ones stored in user config file.
        if (_settingsManager.IsService)
        {
            return;
        }
        // Five values are copied to the settings manager. Because of the service check above, the
        // service process writes none of them and sends no state.
        _settingsManager.AutoStart = settings.AutoStart;
        _settingsManager.AutoSaml = settings.AutoSaml;
        _settingsManager.KeepCredentials = settings.KeepCredentials;
        _settingsManager.PinCaching = settings.PinCaching;
        _settingsManager.NoIntroMessage = settings.NoIntroMessage;
        // With PIN caching off and a selected profile that uses certificate login, that
        // certificate's cached PIN is removed right away.
        if (!settings.PinCaching &&
            _sessionCollection.SelectedProfile?.IdentityProvider is CertificateProvider certificateProvider)
        {
            certificateProvider.SecureCertificate?.RemoveCertificatePin();
        }

        SendCurrentState();
    }

    /// <summary>
    /// The dedicated event fires before the general state push.
    /// </summary>
    private void NotifyOnSuspendOrResume()
    {
        Log.Trace($"[{nameof(NotifyOnSuspendOrResume)}]");
        OnSuspendOrResume?.Invoke();
        SendCurrentState();
    }

    /// <summary>
    /// Returns without a state push when the settings or the collective identifier is missing.
    /// </summary>
    public async Task NotifyOnProfileConfigurationsUpdatedAsync(
        ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        bool applyProfilesDirectly)
    {
        Log.Trace("[NotifyOnProfileConfigurationReceived]");
        if (profileSettings == null)
        {
            Log.Debug("Empty profile configuration received. Disregarding.");
            return;
        }

        if (configuringCollectiveIdentifier == null)
        {
            Log.Warn("Not possible to configure profiles without collective identifier.");
            return;
        }

        // Auto-login is turned on before the profiles are handled, so any session change that
        // follows logs in on its own. Nothing here turns it back off.
        if (applyProfilesDirectly)
        {
            ShouldAutoLogin = true;
        }

        // The callback is only stored with the user action. Reading the configurations from disk
        // happens when the callback is invoked.
        if (SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly))
        {
            // Settings were changed so add or update the profile configuration user action.
            await SessionCollectionLogic.AddProfileConfigurationUserActionAsync(() => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
        }
        else
        {
            // The current profile configuration is the same that is already configured.
            SessionCollectionLogic.RemoveProfileConfigurationUserAction();
        }

        SendCurrentState();
    }

    /// <summary>
    /// Every change to pending actions is followed by a full state push.
    /// </summary>
    private void NotifyOnPendingConsumerActionsUpdated()
    {
        Log.Trace($"[{nameof(NotifyOnPendingConsumerActionsUpdated)}]");
        OnPendingConsumerActionsUpdated?.Invoke();
        SendCurrentState();
    }

    /// <summary>
    /// With no instance, only the first subscriber's handler runs, through DynamicInvoke, which
    /// wraps any exception it throws in TargetInvocationException. Example: with two subscribers
    /// and a null instance, only the one that subscribed first gets the link; with an instance,
    /// both get it.
    /// </summary>
    private void NotifyOnSendSamlLink(string url, Guid? instance)
    {
        Log.Trace($"[{nameof(NotifyOnSendSamlLink)}]");

        // Send to clients if any, else send to the earliest registered consumer.
        if (instance.HasValue)
        {
            OnSendSamlLink?.Invoke(url, instance);
        }
        else
        {
            OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, instance);
        }
    }

    private void NotifyOnAppShortcutLaunched(string uri, string source, bool validShortcut) => OnAppShortcutLaunched?.Invoke(uri, source, validShortcut);

    private void NotifyOnAppTriggered(string id) => OnAppTriggered?.Invoke(id);

    private void NotifyOnAppCancelled(string id) => OnAppCancelled?.Invoke(id);

    private void NotifyOnAutoLoginCancelled() => OnAutoLoginCancelled?.Invoke();

    private void NotifyOnMessageOfTheDayConfirmed(string collective, string message) => OnMessageOfTheDayConfirmed?.Invoke(collective, message);

    private void NotifyOnSendWeblink(string url)
    {
        Log.Trace($"[{nameof(NotifyOnSendWeblink)}]");
        OnSendWeblink?.Invoke(url);
    }

    /// <summary>
    /// Runs while a log package is saved. The current session writes extra details into the temp
    /// directory, and the returned store is the session's shortcuts, or the empty default when no
    /// session exists.
    /// </summary>
    private AppShortcutStore HandleSaveLogs(string systemTempDir)
    {
        CurrentSessionLogic?.LogExtraInfo(systemTempDir);
        return AppShortcutStore;
    }
}
