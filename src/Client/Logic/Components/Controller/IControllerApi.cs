/*
 * The controller operations that session logic depends on, each working on the current connection.
 * They cover initializing and migrating the CA, looking up a provider, obtaining and updating
 * claims and entitlement tokens, validating an on-boarding OTP with a cancel check, and renewing
 * the VPN certificate. CleanUp ends the connection.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Controller;

public interface IControllerApi : ICaCertificateFetcher
{
    bool IsInitialized { get; }
    void Initialize(ControllerUrl controllerUrl, string caCertificate);
    bool MigrateNextCaCertificate();
    ProviderNameObject FetchIdentityProviderByName(string name);
    Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider);
    Task<PostAuthenticationResponse?> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider, IOtpSeed seed, string otp, Func<bool> isCanceled);
    AuthorizationData UpdateEntitlementTokens();
    bool UpdateVpnCertificate();
    IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider);
    void CleanUp();
}
