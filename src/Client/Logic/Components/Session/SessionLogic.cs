using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The session of one profile: it reaches the controller, runs the login handler of the profile's
/// identity provider until the user is signed in, and then keeps the connection.
/// </summary>
public class SessionLogic : ISessionLogic
{
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly ControllerApi _controllerApi;
    private readonly TokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ActionCenter _actionCenter;
    private readonly ISecureStorage _secureStorage;
    private readonly AppSettings _appSettings;
    private readonly string _certificateFolder;
    private readonly ProfileSettingsReceivedDelegate _onProfileSettingsReceived;
    private readonly RefreshSelectedProfileDelegate _onRefreshSelectedProfile;
    private readonly RetryTimer _controllerRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);

    private IdentityProvider _identityProvider;
    private ILoginHandler _loginHandler;
    private LoginData _loginData;
    private Task<LoginHandlerResult> _loginTask;
    private bool _allowAutoLogin = true;
    private bool _loggedIn;
    private ErrorMessage _loginErrorMessage;
    private ErrorMessage _logoutErrorMessage;

    public SessionLogic(Profile profile, IControllerLoginApi controllerLoginApi, ControllerApi controllerApi, TokenProvider tokenProvider,
        ICertificateProvider certificateProvider, ActionCenter actionCenter, ISecureStorage secureStorage, AppSettings appSettings,
        string certificateFolder, ProfileSettingsReceivedDelegate onProfileSettingsReceived, RefreshSelectedProfileDelegate onRefreshSelectedProfile)
    {
        Profile = profile;
        _controllerLoginApi = controllerLoginApi;
        _controllerApi = controllerApi;
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _actionCenter = actionCenter;
        _secureStorage = secureStorage;
        _appSettings = appSettings;
        _certificateFolder = certificateFolder;
        _onProfileSettingsReceived = onProfileSettingsReceived;
        _onRefreshSelectedProfile = onRefreshSelectedProfile;
        _identityProvider = profile.IdentityProvider;
        _controllerApi.OnForceProfileSettings += HandleForcedProfileSettings;
        if (appSettings.NoIntroMessage)
        {
            SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
        }
    }

    public Profile Profile { get; set; }
    public DateTimeOffset UnavailableAt { get; set; } = DateTimeOffset.MinValue;
    public bool IsSuspended { get; private set; }
    public IActionCenter ActionCenter => _actionCenter;
    public ClientSettingsContract ClientSettings => _tokenProvider.AuthorizationData?.ClientSettings;
    public string HelpUrl => _tokenProvider.AuthorizationData?.HelpUrl;
    public SessionDetailsHandler SessionDetailsHandler { get; } = new();
    public uint NetworkIdleSeconds { get; private set; }

    public ConnectionStatus ConnectionStatus
    {
        get
        {
            if (!_loggedIn)
            {
                return _loginTask is { IsCompleted: false } && _actionCenter.GetPendingConsumerActions().OfType<ILoginAction>().Any(a => a.Authenticating)
                    ? ConnectionStatus.Connecting
                    : ConnectionStatus.Idle;
            }

            return IsSuspended ? ConnectionStatus.Disconnected : ConnectionStatus.Connected;
        }
    }

    public async Task ProcessAsync(Time currentTime)
    {
        if (IsSuspended || !EnsureControllerInitialized(currentTime))
        {
            return;
        }

        if (!_loggedIn)
        {
            await ProcessLoginAsync();
        }
    }

    private bool EnsureControllerInitialized(Time currentTime)
    {
        if (_controllerLoginApi.IsControllerInitialized())
        {
            return true;
        }

        if (!_controllerRetryTimer.HasTimedOut(currentTime))
        {
            return false;
        }

        try
        {
            _controllerRetryTimer.RestartTimer(currentTime);
            _controllerLoginApi.InitializeController(Profile.ControllerUrl, Profile.CaFingerprint, Profile.IdentityProvider.Name, null,
                out IdentityProvider identityProvider, out _, out _);
            _identityProvider = identityProvider;
            _controllerRetryTimer.Reset();
            return true;
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"The controller of {Profile.ToLogString()} is not available: {e.Message}");
            UnavailableAt = DateTimeOffset.Now;
            _loginErrorMessage = e.ErrorMessage;
            // Another session of the group may be available.
            if (Profile.Grouping != null)
            {
                _onRefreshSelectedProfile();
            }

            return false;
        }
    }

    private async Task ProcessLoginAsync()
    {
        if (_loginHandler == null)
        {
            _loginData = new LoginData(_identityProvider, Profile.ControllerUrl);
            _loginHandler = CreateLoginHandler();
            (bool success, LoginHandlerResult result) = await _loginHandler.AutoLoginAsync(_allowAutoLogin);
            _allowAutoLogin = false;
            _loginTask = success ? Task.FromResult(result) : _loginHandler.StartAsync(result?.ErrorMessage ?? _loginErrorMessage, _logoutErrorMessage);
        }

        if (!_loginTask.IsCompleted)
        {
            return;
        }

        LoginHandlerResult loginResult = await _loginTask;
        Log.Debug($"Login round of {Profile.ToLogString()} ended with {loginResult.LoginState}.");
        switch (loginResult.LoginState)
        {
            case LoginState.NeedsProcessing:
                _loginTask = _loginHandler.ProcessAsync();
                break;
            case LoginState.Login:
                _loginTask = _loginHandler.StartAsync(loginResult.ErrorMessage);
                break;
            case LoginState.OnBoardingOtp:
                _loginHandler.Dispose();
                _loginHandler = new OnBoardingOtpLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings);
                _loginTask = _loginHandler.StartAsync();
                break;
            case LoginState.LoggingIn:
                _loginHandler.Dispose();
                _loginHandler = null;
                _loggedIn = true;
                _loginErrorMessage = null;
                _logoutErrorMessage = null;
                UnavailableAt = DateTimeOffset.MinValue;
                Log.Info($"Logged in to {Profile.ToLogString()}.");
                await HandleProfileSettingsAsync(_tokenProvider.AuthorizationData?.ProfileSettings, false);
                _actionCenter.SendCurrentState();
                break;
            default:
                _loginHandler.Dispose();
                _loginHandler = null;
                break;
        }
    }

    private ILoginHandler CreateLoginHandler()
    {
        ProviderHandlerFactory providerHandlerFactory = new(_actionCenter, _secureStorage);
        return _identityProvider switch
        {
            SamlProvider => new ConnectSamlLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings, providerHandlerFactory),
            OidcProvider => new ConnectOidcLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings, _secureStorage, providerHandlerFactory),
            IdentityProviders.CertificateProvider => new ConnectCertificateLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings, _certificateFolder),
            _ => new ConnectCredentialsLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _appSettings),
        };
    }

    private void HandleForcedProfileSettings(ProfileSettingsContract profileSettings)
    {
        HandleProfileSettingsAsync(profileSettings, true).GetAwaiter().GetResult();
    }

    private Task HandleProfileSettingsAsync(ProfileSettingsContract profileSettings, bool applyDirectly)
    {
        return profileSettings == null
            ? Task.CompletedTask
            : _onProfileSettingsReceived(profileSettings, new ConfiguringCollectiveIdentifier(Profile.CaFingerprint), applyDirectly);
    }

    public Task SuspendAsync(bool resumeWhenConnectionAvailable)
    {
        Log.Info($"Suspending {Profile.ToLogString()}.");
        IsSuspended = true;
        _actionCenter.SendCurrentState();
        return Task.CompletedTask;
    }

    public void Resume()
    {
        Log.Info($"Resuming {Profile.ToLogString()}.");
        IsSuspended = false;
        _actionCenter.SendCurrentState();
    }

    /// <summary>
    /// Ends the login at the controller; the next processing asks for a new login, showing the
    /// given reason.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage)
    {
        Log.Info($"Logging out of {Profile.ToLogString()}.");
        if (_loggedIn)
        {
            try
            {
                _controllerApi.Logout();
            }
            catch (Exception e)
            {
                Log.Info($"Logout at the controller failed: {e.Message}");
            }
        }

        _loggedIn = false;
        _loginHandler?.Dispose();
        _loginHandler = null;
        _tokenProvider.ClaimsToken = null;
        _tokenProvider.AuthorizationData = null;
        _certificateProvider.CleanLoginTokens();
        _identityProvider.DiscardToken();
        if (removeCredentials)
        {
            (_identityProvider as CredentialProvider)?.Credentials.Password = null;
            _secureStorage.RemoveOidcRefreshToken(_identityProvider.Name);
        }

        _logoutErrorMessage = errorMessage;
        _actionCenter.CleanUp();
    }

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

    private IEnumerable<ErrorMessage> CurrentLoginErrors() => _actionCenter.GetPendingConsumerActions().OfType<ILoginAction>()
        .SelectMany(a => new[] { a.ErrorMessage, a.LogoutErrorMessage }).Append(_loginErrorMessage);

    public void ResetAllSitesDownTimeStamp()
    {
    }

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
        AbortPendingUserActions(typeof(ProfileConfigurationUpdateAction));
        ProfileConfigurationUpdateAction action = new(DisplayMessages.ProfileConfigurationUpdate, applyProfileConfiguration);
        action.OnStateChange += state =>
        {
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
        foreach (IAction action in _actionCenter.GetPendingConsumerActions().Where(actionType.IsInstanceOfType))
        {
            _actionCenter.RemoveRequest(action);
        }
    }

    public void LogExtraInfo(string systemTempDir)
    {
        File.WriteAllText(Path.Combine(systemTempDir, $"session-{Profile.ExtractedId}.txt"),
            $"{Profile.ToLogString()}{Environment.NewLine}Status: {ConnectionStatus}, suspended: {IsSuspended}{Environment.NewLine}" +
            $"Claims token valid: {_tokenProvider.ClaimsTokenValidity}, entitlements: {_tokenProvider.AuthorizationData?.Tokens.Count ?? 0}{Environment.NewLine}");
    }

    public void Dispose()
    {
        _controllerApi.OnForceProfileSettings -= HandleForcedProfileSettings;
        if (_loggedIn)
        {
            Logout(false, null);
        }

        _loginHandler?.Dispose();
        _controllerLoginApi.Dispose();
    }
}
