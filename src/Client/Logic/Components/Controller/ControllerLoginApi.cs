/*
 * Connects the client to one controller and logs a user in to it, turning every failure into an
 * ErrorMessageException or IOErrorMessageException that carries a display message.
 * InitializeController runs first: SetNewController stores the URL, retrieves a CA certificate and
 * initializes the API, the fingerprint is checked against the expected ones, and then the named
 * identity provider is fetched. LoginAsync then requests a claims token, entitlement tokens and a
 * VPN certificate in that order, clearing login tokens on handled failures.
 * LoginWithOnBoardingOtpAsync finishes a login that stopped for a one-time password. The stored
 * URL and identity provider are shared state that guards check, CleanUp clears and the DNS checks
 * read. Many transport and HTTP failures also raise OnCollectiveFailoverTriggered.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DnsClient;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using Shared.Cryptography;
using OperatingSystem = System.OperatingSystem;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Provides methods to interact with an Evsatix Controller API.
/// </summary>
public class ControllerLoginApi : IControllerLoginApi, IDisposable
{
    /// <summary>
    /// API client that every request goes through; SetNewController initializes it with a CA
    /// certificate, and CleanUp resets it.
    /// </summary>
    private IControllerApi controllerApi;
    private ICertificateProvider certificateProvider;
    private ISecureStorage secureStorage;
    private ITokenProvider tokenProvider;
    /// <summary>
    /// Passed unchanged to RetrieveCaCertificate each time a controller is set.
    /// </summary>
    private bool requireCaCertificateInSystemStorage;
    /// <summary>
    /// Set by SetNewController and cleared by CleanUp; IsOperationValid throws while it is null.
    /// </summary>
    private Types.ControllerUrl? _controllerUrl;
    /// <summary>
    /// Set by InitializeController or LoginAsync; the entitlement, VPN and OTP steps require it to
    /// be non-null.
    /// </summary>
    private IdentityProviders.IdentityProvider? _identityProvider;
    /// <summary>
    /// Upper bound for both DNS checks; fixed at two seconds in the constructor.
    /// </summary>
    private readonly TimeSpan _dnsResponseTimeout;

    /// <summary>
    /// Creates a new Controller API with its dependencies.
    /// </summary>
	public ControllerLoginApi(IControllerApi controllerApi, ICertificateProvider certificateProvider, ISecureStorage secureStorage, 
        ITokenProvider tokenProvider, bool requireCaCertificateInSystemStorage)
	{
        this.controllerApi = controllerApi;
        this.certificateProvider = certificateProvider;
        this.secureStorage = secureStorage;
        this.tokenProvider = tokenProvider;
        this.requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
        _dnsResponseTimeout = TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Raised when the Client should switch to another Controller.
    /// </summary>
    public event Action? OnCollectiveFailoverTriggered;

    /// <summary>
    /// Clears the claims token, the authorization data and the certificate provider's login tokens,
    /// but keeps the URL and identity provider, unlike CleanUp.
    /// </summary>
    private void CleanLoginTokens()
    {
        tokenProvider.ClaimsToken = null;
        tokenProvider.AuthorizationData = null;
        certificateProvider.CleanLoginTokens();
    }

    /// <summary>
    /// Guard shared by the login steps: by default only the controller URL must be set, with
    /// checkAll the identity provider must be set too. Either failure is logged and throws
    /// InvalidOperationException with no message.
    /// </summary>
    private void IsOperationValid(bool checkAll = false)
    {
        if (_controllerUrl == null)
        {
            Log.Error("Login called without Controller URL.");
            throw new InvalidOperationException();
        }

        if (!checkAll)
        {
            return;
        }

        if (_identityProvider == null)
        {
            Log.Error("Login called without Identity Provider.");
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// Whether the Controller API has been configured with a <see cref="Types.ControllerUrl"/> and <see cref="IdentityProviders.IdentityProvider"/>.
    /// </summary>
    public bool IsControllerInitialized()
    {
        // All three must hold, so after CleanUp, or after an InitializeController that threw
        // before storing a provider, this returns false.
        return _controllerUrl != null && _identityProvider != null && controllerApi.IsInitialized;
    }

    /// <summary>
    /// Configure this Controller API with a <see cref="Types.ControllerUrl"/> and <see cref="Logic.IdentityProviders.IdentityProvider"/>.
    /// </summary>
    public void InitializeController(Types.ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint, out IdentityProviders.IdentityProvider? identityProvider, out string? newCertificate, out string? newCertificateFingerprint)
    {
        // Assigned up front so the path where no new certificate was retrieved returns null for
        // it.
        newCertificateFingerprint = null;
        // The URL is stored and the API initialized before any fingerprint check, so a mismatch
        // below throws with the new URL already in place.
        SetNewController(controllerUrl, out newCertificate);
        // Only a freshly retrieved certificate is compared; when none is returned, the API keeps
        // the stored CA and no fingerprint check runs.
        if (!string.IsNullOrEmpty(newCertificate))
        {
            // A new certificate with no expected fingerprint to compare against is rejected
            // outright.
            if (string.IsNullOrEmpty(caFingerprint))
            {
                Log.Warn("No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }

            // Lowercase SHA-256 thumbprint of the retrieved certificate; the comparison below
            // ignores case anyway.
            var controllerFingerprint = newCertificate.GetSha256ThumbprintLower();
            // Accepts a match with either the current or the next CA fingerprint, and reports
            // which one matched.
            if (!CheckFingerprints(controllerFingerprint, caFingerprint, nextCaFingerprint, out newCertificateFingerprint))
            {
                // Reset because CheckFingerprints writes nextCaFingerprint to the out value even
                // when nothing matched.
                newCertificateFingerprint = null;
                Log.Warn("CA fingerprint does not match the one from the URL. " +
                         $"URL: {caFingerprint}, Controller: {controllerFingerprint}\n" +
                         $"Full Certificate: {newCertificate}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }

            Log.Info("CA fingerprint verified.");
        }

        // Fetched only after the certificate was accepted; FetchIdentityProvider throws if the
        // name is unknown.
        identityProvider = FetchIdentityProvider(identityProviderName);
        Log.Info($"Identity Provider {identityProviderName} found.");
        // Stored only on success, so a throw above leaves the previous provider in place.
        _identityProvider = identityProvider;
    }

    /// <summary>
    /// Example: controller "AB12" with caFingerprint "ab12" returns true with "ab12"; controller
    /// "CD34", caFingerprint "ab12", next "cd34" returns true with "cd34"; with an empty next
    /// fingerprint it returns false.
    /// </summary>
    private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint, string nextCaFingerprint, out string matchingFingerprint)
    {
        if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase))
        {
            matchingFingerprint = caFingerprint;
            return true;
        }

        matchingFingerprint = nextCaFingerprint;
        return !string.IsNullOrEmpty(nextCaFingerprint) && caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Points the API at a controller: stores the URL, retrieves the CA certificate, initializes
    /// the API with it, and maps transport, HTTP and certificate failures to display messages.
    /// </summary>
    private void SetNewController(Types.ControllerUrl controllerUrl, out string? newCertificate)
    {
        _controllerUrl = controllerUrl;
        Log.Debug($"HostInfo '{controllerUrl}'");

        // first connect to controller address
        try
        {
            // The retrieved certificate is returned to the caller for fingerprint checking; when
            // it is null, the provider's current CaCertificate is used below instead.
            newCertificate = certificateProvider.RetrieveCaCertificate(controllerUrl, controllerApi, secureStorage, requireCaCertificateInSystemStorage);
            // in case the request was successful then we enforce certificate check on the next requests
            try
            {
                controllerApi.Initialize(controllerUrl, newCertificate ?? certificateProvider.CaCertificate);
            }
            catch (CertificateInvalidException ex)
            {
                // Cleared so InitializeController skips its fingerprint check when initialization
                // continues under the migrated next CA.
                newCertificate = null;
                // in case initialization with the new certificate fails try with the next root CA certificate
                // if fails with next root CA certificate too then throw an error and show CA fingerprint verification popup
                if (!ex.InvalidCa || !controllerApi.MigrateNextCaCertificate())
                {
                    // Reached when the failure is not about the CA, or when no next CA certificate
                    // could be migrated; otherwise the method returns normally.
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }
            }
        }
        catch (ApiVersionIncompatibleException e)
        {
            // Null is assigned on this path only; the other catch clauses below rethrow without
            // assigning it.
            newCertificate = null;
            Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            // Handles certificate failures raised by RetrieveCaCertificate; those raised by
            // Initialize are handled by the inner catch.
            Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
        }
        catch (HttpException e)
        {
            // Any status below 500, for example 404, means the host answered but is not treated as
            // a controller; 500 and above is reported as an internal error.
            if (e.StatusCode < 500)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider CA retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (IOException e)
        {
            Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
            // Keeps the raw I/O message so connection failures stay distinguishable from other
            // display errors.
            throw new IOErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Looks up the provider by name and converts the returned contract into a default provider. A
    /// null result means the name is unknown; HTTP errors are split at status 500 as in
    /// SetNewController, and other exceptions propagate unchanged.
    /// </summary>
    private IdentityProviders.IdentityProvider? FetchIdentityProvider(string identityProviderName)
    {
        try
        {
            var identityProvider = controllerApi.FetchIdentityProviderByName(identityProviderName);
            if (identityProvider == null)
            {
                Log.Info($"Identity Provider {identityProviderName} could not be found.");
                throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
            }

            return Logic.IdentityProviders.IdentityProvider.CreateDefaultProviderFromContract(identityProvider);
        }
        catch (HttpException e)
        {
            if (e.StatusCode < 500)
            {
                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                throw new ErrorMessageException(DisplayMessages.NotAController);
            }

            Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Authenticate and fetch/update tokens. First we need to authenticate and fetch a vpn certificate. After that we fetch an entitlement if we have rights for more.
    /// </summary>
    public async Task LoginAsync(LoginData loginData, AuthenticationDisplayMessages displayMessages)
    {
        // Only the URL is required here, because the identity provider comes from loginData on the
        // next line.
        IsOperationValid();

        // Overwrites the provider stored by InitializeController, and lets the checkAll guards in
        // the later steps pass.
        _identityProvider = loginData.IdentityProvider;
        Log.Info($"Logging in using '{_identityProvider.Name}'.");

        try
        {
            // Claims token first, then entitlement tokens, then the VPN certificate; a failure in
            // any step skips the rest.
            await LoginControllerAsync(loginData, displayMessages);

            RetrieveEntitlementToken(loginData);
            UpdateVpnToken();
            Log.Debug("Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // Raised by RetrieveEntitlementToken when the controller returns no tokens.
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ErrorMessageException)
        {
            Log.Debug("Failed to login.");
            // Each handled failure clears login tokens so that no partial set from the earlier
            // steps remains.
            CleanLoginTokens();
            throw;
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            CleanLoginTokens();
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (OnBoardingOtpException)
        {
            // Rethrown unchanged so the caller can ask for the code and continue with
            // LoginWithOnBoardingOtpAsync.
            Log.Info("Two factor authentication required for on-boarding.");
            CleanLoginTokens();
            throw;
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            CleanLoginTokens();
            throw new ErrorMessageException(e.Message);
        }
    }

    /// <summary>
    /// Validates the On-Boarding OTP.<para/>
    /// Throws <see cref="OnBoardingOtpExpiredException"/> when seed used has been expired.
    /// </summary>
    public async Task LoginWithOnBoardingOtpAsync(LoginData loginData, string otp, Func<bool> isCanceled)
    {
        // Needs both the URL and the identity provider, because the OTP is validated against the
        // stored provider.
        IsOperationValid(true);

        try
        {
            var postAuthenticationResponse = await controllerApi.ValidateOnBoardingOtpAsync(_identityProvider, loginData.OnBoardingOtpSeed, otp, isCanceled).ConfigureAwait(false);
            if (postAuthenticationResponse == null)
            {
                // A null response ends the method without tokens and without an error.
                return;
            }
            AddPasswordWarningUserActionIfNeeded(loginData, postAuthenticationResponse?.PasswordWarning);

            // Same entitlement and VPN sequence LoginAsync runs after its claims step.
            RetrieveEntitlementToken(loginData);
            UpdateVpnToken();
            Log.Debug("Successfully retrieved all tokens during login.");
        }
        catch (NoEntitlementException)
        {
            // SAML logins get the raw NoEntitlementException; all others get the display message.
            // Unlike LoginAsync, this method clears no tokens on failure.
            if (loginData.IdentityProvider is IdentityProviders.SamlProvider)
            {
                throw;
            }

            throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
        }
        catch (ApiVersionIncompatibleException e)
        {
            Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
            // Unlike LoginAsync, these failures here also raise the failover event.
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
        }
        catch (CertificateInvalidException e)
        {
            Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(e.Message);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(e.Message);
        }
        catch (HttpException)
        {
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (ArgumentException e)
        {
            OnCollectiveFailoverTriggered?.Invoke();
            // The argument error's text is appended in parentheses to the contact-administrator
            // message.
            throw new ErrorMessageException($"{DisplayMessages.PleaseContactYourAdministrator} ({e.Message})");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// Retrieve provider details after it is configured in the controller.
    /// </summary>
    public Controller.Contracts.ProviderNameObject? GetProviderDetails(string providerName)
    {
        // No guard runs here; the contract is returned as it comes, including null for an unknown
        // name.
        try
        {
            Log.Info($"Fetching provider details for '{providerName}'.");
            return controllerApi.FetchIdentityProviderByName(providerName);
        }
        catch (CertificateInvalidException e)
        {
            // in case initialization with the new certificate fails try with the next root CA certificate
            // if fails with next root CA certificate too then throw an error
            if (!e.InvalidCa || !controllerApi.MigrateNextCaCertificate())
            {
                // Same rule as SetNewController: one retry, and only for an invalid CA that could
                // be migrated.
                throw new IOErrorMessageException(e.Message);
            }

            // This retry sits inside a catch, so any exception it throws leaves the method without
            // passing through the handlers below.
            return controllerApi.FetchIdentityProviderByName(providerName);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' has failed. Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new IOErrorMessageException(DisplayMessages.ControllerConnectionError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
    }

    /// <summary>
    /// Requests the claims token for loginData's provider and records any password warning. It
    /// retries once under the next CA and maps each failure type to an exception LoginAsync
    /// understands.
    /// </summary>
    private async Task LoginControllerAsync([System.Diagnostics.CodeAnalysis.NotNull] LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage)
    {
        Log.Info($"Authenticating for the first time. {loginData.IdentityProvider.Name}");

        // Only the certificate provider's tokens are cleared before authenticating; the token
        // provider's values are left as they are.
        certificateProvider.CleanLoginTokens();

        try
        {
            // Initial login
            var response = await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
            if (response == null)
            {
                // ArgumentNullException derives from ArgumentException, so this is caught by the
                // ArgumentException clause below and reported as contact-administrator with
                // failover.
                throw new ArgumentNullException(nameof(response));
            }
            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (CertificateInvalidException certificateInvalidException)
        {
            // in case initialization with the new certificate fails try with the next root CA certificate
            // if fails with next root CA certificate too then throw the CertificateInvalidException
            if (!certificateInvalidException.InvalidCa || !controllerApi.MigrateNextCaCertificate())
            {
                // Rethrown as is; LoginAsync turns it into an ErrorMessageException after clearing
                // tokens.
                throw;
            }

            // Exceptions from this retry escape this method's handlers, because sibling catch
            // clauses do not catch each other's throws.
            var response = await controllerApi.UpdateClaimsTokenAsync(loginData.IdentityProvider).ConfigureAwait(false);
            AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
        }
        catch (HttpSeeOtherException)
        {
            // Leaves the method unchanged, without logging or raising failover.
            throw;
        }
        catch (HttpNotAcceptableException e)
        {
            // HTTP 406 counts as API incompatibility, which LoginAsync maps to
            // ApiIncompatibleError.
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ApiVersionIncompatibleException(e.Message, e);
        }
        catch (IOException e)
        {
            Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpUnauthorizedException)
        {
            Log.Warn(authenticationDisplayMessage.AuthenticationFailed);

            // The provider's token is discarded before the failure is reported.
            _identityProvider.DiscardToken();
            throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
        }
        catch (HttpPreconditionFailedException ex)
        {
            // A 412 body is parsed as an on-boarding error; OtpRequired turns it into
            // OnBoardingOtpException with the message and username, and anything else is an
            // on-boarding failure.
            var error = Serializer.ToObject<OnBoardingRestErrorContract>(ex.Body);
            if (error.OtpRequired)
            {
                throw new OnBoardingOtpException { OtpMessage = error.OtpMessage, Username = error.Username };
            }

            Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. " + error.Message);
            throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
        }
        catch (HttpException e)
        {
            Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.InternalError);
        }
        catch (CryptographicException e)
        {
            // Cryptographic failures are passed on with their own message and without failover.
            throw new ErrorMessageException(e.Message);
        }
        catch (ArgumentException e)
        {
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException($"{DisplayMessages.PleaseContactYourAdministrator} ({e.Message})");
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
    }

    /// <summary>
    /// A null warning adds nothing; otherwise one consumable with message and expiry is appended.
    /// </summary>
    private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, Controller.Contracts.PasswordWarningContract passwordWarning)
    {
        if (passwordWarning != null)
        {
            loginData.Consumables.Add(new Types.PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
        }
    }

    /// <summary>
    /// Requests entitlement tokens and copies the message of the day and client settings into
    /// loginData. An empty token list throws NoEntitlementException, which no clause here catches,
    /// so it reaches the caller.
    /// </summary>
    private void RetrieveEntitlementToken(LoginData loginData)
    {
        IsOperationValid(true);

        try
        {
            Log.Info("Getting entitlement tokens for the first time.");
            var authorizationData = controllerApi.UpdateEntitlementTokens();
            if (authorizationData.Tokens.Count > 0)
            {
                Log.Debug("Successfully retrieved entitlement token(s) during login.");
                UpdateLoginData(loginData, authorizationData);
            }
            else
            {
                Log.Info("No entitlement token could be retrieved during login.");
                throw new NoEntitlementException();
            }
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                      $" Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpLicenseException e)
        {
            // License limit errors keep their HTTP status code in the thrown exception.
            Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.LicenseError, e.StatusCode);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(e.Message);
        }
        catch (FormatException e)
        {
            Log.Error($"JSON parsing error. {e}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
        }
        catch (InvalidClaimsTokenException e)
        {
            Log.Warn("Claims token update failed: " + e.Message);
            throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
        }
    }

    /// <summary>
    /// The message of the day becomes a full-screen consumable keyed by the controller host.
    /// ForceKeepMeSignedIn is overwritten every time, with null when no client settings are
    /// present.
    /// </summary>
    private void UpdateLoginData(LoginData loginData, Tokens.AuthorizationData authorizationData)
    {
        if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
        {
            loginData.Consumables.Add(Types.MotdConsumable.GetFullScreen(loginData.ControllerUrl.Url.Host, authorizationData.MessageOfTheDay));
        }

        loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
    }

    /// <summary>
    /// Requests the VPN certificate; a false result is reported as a failed login, and I/O and HTTP
    /// failures raise failover.
    /// </summary>
    private void UpdateVpnToken()
    {
        IsOperationValid(true);

        try
        {
            Log.Info("Updating vpn certificate.");
            if (controllerApi.UpdateVpnCertificate())
            {
                Log.Debug("Successfully retrieved vpn certificate during login.");
            }
            else
            {
                Log.Info("Vpn certificate could not be retrieved during login.");
                throw new ErrorMessageException(DisplayMessages.LoginFailed);
            }
        }
        catch (IOException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                      $" Reason: {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new IOErrorMessageException(e.Message);
        }
        catch (HttpException e)
        {
            Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                      $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            OnCollectiveFailoverTriggered?.Invoke();
            throw new ErrorMessageException(e.Message);
        }
    }

    /// <inheritdoc />
    public UserAction.Types.Otp.IOtpSeed InitializeOnBoardingOtpSeed()
    {
        // No guard runs, so whatever provider is stored, possibly null, is passed on.
        return controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
    }

    /// <summary>
    /// Mobile platforms resolve through the system resolver instead of a direct DNS query.
    /// </summary>
    private static bool IsMobile => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS();

    /// <summary>
    /// On desktop, sends an uncached A-record query for the controller host with the two-second
    /// timeout; any completion counts as responsive and any exception returns false. Mobile uses
    /// HandleMobileIsDnsResponsive instead.
    /// </summary>
    public async Task<bool> IsDnsResponsive()
    {
        if (IsMobile)
        {
            return await HandleMobileIsDnsResponsive();
        }

        try
        {
            var client = new LookupClient();
            var question = new DnsQuestion(_controllerUrl.Url.Host, QueryType.A, QueryClass.IN);
            var options = new DnsQueryAndServerOptions
            {
                UseCache = false,
                Timeout = _dnsResponseTimeout
            };
            // The response is not inspected: a reply without addresses still returns true.
            await client.QueryAsync(question, options);
            return true;
        }
        catch (Exception ex)
        {
            Log.Debug($"DNS lookup failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Uses the system resolver under the same timeout; true only when at least one address comes
    /// back, false on an empty host, timeout or any error.
    /// </summary>
    private async Task<bool> HandleMobileIsDnsResponsive()
    {
        var host = _controllerUrl?.Url?.Host;
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        try
        {
            // Disposed on exit; cancels the lookup once the timeout passes.
            using var cts = new CancellationTokenSource(_dnsResponseTimeout);
            var addresses = await Dns.GetHostAddressesAsync(host, cts.Token).ConfigureAwait(false);
            return addresses is {Length: > 0};
        }
        catch (Exception ex)
        {
            Log.Debug($"DNS resolution failed for host '{host}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Removes all stored tokens and certificates.<br/>
    /// Resets this controller api into a non-initialized state.
    /// </summary>
    public void CleanUp()
    {
        // Tokens go first, then the stored URL and provider, then the API's own state, after which
        // IsControllerInitialized is false.
        CleanLoginTokens();
        _controllerUrl = null;
        _identityProvider = null;
        controllerApi.CleanUp();
    }

    public void Dispose()
    {
        // Disposing does the same as CleanUp, so any stored tokens and certificates are removed.
        CleanUp();
    }
}
