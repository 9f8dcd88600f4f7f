/*
 * Runs one step of token upkeep on each call to InternalProcessAsync. The shared
 * _tokenUpdateStatus carries work from one step to the next. SelectTokenUpdate sets it only when
 * the status is idle, a claims refresh hands over to an entitlement update, and the entitlement
 * update sets it back to NoUpdate. Two failures of the claims update become user prompts instead
 * of being thrown: an on-boarding OTP demand and a refused interactive sign-in.
 */
using System.Text.Json;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Keeps the session's tokens current. Each pass picks what is due (a refresh a gateway asked for,
/// a renewal of the claims token, new entitlements), then keeps the VPN certificate, the next CA
/// and the device claims up to date.
/// </summary>
public partial class ControllerLogic : IDisposable
{
    private async Task InternalProcessAsync(Time currentTime)
    {
        if (ShouldInitialize())
        {
            _controllerApi.Initialize(_controllerUrl!, _certificateProvider.CaCertificate);
        }

        if (_certificateProvider.CertificationForceUpdate == CertificationForceUpdate.NextCaCert)
        {
            _controllerApi.MigrateNextCaCertificate();
        }

        InitializeProviderHandler();
        // Selection runs after the connection and provider handler are ready and before the stages
        // below, so a status chosen here is acted on in the same pass.
        SelectTokenUpdate();

        if (ShouldRefreshClaimsToken())
        {
            // The status becomes UpdateEntitlement here, so the entitlement stage further down
            // finds it in this same pass.
            _tokenProvider.ClaimsToken = _controllerApi.RefreshClaimsToken();
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }

        if (_tokenUpdateStatus == TokenUpdateStatus.StartTokenRenewal)
        {
            await InitiateTokenRenewalAsync();
        }

        if (ShouldUpdateClaimsToken())
        {
            await UpdateClaimsTokenAsync();
        }

        // Setting the status back to NoUpdate is what lets SelectTokenUpdate choose new work on a
        // later pass.
        if (ShouldUpdateEntitlementToken())
        {
            _controllerApi.UpdateEntitlementTokens();
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Valid;
            _tokenUpdateStatus = TokenUpdateStatus.NoUpdate;
        }

        if (ShouldUpdateVpnCertificate())
        {
            _controllerApi.UpdateVpnCertificate();
        }

        // The flag is cleared only after the retrieval returns; if the retrieval throws, the check
        // is tried again on a later pass.
        if (ShouldCheckNextCaCertificate())
        {
            _certificateProvider.RetrieveNextCaCertificate(_controllerUrl!, _controllerApi);
            _checkNextCaCertificate = false;
        }

        if (ShouldUpdateDeviceClaims(currentTime))
        {
            // The timer restarts before the awaited update begins, so it restarts even when the
            // update throws.
            _updateDeviceClaimsRetryTimer.RestartTimer(currentTime);
            await _controllerApi.StartScheduledDeviceClaimUpdateAsync();
        }
    }

    /// <summary>
    /// With nothing under way: a refresh that a gateway asked for first, then an expired or due
    /// claims token, then expired or due entitlement tokens.
    /// </summary>
    private void SelectTokenUpdate()
    {
        // Any status other than NoUpdate means work is already under way and is left alone; with
        // no claims token there is nothing to refresh or renew.
        if (_tokenUpdateStatus != TokenUpdateStatus.NoUpdate || _tokenProvider.ClaimsToken is null)
        {
            return;
        }

        // Both due checks compare against this one timestamp. Example: a claims token that is past
        // due and expired entitlements pick only the claims path, and the entitlements wait for a
        // later pass.
        var now = DateTime.UtcNow;
        if (_tokenProvider.ClaimsTokenRefreshRequested)
        {
            _tokenUpdateStatus = TokenUpdateStatus.RefreshClaimsToken;
        }
        else if (_tokenProvider.ClaimsTokenValidity is TokenValidity.Expired || _tokenProvider.ClaimsTokenUpdateDue <= now)
        {
            UpdateOrRenewClaimsToken();
        }
        else if (_tokenProvider.EntitlementTokensValidity is TokenValidity.Expired ||
                 _tokenProvider.EntitlementTokensUpdateDue <= now)
        {
            _tokenUpdateStatus = TokenUpdateStatus.UpdateEntitlement;
        }
    }

    private async Task UpdateClaimsTokenAsync()
    {
        try
        {
            // Validity is set and the renewal result cleared (null meaning no error) only after
            // the controller answers, so a thrown error leaves validity unchanged.
            var response = await _controllerApi.UpdateClaimsTokenAsync(_identityProvider!);
            _tokenProvider.ClaimsTokenValidity = TokenValidity.Valid;
            _userActionLifeCycleLogic.TokenRenewalResult(null);
            HandleNewClaimsToken(response);
        }
        catch (HttpPreconditionFailedException e) when (OnBoardingErrorOf(e) is { OtpRequired: true } error)
        {
            await HandleLoginMfaAsync(error);
        }
        catch (HttpUnauthorizedException) when (_identityProvider!.RequireUiAction)
        {
            // The user's new sign-in was refused: the renewal prompt asks again.
            _userActionLifeCycleLogic.TokenRenewalResult(new ErrorMessage(DisplayMessages.LoginFailed));
            _tokenUpdateStatus = TokenUpdateStatus.TokenRenewalOngoing;
        }
    }

    /// <summary>
    /// A body that is not valid JSON yields null, so the filter above is false and the original
    /// HTTP exception keeps propagating instead of a JsonException.
    /// </summary>
    private static OnBoardingRestErrorContract? OnBoardingErrorOf(HttpException e)
    {
        try
        {
            return Serializer.ToObject<OnBoardingRestErrorContract>(e.Body ?? "");
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
