/*
 * Tests the client's controller login stack directly against the shared ControllerHost, without
 * the program or a UI. Each test makes its own ClientStack. FirstContact initializes the client
 * with the host's CA fingerprint and the "local" provider, and LoginAsync then logs in with a
 * username and password. The tests check the resulting tokens and VPN certificate, the device
 * claims and scripts the host receives, refused logins and contacts, the on-boarding OTP flow, and
 * log upload and logout.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Hosts.Controller;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Xunit;

namespace Shared.Tests.Controller;

public class ControllerLoginTests : IClassFixture<ControllerFixture>
{
    /// <summary>
    /// The text shown for a wrong password; the refused-login theory expects exactly this string
    /// for alice.
    /// </summary>
    private static readonly AuthenticationDisplayMessages Messages = new("Wrong username or password.");
    private readonly ControllerFixture _fixture;

    public ControllerLoginTests(ControllerFixture fixture)
    {
        _fixture = fixture;
    }

    private CredentialProvider FirstContact(ClientStack client)
    {
        // The out values give the chosen provider, the CA certificate received and the fingerprint
        // it matched.
        client.LoginApi.InitializeController(_fixture.Url, _fixture.Host.CaFingerprint, "local", null,
            out var provider, out var newCertificate, out var matchedFingerprint);
        Assert.Equal(_fixture.Host.CaPem, newCertificate);
        Assert.Equal(_fixture.Host.CaFingerprint, matchedFingerprint);
        // "local" is a Credentials provider in the host's config, so a CredentialProvider must
        // come back.
        return Assert.IsType<CredentialProvider>(provider);
    }

    private async Task<LoginData> LoginAsync(ClientStack client, string username, string password)
    {
        var provider = FirstContact(client);
        provider.Credentials.Username = username;
        provider.Credentials.Password = password;
        var loginData = new LoginData(provider, _fixture.Url);
        // A refused login throws from here, so the login data is returned only after success.
        await client.LoginApi.LoginAsync(loginData, Messages);
        return loginData;
    }

    [Fact]
    public async Task CredentialsLoginGetsClaimsEntitlementsAndVpnCertificate()
    {
        using var client = _fixture.CreateClient();
        await LoginAsync(client, "alice", "alice-pw");

        Assert.Equal("alice", client.Tokens.ClaimsToken!.Info.Username);
        var site = Assert.Single(client.Tokens.AuthorizationData!.Tokens).SiteInfo;
        Assert.Equal(("site-a", "gw-1"), (site.Name, site.Gateways.Single().Name));

        // The VPN PEM holds both the certificate and its key, so it is passed as both arguments.
        using var vpnCertificate = X509Certificate2.CreateFromPem(client.CertificateProvider.VpnCertificate, client.CertificateProvider.VpnCertificate);
        // The subject comes from alice's DistinguishedName, formatted with a space after the
        // comma.
        Assert.Equal("CN=alice, O=Test", vpnCertificate.Subject);
        Assert.True(vpnCertificate.HasPrivateKey);
        using var ca = X509Certificate2.CreateFromPem(_fixture.Host.CaPem);
        // Trusts only the host's CA and skips revocation, so the chain builds only if that CA
        // issued the certificate.
        using var chain = new X509Chain { ChainPolicy = { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck } };
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        Assert.True(chain.Build(vpnCertificate));
    }

    [Fact]
    public async Task DeviceClaimsGoWithAuthorizationAndUnverifiedScriptsAreDropped()
    {
        using var client = _fixture.CreateClient();
        await LoginAsync(client, "alice", "alice-pw");

        // The host keeps the last device claims it received for each user.
        var claims = _fixture.Host.DeviceClaims["alice"];
        Assert.True(claims.GetProperty("fixtureFile").GetBoolean());
        Assert.Equal("all", claims.GetProperty("platform").GetString());
        // The stand-in cannot sign the verified DNS names with the published keys.
        Assert.False(claims.TryGetProperty("scriptResult", out _));
        // No script download was requested during the login.
        Assert.DoesNotContain(_fixture.Host.Requests, request => request.Contains("/device-scripts/download"));
    }

    [Fact]
    public async Task DeviceScriptsAreFetchedCheckedRunAndTheirResultSent()
    {
        using var client = _fixture.CreateClient();
        await LoginAsync(client, "alice", "alice-pw");
        // Lowercase hex SHA-256 of the text's UTF-8 bytes.
        string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
        // check's checksum matches the host's script content; forged's is taken over different
        // text, so the downloaded forged script fails the check.
        var checksums = new List<DeviceScriptChecksumContract>
        {
            new() { Name = "check", Filename = "check.sh", ChecksumSha256 = Sha256("echo ok") },
            new() { Name = "forged", Filename = "forged.sh", ChecksumSha256 = Sha256("echo expected") },
        };
        var claims = new List<OnDemandClaimContract>
        {
            new() { Command = "runScript", Name = "checkResult", Args = { "check" } },
            new() { Command = "runScript", Name = "forgedResult", Args = { "forged" } },
        };
        // A separate fetcher trusts the host's CA and downloads scripts with alice's claims token.
        using var fetcher = new ControllerFetcher(RestFetcherFactory.Create(_fixture.Host.Url, _fixture.Host.CaPem, () => null, 5), _fixture.Host.Url.Host);

        await client.Api.RunDeviceClaimsUpdateAsync(claims, checksums, names => fetcher.DownloadScripts(client.Tokens.ClaimsToken!, names));
        // The claims are read from the host after this call.
        client.Api.UpdateEntitlementTokens();

        var sent = _fixture.Host.DeviceClaims["alice"];
        // echo adds a line break, hence the Trim.
        Assert.Equal("ok", sent.GetProperty("checkResult").GetString()!.Trim());
        // The script that failed its checksum gives a JSON null result.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, sent.GetProperty("forgedResult").ValueKind);
    }

    [Theory]
    [InlineData("alice", "not-the-password", "Wrong username or password.")]
    [InlineData("carol", "carol-pw", DisplayMessages.NoEntitlementToken)]
    public async Task RefusedLoginGivesItsMessageAndLeavesNoTokens(string username, string password, string message)
    {
        using var client = _fixture.CreateClient();
        // Both a wrong password and a user without sites fail with an ErrorMessageException
        // carrying the expected text.
        var error = await Assert.ThrowsAsync<ErrorMessageException>(() => LoginAsync(client, username, password));

        Assert.Equal(message, error.ErrorMessage.Message);
        // A refused login leaves neither token set.
        Assert.Null(client.Tokens.ClaimsToken);
        Assert.Null(client.Tokens.AuthorizationData);
    }

    [Fact]
    public void WrongFingerprintOrStoredCaOrProviderIsRefused()
    {
        using var client = _fixture.CreateClient();
        var fingerprint = _fixture.Host.CaFingerprint;
        // The reversed string keeps the fingerprint's length and characters but not their order.
        var wrong = string.Concat(fingerprint.Reverse());
        var refused = Assert.Throws<ErrorMessageException>(() => client.LoginApi.InitializeController(_fixture.Url, wrong, "local", null, out _, out _, out _));
        Assert.Equal(DisplayMessages.InvalidCertificateError, refused.Message);

        // The right fingerprint with an unknown provider name is refused for the provider instead.
        refused = Assert.Throws<ErrorMessageException>(() => client.LoginApi.InitializeController(_fixture.Url, fingerprint, "nobody", null, out _, out _, out _));
        Assert.Equal(DisplayMessages.InvalidIdentityProvider, refused.Message);

        using var otherCa = new CertificateAuthority("Other CA");
        // A different CA stored for the host makes even the right fingerprint and provider fail.
        client.Storage.StoreCaCertificate(_fixture.Url.Url.Host, otherCa.Pem);
        refused = Assert.Throws<ErrorMessageException>(() => client.LoginApi.InitializeController(_fixture.Url, fingerprint, "local", null, out _, out _, out _));
        Assert.Equal(DisplayMessages.InvalidCertificateError, refused.Message);
        // None of the refused attempts left the API initialized.
        Assert.False(client.Api.IsInitialized);
    }

    [Fact]
    public async Task OnBoardingOtpIsAskedForAndOnlyTheUncancelledCodeLogsIn()
    {
        using var client = _fixture.CreateClient();
        var provider = FirstContact(client);
        provider.Credentials.Username = "bob";
        provider.Credentials.Password = "bob-pw";
        var loginData = new LoginData(provider, _fixture.Url);
        // The first login with bob's password stops with an exception naming the user whose code
        // is needed.
        var otpRequired = await Assert.ThrowsAsync<OnBoardingOtpException>(() => client.LoginApi.LoginAsync(loginData, Messages));
        Assert.Equal("bob", otpRequired.Username);

        // The seed comes from the client and holds bob's secret.
        loginData.OnBoardingOtpSeed = client.LoginApi.InitializeOnBoardingOtpSeed();
        Assert.Equal(ControllerFixture.BobSecret, Assert.IsType<SecretOtp>(loginData.OnBoardingOtpSeed).Secret);

        var code = ControllerHost.Totp(ControllerFixture.BobSecret, DateTime.UtcNow);
        // The callback returns true, which cancels this attempt, so no claims token is set.
        await client.LoginApi.LoginWithOnBoardingOtpAsync(loginData, code, () => true);
        Assert.Null(client.Tokens.ClaimsToken);

        // The same code, with the attempt no longer cancelled, logs bob in and gives a VPN
        // certificate.
        await client.LoginApi.LoginWithOnBoardingOtpAsync(loginData, code, () => false);
        Assert.Equal("bob", client.Tokens.ClaimsToken!.Info.Username);
        Assert.NotNull(client.CertificateProvider.VpnCertificate);
    }

    [Fact]
    public async Task LogsUploadAndLogoutReachTheController()
    {
        using var client = _fixture.CreateClient();
        await LoginAsync(client, "alice", "alice-pw");
        var zip = Path.Combine(client.Folder, "logs.zip");
        // A 1234-byte file of zeros is the archive to upload.
        File.WriteAllBytes(zip, new byte[1234]);

        client.Api.UploadLogs("request-7", "laptop", zip);
        // The host records the request id, device name and size of each upload.
        Assert.Contains(("request-7", "laptop", 1234L), _fixture.Host.UploadedLogs);
        // The archive is deleted once it has been sent.
        Assert.False(File.Exists(zip));

        client.Api.Logout();
        // After logout the host refuses a claims token refresh as unauthorized.
        Assert.Throws<HttpUnauthorizedException>(() => client.Api.RefreshClaimsToken());
    }
}
