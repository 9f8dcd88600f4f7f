using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Makes the VPN credential: an RSA key pair whose signing request goes to the controller, and the
/// signed certificate joined with its private key (PEM, certificate first) for the VPN device.
/// </summary>
public class SslProvider : ISslProvider
{
    public KeyPair GenerateKeyPair()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=vpn-client", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new KeyPair(request.CreateSigningRequestPem(), rsa.ExportPkcs8PrivateKeyPem());
    }

    public string CreateCertificate(KeyPair keyPair, string signedCertificatePem)
    {
        using var certificate = X509Certificate2.CreateFromPem(signedCertificatePem, keyPair.PrivateKey);
        return certificate.ExportCertificatePem() + "\n" + keyPair.PrivateKey;
    }
}
