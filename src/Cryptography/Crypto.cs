using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Cryptography
{
    public static class Crypto
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 text.
        /// </summary>
        public static string ComputeSha256Hash(string text)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the DER form of a PEM certificate.
        /// </summary>
        public static string GetSha256ThumbprintLower(this string pem)
        {
            using var certificate = X509Certificate2.CreateFromPem(pem);
            return Convert.ToHexStringLower(certificate.GetCertHash(HashAlgorithmName.SHA256));
        }
    }
}
