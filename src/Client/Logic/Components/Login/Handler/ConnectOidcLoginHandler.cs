/*
 * Runs an OpenID Connect login on top of LoginHandler. It restores a stored refresh token into the
 * provider and fetches provider details while no tokens are held. Once tokens exist, it tries the
 * controller login through ValidateLoginAsync. If that login does not go through, it creates a
 * provider handler and lets it renew tokens, possibly in an external browser; closing the browser
 * sets _tryProviderLogin and completes the base task with NeedsProcessing, so the next
 * HandleInputAsync pass either finishes the login or resets and shows an error. The fields
 * _providerHandler, _tryProviderLogin, _switchUser and _blockRetry carry state from one pass to
 * the next.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Structs;
using Shared.Client.Tokens;
using Shared.Debug;
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        /// <summary>
        /// Holds refresh tokens stored per provider name; entries are read in DefaultActionData and
        /// removed on switch user.
        /// </summary>
        private readonly ISecureStorage _secureStorage;

        private readonly ProviderHandlerFactory _providerHandlerFactory;

        private readonly OidcProvider _provider;

        /// <summary>
        /// Non-null while a token renewal is running; HandleInputAsync uses it to choose between
        /// retrying the running flow and starting a new one.
        /// </summary>
        private ProviderHandler _providerHandler;

        /// <summary>
        /// Set by the browser-close callback, so the following pass treats the provider flow as
        /// ended instead of starting another renewal.
        /// </summary>
        private bool _tryProviderLogin = false;

        /// <summary>
        /// Keeps a switch-user request after action.SwitchUser is cleared, so later RenewToken and
        /// Retry calls still receive it.
        /// </summary>
        private bool _switchUser;

        /// <summary>
        /// True while RenewToken runs and for about one second afterwards; while it is set, the
        /// retry branch in HandleInputAsync is skipped.
        /// </summary>
        private bool _blockRetry;

        public ConnectOidcLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings, ISecureStorage secureStorage,
            ProviderHandlerFactory providerHandlerFactory)
            : base(actionCenter, controllerLoginApi, loginData, appSettings, DisplayMessages.SamlFailed)
        {
            _secureStorage = secureStorage;
            _providerHandlerFactory = providerHandlerFactory;
            // The cast throws InvalidCastException when the login data carries any other provider
            // type.
            _provider = (OidcProvider)loginData.IdentityProvider;
        }

        /// <summary>
        /// Acts only while a flow started here is marked in progress and the browser callback has
        /// not fired yet.
        /// </summary>
        protected override void HandleCancel(ExternalLoginAction action)
        {
            // Handle cases when user cancels auth process on spawned browser
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                // Cannot ask again without handling cleanup
                CleanProviderHandler();
                // Clearing this makes the next pass start a fresh handler rather than take the
                // retry branch.
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Fills the action from storage. If nothing is stored, or the parsed token is null, the ?.
        /// operators leave the username and refresh token null. On a FormatException none of the
        /// three fields is set.
        /// </summary>
        protected override void DefaultActionData(ExternalLoginAction action)
        {
            try
            {
                var ort = OidcRefreshToken.CreateFromJson(_secureStorage.FetchOidcRefreshToken(_provider.Name));
                action.Username = ort?.Username;
                action.Provider = _provider.Name;
                _provider.RefreshToken = ort?.RefreshToken;
            }
            catch (FormatException)
            {
                Log.Warn("Stored RefreshToken not properly formatted.");
            }
        } 

        protected override void CleanUp(ExternalLoginAction action)
        {
            // Clears _tryProviderLogin as well, but leaves _switchUser and _blockRetry as they
            // are.
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // OIDC auto-login is switched by the AutoSaml setting.
            return allowAutoLogin && AppSettings.AutoSaml;
        }

        /// <summary>
        /// Nothing beyond the ErrorMessage that the base class clears is reset here.
        /// </summary>
        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
        }

        /// <summary>
        /// Used just before an IO failure is rethrown during auto-login. It flags the action and
        /// requests authenticating input, which RequestNewInput allows even while AutoLoginOngoing
        /// is set.
        /// </summary>
        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            action.AutoLoginOngoing = true;
            RequestNewInput(action, true);
        }

        protected override async Task HandleInputAsync(ExternalLoginAction action)
        {
            try
            {
                // With tokens already held, the details fetch is skipped and the controller login
                // is tried directly.
                if (!_provider.HasTokens)
                {
                    var providerNameObject = FetchProviderDetails();
                    _provider.UpdateDetails(providerNameObject);
                }
            }
            catch (IOErrorMessageException messageException)
            {
                // Outside auto-login, an IO error is recorded but the pass continues; the HasError
                // check further down then stops a new renewal.
                action.ErrorMessage = messageException.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw; // from here need to autostart
                }
            }
            catch (ErrorMessageException messageException)
            {
                // Any other failure ends the pass with the error shown and input requested again.
                action.ErrorMessage = messageException.ErrorMessage;
                RequestNewInput(action);
                return;
            }
            catch (Exception exception)
            {
                Log.Warn($"Failed to download additional provider details: '{exception.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                RequestNewInput(action);
                return;
            }

            // Drops both the in-memory and the stored refresh token and the username. The request
            // moves into _switchUser, so the action flag is consumed once.
            if (action.SwitchUser)
            {
                _provider.RefreshToken = null;
                action.Username = null;
                _secureStorage.RemoveOidcRefreshToken(_provider.Name);
                _switchUser = action.SwitchUser;
                action.SwitchUser = false;
            }

            // Retry branch: a handler from an earlier pass is still running its flow, the browser
            // has not closed, and the one-second block has expired. The running handler is reused
            // instead of a new one being created.
            if (!_blockRetry && _providerHandler != null && action.LoginInProgress && _tryProviderLogin == false)
            {
                RequestNewInput(action);
                try
                {
                    ((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
                }
                catch (ErrorMessageException messageException)
                {
                    Log.Warn($"OIDC retry failed '{messageException.Message}'");
                    action.ErrorMessage = messageException.ErrorMessage;
                    RequestNewInput(action);
                }
                return;
            }

            Log.Debug($"providerHandler is null: {_providerHandler == null}");
            // ValidateLoginAsync runs first and may already finish the login. A new handler is
            // created only if validation fails, no callback is pending and no handler exists.
            if (!await ValidateLoginAsync(action) && _tryProviderLogin == false && _providerHandler == null)
            {
                // An existing error stops the pass, except during auto-login, which continues on
                // to the provider.
                if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
                {
                    RequestNewInput(action);
                    return;
                }
                // Setup handler
                action.LoginInProgress = true;
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider);
                try
                {
                    _blockRetry = true;
                    // The browser-close lambda captures this action. The thread's message loop is
                    // used only during auto-login.
                    var needsExtraLogin = _providerHandler.RenewToken(thread: action.LiveAppInstance, switchUser: _switchUser, useThreadMessageLoop: AutoLoginOngoing, onBrowserClose: () => HandleHandlerInput(action));
                    // When RenewToken returns true, the handler is discarded at once and the login
                    // is validated again in this pass. Success returns; failure clears
                    // LoginInProgress.
                    if (needsExtraLogin)
                    {
                        _blockRetry = false;
                        CleanProviderHandler();
                        // Login process continues after external login
                        if(await ValidateLoginAsync(action))
                            return;
                        action.LoginInProgress = false;
                    }
                    // Force to wait a little time before allowing retry / switch user, otherwise the provider might not have closed the session.
                    Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);
                    // Without a refresh token, no user can be remembered, so the displayed
                    // username is dropped.
                    if (string.IsNullOrEmpty(_provider.RefreshToken))
                    {
                        action.Username = null;
                    }
                }
                catch (IOErrorMessageException messageException)
                {
                    // During auto-login the error is rethrown after flagging. Otherwise the
                    // handler is torn down and the user gets the input with the error.
                    Log.Warn($"OIDC login failed '{messageException.Message}'");
                    action.ErrorMessage = messageException.ErrorMessage;
                    if (AutoLoginOngoing)
                    {
                        HandleExceptionsThatCanBeRetried(action);
                        throw; // from here need to autostart
                    }

                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException messageException)
                {
                    Log.Warn($"OIDC login failed '{messageException.Message}'");
                    action.ErrorMessage = messageException.ErrorMessage;
                    action.LoginInProgress = false;
                    action.Username = null;
                    CleanProviderHandler();
                }
                RequestNewInput(action);
            }
            else if (_tryProviderLogin == true)
            {
                action.LoginInProgress = false;
                action.Username = null;
                _tryProviderLogin = false;
                if (!action.ErrorMessage.HasError())
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }
                CleanProviderHandler();
                _provider.DiscardToken();
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Browser-close callback. Completing the base task with NeedsProcessing leads the caller
        /// to ProcessAsync, which runs HandleInputAsync again with _tryProviderLogin set.
        /// </summary>
        private void HandleHandlerInput(ExternalLoginAction action)
        {
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);
            RequireProcessing();
        }

        /// <summary>
        /// Safe to call when no handler exists. It leaves _tryProviderLogin untouched, unlike
        /// CleanUp.
        /// </summary>
        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Returns true only after Finish with LoggingIn or OnBoardingOtp. While tokens are
        /// missing, it returns false without contacting the controller.
        /// </summary>
        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
        {
            if (!_provider.HasTokens)
            {
                Log.Debug("OIDC tokens missing, don't try logging in yet.");
                return false;
            }
            // Errors are collected here and written to the action only on the failing paths, so
            // success leaves action.ErrorMessage untouched.
            ErrorMessage errorMessage = null;
            OnBoardingOtpException onBoardingOtpException = null;
            try
            {
                // Login succeeded
                await LoginAsync();
                Finish(LoginState.LoggingIn);

                return true;
            }
            catch (OnBoardingOtpException otpException)
            {
                // LoginState.OnBoardingOtp
                onBoardingOtpException = otpException;
            }
            catch (IOErrorMessageException messageException)
            {
                // Outside auto-login, an IO error returns false at once instead of reaching the
                // common end.
                action.ErrorMessage = messageException.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw; // from here need to autostart
                }

                return false;
            }
            catch (ErrorMessageException messageException)
            {
                errorMessage = messageException.ErrorMessage;
            }
            // If the controller supplies a username the provider lacks, that username is stored
            // and validation runs again. Because the provider username is then non-empty, the
            // recursion happens at most once.
            if (onBoardingOtpException != null)
            {
                LoginData.OnBoardingOtpMessage = onBoardingOtpException.OtpMessage;
                try
                {
                    if (!string.IsNullOrEmpty(onBoardingOtpException.Username) && string.IsNullOrEmpty(_provider.Username))
                    {
                        Log.Info($"Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                        _provider.Username = onBoardingOtpException.Username;
                        return await ValidateLoginAsync(action);
                    }
                    // Otherwise the OTP seed is created and the handler finishes in the
                    // OnBoardingOtp state; a failure while doing so becomes the returned error.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);

                    return true;
                }
                catch (ErrorMessageException messageException)
                {
                    errorMessage = messageException.ErrorMessage;
                }
            }

            // Overwrites any earlier action error, including one set during the details fetch.
            action.ErrorMessage = errorMessage;
            return false;
        }
    }
}
