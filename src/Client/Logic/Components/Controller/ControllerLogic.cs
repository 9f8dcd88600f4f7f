/*
 * Turns OTP initialization responses into seed objects and holds the state and gating checks of a
 * controller client. ProcessAsync is a periodic tick guarded by a retry timer, and it delegates
 * the work of each tick to InternalProcessAsync. The private Should* predicates decide which step
 * is due, based on _tokenUpdateStatus, token validity, certificate state and whether the API is
 * initialized. Callbacks passed to the MFA and token-renewal consumables move _tokenUpdateStatus
 * forward. Errors during a tick are logged and the retry timer stays armed, except for HTTP 406,
 * which is rethrown as an API incompatibility.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

internal static class OtpSeedContractExtension
{
    /// <summary>
    /// The seed type is chosen from the contract's Type string. Any value not listed, including
    /// null, falls to default and yields a NoSeed that carries only the input type.
    /// </summary>
    internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
    {
        switch (otpInitializationResponseContract.Type)
        {
            case "Secret":
                Log.Info("New OTP Secret is received.");
                return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode,
                    otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
            case "RadiusChallenge":
                Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage,
                    otpInitializationResponseContract.State, otpInitializationResponseContract.Timeout,
                    otpInitializationResponseContract.InputType);
            case "Push":
                Log.Info("Push OTP received.");
                return new PushOtp(otpInitializationResponseContract.SendPassword,
                    otpInitializationResponseContract.Timeout);
            case "Fido2":
                Log.Info("FIDO2 OTP received.");
                return new FIDO2Otp(otpInitializationResponseContract.Challenge,
                    otpInitializationResponseContract.IsRegistrationFlow);
            default:
                Log.Info("OTP seed is already initialized for this user.");
                return new NoSeed(otpInitializationResponseContract.InputType);
        }
    }
}

public partial class ControllerLogic
{
    public event LogoutDelegate? OnLogout;
    public event RefreshSelectedProfileDelegate? OnRefreshSelectedProfile;
    public event System.Action? OnCollectiveFailoverTriggered;

    /// <summary>
    /// Observed transitions are: UpdateOrRenewClaimsToken sets StartTokenRenewal or
    /// UpdateClaimsToken. Renewal moves to TokenRenewalOngoing and then to UpdateClaimsToken. MFA
    /// moves to WaitingForMfa and then to UpdateEntitlement on success or UpdateClaimsToken on
    /// expiry. A new claims token leads to UpdateEntitlement. The field starts as NoUpdate, the
    /// enum default.
    /// </summary>
    private enum TokenUpdateStatus
    {
        NoUpdate,
        UpdateEntitlement,
        UpdateClaimsToken,
        StartTokenRenewal,
        TokenRenewalOngoing,
        RefreshClaimsToken,
        WaitingForMfa
    }

    private readonly ControllerUrl? _controllerUrl;
    private readonly IdentityProvider? _identityProvider;
    private ProviderHandler? _providerHandler;
    private TokenUpdateStatus _tokenUpdateStatus;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly RetryTimer _controllerRetryTimer;
    private readonly RetryTimer _updateDeviceClaimsRetryTimer;
    private readonly ControllerApi _controllerApi;
    private readonly ISiteStatusProvider _siteStatusProvider;

    public ControllerLogic(ControllerUrl? controllerUrl, IdentityProvider? identityProvider, ControllerApi controllerApi,
        UserActionLifeCycleLogic userActionLifeCycleLogic, ITokenProvider tokenProvider,
        ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider,
        int updateDeviceClaimsFrequencySeconds)
    {
        _controllerUrl = controllerUrl;
        _identityProvider = identityProvider;
        _controllerApi = controllerApi;
        _siteStatusProvider = siteStatusProvider;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _tokenProvider = tokenProvider;
        // Both token validities start as Valid, so ShouldUpdateEntitlementToken and
        // ShouldUpdateDeviceClaims are not blocked before the first claims token arrives.
        _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
        // Created with bounds 1.0 and 60.0 in Inactive behaviour. ProcessAsync restarts it as
        // Normal before each attempt and resets it only after success, so a failed attempt leaves
        // it running.
        _controllerRetryTimer = new RetryTimerIncreasing(1.0, 60.0, RetryTimer.Behavior.Inactive);
        // Its period comes from updateDeviceClaimsFrequencySeconds and is checked in
        // ShouldUpdateDeviceClaims.
        _updateDeviceClaimsRetryTimer =
            new RetryTimer(updateDeviceClaimsFrequencySeconds, RetryTimer.Behavior.Normal);
        _certificateProvider = certificateProvider;
    }

    public void Dispose()
    {
        // Logout runs on a worker task that is waited on for at most 3 seconds. Its exceptions are
        // caught and logged inside the task, so CleanUp below runs whether logout succeeded,
        // failed or timed out.
        Task.Run(() =>
        {
            try
            {
                Log.Info("Logging out from controller.");
                _controllerApi.Logout();
                Log.Debug("Logout successful.");
            }
            catch (Exception e)
            {
                Log.Info($"Logout failed. Reason: {e.Message}");
            }
        }).Wait(TimeSpan.FromSeconds(3));

        Log.Debug("Cleaning up controller API.");
        _controllerApi.CleanUp();
    }

    public void ResetRetryTimer()
    {
        Log.Info("Network should be back up. Let's reset the controller retry timer.");
        _controllerRetryTimer.Reset();
    }

    /// <summary>
    /// Set to true again by HandleNewClaimsToken and read by ShouldCheckNextCaCertificate, so the
    /// next-CA check is re-armed after each new claims token.
    /// </summary>
    private bool _checkNextCaCertificate = true;

    public async Task ProcessAsync(Time currentTime)
    {
        // The tick does nothing until the retry timer has elapsed.
        if (!_controllerRetryTimer.HasTimedOut(currentTime))
        {
            return;
        }

        try
        {
            // The timer is restarted before the work so that any exception below leaves it armed
            // for the next attempt. Reset on the next line is reached only when
            // InternalProcessAsync completes.
            _controllerRetryTimer.RestartTimer(currentTime, RetryTimer.Behavior.Normal);
            await InternalProcessAsync(currentTime);
            _controllerRetryTimer.Reset();
        }
        catch (CertificateInvalidException e) when (e.InvalidCa)
        {
            // On each rejection of the CA, the provider alternates between NextCaCert and
            // NoUpdate. For example, the first failure switches to the next CA, and a failure with
            // the next CA falls back to the old one.
            if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
            {
                Log.Error(
                    $"SSL certificate of controller '{_controllerUrl}' is not accepted with next CA. Will try with the old CA. Reason: {e.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
            }
            else
            {
                Log.Error(
                    $"SSL certificate of controller '{_controllerUrl}' is not accepted. Will check next CA certificate. Reason: {e.Message}");
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NextCaCert;
            }
        }
        catch (HttpNotAcceptableException e)
        {
            // This is the only exception that leaves ProcessAsync. It is wrapped so callers can
            // treat it as an API version mismatch.
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOErrorMessageException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
        }
        catch (HttpInternalServerError e)
        {
            Log.Error($"Internal Server Error (HTTP 500) received from controller '{_controllerUrl}'. Message: {e.Message}");
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: {e.Message}");
        }
        catch (System.IO.IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
        }
    }

    private void InitializeProviderHandler()
    {
        // Idempotent: the handler is created on the first call only and reused afterwards.
        if (_providerHandler is not null)
        {
            return;
        }

        _providerHandler = _userActionLifeCycleLogic.CreateProviderHandler(_identityProvider, false);
    }

    private void UpdateOrRenewClaimsToken()
    {
        // The null-forgiving operator assumes callers have already checked _identityProvider. A
        // provider that needs UI interaction goes through renewal instead of a direct claims
        // update.
        _tokenUpdateStatus = _identityProvider!.RequireUiAction ? TokenUpdateStatus.StartTokenRenewal : TokenUpdateStatus.UpdateClaimsToken;
    }

    private async Task HandleLoginMfaAsync(OnBoardingRestErrorContract onBoardingRestErrorContract)
    {
        Log.Info($"2FA required while updating claims token at '{_controllerUrl}'.");

        // The status is set before the consumable is handed over, so
        // TokenRenewalOngoingOrWaitingForMfa blocks VPN certificate updates while MFA is pending.
        _tokenUpdateStatus = TokenUpdateStatus.WaitingForMfa;

        _userActionLifeCycleLogic.TokenRenewalResult(null);

        // Success calls HandleNewClaimsToken and expiry calls HandleAuthenticationForMfaExpired.
        // An error invokes OnLogout with false and an internal-error message, and a failover
        // raises OnCollectiveFailoverTriggered.
        await _userActionLifeCycleLogic.ConsumeAsync(new RenewalMfaConsumable(
                                                         onBoardingRestErrorContract.OtpMessage,
                                                         HandleNewClaimsToken,
                                                         HandleAuthenticationForMfaExpired,
                                                         () => {OnLogout?.Invoke(false, new ErrorMessage(DisplayMessages.InternalError));},
                                                         () => {OnCollectiveFailoverTriggered?.Invoke(); }));
    }

    private void HandleAuthenticationForMfaExpired() { _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken; }

    private void HandleNewClaimsToken(PostAuthenticationResponse authResponse)
    {
        // A warning is consumed synchronously with GetAwaiter().GetResult(), which blocks this
        // callback until the consumable finishes. Without a warning, any pending
        // PasswordExpirationAction requests are removed.
        if (authResponse.PasswordWarning != null)
        {
            _userActionLifeCycleLogic
                .ConsumeAsync(new PasswordWarningConsumable(authResponse.PasswordWarning.Message, authResponse.PasswordWarning.Expires)).GetAwaiter()
                .GetResult();
        }
        else
        {
            _userActionLifeCycleLogic.RemoveRequests(typeof(PasswordExpirationAction));
        }

        // After a new claims token, the next tick fetches entitlements, and the next-CA check runs
        // again.
        _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        _checkNextCaCertificate = true;
    }

    private bool ShouldInitialize()
    {
        // Initialization runs only while the API is uninitialized and both a controller URL and a
        // CA certificate exist.
        return _controllerApi.IsInitialized is false && _controllerUrl is not null &&
               _certificateProvider.CaCertificate is not null;
    }

    private bool ShouldRefreshClaimsToken()
    {
        if (_controllerApi.IsInitialized is false || _identityProvider is null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.RefreshClaimsToken;
    }

    private bool ShouldUpdateClaimsToken()
    {
        if (_controllerApi.IsInitialized is false || _identityProvider is null)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateClaimsToken;
    }

    private bool ShouldUpdateEntitlementToken()
    {
        // Entitlements are fetched only with a Valid claims token and only in the
        // UpdateEntitlement state.
        if (_controllerApi.IsInitialized is false || _tokenProvider.ClaimsTokenValidity is not TokenValidity.Valid)
        {
            return false;
        }

        return _tokenUpdateStatus == TokenUpdateStatus.UpdateEntitlement;
    }

    private bool TokenRenewalOngoingOrWaitingForMfa() => _tokenUpdateStatus is TokenUpdateStatus.TokenRenewalOngoing or TokenUpdateStatus.WaitingForMfa;

    private bool ShouldUpdateVpnCertificate()
    {
        if (_controllerApi.IsInitialized is false)
        {
            return false;
        }

        // The VPN certificate is fetched when it is missing or when a VpnCert force update is set.
        // For example, an existing certificate with NoUpdate returns false here.
        if (_certificateProvider.VpnCertificate is not null &&
            _certificateProvider.CertificationForceUpdate is not CertificationForceUpdate.VpnCert)
        {
            return false;
        }

        // A non-null, non-expired claims token is required, and the fetch is skipped during
        // renewal or MFA.
        if (_tokenProvider.ClaimsToken is null || _tokenProvider.ClaimsTokenValidity is TokenValidity.Expired)
        {
            return false;
        }

        return TokenRenewalOngoingOrWaitingForMfa() is false;
    }

    private bool ShouldCheckNextCaCertificate()
    {
        if (_controllerApi.IsInitialized is false)
        {
            return false;
        }

        if (_tokenProvider.ClaimsToken is null)
        {
            return false;
        }

        return _checkNextCaCertificate;
    }

    private bool ShouldUpdateDeviceClaims(Time time)
    {
        // All three conditions must hold: the site is not suspended, the claims token is not
        // Expired, and the device-claims timer has elapsed.
        return _siteStatusProvider.Suspended is false &&
               _tokenProvider.ClaimsTokenValidity is not TokenValidity.Expired &&
               _updateDeviceClaimsRetryTimer.HasTimedOut(time);
    }

    public void ResetDeviceClaimUpdateTimer()
    {
        _updateDeviceClaimsRetryTimer.Reset();
    }

    private async Task InitiateTokenRenewalAsync()
    {
        // The status is set before consuming so the Should* checks see renewal as ongoing. The
        // callback moves the state to UpdateClaimsToken once renewal completes.
        _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
        await _userActionLifeCycleLogic.ConsumeAsync(new TokenRenewalConsumable(() => _tokenUpdateStatus = TokenUpdateStatus.UpdateClaimsToken));
    }
}
