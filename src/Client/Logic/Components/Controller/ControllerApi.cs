using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.DeviceClaims;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Provides access to the Evsatix SDP Controller using the API.
    /// </summary>
    public class ControllerApi : IControllerApi, IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly Setup.Setup _setup;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly ControllerCoreApi _coreApi;

        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        public ControllerApi (ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider, ITokenProvider tokenProvider, Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler,
            OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
        {
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _setup = setup;
            _deviceClaimsHandler = deviceClaimsHandler;
            // The core API gets its own source-IP override and connection timeout and is created
            // once per instance.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
        }

        public bool IsInitialized => _coreApi.IsInitialized;

        public event Action<ProfileSettingsContract>? OnForceProfileSettings;

        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            // Re-initialisation reuses the CA certificate currently held by the certificate
            // provider, not one passed in.
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Handles on demand claims and device scripts updates. 
        /// Device Scripts are saved to a folder and work with file names in-memory. Task is set as completed when everything is downloaded.
        /// Handled outside of the Token Authentication flow. It may take a long time and needs its own step in the process of boarding.
        /// </summary>
        public async Task RunDeviceClaimsUpdateAsync(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums, 
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // These are kept so that a scheduled update can repeat the last set. Until this has
            // run once, both fields are null and are passed on as null.
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }
        
        public async Task StartScheduledDeviceClaimUpdateAsync()
        {
            Log.Debug("Starting a scheduled device claim update");
            // Scheduled downloads use whatever claims token is current at download time, not the
            // token from the authentication that supplied the claim lists.
            await _deviceClaimsHandler.StartDeviceClaimsUpdateAsync(_onDemandClaims, _deviceScriptChecksums, 
                scriptsToDownload => _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload));
        }

        public async Task<PostAuthenticationResponse> UpdateClaimsTokenAsync(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            // The key can be null. In that case HandlePostAuthenticationAsync derives it from the
            // username in the controller's response.
            string? onBoardingKey =
                ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate, provider,
                    _systemInformationProvider.DeviceInfo);
            string? onBoardingValue = null;
            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingValue = _secureStorage.FetchOnBoardingCookie(onBoardingKey);
                // An empty stored cookie is normalised to null, so the controller is sent either a
                // real cookie or none.
                if (string.IsNullOrEmpty(onBoardingValue))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingValue = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = _coreApi.GetClaimsToken(provider, _systemInformationProvider.DeviceInfo,
                _tokenProvider.ClaimsToken, onBoardingValue);

            var postAuthenticationResponse = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);

            // The provider token is discarded only after post-authentication handling completes.
            // If that handling throws, the token is kept.
            provider.DiscardToken();
            return postAuthenticationResponse;
        }

        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");

            var authorizationData = _coreApi.Authorize(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken);

            // The token provider's authorization data is replaced only when at least one
            // entitlement token arrives. An empty result leaves the previous authorization data in
            // place.
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");
                var policyNames = new SortedSet<string>();
                foreach (var site in authorizationData.SiteEntitlements)
                {
                    Log.Info(site.ToEntitlementLogString());

                    // A sorted set collects each policy name once across all sites, giving a
                    // de-duplicated, ordered log line.
                    policyNames.UnionWith(site.Entitlements.SelectMany(entitlement => entitlement.PolicyNames)
                        .ToHashSet());
                }
                Log.Info("Policies: " + string.Join(", ", policyNames));

                var ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var proxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(proxyAutoConfigUrl))
                {
                    var persist = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{proxyAutoConfigUrl}' is received." +
                             $" It will {persist} persist.");
                }

                var trustedNetworkCheckDnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(trustedNetworkCheckDnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{trustedNetworkCheckDnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }
                
                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }
                
                _tokenProvider.AuthorizationData = authorizationData;
            }
            else if (authorizationData.ProfileSettings is { ControlledByAdmin: true, Force: true })
            {
                Log.Info($"Received profile configuration with authorization failure, usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
                OnForceProfileSettings?.Invoke(authorizationData.ProfileSettings);
            }


            // The claims token is replaced whenever the response carries one, whether or not
            // entitlement tokens were received.
            if (authorizationData.ClaimsToken != null)
            {
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        /// <summary>
        /// Will ensure that the existing claims token is still valid and request
        /// a new VPN certificate if the old one has expired. This call may fail
        /// because of network failures, if the account is in a bad state, the
        /// user is missing required entitlement, or if the device claims have
        /// changed.
        /// </summary>
        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            // With no claims token, or one without a distinguished name, the token is marked
            // expired and no request is made. RetrieveVpnCertificate relies on this check for its
            // null-forgiving dereferences.
            if (string.IsNullOrEmpty(_tokenProvider.ClaimsToken?.Info.DistinguishedName))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate())
            {
                Log.Warn($"RetrieveVpnCertificate failed"); 
                return false;
            }

            return true;
        }

        /// <summary>
        /// Retrieve a new VPN Certificate from the controller. This call may fail
        /// because of network failures, if the account is in a bad state, the
        /// user is missing required entitlement, or if the device claims have
        /// changed. This call will clear old certificates if the new one is
        /// retrieved correctly.
        /// </summary>
        /// <returns>True on success, false on failure</returns>
        private bool RetrieveVpnCertificate()
        {
            // The certificate storage name depends on both the controller URL and the
            // distinguished name. A different controller or user therefore gets a separate stored
            // certificate.
            string name = _tokenProvider.ClaimsToken!.Info.DistinguishedName!;
            string storageName = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, name);
            return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, storageName);
        }

        /// <summary>
        /// Handles the necessary logic after a successful claim and entitlements
        /// token request. Which includes storing on-boarding cookies and updating
        /// Device Claims.
        /// </summary>
        private async Task<PostAuthenticationResponse>
            HandlePostAuthenticationAsync(AuthenticationData authenticationData, string? onBoardingKey)
        {
            // In the case of a login (which is the only use case of null `onBoardingKey`) the response itself contains
            // all the information needed to compute the correct cache key.
            if (onBoardingKey == null)
            {
                // On login the key is built from the username returned by the controller. It may
                // still come out null, in which case no cookie is stored.
                string username = authenticationData.ClaimsToken.Info.Username!;
                onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                    username, _systemInformationProvider.DeviceInfo);
            }

            var postAuthenticationResponse = new PostAuthenticationResponse();
            // A cookie is stored only when the controller sent one and a key could be computed. An
            // absent cookie never clears a stored one.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                postAuthenticationResponse.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");
            // Authentication data is stored before the device claims update starts, so it is kept
            // even if that update fails or takes long.
            _tokenProvider.AuthenticationData = authenticationData;

            await RunDeviceClaimsUpdateAsync(authenticationData.OnDemandClaims, authenticationData.DeviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(authenticationData.ClaimsToken, scriptsToDownload));

            return postAuthenticationResponse;
        }

        /// <summary>
        /// Attempt to refresh the claims token. If the claim fails due to the CA cert
        /// being rollover then put this client into a state where it no longer tries to
        /// use the old cert and tries again with the new cert.
        /// </summary>
        public ClaimsToken RefreshClaimsToken()
        {
            try
            {
                return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
            }
            catch (CertificateInvalidException e)
            {
                // certificate operations converted this exception to HttpCertificateException
                // or it just failed making an HTTP request
                if (!e.InvalidCa)
                {
                    throw;
                }

                // Only a CA rejection is retried, and only once with the next CA certificate. A
                // second failure propagates from the retried call. If no next certificate exists,
                // the original exception is rethrown.
                if (MigrateNextCaCertificate())
                {
                    return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
                }

                throw;
            }
        }

        /// <summary>
        /// Fetch and initialize controller instance using next available CA certificate, if one exists.
        /// </summary>
        /// <returns>Next CA certificate was fetched and initialized</returns>
        public bool MigrateNextCaCertificate()
        {
            ControllerUrl controllerUrl = _coreApi.ControllerUrl;

            Log.Info($"SSL certificate of controller '{controllerUrl.Url.Host}' was not accepted. " +
                     "Trying the next CA certificate stored in the system.");
            string? nextCaCertificate = _secureStorage.FetchNextCaCertificate(controllerUrl.Url.Host);
            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                // With no next CA certificate stored there is nothing to switch to, so any pending
                // forced certificate update is cleared and the caller rethrows the original
                // certificate error.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info($"No next CA certificate found.");
                return false;
            }

            // The connection is re-initialised with the next CA certificate before any storage is
            // migrated. If that throws, profiles, on-boarding storage and the provider's CA
            // certificate still refer to the old certificate.
            _coreApi.Initialize(controllerUrl, nextCaCertificate);

            Log.Info("Next CA certificate is in use. Migrating storage.");

            // This must run before the CaCertificate assignment below, because it reads the
            // provider's current CA certificate as the "previous" fingerprint.
            MigrateProfilesCaFingerprints(nextCaCertificate);

            // The previous prefix is derived from the still-unchanged CaCertificate. Moving the
            // assignment above this line would make both prefixes identical.
            var previousPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            var nextPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);

            _secureStorage.MigrateNextCaCertificate(controllerUrl.Url.Host, previousPrefix, nextPrefix);

            // The provider switches to the new CA certificate only after profiles and secure
            // storage have been migrated to it.
            _certificateProvider.CaCertificate = nextCaCertificate;
            // Requesting a forced VPN certificate update makes the client obtain a VPN certificate
            // again under the new CA.
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;

            return true;
        }

        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId,
            out IOtpSeed? otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");

            // The seed is null on every false return. Only IO and HTTP failures are converted to
            // false; other exceptions propagate.
            otpSeed = null;
            try
            {
                var credentialProvider = identityProvider as CredentialProvider;
                var password = credentialProvider?.Credentials.Password;

                otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId, password);

                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP seed initialization has failed. " +
                          "Reason: " + e.Message);
            }
            catch (HttpException e)
            {
                Log.Error(
                    "Request to controller during OTP initialization has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");

            try
            {
                return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
            }
            catch (CertificateInvalidException e)
            {
                // certificate operations converted this exception to HttpCertificateException
                // or it just failed making an HTTP request
                if (!e.InvalidCa)
                {
                    throw;
                }

                // Same rollover handling as RefreshClaimsToken: one retry after migrating to the
                // next CA certificate, otherwise the original exception is rethrown.
                if (MigrateNextCaCertificate())
                {
                    return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
                }

                throw;
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during on-boarding OTP seed initialization has failed. " +
                          "Reason: " + e.Message);
                // Connection failures show the exception text, while rejected requests show a
                // generic internal error.
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Sends an OTP to the controller during on-boarding, or trusted device registration.
        /// </summary>
        /// <returns>Controller response, only for mFA OTP challenges</returns>
        public async Task<PostAuthenticationResponse?> ValidateOnBoardingOtpAsync(IdentityProvider identityProvider,
            IOtpSeed seed, string otp, Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // For push with SendPassword, the credential password is sent in place of the
                // typed OTP.
                if (seed is PushOtp { SendPassword: true } && identityProvider is CredentialProvider credentialProvider)
                {
                    otp = credentialProvider.Credentials.Password;
                }

                string? seedState = (seed as RadiusChallenge)?.State;

                AuthenticationData authenticationData;
                try
                {
                    // A seed without a timeout is sent with a timeout of 0.
                    var seedTimeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0;
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken,
                        _systemInformationProvider.DeviceInfo,
                        otp, seedState, seedTimeout);
                }
                catch (CertificateInvalidException e)
                {
                    // certificate operations converted this exception to HttpCertificateException
                    // or it just failed making an HTTP request
                    if (!e.InvalidCa)
                    {
                        throw;
                    }

                    // The retry repeats the same request with the same OTP and seed state after
                    // the CA migration. A second certificate failure is not caught here.
                    if (MigrateNextCaCertificate())
                    {
                        var seedTimeout = (seed as OtpSeedWithTimeout)?.Timeout ?? 0;
                        authenticationData = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken,
                            _systemInformationProvider.DeviceInfo,
                            otp, seedState, seedTimeout);
                    }
                    else
                    {
                        throw;
                    }
                }

                // The key is computed after any CA migration above, so it uses the on-boarding
                // prefix of the CA certificate now in use.
                string? onBoardingKey =
                    ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                        identityProvider, _systemInformationProvider.DeviceInfo);

                // However, the user might have canceled the in-progress OTP request while the controller was still
                // processing the response of the request in the background. If that happens, and the cancelation has
                // already taken place once we're here, then at this point we must discard this new incoming response.
                if (isCanceled())
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the " +
                             "authentication response but storing the on-boarding cookie.");

                    // We still store the on-boarding cookie in case the response had a new cookie.
                    if (onBoardingKey != null)
                    {
                        _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
                    }

                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");
                PostAuthenticationResponse response = await HandlePostAuthenticationAsync(authenticationData, onBoardingKey);
                identityProvider.DiscardToken();
                return response;
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                string? responseMessage = null;
                if (e.StatusCode == HttpResponseCode.Unauthorized)
                {
                    AuthenticationErrorContract errorResponse = Serializer.ToObject<AuthenticationErrorContract>(e.Body);
                    // A "Login" failure means the first authentication step is no longer valid.
                    // The provider token is discarded so the caller has to start the login again
                    // instead of retrying the OTP.
                    if (errorResponse.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial authentication has " +
                                 "expired.");
                        identityProvider.DiscardToken();
                        throw new OnBoardingLoginException();
                    }

                    // The controller should provide a message that will fit in the UI context. For example, `Incorrect
                    // response, 2 attempts remaining` if a single attempt had failed. As it's possible that no message
                    // will be received, the generic message for OTP validation errors will be used as a fallback when
                    // displaying the message on the UI.
                    responseMessage = errorResponse.Message;
                }

                // A RADIUS challenge with a non-empty state is restarted on 401 or 500. This check
                // runs before the invalid-input check, so those statuses never produce the OTP
                // error message.
                bool reinitializeRadiusChallenge = !string.IsNullOrEmpty((seed as RadiusChallenge)?.State) &&
                                                   e.StatusCode is HttpResponseCode.Unauthorized
                                                       or HttpResponseCode.InternalServerError;

                if (reinitializeRadiusChallenge)
                {
                    throw new RadiusReinitializeException(e, responseMessage);
                }

                Log.Warn(
                    "Request to controller during on-boarding OTP authentication has been rejected." +
                    $" Reason: (HTTP {e.StatusCode}) {e.Message}");

                // Only invalid-input statuses become a user-facing OTP error. Every other status
                // is rethrown unchanged.
                if (!HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    throw;
                }

                // HTTP error code 422 (unprocessable entity) implies that the controller has rejected the input,
                // which could mean an incorrect OTP or a missing text input.
                // Therefore a message on the UI is shown with this reasoning.
                bool isPush = seed is PushOtp;
                bool isFido2 = seed is FIDO2Otp;

                // Here the controller message is always preferred. ValidateOtpAsync instead
                // decides this from the status code.
                bool hasControllerMessage = true;
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(isPush, isFido2, hasControllerMessage),
                    responseMessage);
            }
        }

        /// <summary>
        /// Calls the controller with OTP.
        /// After this is done, the tasks at hand are to re-initialize a claims token, retrieve entitlements
        /// and finally retrieve a certificate.
        /// </summary>
        public Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            // This check runs before info.Otp is overwritten, so an uninitialised connection
            // leaves the request unchanged.
            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(DisplayMessages.ControllerConnectionError);
            }

            // With SendPassword, a credential provider's password is sent. Any other provider
            // sends the literal "push".
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                var claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);

                // A token obtained after the user canceled is dropped. The current claims token
                // stays unchanged and no error is raised.
                if (isCanceled())
                {
                    Log.Info("Successfully got a new claims token with OTP for " + info.RemedyProperties.ClaimSuffix +
                             " but the OTP was canceled by user, so discarding it.");
                    return Task.CompletedTask;
                }

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with OTP for " +
                             info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return Task.CompletedTask;
                }

                // A null token without an exception is treated as an internal error.
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during OTP authentication has failed. " +
                          "Reason: " + e.Message);
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                string? responseMessage = null;
                if (e.StatusCode == HttpResponseCode.Unauthorized)
                {
                    RestErrorContract errorResponse = Serializer.ToObject<RestErrorContract>(e.Body);
                    responseMessage = errorResponse.Message;
                }

                // Unlike on-boarding, any non-null state counts here, including an empty one.
                bool reinitializeRadiusChallenge = info.State != null &&
                                                   e.StatusCode is HttpResponseCode.Unauthorized
                                                       or HttpResponseCode.InternalServerError;

                if (reinitializeRadiusChallenge)
                {
                    throw new RadiusReinitializeException(e, responseMessage);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");

                // HTTP error code 422 (unprocessable entity) implies that the controller has rejected the input,
                // which could mean an incorrect OTP or a missing text input.
                // Therefore a message on the UI is shown with this reasoning.
                bool hasControllerMessage = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                throw new ErrorMessageException(
                    ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, hasControllerMessage),
                    responseMessage);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Calls the controller with Password.
        /// After this is done, the tasks at hand are to re-initialize a claims token, retrieve entitlements
        /// and finally retrieve a certificate.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage? errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");

            errorMessage = null;

            // This method reports failures through errorMessage and a false return instead of
            // throwing, for the exception types caught below.
            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var claimsToken = _coreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with Password for " +
                             info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }

                errorMessage = new ErrorMessage(DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");

                string message = DisplayMessages.InternalError;
                // For invalid input, SAML takes precedence over signed data, which takes
                // precedence over a plain password, when choosing the message.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        message = DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        message = DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        message = DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(message);
            }
            catch (IOException e)
            {
                Log.Error("Connection to controller during Password authentication has failed. " +
                          "Reason: " + e.Message);
                errorMessage = new ErrorMessage(e.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn("Claims token update failed: " + e.Message);
                errorMessage = new ErrorMessage(DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        /// <summary>
        /// Uploads the log file and deletes it afterward.
        /// </summary>
        /// <param name="id">The DU token.</param>
        /// <param name="hostname">The hostname of this computer.</param>
        /// <param name="zipPath">The path to the log file that will be uploaded.</param>
        public void UploadLogs(string? id, string? hostname, string zipPath)
        {
            try
            {
                _coreApi.UploadLogs(_tokenProvider.ClaimsToken, zipPath, id, hostname);
            }
            finally
            {
                // The zip is deleted even when the upload throws. The upload exception still
                // reaches the caller after deletion.
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Migrates previous to subsequent CA cert sha256 fingerprints for any profile settings.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string? nextCaCertificate)
        {
            var nextSha256Fingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            var previousSha256Fingerprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();
            // Fingerprints are migrated only when both the old and the new CA certificates are
            // present.
            if (nextSha256Fingerprint != null && previousSha256Fingerprint != null)
            {
                _setup.MigrateProfilesCaFingerprints(previousSha256Fingerprint, nextSha256Fingerprint);
            }
        }

        #region Implementation of IRemedyActionHandler

        public string SignVpnCertificate(string rsaPublicKey)
        {
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        #endregion

        #region Implementation of ICaCertificateFetcher

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        public string? GetNextCaCertificate()
        {
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }

        #endregion

        public void Logout()
        {
            _coreApi.Logout(_tokenProvider.ClaimsToken);
        }
    }
}
