// Part of the stand-in for the native TLS shim (see SslWrapper): the error numbers that the shim and
// the VPN driver report for a tunnel. It lives beside the shim because its connect call hands it back.
namespace Shared.Vpn;

public enum VpnErrorCode
{
    None = 0,
    ConnectionFailed = 1,
    ConnectionTimeout = 2,
    NotSupported = 3,
    BadClientCertificate = 4,
    BadServerCertificate = 5,
    BadCACertificate = 6,
    ServerNameError = 7,
    CrlMissing = 8,
    CrlCertRevoked = 9
}
