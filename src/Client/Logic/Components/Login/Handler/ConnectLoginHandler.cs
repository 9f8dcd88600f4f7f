/*
 * Base for login handlers that sign in at the profile's controller. It keeps the login data and
 * app settings for its subclasses and passes each step on to the controller login API.
 * LoginAndFinishAsync runs one login and turns the outcome into a finished state. Success finishes
 * LoggingIn. A request for an on-boarding code finishes OnBoardingOtp, with the message and a
 * fresh seed stored in LoginData for the next handler to read. Errors meant for the user go to a
 * callback from the caller and don't escape.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// A login handler that signs in at the controller of its profile.
    /// </summary>
    public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
    {
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly AuthenticationDisplayMessages _displayMessages;

        protected ConnectLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings, string authenticationFailedMessage) : base(actionCenter)
        {
            _controllerLoginApi = controllerLoginApi;
            // Built once per handler, so every LoginAsync call passes the controller the same
            // failure text that the subclass supplied.
            _displayMessages = new AuthenticationDisplayMessages(authenticationFailedMessage);
            LoginData = loginData;
            AppSettings = appSettings;
        }

        protected LoginData LoginData { get; }

        protected AppSettings AppSettings { get; }

        protected ProviderNameObject FetchProviderDetails()
        {
            // When the controller knows no provider of this name the result is null, and that
            // becomes an error the user sees.
            return _controllerLoginApi.GetProviderDetails(LoginData.IdentityProvider.Name) ??
                   throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
        }

        protected Task LoginAsync()
        {
            return _controllerLoginApi.LoginAsync(LoginData, _displayMessages);
        }

        protected Task LoginWithOnBoardingOtpAsync(string otp, Func<bool> isCanceled)
        {
            return _controllerLoginApi.LoginWithOnBoardingOtpAsync(LoginData, otp, isCanceled);
        }

        protected IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return _controllerLoginApi.InitializeOnBoardingOtpSeed();
        }

        /// <summary>
        /// Logs in and, after <paramref name="onLoggedIn"/>, finishes logged in; a controller that asks
        /// for an on-boarding OTP starts that step instead, also after <paramref name="onLoggedIn"/>;
        /// an error goes to <paramref name="showError"/>.
        /// </summary>
        protected async Task LoginAndFinishAsync(System.Action onLoggedIn, Action<ErrorMessageException> showError)
        {
            try
            {
                await LoginAsync();
                onLoggedIn();
                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException otpException) when (LoginData.IdentityProvider is CertificateProvider provider &&
                                                               otpException.Username != null && otpException.Username != provider.Username)
            {
                // Only the controller names a certificate's user: once named, the login sends that user's on-boarding cookie.
                provider.Username = otpException.Username;
                // Retried with the same callbacks. The guard only matches while the named user
                // differs from the provider's user. A second answer naming the same user therefore
                // falls to the next catch instead of looping.
                await LoginAndFinishAsync(onLoggedIn, showError);
            }
            catch (OnBoardingOtpException otpException)
            {
                // Called before the seed is fetched, so the caller's post-login step still happens
                // if initializing the seed fails.
                onLoggedIn();
                try
                {
                    LoginData.OnBoardingOtpMessage = otpException.OtpMessage;
                    // Both are written before Finish, so the on-boarding handler that follows
                    // finds the message and the seed in the shared LoginData.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                }
                catch (ErrorMessageException e)
                {
                    showError(e);
                }
            }
            catch (ErrorMessageException e)
            {
                showError(e);
            }
        }
    }
}
