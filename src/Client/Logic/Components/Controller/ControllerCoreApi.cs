/*
 * Wraps a single controller fetcher and forwards each controller operation to it, so callers deal
 * with tokens and providers rather than connections. Initialize or ReinitializeFetcher must
 * succeed first; until then every forwarding call throws IOException through the Fetcher property.
 * Reinitializing disposes the previous fetcher before building a new one, so at most one is held.
 * A source-address change only resets the current connection and does not rebuild it.
 * GetCaCertificate stands apart and uses a short-lived fetcher that has no pinned CA.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Owns the connection to one controller: a fetcher pinned to its CA, through which every call goes.
/// The connection timeout is in seconds; a new source-address override resets the connection.
/// </summary>
public class ControllerCoreApi
{
    private readonly OverrideSrcIpProvider _overrideSrcIpProvider;
    private readonly int _connectionTimeout;
    /// <summary>
    /// Null until a connect succeeds, and again after CleanUp; IsInitialized and Fetcher both test
    /// it.
    /// </summary>
    private IControllerFetcher? _fetcher;

    public ControllerCoreApi(OverrideSrcIpProvider overrideSrcIpProvider, int connectionTimeout)
    {
        _overrideSrcIpProvider = overrideSrcIpProvider;
        _connectionTimeout = connectionTimeout;
        // The handler stays subscribed even after CleanUp, and while there is no fetcher the reset
        // does nothing.
        _overrideSrcIpProvider.OnOverrideSrcUpdated += ResetConnection;
    }

    public bool IsInitialized => _fetcher != null;
    public ControllerUrl ControllerUrl { get; private set; }

    public void Initialize(ControllerUrl controllerUrl, string caCertificate) => ReinitializeFetcher(controllerUrl, null, caCertificate);

    /// <summary>
    /// Connects with the given CA as the only trust anchor; no CA refuses the controller.
    /// </summary>
    public void ReinitializeFetcher(ControllerUrl controllerUrl, int? apiVersion, string caCertificate)
    {
        // The URL is recorded even when the steps below throw, so the Fetcher error message names
        // the controller that was last attempted.
        ControllerUrl = controllerUrl;
        // The old fetcher is dropped before the CA is checked, so a failed reinitialize leaves the
        // object uninitialized rather than still on the old connection.
        CleanUp();
        if (string.IsNullOrEmpty(caCertificate))
        {
            Log.Warn($"No CA certificate for '{controllerUrl}'.");
            throw new CertificateInvalidException(false);
        }

        // The source address is passed as a delegate that is read when the fetcher needs it, so a
        // later override takes effect without a rebuild; Initialize passes a null apiVersion.
        var fetcher = new ControllerFetcher(RestFetcherFactory.Create(controllerUrl.Url, caCertificate,
            () => _overrideSrcIpProvider.OverrideSrcIp, _connectionTimeout, apiVersion), controllerUrl.Url.Host);
        try
        {
            fetcher.Connect();
        }
        catch
        {
            // A fetcher that failed to connect is disposed and the error rethrown unchanged, so
            // _fetcher only ever holds a connected instance.
            fetcher.Dispose();
            throw;
        }

        _fetcher = fetcher;
    }

    public void ResetConnection() => _fetcher?.ResetConnection();

    public void CleanUp()
    {
        (_fetcher as IDisposable)?.Dispose();
        _fetcher = null;
    }

    /// <summary>
    /// Fetches the CA over a connection that trusts any server; the caller checks its fingerprint.
    /// </summary>
    public string GetCaCertificate(ControllerUrl controllerUrl)
    {
        // This fetcher is separate from _fetcher and is disposed after the single call, so
        // fetching a CA neither needs nor changes an initialized connection.
        using var fetcher = new ControllerFetcher(RestFetcherFactory.Create(controllerUrl.Url, null,
            () => _overrideSrcIpProvider.OverrideSrcIp, _connectionTimeout), controllerUrl.Url.Host);
        return fetcher.GetCaCertificate();
    }

    /// <summary>
    /// Every forwarding member below reads this. Calling any of them before Initialize, after
    /// CleanUp or after a failed reinitialize throws IOException rather than a null reference.
    /// </summary>
    private IControllerFetcher Fetcher =>
        _fetcher ?? throw new IOException($"The connection to the controller '{ControllerUrl}' is not initialized.");

    public ProviderNameObject? GetIdentityProviderByName(string name) => Fetcher.GetProviderByName(name);
    public ProviderNameObject? GetIdentityProviderById(Guid id) => Fetcher.GetProviderById(id);

    public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken? claimsToken, string? onBoardingCookie) =>
        Fetcher.GetClaimsToken(provider, deviceInfo, claimsToken, onBoardingCookie);

    public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken? deviceClaimsToken) => Fetcher.Authorize(claimsToken, deviceClaimsToken);
    public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken) => Fetcher.RefreshClaimsToken(claimsToken);
    public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string? password) => Fetcher.InitializeOtpSeed(claimsToken, providerId, password);
    public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo) => Fetcher.InitializeOnBoardingOtpSeed(provider, deviceInfo);

    public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken? claimsToken, DeviceInfo deviceInfo, string otp, string? radiusState, int extraTimeout) =>
        Fetcher.OnBoardWithOtp(provider, claimsToken, deviceInfo, otp, radiusState, extraTimeout);

    public ClaimsToken? GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info) => Fetcher.GetOtpAuthenticationClaimsToken(claimsToken, info);
    public ClaimsToken? GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info) => Fetcher.GetEnterPasswordClaimsToken(claimsToken, info);
    public string? SignVpnCertificate(ClaimsToken claimsToken, string publicKey) => Fetcher.SignVpnCertificate(claimsToken, publicKey);
    public string? GetNextCaCertificate(ClaimsToken claimsToken) => Fetcher.GetNextCaCertificate(claimsToken);

    public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload) =>
        Fetcher.DownloadScripts(claimsToken, scriptsToDownload);

    public void UploadLogs(ClaimsToken claimsToken, string zipPath, string? id, string? hostname) => Fetcher.UploadLogs(claimsToken, zipPath, id, hostname);
    public void Logout(ClaimsToken claimsToken) => Fetcher.Logout(claimsToken);
}
