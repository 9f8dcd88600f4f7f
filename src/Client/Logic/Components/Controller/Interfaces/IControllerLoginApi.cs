/*
 * The controller side of a login that the login handlers call. It sets up the controller from
 * pinned CA fingerprints, looks up provider details, starts an on-boarding OTP seed and logs in,
 * optionally with an on-boarding code and a cancel check. It also raises an event for collective
 * failover.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

public interface IControllerLoginApi : IDisposable
{
    event Action? OnCollectiveFailoverTriggered;
    bool IsControllerInitialized();
    /// <summary>
    /// Results come back through out parameters: the identity provider found by name, and a new
    /// certificate with its fingerprint, any of which may be null.
    /// </summary>
    void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint,
        out IdentityProvider? identityProvider, out string? newCertificate, out string? newCertificateFingerprint);
    Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages);
    Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled);
    ProviderNameObject? GetProviderDetails(string providerName);
    IOtpSeed InitializeOnBoardingOtpSeed();
}
