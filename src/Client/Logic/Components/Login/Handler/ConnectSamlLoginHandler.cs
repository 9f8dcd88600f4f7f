/*
 * Runs a SAML login on top of LoginHandler. While the provider holds no token, it fetches the
 * redirect URL. Once a token exists, ValidateLoginAsync tries the controller login. Otherwise a
 * provider handler is created and RenewToken starts a browser flow whose close callback sets
 * _tryProviderLogin and requests another processing pass. That pass either finishes the login or
 * discards the token and shows an error. There is no stored refresh token, no switch user and no
 * retry delay. An HTTP 303 during login makes validation return false without an error.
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
using Shared.Http.Exceptions;
using System;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;

        private readonly SamlProvider _provider;

        /// <summary>
        /// Non-null while a browser flow is running. It selects the retry branch and suppresses
        /// validation in HandleInputAsync.
        /// </summary>
        private ProviderHandler _providerHandler;

        /// <summary>
        /// Set by the browser-close callback, so the next pass gives up instead of starting another
        /// renewal.
        /// </summary>
        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings, ProviderHandlerFactory providerHandlerFactory)
            : base(actionCenter, controllerLoginApi, loginData, appSettings, DisplayMessages.SamlFailed)
        {
            _providerHandlerFactory = providerHandlerFactory;
            // The cast throws InvalidCastException when the login data carries another provider
            // type.
            _provider = (SamlProvider)loginData.IdentityProvider;
        }

        /// <summary>
        /// Acts only while a flow is marked in progress and the browser callback has not fired yet.
        /// </summary>
        protected override void HandleCancel(ExternalLoginAction action)
        {
            // Handle cases when user cancels auth process on spawned browser
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                // Cannot ask again without handling cleanup
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            // Only the provider name is preset; nothing is restored from storage.
            action.Provider = _provider.Name;
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            // Also clears _tryProviderLogin, so a later start begins without a pending callback.
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Auto-login needs both the caller's permission and the AutoSaml setting.
            return allowAutoLogin && AppSettings.AutoSaml;
        }

        /// <summary>
        /// Nothing beyond the base-class ErrorMessage reset is needed.
        /// </summary>
        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
        }

        /// <summary>
        /// Flags the action as auto-login and requests authenticating input, which RequestNewInput
        /// lets through during auto-login.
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
                // Only RedirectUrl is taken from the fetched details, and only while no token is
                // held.
                if (string.IsNullOrEmpty(_provider.Token))
                {
                    var providerNameObject = FetchProviderDetails();
                    _provider.RedirectUrl = providerNameObject.RedirectUrl;
                }
            }
            catch (IOErrorMessageException messageException)
            {
                // Outside auto-login, an IO error is recorded and the pass continues to the checks
                // below.
                action.ErrorMessage = messageException.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw; // from here need to autostart
                }
            }
            catch (ErrorMessageException messageException)
            {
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

            // Retry branch: a running handler is reused, and the provider is passed along with the
            // app instance.
            if (_providerHandler != null && action.LoginInProgress && _tryProviderLogin == false)
            {
                // Input is requested before the retry and again if the retry fails.
                RequestNewInput(action);
                try
                {
                    ((SamlHandler)_providerHandler).Retry(_provider, action.LiveAppInstance);
                }
                catch (ErrorMessageException messageException)
                {
                    Log.Warn($"SAML retry failed '{messageException.Message}'");
                    action.ErrorMessage = messageException.ErrorMessage;
                    RequestNewInput(action);
                }
                return;
            }

            // Because _providerHandler is checked first, the && short-circuits and no controller
            // login is attempted while a browser flow is running.
            if (_providerHandler == null && !await ValidateLoginAsync(action) && _tryProviderLogin == false)
            {
                // Any existing error stops the pass here, auto-login included.
                if (action.ErrorMessage.HasError())
                {
                    RequestNewInput(action);
                    return;
                }
                // Setup handler
                action.LoginInProgress = true;
                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider);
                try
                {
                    // The return value is not used; a token arrives only through the browser flow,
                    // followed by the callback.
                    _providerHandler.RenewToken(thread: action.LiveAppInstance,
                                                        useThreadMessageLoop: AutoLoginOngoing,
                                                        onBrowserClose: () => HandleSamlHandlerInput(action));
                }
                catch (IOErrorMessageException messageException)
                {
                    Log.Warn($"SAML login failed '{messageException.Message}'");
                    action.ErrorMessage = messageException.ErrorMessage;
                    if (AutoLoginOngoing)
                    {
                        // Same steps as HandleExceptionsThatCanBeRetried, written inline.
                        action.AutoLoginOngoing = true;
                        RequestNewInput(action, true);
                        throw; // from here need to autostart
                    }

                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                catch (ErrorMessageException messageException)
                {
                    Log.Warn($"SAML login failed '{messageException.Message}'");
                    action.ErrorMessage = messageException.ErrorMessage;
                    action.LoginInProgress = false;
                    CleanProviderHandler();
                }
                // Reached after starting the flow or after a handled failure; with a running flow,
                // the callback triggers the next pass.
                RequestNewInput(action);
            }
            else if (_tryProviderLogin == true)
            {
                // Runs after the browser callback when the branch above was not taken. State is
                // reset, a generic message is shown unless an error exists, and the token is
                // discarded.
                action.LoginInProgress = false;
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
        /// Completing the base task with NeedsProcessing leads to ProcessAsync, which runs
        /// HandleInputAsync again with _tryProviderLogin set.
        /// </summary>
        private void HandleSamlHandlerInput(ExternalLoginAction action)
        {
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);
            RequireProcessing();
        }

        /// <summary>
        /// Safe without a handler, and it leaves _tryProviderLogin untouched.
        /// </summary>
        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Calls LoginAsync only once the provider holds a token. Returns true only after Finish.
        /// </summary>
        private async Task<bool> ValidateLoginAsync(ExternalLoginAction action)
        {
            if (string.IsNullOrEmpty(_provider.Token))
            {
                Log.Debug("SAML token missing, don't try logging in yet.");
                return false;
            }
            // Collected here and written to the action only when false is returned at the end.
            ErrorMessage errorMessage = null;
            OnBoardingOtpException onBoardingOtpException = null;
            try
            {
                // Login succeeded
                await LoginAsync();
                Finish(LoginState.LoggingIn);

                return true;
            }
            catch (HttpSeeOtherException)
            {
                // If we got an http 303 response back (See Other) it means the user needs to switch protocol. (Likely from SAML to OIDC)
                // because the login request itself was redirected by the server.
                // In this case we will just continue to the client who will then re-trigger the login again without redirect
                return false;
            }
            catch (OnBoardingOtpException otpException)
            {
                // LoginState.OnBoardingOtp
                onBoardingOtpException = otpException;
            }
            catch (IOErrorMessageException messageException)
            {
                // Outside auto-login, the IO error falls through to the common end, which sets it
                // on the action.
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = messageException.ErrorMessage;
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, true);
                    throw; // from here need to autostart
                }
                errorMessage = messageException.ErrorMessage;
            }
            catch (ErrorMessageException messageException)
            {
                errorMessage = messageException.ErrorMessage;
            }
            if (onBoardingOtpException != null)
            {
                LoginData.OnBoardingOtpMessage = onBoardingOtpException.OtpMessage;
                try
                {
                    // The controller's username is adopted only if the provider has none, so the
                    // recursive call runs at most once.
                    if (!string.IsNullOrEmpty(onBoardingOtpException.Username) && string.IsNullOrEmpty(_provider.Username))
                    {
                        Log.Info($"Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                        _provider.Username = onBoardingOtpException.Username;
                        return await ValidateLoginAsync(action);
                    }
                    // A failure while creating the seed turns into the returned error.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);

                    return true;
                }
                catch (ErrorMessageException messageException)
                {
                    errorMessage = messageException.ErrorMessage;
                }
            }

            // Overwrites any error set earlier in the pass.
            action.ErrorMessage = errorMessage;
            return false;
        }
    }
}
