using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// RPC contract service class for our C#/UI contract API.
/// This contains all the API methods the UI can execute against.
///
/// For more information on the available attributes,
/// see: https://github.com/Microsoft/vs-streamjsonrpc/blob/master/doc/jsonrpc_attribute_support.md
/// </summary>
public class EmpowerRpcService(
    StatusProvider statusProvider,
    EmpowerIncomingContractLogic incomingContractLogic,
    bool isWeb,
    Guid liveAppInstance
) : EmpowerRpcServiceHandshake(statusProvider)
{
    /// <summary>
    /// The public method names below are the JSON-RPC method names the UI calls, and StreamJsonRpc
    /// matches them as written, so renaming a method or its parameters changes the wire contract.
    /// This covers the lowercase names, the optional `a` parameters and the overloads. These fields
    /// copy the primary-constructor parameters so they stay readonly. The status provider goes to
    /// the base class and is read through `StatusProvider`.
    /// </summary>
    private readonly EmpowerIncomingContractLogic _incomingContractLogic = incomingContractLogic;
    private readonly bool _isWeb = isWeb;
    private readonly Guid _liveAppInstance = liveAppInstance;

    /// <summary>
    /// Signal that initialization is complete and the UI is ready.
    /// </summary>
    /// <param name="autoLogin">If true, auto-login when returning to the login flow</param>
    /// <param name="storedSettingsBlob">A json blob representing the UI Settings</param>
    public void ready(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        // Both values go into one `ReadyParams`. A call without arguments means auto-login is on
        // and there is no stored settings blob (null).
        StatusProvider.Ready(new ReadyParams { AutoLogin = autoLogin, StoredSettingsBlob = storedSettingsBlob });

        // For the web, we will always remove login errors when loading the UI.
        // For the desktop, for example, if your ://url is wrong, you will get an error,
        // fix it, reconnect, and that error will stay there (it does for profiles too)
        if (StatusProvider.AppSettings.ClientType == DeviceClaims.ClientType.Web)
        {
            // The clearing runs only after `Ready` has been handed the UI settings. Its response
            // is discarded because `ready` returns nothing, so the UI gets no separate reply for
            // it.
            _incomingContractLogic.ContractResponse<RespondGenericContract>(
                new RemoveLoginErrorContractLogic(new RespondGenericContract())
            );
        }
    }

    /// <summary>
    /// Set the request profile to `profile`.
    /// This will trigger a re-authentication against the server (if already logged in).
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="profile">[requires] The profile name to request</param>
    /// <returns><see cref="SetProfileContract"/></returns>
    public object? setProfile(string profile)
    {
        Log.Debug($"setProfile to '{profile}'");
        // The type argument of each `ContractResponse` call matches the contract built inside the
        // logic object. Keep the two paired when changing either one.
        return _incomingContractLogic.ContractResponse<SetProfileContract>(
            new SetProfileContractLogic(new SetProfileContract { Profile = profile })
        );
    }

    /// <summary>
    /// Remove the specified profile from the client.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="profile">[requires] The profile name to request</param>
    /// <returns><see cref="SetProfileContract"/></returns>
    public object? removeProfile(string profile)
    {
        Log.Debug($"removeProfile '{profile}'");
        NotAllowedOnWeb();
        // Removing a profile reuses `SetProfileContract`, so the type argument and the returned
        // shape match `setProfile`, not a remove-specific contract.
        return _incomingContractLogic.ContractResponse<SetProfileContract>(
            new RemoveProfileContractLogic(new SetProfileContract { Profile = profile })
        );
    }

    /// <summary>
    /// Set automatic start of the Evsatix Client on startup.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="autoStart">[requires] The autostart settings value to set</param>
    /// <returns><see cref="SetAutoStartContract"/></returns>
    public object? setAutoStart(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");
        // Auto-start is refused for the web client. `setAutoSaml` and `setKeepCredentials` below
        // have no guard and are accepted from both clients.
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse<SetAutoStartContract>(
            new SetAutoStartContractLogic(new SetAutoStartContract { AutoStart = autoStart })
        );
    }

    /// <summary>
    /// Set automatic browser opening of our portals on login.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="autoSaml">[requires] The autoSaml settings value to set</param>
    /// <returns><see cref="SetAutoSamlContract"/></returns>
    public object? setAutoSaml(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");
        return _incomingContractLogic.ContractResponse<SetAutoSamlContract>(
            new SetAutoSamlContractLogic(new SetAutoSamlContract { AutoSaml = autoSaml })
        );
    }

    /// <summary>
    /// Set keeping credentials locally for automatic login.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="enabled">[optional] The keep credentials settings value to set</param>
    /// <returns><see cref="SetKeepCredentialsContract"/></returns>
    public object? setKeepCredentials(bool enabled)
    {
        Log.Debug($"SetKeepCredentials to '{enabled}'");
        return _incomingContractLogic.ContractResponse<SetKeepCredentialsContract>(
            new SetKeepCredentialsContractLogic(new SetKeepCredentialsContract { KeepCredentials = enabled })
        );
    }

    /// <summary>
    /// Set caching for decrypted pin/p12 file.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="pinCaching">[optional] The pin caching settings value to set</param>
    /// <returns><see cref="SetPinCachingContract"/></returns>
    public object? setPinCaching(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        // Pin caching is refused on the web, while `setKeepCredentials` above is allowed there.
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse<SetPinCachingContract>(
            new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = pinCaching })
        );
    }

    /// <summary>
    /// As part of auto updates, check if the API wants the UI to ask the user for permission
    /// </summary>
    /// <returns><see cref="VerifyUserApprovalContract"/></returns>
    public object verifyUserApproval(string? a = null)
    {
        // Like the other methods with an optional `a`, the argument is never read. It only lets
        // the method match a call sent with no argument as well as one sent with a single
        // argument.
        Log.Debug("VerifyUserApproval");
        return _incomingContractLogic.ContractResponse<VerifyUserApprovalContract>(
            new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract())
        );
    }

    /// <summary>
    /// Set provided URL by the user to be merged with retrieved Mime URL.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="url">[optional] The provided URL to set</param>
    /// <returns><see cref="UrlContract"/></returns>
    public object? setProvidedUrl(string url)
    {
        // This uses the same `SetMimeUrlContractLogic` as `setMimeUrl`. The only difference is
        // that `AutoLogin` keeps its default here, so the provided URL never starts a login on its
        // own.
        Log.Debug($"SetProvidedUrl with '{url}'");
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse<UrlContract>(
            new SetMimeUrlContractLogic(new UrlContract { Url = url })
        );
    }

    /// <summary>
    /// Validate URL provided by the UI.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="UrlContract"/></returns>
    public object? validateUrl(string url)
    {
        Log.Debug($"ValidateUrl with '{url}'");
        // URL validation and URL setting are both desktop-only. A browser UI cannot change the URL
        // through this service.
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse<UrlContract>(
            new ValidateUrlContractLogic(new UrlContract { Url = url })
        );
    }

    /// <summary>
    /// Validate Mime URL that was entered (but not passed along provided URL).
    /// Then optionally takes 2nd parameter to auto-trigger login immediately instead of going back to the login screen.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="UrlContract"/></returns>
    public object setMimeUrl(string url, bool autoLogin = false)
    {
        // `autoLogin` is carried into the contract so the handler can log in right away instead of
        // going back to the login screen.
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        NotAllowedOnWeb();
        return _incomingContractLogic.ContractResponse<UrlContract>(
            new SetMimeUrlContractLogic(new UrlContract { Url = url, AutoLogin = autoLogin })
        );
    }

    /// <summary>
    /// UI found a locale and it is being set in our context.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="locale">[requires] The UI locale provided</param>
    /// <returns><see cref="SetLocaleContract"/></returns>
    public object? setLocale(string locale)
    {
        Log.Debug($"setLocale to '{locale}'");
        return _incomingContractLogic.ContractResponse<SetLocaleContract>(
            new SetLocaleContractLogic(new SetLocaleContract { Locale = locale })
        );
    }

    /// <summary>
    /// After triggering a request for a username/password, this is used to pass back that credentials.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="username">[requires] The username entered by the user</param>
    /// <param name="password">[requires] The password entered by the user</param>
    /// <param name="rememberMe">[optional] Typically used when pass-keeper is set to that the client saves the password to vault</param>
    /// <param name="useStoredCredentials">[optional] If UI has previously saved credentials via `setKeepCredentials`, this will pass those as a response
    /// (username/password are ignored when set to true)</param>
    /// <returns><see cref="LoginCredentialsContract"/></returns>
    public object? loginCredentials(
        string username,
        string password,
        bool rememberMe = false,
        bool useStoredCredentials = false)
    {
        // Only the username is logged. The password, like the pins and passwords in the methods
        // below, is kept out of the log line.
        Log.Debug($"LoginCredentials with username '{username}'");
        // The crypto key from the app settings goes to the logic together with the credentials.
        // Username and password are always sent, even when `useStoredCredentials` asks for them to
        // be ignored.
        return _incomingContractLogic.ContractResponse<LoginCredentialsContract>(
            new LoginCredentialsContractLogic(new LoginCredentialsContract
            {
                Username = username, Password = password, RememberMe = rememberMe, UseStoredCredentials = useStoredCredentials
            }, StatusProvider.AppSettings.CryptoKey)
        );
    }

    /// <summary>
    /// Open the SSO browser window.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="LoginSamlContract"/></returns>
    public object? loginSaml(string? a = null)
    {
        Log.Debug("LoginSaml");
        // `loginSaml` and `switchUserExternal` share one contract logic and differ only in the
        // `SwitchUser` flag. The live app instance goes with both so the handler can tie the SSO
        // window to this service's instance.
        return _incomingContractLogic.ContractResponse<LoginSamlContract>(
            new LoginSamlContractLogic(new LoginSamlContract { LiveAppInstance = _liveAppInstance })
        );
    }

    /// <summary>
    /// Invalidate the current SAML session (after a login request that returned `switchUserExternal`
    /// which allows the user to log out first)
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="LoginSamlContract"/></returns>
    public object? switchUserExternal(string? a = null)
    {
        Log.Debug("SwitchUserExternal");
        // `SwitchUser = true` is the only thing that turns the shared SAML logic into the
        // log-out-first path.
        return _incomingContractLogic.ContractResponse<LoginSamlContract>(
            new LoginSamlContractLogic(new LoginSamlContract { SwitchUser = true, LiveAppInstance = _liveAppInstance })
        );
    }

    /// <summary>
    /// Send the thumbprint/p12 certificate file that was choosen by the user.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="thumbprint">[p12 requires] The p12 certificate file path from the user</param>
    /// <param name="thumbprint">[smart card requires] An encoded string representing our smart card cert to login with</param>
    /// <returns><see cref="LoginCertificateContract"/></returns>
    public object? loginCertificate(string thumbprint)
    {
        Log.Debug("LoginCertificate");
        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint })
        );
    }

    /// <summary>
    /// Send the pin required by the certificate to login.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="pin">[p12 requires] The decrypted string pin</param>
    /// <returns><see cref="LoginCertificateContract"/></returns>
    public object? loginCertificatePin(string pin)
    {
        Log.Debug("LoginCertificatePin");
        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = pin })
        );
    }

    /// <summary>
    /// User cancelled the certificate pin prompt
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="LoginCertificateContract"/></returns>
    public object? loginCertificatePinCancel(string? a = null)
    {
        Log.Debug("LoginCertificatePinCancel");
        // Cancelling shares `LoginCertificatePinContractLogic` with pin entry. The handler tells
        // them apart by `CancelPin`, and `Pin` is left unset here.
        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificatePinContractLogic(new LoginCertificateContract { CancelPin = true })
        );
    }

    /// <summary>
    /// For smart cards, the platform support may need to do some refreshing to detect smart cards
    /// This should only be used by the UI when expecting a smart card to be used
    /// </summary>
    /// <returns><see cref="LoginCertificateContract"/></returns>
    public object? loginCertificateRefresh(string? a = null)
    {
        Log.Debug("loginCertificateRefresh");
        // The `Refresh` flag is set in the contract even though a separate refresh logic class
        // handles it.
        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificateRefreshLogic(new LoginCertificateContract { Refresh = true })
        );
    }

    /// <summary>
    /// Send the pin required code to login.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="pin">[requires] The string based pin/code from a TOTP device</param>
    /// <returns><see cref="LoginMfaCodeContract"/></returns>
    public object? loginMfaCode(string pin)
    {
        Log.Debug("LoginMfaCode");
        return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(
            new LoginMfaCodeContractLogic(new LoginMfaCodeContract { Pin = pin })
        );
    }

    /// <summary>
    /// Send a return fido2 configuration (like push response)
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="EmptyContract"/></returns>
    public object? loginMfaFido2(string? a = null)
    {
        Log.Debug("LoginMfaFido2");
        return _incomingContractLogic.ContractResponse<EmptyContract>(
            new LoginMfaFido2ContractLogic(new EmptyContract())
        );
    }

    /// <summary>
    /// Send the pin required code to login for fido2.
    /// This should only be used by the UI.
    /// </summary>
    /// <param name="pin">[requires] The string based pin/code from a fido2 device</param>
    /// <returns><see cref="LoginMfaCodeContract"/></returns>
    public object? loginMfaFido2Pin(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");
        // The Fido2 pin reuses `LoginMfaCodeContract` from `loginMfaCode`, with a different logic
        // class.
        return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(
            new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract { Pin = pin })
        );
    }

    /// <summary>
    /// Send a return push configuration (like fido2 response)
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="EmptyContract"/></returns>
    public object? loginMfaPush(string? a = null)
    {
        Log.Debug("LoginMfaPush");
        return _incomingContractLogic.ContractResponse<EmptyContract>(
            new LoginMfaPushContractLogic(new EmptyContract())
        );
    }

    /// <summary>
    /// Send a request to clear the login error from the previous login attempt.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? removeLoginError(string? a = null)
    {
        Log.Debug("removeLoginError");
        // This is the same removal `ready` triggers for the web client, here on explicit request
        // from any client.
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RemoveLoginErrorContractLogic(new RespondGenericContract())
        );
    }

    /// <summary>
    /// Send a request to clear the login error from the previous login attempt, for the profile lists.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="EmptyContract"/></returns>
    public object? abortProfileSelection(string? a = null)
    {
        Log.Debug("AbortProfileSelection");
        return _incomingContractLogic.ContractResponse<EmptyContract>(
            new AbortProfileSelectionContractLogic(new EmptyContract())
        );
    }

    /// <summary>
    /// Send a command to the server to cancel the very first respondFallbackLogin call
    /// (happens in the middle of auto login so that we don't wait my timeout)
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="EmptyContract"/></returns>
    public object? cancelAutoLogin(string? a = null)
    {
        Log.Debug("CancelAutoLogin");
        // `cancelAutoLogin` and `cancelLogin` carry no data. Only the logic class decides which
        // flow is cancelled.
        return _incomingContractLogic.ContractResponse<EmptyContract>(
            new CancelAutoLoginContractLogic(new EmptyContract())
        );
    }

    /// <summary>
    /// Send a command to the server to cancel the very first respondFallbackLogin call
    /// (happens in the middle of auto login so that we don't wait my timeout)
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="EmptyContract"/></returns>
    public object? cancelLogin(string? a = null)
    {
        Log.Debug("CancelLogin");
        return _incomingContractLogic.ContractResponse<EmptyContract>(
            new CancelLoginContractLogic(new EmptyContract())
        );
    }

    /// <summary>
    /// User instructed to logout because they triggered a logout somehow
    /// This should only be used by the UI.
    /// </summary>
    public void logout(string? a = null)
    {
        Log.Debug("Logout");
        // Logout is not guarded, so the web client can log out. It returns nothing, so the UI gets
        // no contract back.
        _incomingContractLogic.Logout();
    }

    /// <summary>
    /// User triggered a suspend, like <see cref="logout"/>
    /// This should only be used by the UI.
    /// </summary>
    public async Task suspendAsync(string? a = null)
    {
        // The guard throws inside the async method, so the exception comes back as a faulted task.
        // StreamJsonRpc replies with the -10 error once that task is observed, and `SuspendAsync`
        // is never started.
        Log.Debug("Suspend");
        NotAllowedOnWeb();
        // Awaiting here means the UI's call completes only after the suspend has finished.
        await _incomingContractLogic.SuspendAsync();
    }

    /// <summary>
    /// User is ready to resume
    /// This should only be used by the UI.
    /// </summary>
    public void resume(string? a = null)
    {
        Log.Debug("Resume");
        NotAllowedOnWeb();
        // Resume is refused on the web just like `suspendAsync`, so both halves of a suspend are
        // limited to the desktop client.
        _incomingContractLogic.Resume();
    }

    /// <summary>
    /// Call to shutdown our client (when invoked via UI)
    /// This should only be used by the UI.
    /// </summary>
    public void quit(string? a = null)
    {
        // This is logged at Info rather than Debug, so a UI-requested shutdown is recorded even
        // when debug logging is off. It comes before the web guard, so refused attempts are logged
        // as well.
        Log.Info("Quit request received from UI.");
        NotAllowedOnWeb();
        // This runs only after the web guard has passed, so a browser UI can never shut down the
        // client.
        _incomingContractLogic.Shutdown();
    }

    /// <summary>
    /// The UI should call `motdTriggered` to tell the server the user has read the message for the current Portal Timestamp
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="MessageOfTheDayContract"/></returns>
    public object? respondMotd(string id)
    {
        Log.Debug("respondMotd with id: " + id);
        return _incomingContractLogic.ContractResponse<MessageOfTheDayContract>(
            new RespondMotdContractLogic(new MessageOfTheDayContract { Id = id })
        );
    }

    /// <summary>
    /// When the UI tries to get a shortcut, but our portal logic doesn't know how to, respond to do so, this is required.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondUnsupportedShortcut(string id)
    {
        Log.Debug("respondUnsupportedShortcut with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondUnsupportedShortcutContractLogic(new RespondGenericContract() { Id = id })
        );
    }

    /// <summary>
    /// Activate a user action that was may have been used from the popup
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="UserActionContract"/></returns>
    public object? activateUserAction(string id)
    {
        Log.Debug("activateUserAction with id: " + id);
        return _incomingContractLogic.ContractResponse<UserActionContract>(
            new ActivateActionContractLogic(new UserActionContract { Id = id })
        );
    }

    /// <summary>
    /// Deactivate a user action that was may have been used from the popup
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="UserActionContract"/></returns>
    public object? deactivateUserAction(string id)
    {
        Log.Debug("deactivateUserAction with id: " + id);
        return _incomingContractLogic.ContractResponse<UserActionContract>(
            new DeactivateActionContractLogic(new UserActionContract { Id = id })
        );
    }

    /// <summary>
    /// Respond to a message from the server (from evsatix), like "GreetingsResponse".
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondMessage(string id)
    {
        Log.Debug("RespondMessage with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondMessageContractLogic(new RespondGenericContract { Id = id })
        );
    }

    /// <summary>
    /// Respond to a reason suppled from Evsatix that we had to send along.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondReasonContract"/></returns>
    public object? respondReason(string id, string reason)
    {
        // Both the id and the reason text are written to the debug log, unlike the methods that
        // carry passwords or pins.
        Log.Debug("RespondReason with id:" + id + " and reason: " + reason);
        return _incomingContractLogic.ContractResponse<RespondReasonContract>(
            new RespondReasonContractLogic(new RespondReasonContract { Id = id, Reason = reason })
        );
    }

    /// <summary>
    /// Response after triggering a renew credentials/password request with the new credentials
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondCredentialsContract"/></returns>
    public object? respondRenewCredentials(string id, string password)
    {
        // The new password goes only into the contract. The log line carries just the id.
        Log.Debug("RespondRenewCredentials with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(
            new RespondRenewCredentialsContractLogic(new RespondCredentialsContract { Id = id, Password = password })
        );
    }

    /// <summary>
    /// Response after triggering a renew credentials/certificate request, may have gone well or not.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondRenewCertificate(string id)
    {
        Log.Debug("RespondRenewCertificate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondRenewCertificateContractLogic(new RespondGenericContract { Id = id })
        );
    }

    /// <summary>
    /// Response after triggering a renew credentials/certificate request with the pin
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondCertificatePinContract"/></returns>
    public object? respondRenewCertificatePin(string id, string pin)
    {
        Log.Debug("RespondRenewCertificatePin with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCertificatePinContract>(
            new RespondRenewCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin })
        );
    }

    /// <summary>
    /// Response after triggering a renew credentials/saml request, may have gone well or not.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondRenewExternal(string id)
    {
        Log.Debug("RespondRenewExternal with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondRenewExternalContractLogic(new RespondGenericContract { Id = id })
        );
    }

    /// <summary>
    /// Response after triggering a mfa code/certificate request with the pin
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondMfaContract"/></returns>
    public object? respondMfaCode(string id, string pin)
    {
        Log.Debug("RespondMfaCode with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondMfaContract>(
            new RespondMfaContractLogic(new RespondMfaContract { Id = id, Pin = pin })
        );
    }

    /// <summary>
    /// Response after triggering a mfa code/certificate request with fido2 auth
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondMfaFido2(string id)
    {
        Log.Debug("RespondMfaFido2 with id: " + id);
        // For Fido2 only the id comes back. The pin, when needed, comes back through
        // `respondMfaFido2Pin`.
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondMfaFido2ContractLogic(new RespondGenericContract() { Id = id })
        );
    }

    /// <summary>
    /// Response after triggering a mfa code/certificate request pin request during fido2 confirmation
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondMfaContract"/></returns>
    public object? respondMfaFido2Pin(string id, string pin)
    {
        Log.Debug("RespondMfaFido2Pin with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondMfaContract>(
            new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = id, Pin = pin })
        );
    }

    /// <summary>
    /// Response after indicating push was triggered
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="UserActionContract"/></returns>
    public object? respondMfaPush(string id)
    {
        Log.Debug("RespondMfaPush with id: " + id);
        return _incomingContractLogic.ContractResponse<UserActionContract>(
            new RespondMfaPushContractLogic(new UserActionContract { Id = id })
        );
    }

    /// <summary>
    /// Response from the UI to the entered passworded when the server required it.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondCredentialsContract"/></returns>
    public object? respondEnterPassword(string id, string password)
    {
        Log.Debug("respondEnterPassword with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(
            new RespondEnterPasswordContractLogic(new RespondCredentialsContract { Id = id, Password = password })
        );
    }

    /// <summary>
    /// Certificate password prompt on device was cancelled.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondEnterPasswordCertificate(string id)
    {
        // The single-argument form of `respondEnterPasswordCertificate` is kept apart from the
        // id-plus-pin overload below by argument count alone.
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract { Id = id })
        );
    }

    /// <summary>
    /// Response from the UI to the entered pin when the certificate required it.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondCertificatePinContract"/></returns>
    public object? respondEnterPasswordCertificate(string id, string pin)
    {
        // This overload shares its RPC name with the one-argument version above, and StreamJsonRpc
        // picks between them by argument count. With only an id, the call goes to the
        // certificate-password handler. With an id and a pin, it goes to the pin handler with a
        // pin contract. Changing either parameter list changes which handler runs.
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCertificatePinContract>(
            new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract { Id = id, Pin = pin })
        );
    }

    /// <summary>
    /// Response after triggering SAML when the SAML required it (after renew already)
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondEnterPasswordExternal(string id)
    {
        Log.Debug("respondEnterPasswordExternal with id:" + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondEnterPasswordExternalContractLogic(new RespondGenericContract { Id = id })
        );
    }

    /// <summary>
    /// UI should trigger the default landing point with this (the fallback profile) to reconnect,  when the have a reconnect
    /// entry that gives the option, this is used
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondReconnectFallbackProfile(string id)
    {
        Log.Debug("respondReconnectFallbackProfile with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondReconnectFallbackProfile(new RespondGenericContract { Id = id })
        );
    }

    /// <summary>
    /// Use to cancel the login flow that was active (like we would have triggered if the token
    /// had expired, but because the UI triggers it, we manually cancel it.
    /// Generally used when the UI triggers the same logic that evsatix normally does on it's own,
    /// such as when the token expires. Amongst other things we clean up open connections while
    /// the login flow is active.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondCancelReconnectFallbackProfile(string id)
    {
        Log.Debug("respondCancelReconnectFallbackProfile with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondCancelReconnectFallbackProfile(new RespondGenericContract { Id = id })
        );
    }

    /// <summary>
    /// User would like to start the update process
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondClientUpdate(string id)
    {
        Log.Debug("respondClientUpdate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondClientUpdateContractLogic(new RespondGenericContract { Id = id })
        );
    }

    /// <summary>
    /// The UI handles opening urls if the server provides one (they otherwise block it from using `window.open`)
    /// When that window is closed, the UI should use this to trigger the default action (shortcuts) that are found in
    /// `triggerOpenUrl`
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? respondProfileConfigurationUpdate(string id)
    {
        Log.Debug("respondProfileConfigurationUpdate");
        // The id goes into the contract but is not included in the log line.
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract { Id = id })
        );
    }

    /// <summary>
    /// UI received an event that it was opened out of the app, and when it is closed,
    /// the app should trigger back to the user.
    /// </summary>
    /// <returns><see cref="RespondGenericContract"/></returns>
    public object? triggerUserActionBack(string id)
    {
        // The RPC name is `triggerUserActionBack`, while the log text and the logic class use
        // "respond" wording. Search by the method name when tracing calls from the UI.
        Log.Debug("respondUserActionBack");
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondUserActionBackLogic(new RespondGenericContract { Id = id })
        );
    }

    /// <summary>
    /// A 3rd party app trigger the UI to perform a launching of profile,
    /// this is used to indicate that it has completed telling the UI to open it.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="AppTriggeredContract"/></returns>
    public object? appTriggered(string id)
    {
        Log.Debug("appTriggered with id: " + id);
        return _incomingContractLogic.ContractResponse<AppTriggeredContract>(
            new AppTriggeredContractLogic(new AppTriggeredContract { Id = id })
        );
    }

    /// <summary>
    /// A 3rd party app cancelled the request to call appTriggered,
    /// this will end the ipc call similarily to what appTriggered does.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="AppCancelledContract"/></returns>
    public object? appCancelled(string? id = null)
    {
        // The id is optional here, so a call with no arguments is accepted and builds a contract
        // whose `Id` is null. The log line then ends with an empty id.
        Log.Debug("respondAppCancelled with id: " + id);
        return _incomingContractLogic.ContractResponse<AppCancelledContract>(
            new AppCancelledContractLogic(new AppCancelledContract { Id = id })
        );
    }

    /// <summary>
    /// Call to the logging service to save all logs to file
    /// This should only be used by the UI. (i.e. the web client won't just save logs to disk)
    /// </summary>
    /// <returns><see cref="string"/></returns>
    public string saveLogs(string? a = null)
    {
        Log.Debug("saveLogs");
        // The result of `SaveLogs` is returned as is. This is the only call here that answers with
        // a plain string rather than a contract.
        return StatusProvider.SaveLogs();
    }

    /// <summary>
    /// Get a list of the current authenticated users entitlements.
    /// This should only be used by the UI after login or trigger via `requestGetEntitlements`
    /// </summary>
    /// <returns><see cref="EmptyContract"/></returns>
    public object? getEntitlements(string? a = null)
    {
        Log.Debug("getEntitlements");
        return _incomingContractLogic.ContractResponse<EmptyContract>(
            new GetEntitlementsContractLogic(new EmptyContract())
        );
    }

    /// <summary>
    /// Provide (for the server to determine) information about the host device.
    /// This should only be used by the UI.
    /// </summary>
    /// <returns><see cref="SetSystemInformationContract"/></returns>
    public object? systemInformation(
        string locale,
        string os,
        string deviceId,
        BrowserInformation? browser,
        string host)
    {
        // The browser and host values are passed on but not logged. `browser` may be null, for
        // example when the UI does not run in a browser.
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
        return _incomingContractLogic.ContractResponse<SetSystemInformationContract>(
            new SetSystemInformationContractLogic(new SetSystemInformationContract
            {
                Locale = locale, Os = os, DeviceId = deviceId, Browser = browser, Host = host
            })
        );
    }

    /// <summary>
    /// Trigger after the UI has displayed a portal introduction banner OR we know for certain the shortcut in question doesn't
    /// need anything from the UI (the UI will otherwise not allow the request to open them).
    /// </summary>
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
        // This only records the event on the status provider and returns nothing to the UI.
        StatusProvider.PortalIntroductionShown();
    }

    /// <summary>
    /// When a user has alerted the client that a shortcut needs input/confirmation from the UI,
    /// that is stored and when we can execute it, it is done after login.
    /// This is used by the UI to tell us that no message will be shown and we can execute without input.
    /// </summary>
    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received");
        // The flag is always set to true here. Nothing in this service sets it back to false.
        StatusProvider.SetNoIntroMessage(true);
    }

    /// <summary>
    /// Reload profile list for web client.
    /// This should only be used by the web client.
    /// </summary>
    public void reloadWebProfiles()
    {
        // This is not guarded by `NotAllowedOnWeb`, so it stays callable from the web client it is
        // meant for. The Warn level makes every use show up in the log.
        Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        StatusProvider.ReloadWebProfiles();
    }

    /// <summary>
    /// Verify if Web Client (`_isWeb` == true) to throw if it is.
    /// </summary>
    /// <exception cref="LocalRpcException"></exception>
    private void NotAllowedOnWeb()
    {
        // `_isWeb` comes from the constructor, so the desktop client always returns here and the
        // guard costs nothing there.
        if (!_isWeb)
            return;

        Log.Warn("Web Client attempted an API that is not allowed.");
        // StreamJsonRpc sends this to the caller as a JSON-RPC error with code -10 and the message
        // "Not allowed", instead of a result. Every guarded method calls this before it builds its
        // contract logic, so a refused web call changes no state. Keep the guard ahead of any side
        // effect when adding new desktop-only methods.
        throw new LocalRpcException("Not allowed") { ErrorCode = -10 };
    }
}
