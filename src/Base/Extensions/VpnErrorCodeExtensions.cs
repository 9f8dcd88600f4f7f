using Shared.Vpn;

namespace Shared.Base.Extensions
{
    public static class VpnErrorCodeExtensions
    {
        /// <summary>
        /// True when the gateway refused the client's VPN certificate, which a new one can mend.
        /// </summary>
        public static bool IsBadClientCertificate(this VpnErrorCode code)
        {
            return code == VpnErrorCode.BadClientCertificate;
        }
    }
}
