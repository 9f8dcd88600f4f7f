/*
 * Contracts for obtaining and holding the controller CA certificate, the next CA certificate and
 * the client's VPN certificate. The provider calls the fetchers to get these from the controller.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void VpnCertificateInfoUpdated();
public delegate void CaCertificateInfoUpdated();

public interface ICertificateProvider
{
    string CaCertificate { get; set; }
    string VpnCertificate { get; }
    CertificationForceUpdate CertificationForceUpdate { get; set; }
    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem = false);
    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);
    void CleanLoginTokens();
    SpaConfig GetSpa(EntitlementToken entitlementToken);
    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);
    void RemoveClientCertificate(ControllerUrl controllerUrl);
}

public interface ICaCertificateFetcher
{
    string GetCaCertificate(ControllerUrl controllerUrl);
    string? GetNextCaCertificate();
}

public interface IVpnCertificateFetcher
{
    /// <summary>
    /// Takes the RSA public key and returns the signed certificate, or null.
    /// </summary>
    string? SignVpnCertificate(string rsaPublicKey);
}
