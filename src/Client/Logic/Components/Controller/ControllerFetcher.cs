/*
 * Wraps an IRestFetcher to call a controller's REST API. Each public method builds a request
 * contract and, when it has a claims token, an authorization header, then sends both through
 * Request. Request prefixes the location with an HTTP verb such as "GET:" or "POST:" and rewraps
 * HttpNotAcceptableException as ControllerApiVersionIncompatibleException. Authentication
 * responses pass through RequestAuthenticationResponse, which drops device script checksums and
 * "runScript" on-demand claims unless a verified Verified DNS Names JWT lists this controller's
 * hostname or its SHA-256 hash. The _oldController flag is state shared across calls: after one
 * POST OTP initialization is refused, later calls use the GET form directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

public class ControllerFetcher : IControllerFetcher, IDisposable
{
	/// <summary>
	/// Transport that every request goes through. Dispose releases it, so it must not be shared
	/// with code that outlives this object.
	/// </summary>
	private IRestFetcher _fetcher;
	/// <summary>
	/// Controller hostname checked against Verified DNS Names JWTs. UploadLogs takes its own
	/// hostname argument and does not use this field.
	/// </summary>
	private string _hostname;

	/// <summary>
	/// Relative endpoint paths. Callers prepend a verb prefix; some append an escaped segment or
	/// query, and those with {0}/{1} placeholders are filled through string.Format.
	/// </summary>
	private const string UriAuthentication = "/authentication/";
	private const string UriAuthenticationRefresh = "/authentication/refresh-token";
	private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
	private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
	private const string UriOtpAuthentication = "/authentication/otp/";
	private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
	private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
	private const string UriAuthorization = "/authorization/";
	private const string UriEnterPassword = "/authentication/enter-password";
	private const string UriSignCertificate = "/certificate-authority/csr/client/";
	private const string UriCaCertificate = "/certificate-authority/ca/";
	private const string UriNextCaCertificate = "/certificate-authority/ca/next";
	private const string UriProviderNames = "/identity-providers/";
	private const string UriProviderNamesId = "/identity-providers/by-id/";
	private const string UriDeviceScriptsDownload = "/device-scripts/download";
	/// <summary>
	/// {0} receives the log id and {1} the controller hostname, exactly as UploadLogs passes them.
	/// </summary>
	private const string UriUploadLogs = "/logs/{0}?hostname={1}";
	private const string UriLogout = "/authentication/logout/";

	public ControllerFetcher(IRestFetcher fetcher, string hostname)
	{
		_fetcher = fetcher;
		_hostname = hostname;
	}

	/// <summary>
	/// Delegates to the fetcher; this class holds no connection state of its own.
	/// </summary>
	public void Connect()
	{
		_fetcher.Connect();
	}

    /// <summary>
    /// The null-conditional call lets Dispose run even when the constructor was given a null
    /// fetcher.
    /// </summary>
    public void Dispose()
    {
        _fetcher?.Dispose();
    }

    /// <summary>
    /// Starts false and is set to true only in InitializeOtpSeed's HttpNotAllowedException handler.
    /// Nothing in this class clears it, so it stays set for the object's lifetime.
    /// </summary>
    private bool _oldController;

    /// <summary>
    /// Builds the Bearer header sent by authenticated calls. The claims token is always included;
    /// the device claims token is added as UntrustedClaimsToken only when it is non-null, so fields
    /// the contract does not set are left at their defaults.
    /// </summary>
    private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken = null)
    {
        AuthTokenContract claimsTokenContract;

        if (deviceClaimsToken != null)
        {
            claimsTokenContract = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
                UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            };
        }
        else
        {
            claimsTokenContract = new AuthTokenContract
            {
                ClaimsToken = claimsToken.Token,
            };
        }

        var authorizationHeader = new AuthorizationHeader { Authorization = CreateAuthorizationBearer(claimsTokenContract) };

        // Logs only the header length, so the token itself never reaches the log.
        Log.Debug($"AuthorizationHeader size={authorizationHeader.Authorization.Length}");

        return authorizationHeader;
    }

    /// <summary>
    /// Serializes the contract to UTF-8 JSON, Base64-encodes those bytes and prepends "Bearer ". A
    /// contract that serializes to N bytes therefore gives a header of 7 + 4*ceil(N/3) characters.
    /// </summary>
    private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
    {
        var authenticationHeaderBytes = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
        return "Bearer " + Convert.ToBase64String(authenticationHeaderBytes);
    }

	/// <summary>
	/// Every JSON call in this class goes through here, except UploadLogs. The location carries the
	/// verb prefix, and extraTimeout is forwarded to the fetcher unchanged. Only
	/// HttpNotAcceptableException is translated: its body is parsed into the error contract carried
	/// by the new exception. Every other exception reaches the caller unchanged.
	/// </summary>
	private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader? header = null, int extraTimeout = 0)
		where TOut : new()
	{
		try
		{
			return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
		}
		catch (HttpNotAcceptableException e)
		{
			var contract = NotAcceptableRestErrorContract.FromBody(e.Body);
			throw new ControllerApiVersionIncompatibleException(e.Message, e, contract);
		}
	}

	/// <summary>
	/// Resets the connection, which will force re-connection on next call
	/// </summary>
	public void ResetConnection()
	{
		_fetcher.ResetConnection();
	}

	/// <summary>
	/// PEM public key tried first when verifying Verified DNS Names JWTs.
	/// </summary>
	private const string SigningKeyFileContentsProd = "-----BEGIN PUBLIC KEY-----\n" +
		"MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\n" +
		"ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\n" +
		"sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\n" +
		"j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\n" +
		"LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n" +
		"7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\n" +
		"Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\n" +
		"h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\n" +
		"d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\n" +
		"h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\n" +
		"Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\n" +
		"F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n" +
		"-----END PUBLIC KEY-----";
	/// <summary>
	/// Fallback PEM key, tried only after the first key fails. Tokens it verifies are later
	/// accepted only if they expire within 7 days.
	/// </summary>
	private const string SigningKeyFileContentsTest = "-----BEGIN PUBLIC KEY-----\n" +
		"MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc\n" +
		"e71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v\n" +
		"9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47\n" +
		"jHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo\n" +
		"vEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3\n" +
		"UjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK\n" +
		"4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE\n" +
		"I8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA\n" +
		"vE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/\n" +
		"+mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ\n" +
		"uXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J\n" +
		"MRrFkhPQTRUra1HH26mdPu8CAwEAAQ==\n" +
		"-----END PUBLIC KEY-----";

    /// <summary>
    /// Tries SigningKeyFileContentsProd first and SigningKeyFileContentsTest only on a
    /// CryptographicException, so IsTestKey is true only when the second key verified the token. A
    /// second CryptographicException, or a FormatException from either attempt (caught by the outer
    /// try), yields (null, false). Any other exception propagates to the caller.
    /// </summary>
    private static (VerifiedDnsNamesContract? VerifiedDnsNames, bool IsTestKey) VerifyAndParseVerifiedDnsNamesJwt(string jwt)
    {
        try
        {
            try
            {
                var verifiedDnsNamesContract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, SigningKeyFileContentsProd);
                return (verifiedDnsNamesContract, false);
            }
            catch (System.Security.Cryptography.CryptographicException cryptographicException)
            {
                try
                {
                    Log.Warn($"Failed to verify Verified DNS Names JWT. {cryptographicException.Message}. Will try with the test key.");
                    var verifiedDnsNamesContract = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, SigningKeyFileContentsTest);
                    return (verifiedDnsNamesContract, true);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    Log.Warn($"Failed to verify Verified DNS Names JWT with the test key as well. {cryptographicException.Message}. Ignoring it.");
                }
            }
        }
        catch (FormatException formatException)
        {
            Log.Warn($"Format error on Verified DNS Names JWT. {formatException.Message}. Ignoring it.");
        }
        return (null, false);
    }

    /// <summary>
    /// Returns true as soon as one JWT passes every check: it verifies, it has not expired, and, if
    /// it was signed by the test key, it expires within 7 days. It must also list _hostname in
    /// Names or its SHA-256 hash in Hashes. For example, a test-key token expiring in 3 days that
    /// names the host returns true, while the same token expiring in 10 days is skipped. An empty
    /// list returns false.
    /// </summary>
    private bool IsVerifiedDnsNamesJwtsContainControllerHostname(List<string> verifiedDnsNamesJwts)
    {
        var controllerHostnameHash = Crypto.ComputeSha256Hash(_hostname);

        Log.Debug($"Validating Verified DNS Names JWTs for Controller Hostname. Hostname: {_hostname}, Hash: {controllerHostnameHash}");

        foreach (var jwt in verifiedDnsNamesJwts)
        {
            (var verifiedDnsNames, bool isTestKey) = VerifyAndParseVerifiedDnsNamesJwt(jwt);
            if (verifiedDnsNames != null)
            {
                Log.Debug($"Successfully verified Verified DNS Names JWT. Expiration: {verifiedDnsNames.Expiration}, " +
                    $"Names: {verifiedDnsNames.Names.ToArrayString()}, Hashes: {verifiedDnsNames.Hashes.ToArrayString()}");
                // A token whose Expiration is already past UtcNow is skipped, whichever key signed
                // it.
                if (verifiedDnsNames.Expiration < DateTime.UtcNow)
                    Log.Warn("Verified DNS Names JWT is expired. Ignoring it.");
                else
                {
                    if (isTestKey && ((verifiedDnsNames.Expiration - DateTime.UtcNow).TotalDays > 7))
                    {
                        Log.Warn("Verified DNS Names JWT is signed by test key and is valid for more than 7 days. Ignoring it.");
                        continue;
                    }
                    // Checks the plain name first, then the hash, so a token may identify the host
                    // either way.
                    if (verifiedDnsNames.Names.Contains(_hostname))
                        return true;
                    if (verifiedDnsNames.Hashes.Contains(controllerHostnameHash))
                        return true;
                }
            }
        }

        return false;
    }

	/// <summary>
	/// Always POSTs. It parses the claims token and returns all response fields, filtering script
	/// data first. If the response carries no script checksums, the on-demand claims pass through
	/// unfiltered, including any "runScript" commands. If it carries checksums but no DNS names
	/// JWTs, or none of the JWTs matches this host, both the checksums and the "runScript" claims
	/// are removed.
	/// </summary>
	private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract, AuthorizationHeader? authorizationHeader, string location, int extraTimeout = 0)
	{
        var authenticationResult = Request<AuthenticationResponseContract, TContract>($"POST:{location}", authenticationContract, authorizationHeader, extraTimeout);

        var claimsToken = TokenParser.ParseClaimsToken(authenticationResult.ClaimsToken);

        var onDemandClaims = authenticationResult.OnDemandClaims;
        var deviceScriptChecksums = authenticationResult.DeviceScriptChecksums;

        if (deviceScriptChecksums.Count > 0) {
            if (authenticationResult.VerifiedDnsNamesJwts.Count == 0) {
                Log.Warn("Received Device Claim Scripts but no Verified DNS Names. Scripts will be ignored.");
                // Removes only claims whose Command is exactly "runScript"; all other on-demand
                // claims are kept.
                onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
            } else if (!IsVerifiedDnsNamesJwtsContainControllerHostname(authenticationResult.VerifiedDnsNamesJwts)) {
                Log.Warn("Verified DNS Names JWTs are invalid or do not contain the Controller Hostname. Scripts will be ignored.");
                onDemandClaims = onDemandClaims.Where(claim => claim.Command != "runScript").ToList();
                deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
            }
        }
        return new AuthenticationData(claimsToken, onDemandClaims, deviceScriptChecksums,
            authenticationResult.OnBoardingCookie, authenticationResult.DnsServers,
            authenticationResult.DnsSearchDomains, authenticationResult.BlockLocalDnsRequests,
            authenticationResult.EnforceWindowsNetworkProfileAsDomain,
            authenticationResult.PasswordWarning, authenticationResult.InactivityTimeoutMinutes,
            authenticationResult.NetworkInactivityTimeoutEnabled);
    }

    /// <summary>
    /// Older form of OTP seed initialization: a GET carrying the provider id in the query string
    /// and no password.
    /// </summary>
    private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
    {
        Log.Trace("[InitializeOtpSeed]");

        var authorizationHeader = CreateAuthorizationHeader(claimsToken);

        var result = Request<OtpInitializationResponseContract, object>($"GET:{string.Format(UriInitializeOtpSeedGet, providerId)}", null, authorizationHeader);

        return result.ToSeed();
    }

    /// <summary>
    /// Tries the POST form, which also sends the user's password. On HttpNotAllowedException it
    /// sets _oldController and retries with GET, dropping the password. Once the flag is set, the
    /// POST is never attempted again.
    /// </summary>
    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
    {
        if (_oldController)
            return OldInitializeOtpSeed(claimsToken, providerId);

        Log.Trace("[InitializeOtpSeed]");

        var authorizationHeader = CreateAuthorizationHeader(claimsToken);

        var request = new OtpInitializeRequestContract
        {
            UserPassword = password,
            ProviderId = providerId.ToString(),
        };

        try
        {
            var result = Request<OtpInitializationResponseContract, object>($"POST:{UriInitializeOtpSeedPost}", request,
                authorizationHeader);

            return result.ToSeed();
        }
        catch (HttpNotAllowedException)
        {
            _oldController = true;
            Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
            return OldInitializeOtpSeed(claimsToken, providerId);
        }
    }

    /// <summary>
    /// Sends credentials built by the provider together with the on-boarding cookie. An
    /// Authorization header is attached only when an existing claims token is supplied; otherwise
    /// the request goes without one.
    /// </summary>
    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string onBoardingCookie)
    {
        Log.Debug($"Credentials '{provider}'");

        var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
        authenticationContract.OnBoardingCookie = onBoardingCookie;

        AuthorizationHeader? authorizationHeader = null;
        if (claimsToken != null)
        {
            authorizationHeader = CreateAuthorizationHeader(claimsToken);
        }

        return RequestAuthenticationResponse(authenticationContract, authorizationHeader, UriAuthentication);
    }

    /// <summary>
    /// Uses GET with the current token as the Authorization header and keeps only the response's
    /// ClaimsToken. No script filtering applies here, since RequestAuthenticationResponse is not
    /// involved.
    /// </summary>
    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
    {
        Log.Debug("Refreshing ClaimsToken");
        var authorizationHeader = CreateAuthorizationHeader(claimsToken);
        var response = Request<AuthenticationResponseContract, AuthTokenContract?>($"GET:{UriAuthenticationRefresh}", null, authorizationHeader);
        return TokenParser.ParseClaimsToken(response.ClaimsToken);
    }

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken)
    {
        // Passed to Request as extraTimeout, on top of whatever timeout the fetcher applies.
        var timeout = 5;
        try
        {
            var authorizationHeader = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
            var result = Request<AuthorizationResponseContract, AuthTokenContract?>($"GET:{UriAuthorization}", null, authorizationHeader, timeout);
            return TokenParser.ParseAuthorizationData(result);
        }
        catch (ArgumentNullException)
        {
            Log.Error("System.Text.Json claims there is a null key. " + deviceClaimsToken);
            throw;
        }
    }

    /// <summary>
    /// Sent without an Authorization header; the provider's login contract is the only
    /// identification.
    /// </summary>
    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
    {
        Log.Trace("[InitializeOnBoardingOtpSeed]");

        var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);

        var result =
            Request<OtpInitializationResponseContract, LoginContract>($"POST:{UriInitializeOnBoardingOtpSeed}", authenticationContract);

        return result.ToSeed();
    }

    /// <summary>
    /// Adds the OTP and the RADIUS state to the provider's authentication contract. A header is
    /// attached only when claimsToken is non-null, and extraTimeout flows through to the fetcher.
    /// </summary>
    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
    {
        Log.Trace("[OnBoardWithOtp]");

        var authenticationContract = provider.CreateAuthenticationContract(deviceInfo);
        authenticationContract.Otp = new Contracts.OnBoardingOtp
        {
            Otp = otp,
            State = onBoardingRadiusState
        };

        AuthorizationHeader? authorizationHeader = null;
        if (claimsToken != null)
        {
            authorizationHeader = CreateAuthorizationHeader(claimsToken);
        }
        return RequestAuthenticationResponse(authenticationContract, authorizationHeader, UriOnBoardingOtpAuthentication, extraTimeout);
    }

    public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
    {
        Log.Debug($"'{info}'");

        var authorizationHeader = CreateAuthorizationHeader(claimsToken);

        // Uses RadiusOtpContract only when State is non-null and non-empty. For example, State ""
        // or null sends a plain OtpContract without a state.
        OtpContract otpContract = info.State is {Length: > 0} state ? new RadiusOtpContract
        {
            ClaimSuffix = info.RemedyProperties.ClaimSuffix,
            Otp = info.Otp,
            ProviderId = info.RemedyProperties.ProviderId,
            State = state
        } : new OtpContract
        {
            ClaimSuffix = info.RemedyProperties.ClaimSuffix,
            Otp = info.Otp,
            ProviderId = info.RemedyProperties.ProviderId,
        };
        // Only the claims token is returned; the rest of the AuthenticationData, including the
        // filtered script data, is discarded.
        var result = RequestAuthenticationResponse(otpContract, authorizationHeader, UriOtpAuthentication, info.Timeout);
        return result.ClaimsToken;
    }

    public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
    {
        Log.Debug($"'{info}'");

        var authorizationHeader = CreateAuthorizationHeader(claimsToken);

        var enterPasswordContract = new EnterPasswordContract
        {
            ClaimSuffix = info.RemedyProperties.ClaimSuffix,
            SamlResponse = info.SamlToken,
            IdToken = info.IdToken,
            SignedData = info.SignedData,
            Password = info.Password,
            ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null,
        };

        var result = RequestAuthenticationResponse(enterPasswordContract, authorizationHeader, UriEnterPassword);

        return result.ClaimsToken;
    }

    /// <summary>
    /// Posts the public key for signing and returns the certificate string. The null-conditional
    /// also yields null if Request returns null.
    /// </summary>
    public string? SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
    {
        var authorizationHeader = CreateAuthorizationHeader(claimsToken);

        var publicKeyContract = new PublicKeyContract
        {
            PublicKey = publicKey
        };

        var result = Request<CertificateContract, PublicKeyContract>($"POST:{UriSignCertificate}", publicKeyContract, authorizationHeader);

        return result?.Certificate;
    }

    /// <summary>
    /// Sent without an Authorization header.
    /// </summary>
    public string? GetCaCertificate()
    {
        Log.Debug("Retrieve CaCertificate");

        var result = Request<CertificateContract, object>($"GET:{UriCaCertificate}", null);

        return result?.Certificate;
    }

    /// <summary>
    /// Unlike GetCaCertificate, this request is authenticated with the claims token.
    /// </summary>
    public string? GetNextCaCertificate(ClaimsToken claimsToken)
    {
        Log.Debug("Retrieve next CaCertificate");

        var authorizationHeader = CreateAuthorizationHeader(claimsToken);
        var result = Request<CertificateContract, object?>($"GET:{UriNextCaCertificate}", null, authorizationHeader);

        return result?.Certificate;
    }

    /// <summary>
    /// The name is escaped into a single path segment. Only HttpNotFoundException maps to null;
    /// other failures propagate.
    /// </summary>
    public ProviderNameObject? GetProviderByName(string name)
    {
        try
        {
            return Request<ProviderNameObject, object?>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null);
        }
        catch (HttpNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null on HttpNotFoundException or IOException, so transport I/O errors also read as
    /// "not found" to the caller.
    /// </summary>
    public ProviderNameObject? GetProviderById(Guid id)
    {
        try
        {
            return Request<ProviderNameObject, object?>($"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}", null);
        }
        catch (Exception ex) when (ex is HttpNotFoundException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Repeats the name parameter once per script, each UrlEncoded. For example, ["a b", "c"] gives
    /// "?name=a+b&amp;name=c", and an empty sequence gives "?name=".
    /// </summary>
    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
    {
        Log.Debug("Downloading scripts");

        var authorizationHeader = CreateAuthorizationHeader(claimsToken);

        var result = Request<DeviceScriptFilesContract, object>($"GET:{UriDeviceScriptsDownload}?name=" + string.Join("&name=", scriptsToDownload.Select(System.Net.WebUtility.UrlEncode)), null, authorizationHeader);

        return result.Data;
    }

    /// <summary>
    /// Calls _fetcher.Upload directly instead of going through Request, so an
    /// HttpNotAcceptableException here is not turned into
    /// ControllerApiVersionIncompatibleException.
    /// </summary>
    public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string controllerHostname)
    {
        Log.Debug("Uploading logs");

        var authorizationHeader = CreateAuthorizationHeader(claimsToken);
        var uri = string.Format(UriUploadLogs, id, controllerHostname);
        _fetcher.Upload(uri, filePath, authorizationHeader);
    }

    /// <summary>
    /// POSTs with no body and discards the response; failures surface only as exceptions.
    /// </summary>
    public void Logout(ClaimsToken claimsToken)
    {
        var authorizationHeader = CreateAuthorizationHeader(claimsToken);
        Request<object?, object>($"POST:{UriLogout}", null, authorizationHeader);
    }
}
