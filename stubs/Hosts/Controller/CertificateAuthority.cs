// Stand-in for the controller's certificate authority: a CA made at start that issues the
// controller's TLS certificate, signs the clients' certificate requests and signs the tokens.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Tokens;
using Shared.Cryptography;

namespace Hosts.Controller;

public sealed class CertificateAuthority : IDisposable
{
    private readonly RSA _key = RSA.Create(2048);

    public X509Certificate2 Certificate { get; }
    public string Pem => Certificate.ExportCertificatePem();
    public string Fingerprint => Pem.GetSha256ThumbprintLower();

    public CertificateAuthority(string name)
    {
        var request = new CertificateRequest($"CN={name}", _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    /// <summary>A TLS server certificate for 127.0.0.1 and localhost, with its private key.</summary>
    public X509Certificate2 IssueServerCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using var certificate = Issue(request).CopyWithPrivateKey(key);
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }

    /// <summary>Signs the public key of a certificate request (PEM) for the given subject.</summary>
    public string SignRequest(string requestPem, string subject)
    {
        var received = CertificateRequest.LoadSigningRequestPem(requestPem, HashAlgorithmName.SHA256);
        var request = new CertificateRequest(new X500DistinguishedName(subject), received.PublicKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
        using var certificate = Issue(request);
        return certificate.ExportCertificatePem();
    }

    private X509Certificate2 Issue(CertificateRequest request) =>
        request.Create(Certificate, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(12));

    public string CreateJwt(object payload)
    {
        var signed = TokenParser.Base64UrlEncode(Encoding.UTF8.GetBytes("{\"alg\":\"RS256\",\"typ\":\"JWT\"}")) + "." +
                     TokenParser.Base64UrlEncode(Encoding.UTF8.GetBytes(Shared.Utility.Json.Serializer.ToJson(payload)));
        return signed + "." + TokenParser.Base64UrlEncode(_key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    public bool Verify(string jwt)
    {
        var parts = jwt.Split('.');
        return parts.Length == 3 && _key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
            TokenParser.Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    public void Dispose()
    {
        Certificate.Dispose();
        _key.Dispose();
    }
}
