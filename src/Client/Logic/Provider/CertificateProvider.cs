/*
 * Holds the CA certificate and the device VPN certificate in memory, and raises an event whenever
 * either one is assigned, including when it is cleared to null. CA retrieval uses the per-host
 * copy in secure storage first and asks the fetcher only when storage has none, unless
 * storage-only mode is requested, in which case it throws. The VPN certificate is also read from
 * storage unless a forced update is pending. Otherwise a new key pair is generated, its public key
 * is signed through the fetcher, and the combined certificate is stored under the given storage
 * name. The token provider supplies the distinguished name used in logs and in storage names.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    private readonly ISecureStorage _secureStorage;
    private readonly ISslProvider _sslProvider;
    public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated OnCaCertificateUpdated;

    private string _caCertificate;
    private string _vpnCertificate;

    private ITokenProvider _tokenProvider;

    /// <summary>
    /// The setter raises OnCaCertificateUpdated on every assignment, even when the value has not
    /// changed.
    /// </summary>
    public string CaCertificate
    {
        get => _caCertificate;
        set
        {
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// When this is VpnCert, RetrieveVpnCertificate ignores the stored certificate and regenerates
    /// it. The value is reset to NoUpdate only after signing succeeds, so a failed attempt is
    /// retried on the next call.
    /// </summary>
    public CertificationForceUpdate CertificationForceUpdate { get; set; }

    public string VpnCertificate
    {
        get => _vpnCertificate;
        // The setter is private, so VpnCertificate only changes inside this class, and each change
        // raises OnVpnCertificateUpdated.
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Builds its own SslProvider for key generation and certificate assembly.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider)
        : this(secureStorage, tokenProvider, new SslProvider())
    {
    }

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        _secureStorage = secureStorage;
        _tokenProvider = tokenProvider;
        _sslProvider = sslProvider;
    }

    /// <summary>
    /// Returns null when the certificate came from storage and the fetched value when it came from
    /// the controller, so a non-null result tells the caller that a download happened. In both
    /// cases CaCertificate is set and its event fires. The flag is also passed on to the storage
    /// lookup.
    /// </summary>
    public string RetrieveCaCertificate(ControllerUrl controllerUrl,
                                        ICaCertificateFetcher fetcher,
                                        ISecureStorage storage,
                                        bool throwIfNotStoredInSystem = false)
    {
        var caCertFromStore = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
        if (!string.IsNullOrEmpty(caCertFromStore))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
            CaCertificate = caCertFromStore;
            return null;
        }

        // In storage-only mode, a null or empty stored value throws CertificateInvalidException
        // instead of contacting the controller.
        if (throwIfNotStoredInSystem)
        {
            Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(false);
        }

        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        CaCertificate = fetcher.GetCaCertificate(controllerUrl);
        return CaCertificate;
    }

    /// <summary>
    /// Stores the controller's next CA certificate under the host in the injected storage and
    /// leaves CaCertificate unchanged. An HTTP not-found response means no next certificate exists
    /// and is only logged; any other exception propagates.
    /// </summary>
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl,
                                          ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info("Checking next CA certificate.");
            var nextCaCertificate = fetcher.GetNextCaCertificate();
            Log.Info("Received a next CA certificate. Storing it.");
            _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCertificate);
        }
        catch (HttpNotFoundException)
        {
            Log.Info("No next CA certificate in the system.");
        }
    }

    /// <summary>
    /// Clears only the in-memory VPN certificate and raises its event. The stored copy is deleted
    /// separately by RemoveClientCertificate.
    /// </summary>
    public void CleanLoginTokens()
    {
        VpnCertificate = null;
    }

    #region EntitlementToken

    /// <summary>
    /// Returns an empty SpaConfig when the site has no SPA key. If the key name is missing, the
    /// site id is used as the name.
    /// </summary>
    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        var spa = new SpaConfig();
        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            spa.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            spa.Key = entitlementToken.SiteInfo.SpaKey;
        }

        return spa;
    }

    #endregion

    // Fetches the device certificate from secure storage or generates a
    // new one and asks the controller to sign it.
    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher,
                                       ISecureStorage storage,
                                       string storageName)
    {
        // ClaimsToken is dereferenced without a null check, so a claims token must be present
        // before this runs.
        var distinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;

        var storedClientCertificate = storage.FetchClientCertificate(storageName);
        // A null or empty stored certificate, or a pending VpnCert force update, leads to
        // generating a new one.
        if (!string.IsNullOrEmpty(storedClientCertificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = storedClientCertificate;
            Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
            return true;
        }

        // The log message depends on the in-memory certificate, not on the stored one.
        Log.Info(VpnCertificate == null
                     ? $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair."
                     : $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair.");
        var keyPair = _sslProvider.GenerateKeyPair();
        Log.Info(
            "A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        // On failure, the previously stored value is kept even if it is null or empty, and the
        // force-update flag stays set.
        if (!SignVpnCertificate(keyPair.PublicKey, out var vpnCertificate, fetcher))
        {
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            VpnCertificate = storedClientCertificate; // use what we have, even if it is an empty string or expired
            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(vpnCertificate);


        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        Log.Info($"VPN certificate retrieved for {distinguishedName}.");
        // The final certificate combines the generated key pair with the controller's signed
        // result. It is written to the injected storage, while the lookup above reads from the
        // storage passed in.
        VpnCertificate = _sslProvider.CreateCertificate(keyPair, vpnCertificate);
        _secureStorage.StoreClientCertificate(storageName, VpnCertificate);
        return true;
    }

    /// <summary>
    /// Only a null result counts as failure; any other string, including an empty one, counts as
    /// success.
    /// </summary>
    private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
        return vpnCertificate != null;
    }

    /// <summary>
    /// Does nothing without a claims token. The storage name combines the controller URL and the
    /// distinguished name.
    /// </summary>
    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        if (_tokenProvider.ClaimsToken == null)
            return;
        var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
        _secureStorage.RemoveClientCertificate(storageName);
    }
}
