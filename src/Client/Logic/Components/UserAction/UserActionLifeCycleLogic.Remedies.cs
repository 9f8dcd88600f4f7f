/*
 * Consumes the remedies gateways ask for, turning each into a user action through Request, whose
 * answer callback hands proof to the remedy handler. OTP remedies first get a seed from the
 * handler and then send the typed answer for validation. Enter-password remedies pick the prompt
 * by identity provider: a new browser sign-in for SAML or OIDC, a certificate signature when a
 * CertificateSigner is set, otherwise typed credentials. Reason remedies go through the same
 * password validation, and a failed validation throws ErrorMessageException, which keeps the
 * action pending with its error shown.
 */
using System.Security.Cryptography;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The prompts a gateway asks for (remedies): each answer gives the claim at the controller,
/// which hands back a claims token that holds it.
/// </summary>
public partial class UserActionLifeCycleLogic : IRemedyConsumer
{
    /// <summary>
    /// Signs a new challenge with the certificate of the login (the PIN, or null for the cached
    /// one); set by the certificate login.
    /// </summary>
    public Func<string, SignedData> CertificateSigner { get; set; }

    public Task ConsumeDisplayMessageAsync(RemedyDisplayMessage displayMessage)
    {
        // The answer always returns true, so the first activation removes the message.
        Request(new DisplayMessageAction(displayMessage.ActionId, displayMessage.Message, displayMessage.GroupId),
            () => Task.FromResult(true));
        return Task.CompletedTask;
    }

    public Task ConsumeOtpAsync(RemedyOtp otp)
    {
        // Without a seed no prompt is shown and the remedy is dropped after the warning.
        if (!_remedyActionHandler.InitializeOtpSeed(_identityProvider, otp.RemedyProperties.ProviderId, out var seed))
        {
            Log.Warn($"No OTP seed for {otp.RemedyProperties}.");
            return Task.CompletedTask;
        }

        var action = new OtpAction(otp.ActionId, otp.Message, otp.RemedyProperties, otp.GroupId);
        action.Fill(seed);
        Request(action, async () =>
        {
            var answer = action.Answer(seed, _controllerUrl.Url.Host);
            // No usable answer yet: the prompt is requested again and false keeps it pending.
            if (answer == null)
            {
                _actionCenter.RequestNewInput(action);
                return false;
            }

            // Fields follow the seed's type; for example a PushOtp with SendPassword gives Push
            // true, SendPassword true, FIDO2 false, State null and its Timeout, while a NoSeed
            // gives all flags false and Timeout 0.
            var info = new OtpRequestInformation
            {
                RemedyProperties = otp.RemedyProperties, Otp = answer, State = (seed as RadiusChallenge)?.State,
                SendPassword = (seed as PushOtp)?.SendPassword ?? false, Push = seed is PushOtp, FIDO2 = seed is FIDO2Otp,
                Timeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0
            };
            try
            {
                await action.StartTask(isCanceled => _remedyActionHandler.ValidateOtpAsync(_identityProvider, info, isCanceled));
            }
            catch (RadiusReinitializeException e)
            {
                // The out argument reassigns the captured seed, so the next activation answers and
                // validates against the fresh one; the rethrow shows the server's text, or the
                // OTP-failed message, and keeps the action pending.
                _remedyActionHandler.InitializeOtpSeed(_identityProvider, otp.RemedyProperties.ProviderId, out seed);
                action.Fill(seed);
                throw new ErrorMessageException(e.ResponseMessage ?? DisplayMessages.OtpFailed);
            }

            // A wait stopped by a deactivation returns false, so the prompt stays pending.
            return !action.TaskStopped;
        });
        return Task.CompletedTask;
    }

    public Task ConsumeEnterPasswordAsync(RemedyEnterPassword enterPassword)
    {
        var (id, message, properties, group) =
            (enterPassword.ActionId, enterPassword.Message, enterPassword.RemedyProperties, enterPassword.GroupId);
        switch (_identityProvider)
        {
            case SamlProvider or OidcProvider:
                Request(new EnterPasswordExternalAction(id, message, properties, group, _identityProvider.Name),
                    () => SignInAgainAsync(properties));
                break;
            // Without a CertificateSigner a certificate provider falls through to the
            // typed-credentials prompt.
            case IdentityProviders.CertificateProvider when CertificateSigner != null:
                RequestCertificate(id, message, properties, group);
                break;
            default:
                var credentials = new EnterPasswordCredentialsAction(id, message, properties, group);
                // The lambda reads credentials.Password at activation time, so it sends what the
                // user typed, not the empty value at creation.
                Request(credentials, () => ValidateEnterPassword(new EnterPasswordInfo
                {
                    RemedyProperties = properties, Password = credentials.Password
                }));
                break;
        }

        return Task.CompletedTask;
    }

    public Task ConsumeReasonAsync(RemedyReason reason)
    {
        var action = new ReasonAction(reason.ActionId, reason.Message, reason.RemedyProperties, reason.GroupId);
        // The reason text travels in the Password field of the same validation.
        Request(action, () => ValidateEnterPassword(new EnterPasswordInfo
        {
            RemedyProperties = reason.RemedyProperties, Password = action.Reason
        }));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Without a PIN when the certificate has none or it is cached; otherwise the prompt asks for it.
    /// </summary>
    private void RequestCertificate(string id, string message, RemedyProperties properties, string group)
    {
        try
        {
            // A probe: signing works without asking for a PIN.
            CertificateSigner(null);
            // The probe's signature is discarded; the action signs again when it is answered.
            var action = new EnterPasswordCertificateAction(id, message, properties, group, () => CertificateSigner(null));
            Request(action, () => ValidateEnterPassword(new EnterPasswordInfo
            {
                RemedyProperties = properties, SignedData = action.CreateSignedDataFunction()
            }));
        }
        catch (CryptographicException)
        {
            // Reached when the probe throws CryptographicException: a PIN is needed, and the PIN
            // typed at activation is passed to the signer.
            var action = new EnterPasswordCertificatePinAction(id, message, properties, group, pin => CertificateSigner(pin));
            Request(action, () => ValidateEnterPassword(new EnterPasswordInfo
            {
                RemedyProperties = properties, SignedData = action.CreateSignedDataFunction(action.Pin)
            }));
        }
    }

    /// <summary>
    /// Used by certificate renewal; a missing signer and any CryptographicException both become the
    /// certificate-failed message for the user.
    /// </summary>
    private SignedData SignWithCertificate(string pin)
    {
        try
        {
            return (CertificateSigner ?? throw new CryptographicException("No certificate login."))(pin);
        }
        catch (CryptographicException)
        {
            throw new ErrorMessageException(DisplayMessages.CertificateFailed);
        }
    }

    /// <summary>
    /// The user signs in at the identity provider again (in the browser); the new token is the
    /// proof for the claim.
    /// </summary>
    private async Task<bool> SignInAgainAsync(RemedyProperties properties)
    {
        var browserClosed = new TaskCompletionSource();
        var handler = CreateProviderHandler(_identityProvider, true);
        // When RenewToken returns false the token is read only after onBrowserClose completes
        // browserClosed; when true it is read at once.
        if (!handler.RenewToken(null, switchUser: false, onBrowserClose: () => browserClosed.TrySetResult()))
        {
            await browserClosed.Task;
        }

        // Only the token matching the provider's type is set; the other stays null.
        return await ValidateEnterPassword(new EnterPasswordInfo
        {
            RemedyProperties = properties, SamlToken = (_identityProvider as SamlProvider)?.Token,
            IdToken = (_identityProvider as OidcProvider)?.IdToken
        });
    }

    private Task<bool> ValidateEnterPassword(EnterPasswordInfo info)
    {
        // A synchronous check wrapped in a completed task; a failure without a message shows the
        // internal-error text.
        if (!_remedyActionHandler.ValidateEnterPassword(info, out var errorMessage))
        {
            throw new ErrorMessageException(errorMessage?.Message ?? DisplayMessages.InternalError);
        }

        return Task.FromResult(true);
    }
}
