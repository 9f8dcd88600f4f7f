/*
 * Checks JWT parsing against a signing key. A token signed by one test CA reads into the DNS names
 * contract with that CA's public key, and fails verification with another CA's key. Malformed
 * input fails as a format error rather than a signature failure.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Hosts.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests.Controller;

public class TokenParserTests
{
    [Fact]
    public void SignedTokenIsReadOnlyWithItsKeyAndMalformedTokensAreFormatErrors()
    {
        using var signer = new CertificateAuthority("Signer");
        using var other = new CertificateAuthority("Other");
        var expiration = DateTimeOffset.UtcNow.AddDays(2).ToUnixTimeSeconds();
        // The exp claim is Unix seconds two days ahead, so the token is not expired when parsed,
        // and its value must come back as the contract's UTC expiration.
        var jwt = signer.CreateJwt(new Dictionary<string, object> { ["exp"] = expiration, ["Names"] = new[] { "controller.test" } });
        // Each key is the CA certificate's RSA public key exported as PEM SubjectPublicKeyInfo.
        string KeyOf(CertificateAuthority ca) => ca.Certificate.GetRSAPublicKey()!.ExportSubjectPublicKeyInfoPem();

        var names = TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, KeyOf(signer));
        Assert.Equal(new[] { "controller.test" }, names.Names);
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(expiration).UtcDateTime, names.Expiration);

        Assert.Throws<CryptographicException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>(jwt, KeyOf(other)));
        // Two segments instead of three, and a payload segment with characters outside base64, are
        // both expected as FormatException.
        Assert.Throws<FormatException>(() => TokenParser.ParseJwt<VerifiedDnsNamesContract>("only.two", KeyOf(signer)));
        Assert.Throws<FormatException>(() => TokenParser.ParseClaimsToken("e30.not-base64!.x"));
    }
}
