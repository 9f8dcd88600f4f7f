/*
 * Asks the user for the second factor and sends it to the controller. DefaultActionData fills the
 * prompt from the seed that the first login step stored in LoginData. HandleInputAsync turns the
 * user's input into an answer and sends it. It then finishes LoggingIn, goes back to Login when
 * the first step expired, or prompts again with an error. The _canceled flag is shared between a
 * cancel and a send still in progress, so a canceled prompt neither finishes a second time nor
 * shows an error.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// The second factor the controller asked for at login: a code, a push or a FIDO2 security key,
    /// answered with the seed that the first login step received.
    /// </summary>
    public class OnBoardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        /// <summary>
        /// Set by HandleCancel and read by the send's callback and by ShowError. It is reset at the
        /// start of each input.
        /// </summary>
        private bool _canceled;

        public OnBoardingOtpLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi,
            LoginData loginData, AppSettings appSettings)
            : base(actionCenter, controllerLoginApi, loginData, appSettings, DisplayMessages.OnBoardingFailedError)
        {
        }

        /// <summary>
        /// Never auto-logs in, since this step always needs the user's answer.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin) => false;

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            var seed = LoginData.OnBoardingOtpSeed;
            // A RADIUS challenge's own message takes precedence over the one from the first login
            // step. With no seed, only the stored message is left and the input type is null.
            action.Message = (seed as RadiusChallenge)?.Message ?? LoginData.OnBoardingOtpMessage;
            action.InputType = seed?.InputType;
            action.Push = seed is PushOtp;
            action.FIDO2 = seed is FIDO2Otp;
            if (seed is SecretOtp secret)
            {
                action.Secret = secret.Secret;
                action.Barcode = secret.Barcode;
                action.OtpAuthUrl = secret.OtpAuthUrl;
            }
        }

        protected override async Task HandleInputAsync(OnBoardingOtpAction action)
        {
            _canceled = false;
            try
            {
                var otp = Answer(action);
                // Null when no answer could be formed, such as a security key that still needs a
                // PIN or no typed code. The prompt is shown again.
                if (otp == null)
                {
                    RequestNewInput(action);
                    return;
                }

                // The callback gives the API the current cancel state while the send is in
                // progress.
                await LoginWithOnBoardingOtpAsync(otp, () => _canceled);
                // A cancel during the send has already finished with Login, so nothing is finished
                // a second time.
                if (!_canceled)
                {
                    Finish(LoginState.LoggingIn);
                }
            }
            catch (OnBoardingLoginException)
            {
                // The first login step expired: the user logs in again.
                Finish(LoginState.Login);
            }
            catch (RadiusReinitializeException e)
            {
                try
                {
                    // The controller wants a new challenge. A fresh seed is fetched and the prompt
                    // rebuilt from it before the error is shown on it.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    DefaultActionData(action);
                    ShowError(action, new ErrorMessage(e.ResponseMessage ?? DisplayMessages.OnBoardingFailedError));
                }
                catch (ErrorMessageException initializeException)
                {
                    ShowError(action, initializeException.ErrorMessage);
                }
            }
            catch (ErrorMessageException e)
            {
                ShowError(action, e.ErrorMessage);
            }
            finally
            {
                // Cleared on every exit, errors included, so the prompt stops showing a pending
                // push.
                action.WaitingPush = false;
            }
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            _canceled = true;
            Finish(LoginState.Login);
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
            action.RemoveErrorMessage();
        }

        private void ShowError(OnBoardingOtpAction action, ErrorMessage errorMessage)
        {
            // After a cancel the handler has already finished, so no error is set and no new
            // prompt is requested.
            if (!_canceled)
            {
                action.ErrorMessage = errorMessage;
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// The OTP to send: the typed code, "push", or the security key's answer for the
        /// controller. Null when the security key asks for a PIN first (FIDO2PinRequired is set).
        /// </summary>
        private string Answer(OnBoardingOtpAction action)
        {
            switch (LoginData.OnBoardingOtpSeed)
            {
                case PushOtp:
                    action.WaitingPush = true;
                    return "push";
                case FIDO2Otp fido2Otp:
                    // The controller's host and any PIN typed go to the authenticator, and
                    // pinRequired tells the prompt whether to ask for a PIN.
                    var answer = Fido2Authenticator.Respond(fido2Otp, LoginData.ControllerUrl.Url.Host, action.Fido2Pin, out var pinRequired);
                    action.FIDO2PinRequired = pinRequired;
                    return answer;
                default:
                    return action.Otp;
            }
        }
    }
}
