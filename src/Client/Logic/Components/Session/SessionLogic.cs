/*
 * Drives one profile, on each ProcessAsync tick, from an unreachable controller to a running
 * session. First the controller is initialized, with retries paced by an increasing timer. While
 * logged out, a chain of login handlers runs, and each round's result decides the next handler or
 * step. Once signed in, each tick processes the controller logic, the VPN driver logic and one
 * gateway logic per site gateway. Updates to the entitlement tokens redeploy the sites and
 * reconcile the gateways. Logout and Dispose undo the subscriptions and stop the parts again.
 */
using System.Text.Json;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session of one profile: it reaches the controller, runs the login handler of the profile's
/// identity provider until the user is signed in, and then keeps the tokens current, deploys the
/// entitled sites to the VPN driver and keeps a control session with each of their gateways.
/// </summary>
public class SessionLogic : ISessionLogic
{
    /// <summary>
    /// Passed to the controller logic as the interval, in seconds, for updating device claims.
    /// </summary>
    private const int UpdateDeviceClaimsFrequencySeconds = 300;

    /// <summary>
    /// A site that stays down this long is reported to the gateways as unreachable.
    /// </summary>
    private static readonly TimeSpan SiteUnreachableAfter = TimeSpan.FromSeconds(30);

    private readonly ControllerLink _controller;
    private readonly SessionEnvironment _environment;
    private readonly ActionCenter _actionCenter = new(new ShortcutHandler());
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly SiteStatusProvider _sites = new();
    private readonly ClientAppSource _clientAppSource = new();
    private readonly IVpnDriver _vpnDriver;
    private readonly VpnDriverLogic _vpnDriverLogic;
    private readonly DeviceNetworkLogic _deviceNetworkLogic;
    /// <summary>
    /// Keyed by site name and gateway name joined by a slash, and reconciled with the entitlement
    /// tokens.
    /// </summary>
    private readonly Dictionary<string, IGatewayLogic> _gateways = new();
    /// <summary>
    /// When each site was first seen not up; the entry is removed once the site is up again.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _sitesDownSince = new();
    /// <summary>
    /// Paces controller initialization attempts after a failure, and is reset after a success.
    /// </summary>
    private readonly RetryTimer _controllerRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);

    private IdentityProvider _identityProvider;
    private UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private ControllerLogic _controllerLogic;
    private GatewayLogicFactory _gatewayLogicFactory;
    private ILoginHandler _loginHandler;
    /// <summary>
    /// Kept from the first login step when an on-boarding code follows, so its certificate can
    /// still sign after login.
    /// </summary>
    private ConnectCertificateLoginHandler? _certificateLogin;
    private LoginData _loginData;
    /// <summary>
    /// The running round of the current login handler, which ProcessLoginAsync polls on each tick.
    /// </summary>
    private Task<LoginHandlerResult> _loginTask;
    /// <summary>
    /// Allows one automatic login for the next handler created; it is used up when that handler is
    /// created.
    /// </summary>
    private bool _allowAutoLogin;
    private bool _loggedIn;
    private bool _resumeWhenConnectionAvailable;
    private ErrorMessage _loginErrorMessage;
    private ErrorMessage _logoutErrorMessage;
    /// <summary>
    /// The last sorted list sent to the gateways, compared so that an unchanged list is not sent
    /// again.
    /// </summary>
    private List<string> _unreachableSites = new();

    public SessionLogic(Profile profile, ControllerLink controller, SessionEnvironment environment)
    {
        Profile = profile;
        _controller = controller;
        _environment = environment;
        _identityProvider = profile.IdentityProvider;
        _providerHandlerFactory = new ProviderHandlerFactory(_actionCenter, environment.SecureStorage);
        _vpnDriver = environment.CreateVpnDriver(controller.Certificates);
        _vpnDriverLogic = new VpnDriverLogic(_vpnDriver, new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive), _sites, controller.Certificates);
        _vpnDriverLogic.OnNetworkIdleStatus += seconds => NetworkIdleSeconds = seconds;
        _deviceNetworkLogic = new DeviceNetworkLogic(controller.Tokens, _sites, environment.SystemInformation);
        // Suspends with resume allowed, so the OnResume check below resumes the session when the
        // network returns.
        _deviceNetworkLogic.OnSuspend += () => SuspendAsync(true);
        _deviceNetworkLogic.OnResume += () =>
        {
            // A session suspended with resumeWhenConnectionAvailable false stays suspended until
            // Resume is called.
            if (IsSuspended && _resumeWhenConnectionAvailable)
            {
                Resume();
            }
        };
        _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;
        _clientAppSource.OnAppsUpdated += HandleAppsUpdated;
        // These subscriptions on the shared controller link are removed in Dispose.
        controller.Api.OnForceProfileSettings += HandleForcedProfileSettings;
        controller.LoginApi.OnCollectiveFailoverTriggered += MarkUnavailable;
        controller.Tokens.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
        _actionCenter.OnAutoLoginCancelled += () => _allowAutoLogin = false;
        if (environment.AppSettings.NoIntroMessage)
        {
            // With intro messages turned off, the portal banner counts as shown from the start.
            SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
        }
    }

    public Profile Profile { get; set; }
    public DateTimeOffset UnavailableAt { get; set; } = DateTimeOffset.MinValue;
    public bool IsSuspended { get; private set; }
    public IActionCenter ActionCenter => _actionCenter;
    public ControllerDefinedClientSettings ClientSettings => _controller.Tokens.AuthorizationData?.ClientSettings;
    public string HelpUrl => _controller.Tokens.AuthorizationData?.HelpUrl;
    public IEnumerable<SiteEntitlement> SiteEntitlements => _controller.Tokens.AuthorizationData?.SiteEntitlements;
    public AuthenticationData AuthenticationData => _controller.Tokens.AuthenticationData;
    public SessionDetailsHandler SessionDetailsHandler { get; } = new();
    public uint NetworkIdleSeconds { get; private set; }

    /// <summary>
    /// Connected once every gateway of the entitled sites holds its control session.
    /// </summary>
    public ConnectionStatus ConnectionStatus
    {
        get
        {
            if (!_loggedIn)
            {
                // While logged out, the status is Connecting only while a login round runs and a
                // pending login prompt is authenticating.
                return _loginTask is { IsCompleted: false } && _actionCenter.GetPendingConsumerActions().OfType<ILoginAction>().Any(a => a.Authenticating)
                    ? ConnectionStatus.Connecting
                    : ConnectionStatus.Idle;
            }

            if (IsSuspended)
            {
                return ConnectionStatus.Disconnected;
            }

            // With no gateways, All is true, so a logged-in session without sites reports
            // Connected.
            return Gateways.All(g => g.IsConnected) ? ConnectionStatus.Connected : ConnectionStatus.Connecting;
        }
    }

    public async Task ProcessAsync(Time currentTime)
    {
        // Nothing else runs until the controller is initialized.
        if (!EnsureControllerInitialized(currentTime))
        {
            return;
        }

        _deviceNetworkLogic.Process(currentTime);
        if (!_loggedIn)
        {
            // A suspended session neither starts nor continues a login.
            if (!IsSuspended)
            {
                await ProcessLoginAsync();
            }

            return;
        }

        // Read before processing so that a change of status is logged and sent to the UI once.
        ConnectionStatus before = ConnectionStatus;
        try
        {
            await _controllerLogic.ProcessAsync(currentTime);
            _vpnDriverLogic.Process(currentTime);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"{Profile.ToLogString()} is not compatible: {e.Message}");
            // Logging out keeps the error, so the next login prompt can show it.
            Logout(false, new ErrorMessage(DisplayMessages.ApiIncompatibleError));
            return;
        }

        if (!IsSuspended)
        {
            foreach (IGatewayLogic gateway in Gateways)
            {
                gateway.Process(currentTime);
            }

            UpdateUnreachableSites();
        }

        if (before != ConnectionStatus)
        {
            Log.Info($"{Profile.ToLogString()} is {ConnectionStatus}.");
            _actionCenter.SendCurrentState();
        }
    }

    private bool EnsureControllerInitialized(Time currentTime)
    {
        if (_controller.LoginApi.IsControllerInitialized())
        {
            return true;
        }

        // Between attempts the timer decides; until it times out, nothing is tried and the profile
        // is not marked unavailable again.
        if (!_controllerRetryTimer.HasTimedOut(currentTime))
        {
            return false;
        }

        try
        {
            // Restarted before the attempt, so a failure waits out the next interval.
            _controllerRetryTimer.RestartTimer(currentTime);
            _controller.LoginApi.InitializeController(Profile.ControllerUrl, Profile.CaFingerprint, Profile.IdentityProvider.Name, null,
                out IdentityProvider identityProvider, out _, out _);
            // The fresh provider replaces the kept one, but a username already entered carries
            // over between credential providers.
            if (_identityProvider is CredentialProvider kept && identityProvider is CredentialProvider fresh)
            {
                fresh.Credentials.Username = kept.Credentials.Username;
            }

            _identityProvider = identityProvider;
            _controllerRetryTimer.Reset();
            _deviceNetworkLogic.Initialize();
            return true;
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"The controller of {Profile.ToLogString()} is not available: {e.Message}");
            MarkUnavailable();
            // Kept so the login prompt shows it when it starts.
            _loginErrorMessage = e.ErrorMessage;
            return false;
        }
    }

    /// <summary>
    /// Another session of the group may be available.
    /// </summary>
    private void MarkUnavailable()
    {
        // The timestamp is always set, but only a grouped profile asks for the selected profile to
        // be refreshed.
        UnavailableAt = DateTimeOffset.Now;
        if (Profile.Grouping != null)
        {
            _environment.OnRefreshSelectedProfile();
        }
    }

    private async Task ProcessLoginAsync()
    {
        if (_loginHandler == null)
        {
            // Each new handler gets fresh LoginData built from the current identity provider, so
            // consumables and on-boarding state from earlier attempts are dropped.
            _loginData = new LoginData(_identityProvider, Profile.ControllerUrl);
            _loginHandler = CreateLoginHandler();
            Task<(bool success, LoginHandlerResult result)> autoLogin = _loginHandler.AutoLoginAsync(_allowAutoLogin);
            // Automatic login is allowed once; a later handler needs another AutoLogin call.
            _allowAutoLogin = false;
            try
            {
                (bool success, LoginHandlerResult result) = await autoLogin;
                // When automatic login fails, the prompt starts with its error if it gave one.
                // Otherwise it uses the error from controller initialization or from an earlier
                // failed handler.
                _loginTask = success ? Task.FromResult(result) : _loginHandler.StartAsync(result?.ErrorMessage ?? _loginErrorMessage, _logoutErrorMessage);
            }
            catch (ErrorMessageException e)
            {
                _loginTask = _loginHandler.StartAsync(e.ErrorMessage, _logoutErrorMessage);
            }
        }

        // Rounds run across ticks, so ProcessAsync never waits for the user.
        if (!_loginTask.IsCompleted)
        {
            return;
        }

        if (_loginTask.IsFaulted)
        {
            // The handler cannot go on; the next processing starts a new one with the error.
            Exception error = _loginTask.Exception!.GetBaseException();
            Log.Error($"Login to {Profile.ToLogString()} failed: {error.Message}");
            _loginErrorMessage = (error as ErrorMessageException)?.ErrorMessage ?? new ErrorMessage(DisplayMessages.LoginFailed);
            _loginHandler.Dispose();
            _loginHandler = null;
            return;
        }

        // The task has already completed, so this await only unwraps its result.
        LoginHandlerResult loginResult = await _loginTask;
        Log.Debug($"Login round of {Profile.ToLogString()} ended with {loginResult.LoginState}.");
        switch (loginResult.LoginState)
        {
            case LoginState.NeedsProcessing:
                // The handler asked for another round without the user.
                _loginTask = _loginHandler.ProcessAsync();
                break;
            // Login restarts the same handler with its error. From the on-boarding handler it
            // falls to default instead, which drops the handler so the first login starts again.
            case LoginState.Login when _loginHandler is not OnBoardingOtpLoginHandler:
                _loginTask = _loginHandler.StartAsync(loginResult.ErrorMessage);
                break;
            case LoginState.OnBoardingOtp:
                _loginHandler.Dispose();
                // Null unless the first step was a certificate login.
                _certificateLogin = _loginHandler as ConnectCertificateLoginHandler;
                // Uses the same LoginData, where the finished handler left the message and the
                // seed.
                _loginHandler = new OnBoardingOtpLoginHandler(_actionCenter, _controller.LoginApi, _loginData, _environment.AppSettings);
                _loginTask = _loginHandler.StartAsync();
                break;
            case LoginState.LoggingIn:
                _loginHandler.Dispose();
                // After an on-boarding code, the certificate login before it.
                var certificateLogin = _loginHandler as ConnectCertificateLoginHandler ?? _certificateLogin;
                // Cleared so that a later logout starts a new handler.
                _loginHandler = null;
                await StartSessionAsync(certificateLogin);
                break;
            default:
                // Also a canceled or expired on-boarding step: the next processing starts the first login again.
                _loginHandler.Dispose();
                _loginHandler = null;
                break;
        }
    }

    private ILoginHandler CreateLoginHandler()
    {
        // Any provider not listed, credential providers included, gets the credentials handler.
        return _identityProvider switch
        {
            SamlProvider => new ConnectSamlLoginHandler(_actionCenter, _controller.LoginApi, _loginData, _environment.AppSettings, _providerHandlerFactory),
            OidcProvider => new ConnectOidcLoginHandler(_actionCenter, _controller.LoginApi, _loginData, _environment.AppSettings,
                _environment.SecureStorage, _providerHandlerFactory),
            IdentityProviders.CertificateProvider => new ConnectCertificateLoginHandler(_actionCenter, _controller.LoginApi, _loginData,
                _environment.AppSettings, _environment.CertificateFolder),
            _ => new ConnectCredentialsLoginHandler(_actionCenter, _controller.LoginApi, _loginData, _environment.AppSettings, _environment.SecureStorage),
        };
    }

    /// <summary>
    /// Signed in: the controller logic takes over the tokens, the prompts that came with the login
    /// are shown and the entitled sites are deployed.
    /// </summary>
    private async Task StartSessionAsync(ConnectCertificateLoginHandler? certificateLogin)
    {
        // Set first, so HandleEntitlementTokensUpdated deploys the sites, both in the call below
        // and on later token events.
        _loggedIn = true;
        NetworkIdleSeconds = 0;
        _loginErrorMessage = null;
        _logoutErrorMessage = null;
        UnavailableAt = DateTimeOffset.MinValue;
        Log.Info($"Logged in to {Profile.ToLogString()}.");
        _userActionLifeCycleLogic = new UserActionLifeCycleLogic(_actionCenter, _providerHandlerFactory, _controller.Api, _controller.Api,
            _identityProvider, Profile.ControllerUrl);
        // Only a certificate login lets user actions sign with that certificate.
        _userActionLifeCycleLogic.CertificateSigner = certificateLogin == null ? null : certificateLogin.SignWithCertificate;
        // The driver must also implement the control channel communication; the cast throws
        // otherwise.
        _gatewayLogicFactory = new GatewayLogicFactory(new VpnDriverControlChannelFactory((IVpnDriverControlChannelCommunication)_vpnDriver), _controller.Tokens,
            _controller.DeviceClaims, _sites, _userActionLifeCycleLogic, _environment.LogPackageHandler);
        _controllerLogic = new ControllerLogic(Profile.ControllerUrl, _identityProvider, _controller.Api, _userActionLifeCycleLogic,
            _controller.Tokens, _controller.Certificates, _sites, UpdateDeviceClaimsFrequencySeconds);
        // These four subscriptions are undone in StopSession, so a later session does not add them
        // twice.
        _controllerLogic.OnLogout += Logout;
        _controllerLogic.OnRefreshSelectedProfile += _environment.OnRefreshSelectedProfile;
        _controllerLogic.OnCollectiveFailoverTriggered += MarkUnavailable;
        _environment.LogPackageHandler.OnSendLogs += UploadLogs;
        // The prompts the controller returned with the login are consumed in order, before the
        // sites are deployed.
        foreach (Consumable consumable in _loginData.Consumables)
        {
            await _userActionLifeCycleLogic.ConsumeAsync(consumable);
        }

        // Tokens that arrived during login were skipped by the handler, so they are deployed now.
        if (_controller.Tokens.AuthorizationData != null)
        {
            await HandleEntitlementTokensUpdated(_controller.Tokens.AuthorizationData);
        }

        _actionCenter.SendCurrentState();
    }

    /// <summary>
    /// Deploys the sites of the entitlement tokens and keeps one gateway logic per gateway of
    /// them; the profile configuration that came with them is handed on.
    /// </summary>
    private async Task HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
    {
        if (!_loggedIn)
        {
            // The tokens of a login in progress: StartSessionAsync deploys them with this session's gateway factory.
            return;
        }

        List<EntitlementToken> tokens = authorizationData.Tokens;
        _sites.UpdateSiteConfig(new SiteConfig(tokens.Select(token =>
        {
            SpaConfig spa = _controller.Certificates.GetSpa(token);
            // A site without an SPA key gets the mode off; any other site gets tcp.
            return SiteParser.CreateSite(token, new SpaConfigWithMode(spa, spa.Key == null ? "off" : "tcp"));
        }).ToList()));

        // Reconciling under the lock keeps UI readers of Gateways from seeing a half-updated
        // dictionary.
        lock (_gateways)
        {
            UpdateGateways(tokens);
        }

        // Settings that arrive with the tokens are passed on with applyDirectly false, unlike
        // forced settings.
        await HandleProfileSettingsAsync(authorizationData.ProfileSettings, false);
    }

    /// <summary>
    /// Read from the UI's threads as well, so the gateways are only touched under their lock.
    /// </summary>
    private List<IGatewayLogic> Gateways
    {
        get
        {
            lock (_gateways)
            {
                // A copy, so callers can iterate and dispose outside the lock.
                return _gateways.Values.ToList();
            }
        }
    }

    private void UpdateGateways(List<EntitlementToken> tokens)
    {
        HashSet<string> wanted = new();
        foreach (EntitlementToken token in tokens)
        {
            foreach (GatewayInfo gateway in token.SiteInfo.Gateways)
            {
                // The same gateway in two sites gets two logics, for example keys siteA/gw1 and
                // siteB/gw1.
                string key = $"{token.SiteInfo.Name}/{gateway.Name}";
                wanted.Add(key);
                // Existing logics are kept. When the factory returns null, nothing is stored and a
                // later update tries again.
                if (!_gateways.ContainsKey(key) &&
                    _gatewayLogicFactory.CreateGatewayLogic(token.SiteInfo.Name, gateway.Name, key, _clientAppSource) is { } logic)
                {
                    _gateways[key] = logic;
                }
            }
        }

        // The keys to remove are copied with ToList, so the dictionary can be changed inside the
        // loop.
        foreach (string key in _gateways.Keys.Where(key => !wanted.Contains(key)).ToList())
        {
            _gateways[key].Dispose();
            _gateways.Remove(key);
        }
    }

    private void UpdateUnreachableSites()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        // Without a site config, no site is checked.
        foreach (Site site in _sites.SiteConfig?.Sites ?? new List<Site>())
        {
            if (_sites.Sites.Statuses.GetValueOrDefault(site.Name)?.Status == SiteStatus.Up)
            {
                _sitesDownSince.Remove(site.Name);
            }
            else
            {
                // TryAdd keeps the first time a site was seen down, so its down time grows across
                // ticks.
                _sitesDownSince.TryAdd(site.Name, now);
            }
        }

        // A site first seen down at time t is listed once now is past t plus 30 seconds. The list
        // is sorted so the comparison does not depend on dictionary order.
        List<string> unreachable = _sitesDownSince.Where(s => now - s.Value > SiteUnreachableAfter).Select(s => s.Key).Order().ToList();
        if (!unreachable.SequenceEqual(_unreachableSites))
        {
            _unreachableSites = unreachable;
            Gateways.ForEach(g => g.NotifySitesUnreachableUpdated(unreachable));
        }
    }

    public void ResetAllSitesDownTimeStamp()
    {
        // The next check records every site that is still down as down from that point.
        _sitesDownSince.Clear();
    }

    private void HandleIpAddressChange()
    {
        Log.Info("The device's addresses changed; reconnecting the gateways.");
        Gateways.ForEach(g => g.ForceReconnect());
        // The controller logic is null before login; otherwise its retry timer is reset.
        _controllerLogic?.ResetRetryTimer();
    }

    private void HandleAppsUpdated()
    {
        AppShortcutStore store = new();
        foreach ((string id, AppContract app) in _clientAppSource.Apps)
        {
            // An app without a url field gets a null shortcut.
            store.Shortcuts[id] = app.Fields.TryGetValue("url", out JsonElement url) ? url.ToString() : null;
        }

        _actionCenter.AppShortcutStore = store;
    }

    private void UploadLogs(string id, string hostname, string zipPath)
    {
        // Logs are sent to the controller only from an active, unsuspended session.
        if (_loggedIn && !IsSuspended)
        {
            _controller.Api.UploadLogs(id, hostname, zipPath);
        }
    }

    private void HandleForcedProfileSettings(ProfileSettingsContract profileSettings)
    {
        // The event's thread blocks until the forced settings are handled.
        HandleProfileSettingsAsync(profileSettings, true).GetAwaiter().GetResult();
    }

    private Task HandleProfileSettingsAsync(ProfileSettingsContract profileSettings, bool applyDirectly)
    {
        // Null settings do nothing; the collective is identified by the profile's CA fingerprint.
        return profileSettings == null
            ? Task.CompletedTask
            : _environment.OnProfileSettingsReceived(profileSettings, new ConfiguringCollectiveIdentifier(Profile.CaFingerprint), applyDirectly);
    }

    /// <summary>
    /// The login stays; the sites are taken off the driver until Resume, or, when asked for, until
    /// the device network allows it again.
    /// </summary>
    public Task SuspendAsync(bool resumeWhenConnectionAvailable)
    {
        Log.Info($"Suspending {Profile.ToLogString()}.");
        IsSuspended = true;
        _resumeWhenConnectionAvailable = resumeWhenConnectionAvailable;
        // The flag on the site status provider is shared with the driver, device network and
        // gateway logics.
        _sites.Suspended = true;
        _actionCenter.SendCurrentState();
        return Task.CompletedTask;
    }

    public void Resume()
    {
        Log.Info($"Resuming {Profile.ToLogString()}.");
        IsSuspended = false;
        // Clears the same shared flag that SuspendAsync set.
        _sites.Suspended = false;
        _actionCenter.SendCurrentState();
    }

    /// <summary>
    /// Ends the login at the controller; the next processing asks for a new login, showing the
    /// given reason.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage)
    {
        Log.Info($"Logging out of {Profile.ToLogString()}.");
        // The password is not held past the logout; a kept one is read from the secure storage.
        (_identityProvider as CredentialProvider)?.Credentials.Password = null;
        if (removeCredentials)
        {
            // Removes the kept refresh token and stores null credentials for this host and
            // provider.
            _environment.SecureStorage.RemoveOidcRefreshToken(_identityProvider.Name);
            _environment.SecureStorage.StoreCredentials(Profile.ControllerUrl.Url.Host, _identityProvider.Name, null);
        }

        // Shown by the next login prompt.
        _logoutErrorMessage = errorMessage;
        _actionCenter.CleanUp();
        _loginHandler?.Dispose();
        _loginHandler = null;
        // Only a running session is stopped; the tokens below are cleared either way.
        if (_loggedIn)
        {
            StopSession();
        }

        _controller.Tokens.ClaimsToken = null;
        _controller.Tokens.AuthorizationData = null;
        _controller.Certificates.CleanLoginTokens();
        _identityProvider.DiscardToken();
    }

    /// <summary>
    /// A login that waits for the user starts over, and logs in by itself where it can (kept
    /// credentials, automatic sign-in); an on-boarding code already asked for stays asked for.
    /// </summary>
    public void AutoLogin()
    {
        if (ConnectionStatus == ConnectionStatus.Idle && _loginHandler is not OnBoardingOtpLoginHandler)
        {
            // Read by ProcessLoginAsync when it next creates a handler.
            _allowAutoLogin = true;
            _loginHandler?.Dispose();
        }
    }

    /// <summary>
    /// Logs out at the controller and takes the sites off the driver.
    /// </summary>
    private void StopSession()
    {
        // Cleared first, so token updates that arrive during teardown no longer deploy sites.
        _loggedIn = false;
        _environment.LogPackageHandler.OnSendLogs -= UploadLogs;
        _controllerLogic.OnLogout -= Logout;
        _controllerLogic.OnRefreshSelectedProfile -= _environment.OnRefreshSelectedProfile;
        _controllerLogic.OnCollectiveFailoverTriggered -= MarkUnavailable;
        _controllerLogic.Dispose();
        _controllerLogic = null;
        // Disposed from a copy outside the lock, and then the dictionary is cleared under it.
        Gateways.ForEach(g => g.Dispose());
        lock (_gateways)
        {
            _gateways.Clear();
        }

        _sitesDownSince.Clear();
        // With no site config, processing the driver right away takes the sites off now rather
        // than on the next tick.
        _sites.UpdateSiteConfig(null);
        _vpnDriverLogic.Process(Time.GetTimeInSecondsSinceStart());
    }

    /// <summary>
    /// True when a pending login prompt or the session's own login error carries the license error,
    /// compared by message text.
    /// </summary>
    public bool IsLicenseExpiredErrorMessage() => CurrentLoginErrors().Any(e => e?.Message == DisplayMessages.LicenseError);

    public void ClearLoginErrorMessage()
    {
        _loginErrorMessage = null;
        _logoutErrorMessage = null;
        foreach (ILoginAction action in _actionCenter.GetPendingConsumerActions().OfType<ILoginAction>())
        {
            action.ErrorMessage = null;
            action.LogoutErrorMessage = null;
        }
    }

    /// <summary>
    /// May contain nulls, which the callers test with e?.
    /// </summary>
    private IEnumerable<ErrorMessage> CurrentLoginErrors() => _actionCenter.GetPendingConsumerActions().OfType<ILoginAction>()
        .SelectMany(a => new[] { a.ErrorMessage, a.LogoutErrorMessage }).Append(_loginErrorMessage);

    public void PortalBannerShown()
    {
        SessionDetailsHandler.SetPortalBannerShown();
    }

    /// <summary>
    /// Replaces any pending prompt for the collective's profile configuration; activating the new
    /// one applies the configuration.
    /// </summary>
    public Task HandleProfileConfigurationChangedAsync(Func<Task> applyProfileConfiguration)
    {
        // At most one configuration prompt stays pending.
        AbortPendingUserActions(typeof(ProfileConfigurationUpdateAction));
        ProfileConfigurationUpdateAction action = new(DisplayMessages.ProfileConfigurationUpdate, applyProfileConfiguration);
        action.OnStateChange += state =>
        {
            // Either answer removes the prompt; only activation applies the configuration.
            if (state is ActionState.Activated or ActionState.Deactivated)
            {
                _actionCenter.RemoveRequest(action);
                if (state == ActionState.Activated)
                {
                    action.ApplyProfileConfiguration();
                }
            }
        };
        _actionCenter.RequestNewInput(action);
        return Task.CompletedTask;
    }

    public void AbortPendingUserActions(Type actionType)
    {
        // Matches the given type and its subtypes, using IsInstanceOfType.
        foreach (IAction action in _actionCenter.GetPendingConsumerActions().Where(actionType.IsInstanceOfType))
        {
            _actionCenter.RemoveRequest(action);
        }
    }

    /// <summary>
    /// Writes the session's state beside the log files and asks the VPN driver to log its own.
    /// </summary>
    public void LogExtraInfo(string systemTempDir)
    {
        // One file per profile, named by ExtractedId and overwritten each time.
        File.WriteAllText(Path.Combine(systemTempDir, $"session-{Profile.ExtractedId}.txt"),
            $"{Profile.ToLogString()}{Environment.NewLine}Status: {ConnectionStatus}, suspended: {IsSuspended}{Environment.NewLine}" +
            $"Claims token valid: {_controller.Tokens.ClaimsTokenValidity}, entitlements: {_controller.Tokens.AuthorizationData?.Tokens.Count ?? 0}{Environment.NewLine}" +
            string.Join(Environment.NewLine, _sites.Sites.Statuses.Select(s => $"Site {s.Key}: {s.Value}")) + Environment.NewLine);
        // The driver is asked to log its state only while it is connected.
        if (_vpnDriver.Connected)
        {
            _vpnDriverLogic.LogExtraInfo();
        }
    }

    public void Dispose()
    {
        // Unsubscribes from the shared controller link before logging out, so its events no longer
        // reach this session.
        _controller.Api.OnForceProfileSettings -= HandleForcedProfileSettings;
        _controller.LoginApi.OnCollectiveFailoverTriggered -= MarkUnavailable;
        _controller.Tokens.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
        if (_loggedIn)
        {
            Logout(false, null);
        }

        _loginHandler?.Dispose();
        _deviceNetworkLogic.Dispose();
        _vpnDriverLogic.Dispose();
        // The session also disposes the link's login API.
        _controller.LoginApi.Dispose();
    }
}
