/*
 * Holds the shared machinery of the user-action logic. Request registers an action with the action
 * center and hooks its state changes, so each activation runs AnswerAsync with that action's
 * answer callback and a deactivation stops a running OTP wait. AnswerAsync clears the old error,
 * removes the action when the callback returns true, and on any exception sets an error and shows
 * the action again. Consumables from the controller become a password warning, a message of the
 * day, a token renewal prompt or a second factor for the renewal, and a single provider handler is
 * kept and replaced only on demand.
 */
using System.IO;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns what the controller and the gateways ask of the user (consumables and remedies) into
/// user actions, and answers each one when the UI activates it. An answer that fails leaves its
/// error on the action, which stays pending for another try.
/// </summary>
public partial class UserActionLifeCycleLogic
{
    private readonly IActionCenter _actionCenter;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly IControllerApi _controllerApi;
    private readonly IRemedyActionHandler _remedyActionHandler;
    private readonly IdentityProvider _identityProvider;
    private readonly ControllerUrl _controllerUrl;
    /// <summary>
    /// The one browser handler shared by renewals and external remedies; it is cleaned up before
    /// being replaced.
    /// </summary>
    private ProviderHandler _providerHandler;

    public UserActionLifeCycleLogic(IActionCenter actionCenter, ProviderHandlerFactory providerHandlerFactory,
        IControllerApi controllerApi, IRemedyActionHandler remedyActionHandler, IdentityProvider identityProvider,
        ControllerUrl controllerUrl)
    {
        _actionCenter = actionCenter;
        _providerHandlerFactory = providerHandlerFactory;
        _controllerApi = controllerApi;
        _remedyActionHandler = remedyActionHandler;
        _identityProvider = identityProvider;
        _controllerUrl = controllerUrl;
    }

    /// <summary>
    /// The browser handler used by renewals and external remedies; an existing one is kept unless
    /// replaceExisting is set. Null for providers without a browser sign-in.
    /// </summary>
    public ProviderHandler CreateProviderHandler(IdentityProvider identityProvider, bool replaceExisting)
    {
        if (replaceExisting || _providerHandler == null)
        {
            // The old handler is cleaned up even when the replacement is null.
            _providerHandler?.CleanUp();
            _providerHandler = identityProvider == null ? null : _providerHandlerFactory.CreateProviderHandler(identityProvider);
        }

        return _providerHandler;
    }

    /// <summary>
    /// Ends a pending renewal prompt: removed when the renewal succeeded (null), otherwise shown
    /// again with the error.
    /// </summary>
    public void TokenRenewalResult(ErrorMessage errorMessage)
    {
        // Acts on every pending RenewAction; RequestRenewal drops older ones first, so usually
        // there is one.
        foreach (var action in Pending<RenewAction>())
        {
            if (errorMessage == null)
            {
                _actionCenter.RemoveRequest(action);
            }
            else
            {
                ShowError(action, errorMessage);
            }
        }
    }

    public Task ConsumeAsync(Consumable consumable)
    {
        switch (consumable)
        {
            case PasswordWarningConsumable warning:
                // Acknowledging the warning is enough to remove it.
                Request(new PasswordExpirationAction(warning.Message, warning.Expires), () => Task.FromResult(true));
                break;
            case MotdConsumable motd:
                // Answered through ConfirmMessageOfTheDay, which removes it.
                _actionCenter.RequestNewInput(new MessageOfTheDayAction(motd.ControllerHost, motd.Message));
                break;
            case TokenRenewalConsumable renewal:
                RequestRenewal(renewal);
                break;
            case RenewalMfaConsumable mfa:
                RequestRenewalMfa(mfa);
                break;
        }

        return Task.CompletedTask;
    }

    public void RemoveRequests(Type actionType)
    {
        // IsInstanceOfType matches subclasses too, so passing a base type removes all derived
        // actions.
        foreach (var action in _actionCenter.GetPendingConsumerActions().Where(actionType.IsInstanceOfType))
        {
            _actionCenter.RemoveRequest(action);
        }
    }

    private void RequestRenewal(TokenRenewalConsumable renewal)
    {
        // Picks the renewal prompt: typed credentials, a certificate, or the browser for any other
        // provider, null included.
        var type = _identityProvider switch
        {
            CredentialProvider => "renewCredentials",
            IdentityProviders.CertificateProvider => "renewCertificate",
            _ => "renewExternal"
        };
        // Older renewal prompts are dropped so only this one is pending.
        RemoveRequests(typeof(RenewAction));
        var action = new RenewAction(type, DisplayMessages.InvalidClaimsToken, _identityProvider?.Name);
        // Stays pending until TokenRenewalResult tells how the renewal ended.
        Request(action, () =>
        {
            // Every branch returns false: the prompt stays until TokenRenewalResult removes it or
            // shows an error.
            if (_identityProvider is CredentialProvider credentialProvider)
            {
                credentialProvider.Credentials.Password = action.Password;
                renewal.OnRenewed();
            }
            else if (_identityProvider is IdentityProviders.CertificateProvider certificateProvider)
            {
                // A failed signature throws from SignWithCertificate, so OnRenewed is skipped and
                // the prompt shows the certificate error.
                certificateProvider.SignedData = SignWithCertificate(action.Pin);
                renewal.OnRenewed();
            }
            else if (CreateProviderHandler(_identityProvider, false) is not { } handler ||
                     handler.RenewToken(null, onBrowserClose: renewal.OnRenewed))
            {
                renewal.OnRenewed();
            }

            return Task.FromResult(false);
        });
    }

    private void RequestRenewalMfa(RenewalMfaConsumable mfa)
    {
        IOtpSeed seed;
        try
        {
            // Only these three exception types end the second factor here; any other one reaches
            // the caller of ConsumeAsync.
            seed = _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
        }
        catch (Exception e) when (e is ErrorMessageException or IOException or HttpException)
        {
            // Without a seed there is nothing to ask: the claims token update is tried again.
            Log.Warn($"Second factor for the renewal could not start: '{e.Message}'");
            mfa.OnMfaExpired();
            return;
        }

        // A fixed id and no remedy properties, since this prompt belongs to the renewal rather
        // than to a gateway remedy.
        var action = new OtpAction("renewal-mfa", mfa.OtpMessage, null, null);
        action.Fill(seed);
        Request(action, async () =>
        {
            try
            {
                var otp = action.Answer(seed, _controllerUrl.Url.Host);
                if (otp == null)
                {
                    _actionCenter.RequestNewInput(action);
                    return false;
                }

                // A null response means no new claims token, and returning false keeps the prompt
                // for another answer.
                var response = await action.StartTask(isCanceled =>
                    _controllerApi.ValidateOnBoardingOtpAsync(_identityProvider, seed, otp, isCanceled));
                if (response != null)
                {
                    mfa.OnNewClaimsToken(response);
                }
                return response != null;
            }
            catch (OnBoardingLoginException)
            {
                mfa.OnMfaExpired();
            }
            catch (RadiusReinitializeException e)
            {
                // A fresh seed replaces the captured one, so the next answer is checked against
                // it; if this call throws, AnswerAsync shows the internal-error message instead.
                seed = _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
                action.Fill(seed);
                throw new ErrorMessageException(e.ResponseMessage ?? DisplayMessages.OtpFailed);
            }
            catch (IOException)
            {
                mfa.OnCollectiveFailover();
            }
            catch (HttpException)
            {
                mfa.OnLogout();
            }

            // Reached only after the consumable was told of expiry, failover or logout, so the
            // prompt is removed.
            return true;
        });
    }

    /// <summary>
    /// Shows the action; each activation runs answer, and the action is removed when answer says
    /// it is done. A deactivation stops a running wait.
    /// </summary>
    private void Request(Ui.UserAction action, Func<Task<bool>> answer)
    {
        // Attached before the action reaches the action center, so no state change it gets there
        // is missed.
        action.OnStateChange += state =>
        {
            if (state == ActionState.Activated)
            {
                // Not awaited: AnswerAsync catches every exception itself, so none is left
                // unobserved.
                _ = AnswerAsync(action, answer);
            }
            else if (state == ActionState.Deactivated && action is OtpAction otpAction)
            {
                otpAction.StopTask();
            }
        };
        _actionCenter.RequestNewInput(action);
    }

    private async Task AnswerAsync(Ui.UserAction action, Func<Task<bool>> answer)
    {
        try
        {
            // The old error is cleared first, so a retry starts clean and only a new failure shows
            // one.
            action.RemoveErrorMessage();
            if (await answer())
            {
                // A false result leaves the action pending as it is, with no error.
                _actionCenter.RemoveRequest(action);
            }
        }
        catch (ErrorMessageException e)
        {
            ShowError(action, e.ErrorMessage);
        }
        catch (Exception e)
        {
            Log.Warn($"Answer to '{action.Type}' failed: '{e.Message}'");
            // The text goes only to the log; the user sees the internal-error message.
            ShowError(action, new ErrorMessage(DisplayMessages.InternalError));
        }
        finally
        {
            if (action is OtpAction otpAction)
            {
                // Runs on every outcome, so the push-wait flag never stays set after an answer
                // ends.
                otpAction.WaitingPush = false;
            }
        }
    }

    private void ShowError(Ui.UserAction action, ErrorMessage errorMessage)
    {
        action.ErrorMessage = errorMessage;
        // Requested again so the action reappears with its error.
        _actionCenter.RequestNewInput(action);
    }

    private IEnumerable<T> Pending<T>() => _actionCenter.GetPendingConsumerActions().OfType<T>();
}
