/*
 * The raw requests to the controller, one per operation, which ControllerCoreApi forwards to. The
 * claims token is passed explicitly on every call rather than held here. Lookups, certificate
 * signing and the next-CA request declare nullable results. ControllerCoreApi calls
 * ResetConnection whenever the source-address override changes.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

public interface IControllerFetcher
{
    void ResetConnection();
    IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password);
    AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string onBoardingCookie);
    ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken);
    AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken);
    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo);
    /// <summary>
    /// The RADIUS state and the extra timeout arrive unchanged from
    /// ControllerCoreApi.OnBoardWithOtp.
    /// </summary>
    AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout);
    ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info);
    ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info);
    string? SignVpnCertificate(ClaimsToken claimsToken, string publicKey);
    string? GetNextCaCertificate(ClaimsToken claimsToken);
    ProviderNameObject? GetProviderByName(string name);
    ProviderNameObject? GetProviderById(Guid id);
    List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload);
    void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string controllerHostname);
    void Logout(ClaimsToken claimsToken);
}
