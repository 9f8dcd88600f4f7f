/*
 * Which certificate must be renewed: none, the VPN certificate or the next CA certificate.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert
}
