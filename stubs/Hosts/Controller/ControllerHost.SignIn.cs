// Part of the controller stand-in: sign-in through the identity provider stand-in (SAML and OIDC),
// with a user certificate that the controller's CA issued (and the users' certificate files it
// writes), the push and FIDO2 second factors, and the answers to a gateway's remedies.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Hosts.IdentityProvider;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Hosts.Controller;

public sealed partial class ControllerHost
{
    private readonly ConcurrentDictionary<string, string> _fido2Challenges = new();
    private readonly ConcurrentDictionary<string, byte[]> _fido2Keys = new();

    /// <summary>The identity provider that SAML and OIDC sign-ins go through.</summary>
    public IdentityProviderHost? IdentityProvider { get; set; }

    /// <summary>A user certificate for certificate login: the request (PEM) signed for the user.</summary>
    public string IssueUserCertificate(string requestPem, string username) =>
        _ca.SignRequest(requestPem, _config.Users.Find(user => user.Username == username)?.DistinguishedName ?? $"CN={username}");

    /// <summary>A user certificate with its new key, as a PKCS#12 file protected by the PIN (none when null).</summary>
    public void WriteUserCertificate(string username, string path, string? pin)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={username}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = X509Certificate2.CreateFromPem(IssueUserCertificate(request.CreateSigningRequestPem(), username));
        using var withKey = certificate.CopyWithPrivateKey(key);
        File.WriteAllBytes(path, withKey.Export(X509ContentType.Pkcs12, pin));
    }

    /// <summary>The provider as the client sees it: the sign-in addresses are the identity provider's.</summary>
    private ProviderNameObject WithSignInUrls(ProviderNameObject provider)
    {
        if (IdentityProvider == null || provider.Type?.ToLowerInvariant() is not ("saml" or "oidc"))
        {
            return provider;
        }

        return new ProviderNameObject
        {
            Id = provider.Id, Name = provider.Name, Type = provider.Type, RedirectUrl = IdentityProvider.SamlSsoUrl,
            AuthorizationUrl = IdentityProvider.OidcIssuer + "/authorize", TokenUrl = IdentityProvider.OidcIssuer + "/token",
            ClientId = IdentityProviderHost.ClientId, Scope = "openid profile offline_access"
        };
    }

    private string? SignedInUsername(ProviderNameObject provider, LoginContract login) => provider.Type?.ToLowerInvariant() switch
    {
        "saml" => IdentityProvider?.SignedInUser(login.SamlResponse, "saml"),
        "oidc" => login.IdToken != null
            ? IdentityProvider?.SignedInUser(login.IdToken, IdentityProviderHost.ClientId)
            : IdentityProvider?.RefreshTokenUser(login.RefreshToken),
        "certificate" => CertificateUsername(login.SignedData),
        _ => _config.Users.Find(user => user.Username == login.Username && user.Password == login.Password)?.Username
    };

    /// <summary>
    /// The user of a certificate issued by this CA whose key signed "time|controller host" in the
    /// last five minutes.
    /// </summary>
    private string? CertificateUsername(SignedData? signed)
    {
        if (signed?.Certificate == null || signed.Data?.Split('|') is not [var time, var host] || host != Url.Host ||
            !long.TryParse(time, out var seconds) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300)
        {
            return null;
        }

        using var certificate = X509Certificate2.CreateFromPem(signed.Certificate);
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_ca.Certificate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        using var key = certificate.GetRSAPublicKey();
        if (!chain.Build(certificate) || key == null || !key.VerifyData(Encoding.UTF8.GetBytes(signed.Data),
                Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            return null;
        }

        return _config.Users.Find(user => user.DistinguishedName == certificate.Subject ||
                                          certificate.GetNameInfo(X509NameType.SimpleName, false) == user.Username)?.Username;
    }

    /// <summary>
    /// The user that the answer to a remedy proves, checked as the login of its kind is: a sign-in
    /// at the identity provider, a signature with a user certificate, the password. A reason (a
    /// claim whose suffix starts with "reason") is any text.
    /// </summary>
    private string? AnsweredBy(EnterPasswordContract answer, ControllerConfig.User user) => answer switch
    {
        { SamlResponse: { } saml } => IdentityProvider?.SignedInUser(saml, "saml"),
        { IdToken: { } idToken } => IdentityProvider?.SignedInUser(idToken, IdentityProviderHost.ClientId),
        { SignedData: { } signed } => CertificateUsername(signed),
        { Password.Length: > 0 } when answer.ClaimSuffix?.StartsWith("reason") == true => user.Username,
        _ => answer.Password == user.Password ? user.Username : null
    };

    private static bool HasSecondFactor(ControllerConfig.User user) => user.OtpSecret != null || user.SecondFactor != null;

    private OtpInitializationResponseContract? SecondFactorSeed(ControllerConfig.User user) => user.SecondFactor switch
    {
        "push" => new OtpInitializationResponseContract { Type = "Push", Timeout = 30 },
        "fido2" => new OtpInitializationResponseContract
        {
            Type = "Fido2", Challenge = _fido2Challenges[user.Username] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            IsRegistrationFlow = !_fido2Keys.ContainsKey(user.Username)
        },
        _ => null
    };

    /// <summary>
    /// A push is accepted once the client asks for it (the user approves at once); a FIDO2 answer
    /// must sign the challenge last issued to the user, with the key it registered.
    /// </summary>
    private bool IsSecondFactor(ControllerConfig.User user, string? answer) => user.SecondFactor switch
    {
        "push" => answer == "push",
        "fido2" => IsFido2Answer(user, answer),
        _ => IsOtp(user, answer)
    };

    private bool IsFido2Answer(ControllerConfig.User user, string? answer)
    {
        if (answer == null || !_fido2Challenges.TryRemove(user.Username, out var challenge))
        {
            return false;
        }

        try
        {
            var fields = JsonSerializer.Deserialize<Dictionary<string, string?>>(answer)!;
            var registering = !_fido2Keys.TryGetValue(user.Username, out var publicKey);
            publicKey ??= Convert.FromBase64String(fields["publicKey"]!);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            if (!key.VerifyData(Encoding.UTF8.GetBytes($"{Url.Host}|{challenge}"), Convert.FromBase64String(fields["signature"]!), HashAlgorithmName.SHA256))
            {
                return false;
            }

            if (registering)
            {
                _fido2Keys[user.Username] = publicKey;
            }

            return true;
        }
        catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException or ArgumentNullException or CryptographicException)
        {
            return false;
        }
    }
}
