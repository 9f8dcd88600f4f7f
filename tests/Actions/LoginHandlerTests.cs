/*
 * Drives each client login handler end to end against the shared ActionsFixture controller. Every
 * test opens a LoginSession for one provider name, starts a login action bound to a freshly built
 * handler, and fills in what a user would type. It then submits and checks the resulting
 * LoginState and the username the session ends with. SubmitAsync hands back the round while it may
 * still be running, so tests that expect an error or a prompt poll with LoginSession.Until and
 * assert the round is unfinished; SubmitAndWaitAsync is used where the login must reach a final
 * state. The tests expect the fixture's users to have the password "<name>-pw".
 */
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Hosts.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Tests.Controller;
using Shared.Utility.Json;
using Xunit;

namespace Shared.Tests.Actions;

/// <summary>
/// IClassFixture makes xUnit share one ActionsFixture instance across all tests of this class, so
/// each test opens its own session and must not leave the shared host stopped.
/// </summary>
public class LoginHandlerTests : IClassFixture<ActionsFixture>
{
    private readonly ActionsFixture _fixture;

    public LoginHandlerTests(ActionsFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task CredentialsLoginShowsAWrongPasswordUntilRemovedThenLogsIn()
    {
        using var session = new LoginSession(_fixture, "local");
        var action = session.Start<CredentialsLoginAction>(new ConnectCredentialsLoginHandler(session.ActionCenter,
            session.Client.LoginApi, session.LoginData, session.AppSettings, session.Client.Storage));
        action.Username = "alice";
        action.Password = new SecureBytes("wrong");

        // A wrong password leaves the round unfinished: the handler puts the error on the action
        // and waits for another submit of the same action instead of ending the login.
        var round = await session.SubmitAsync(action);
        await LoginSession.Until(() => action.ErrorMessage != null);
        Assert.False(round.IsCompleted);
        Assert.Equal(DisplayMessages.InvalidPassword, action.ErrorMessage.Message);
        // Clearing the error before the second submit shows that RemoveErrorMessage resets the
        // action so the retry starts without the old message.
        action.RemoveErrorMessage();
        Assert.Null(action.ErrorMessage);

        action.Password = new SecureBytes("alice-pw");
        Assert.Equal(LoginState.LoggingIn, await session.SubmitAndWaitAsync(action));
        Assert.Equal("alice", session.Username);
        // A successful login must leave no consumer action pending in the ActionCenter.
        Assert.Empty(session.ActionCenter.GetPendingConsumerActions());
    }

    [Theory]
    [InlineData("saml")]
    [InlineData("oidc")]
    public async Task ExternalSignInGoesThroughTheBrowserLink(string providerName)
    {
        using var session = new LoginSession(_fixture, providerName);
        string link = null;
        // Both providers deliver their sign-in link through OnSendSamlLink, so the same hook
        // captures the OIDC link too.
        session.ActionCenter.OnSendSamlLink += (url, _) => link = url;
        // A local function, so the OIDC branch can build a second, fresh handler for the silent
        // re-login below.
        ILoginHandler Handler() => providerName == "saml"
            ? new ConnectSamlLoginHandler(session.ActionCenter, session.Client.LoginApi, session.LoginData, session.AppSettings, session.ProviderHandlers)
            : new ConnectOidcLoginHandler(session.ActionCenter, session.Client.LoginApi, session.LoginData, session.AppSettings, session.Client.Storage, session.ProviderHandlers);
        var action = session.Start<ExternalLoginAction>(Handler());

        var round = await session.SubmitAsync(action);
        await LoginSession.Until(() => link != null);
        Assert.True(action.LoginInProgress);
        // The link must point at the fixture's identity provider, which is what the HttpClient
        // below then follows.
        Assert.StartsWith(_fixture.IdentityProvider.Url, link);

        // The browser signs in at the identity provider, which sends it back to the client.
        using (var browser = new HttpClient())
        {
            (await browser.GetAsync(link)).EnsureSuccessStatusCode();
        }
        // After the browser round trip the round ends in NeedsProcessing, and only ProcessAsync
        // moves it on to LoggingIn; the ten-second limit keeps a stuck round from hanging the
        // test.
        Assert.Equal(LoginState.NeedsProcessing, (await round.WaitAsync(TimeSpan.FromSeconds(10))).LoginState);
        Assert.Equal(LoginState.LoggingIn, (await session.ProcessAsync()).LoginState);
        Assert.Equal("alice", session.Username);

        if (providerName == "oidc")
        {
            // The refresh token kept from the sign-in logs in again without the browser.
            link = null;
            var again = session.Start<ExternalLoginAction>(Handler());
            Assert.Equal(LoginState.LoggingIn, await session.SubmitAndWaitAsync(again));
            Assert.Null(link);
        }
    }

    [Fact]
    public async Task CertificateLoginAsksForThePinAndRefreshesTheList()
    {
        using var session = new LoginSession(_fixture, "certificate");
        var folder = Path.Combine(session.Client.Folder, "certificates");
        Directory.CreateDirectory(folder);
        // Both files carry CN=alice, yet the expected ids are "alice" and "second", matching the
        // file names without extension rather than the subject; the PIN is the PKCS#12 export
        // password.
        WriteUserCertificate(Path.Combine(folder, "alice.p12"), "1234");
        var action = session.Start<CertificateLoginAction>(new ConnectCertificateLoginHandler(session.ActionCenter,
            session.Client.LoginApi, session.LoginData, session.AppSettings, folder));
        action.SetCertificateThumbprint("alice");

        // The first submit without a PIN only brings up the PIN prompt and does not complete the
        // round.
        Assert.False((await session.SubmitAsync(action)).IsCompleted);
        Assert.True(action.ShowPinUi);
        // "0000" is not the export password, so the handler reports CertificateFailed on the
        // action.
        action.Pin = Secure("0000");
        await session.SubmitAsync(action);
        Assert.Equal(DisplayMessages.CertificateFailed, action.ErrorMessage?.Message);

        // Cancelling the PIN hides the PIN prompt again.
        action.SetCancelPin();
        await session.SubmitAsync(action);
        Assert.False(action.ShowPinUi);

        WriteUserCertificate(Path.Combine(folder, "second.p12"), "1234");
        // A file added after the first listing appears only once Refresh is set and the action is
        // submitted again.
        action.Refresh = true;
        await session.SubmitAsync(action);
        Assert.Equal(new[] { "alice", "second" }, action.Certificates.Select(c => c.Id).Order());

        // With the right PIN the still-selected "alice" certificate logs in.
        action.Pin = Secure("1234");
        Assert.Equal(LoginState.LoggingIn, await session.SubmitAndWaitAsync(action));
        Assert.Equal("alice", session.Username);
    }

    [Theory]
    [InlineData("bob")]
    [InlineData("carol")]
    public async Task SecondFactorAtLogin(string username)
    {
        using var session = new LoginSession(_fixture, "local");
        var action = await SecondFactorPromptAsync(session, username);
        // bob is expected to have a TOTP second factor and carol a push one.
        if (username == "bob")
        {
            // An all-zero code is expected to fail with OtpFailed; the retry uses a TOTP computed
            // from BobSecret at the current UTC time.
            action.Otp = "000000";
            await session.SubmitAsync(action);
            await LoginSession.Until(() => action.ErrorMessage != null);
            Assert.Equal(DisplayMessages.OtpFailed, action.ErrorMessage.Message);
            action.Otp = ControllerHost.Totp(ControllerFixture.BobSecret, DateTime.UtcNow);
        }
        else
        {
            // carol's prompt offers push, so submitting without any code is enough to log in.
            Assert.True(action.Push);
        }

        Assert.Equal(LoginState.LoggingIn, await session.SubmitAndWaitAsync(action));
        Assert.Equal(username, session.Username);
    }

    [Fact]
    public async Task Fido2KeyRegistersOnTheFirstDeviceAndSignsTheChallengeOnTheNext()
    {
        // The previous value is saved and restored in finally so later tests see the environment
        // unchanged; the value set here is the same PIN typed below.
        var pin = Environment.GetEnvironmentVariable("FIDO2_PIN");
        Environment.SetEnvironmentVariable("FIDO2_PIN", "4321");
        try
        {
            // Two sessions in sequence for dave: the first is expected to be a registration flow
            // and the second a signing flow with the now registered key, so the loop order
            // matters.
            foreach (var registration in new[] { true, false })
            {
                using var session = new LoginSession(_fixture, "local");
                var action = await SecondFactorPromptAsync(session, "dave");
                Assert.True(action.FIDO2);
                Assert.Equal(registration, Assert.IsType<FIDO2Otp>(session.LoginData.OnBoardingOtpSeed).IsRegistrationFlow);
                await session.SubmitAsync(action);
                // The first submit only asks for the FIDO2 PIN; the second, with the PIN set,
                // completes the login.
                Assert.True(action.FIDO2PinRequired);
                action.Fido2Pin = "4321";
                Assert.Equal(LoginState.LoggingIn, await session.SubmitAndWaitAsync(action));
                Assert.Equal("dave", session.Username);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("FIDO2_PIN", pin);
        }
    }

    [Fact]
    public async Task CancelledSecondFactorGoesBackToLogin()
    {
        using var session = new LoginSession(_fixture, "local");
        var action = await SecondFactorPromptAsync(session, "bob");
        // Cancel ends the running round back at LoginState.Login and leaves no consumer action
        // pending.
        action.Cancel();
        Assert.Equal(LoginState.Login, (await session.Round).LoginState);
        Assert.Empty(session.ActionCenter.GetPendingConsumerActions());
    }

    [Fact]
    public async Task AutoLoginWithARefusedStoredPasswordFallsBackToThePrompt()
    {
        using var session = new LoginSession(_fixture, "local");
        // Credentials are stored under the controller host and the provider name "local", with a
        // password the controller refuses.
        session.Client.Storage.StoreCredentials(session.LoginData.ControllerUrl.Url.Host, "local",
            Serializer.ToJson(new Credentials { Username = "alice", Password = "changed" }));
        session.AppSettings.KeepCredentials = true;
        var handler = new ConnectCredentialsLoginHandler(session.ActionCenter, session.Client.LoginApi, session.LoginData, session.AppSettings, session.Client.Storage);

        // Auto-login with the refused stored password reports failure and a Login result carrying
        // InvalidPassword, and leaves a CredentialsLoginAction pending for the user to fill in.
        var (success, result) = await handler.AutoLoginAsync(true);
        Assert.False(success);
        Assert.Equal((LoginState.Login, DisplayMessages.InvalidPassword), (result.LoginState, result.ErrorMessage?.Message));
        Assert.NotNull(session.Pending<CredentialsLoginAction>());
        handler.Dispose();

        // The stored credentials, not those of a typed login that could not reach the controller, log in.
        session.Client.Storage.StoreCredentials(session.LoginData.ControllerUrl.Url.Host, "local",
            Serializer.ToJson(new Credentials { Username = "alice", Password = "alice-pw" }));
        var action = session.Start<CredentialsLoginAction>(new ConnectCredentialsLoginHandler(session.ActionCenter,
            session.Client.LoginApi, session.LoginData, session.AppSettings, session.Client.Storage));
        (action.Username, action.Password, action.UseStoredCredentials) = ("bob", new SecureBytes("bob-pw"), false);
        var port = _fixture.Host.Url.Port;
        // Stopping the host makes that submit fail with an error on the action; it is restarted on
        // the same port so the client's controller URL stays valid.
        await _fixture.Host.StopAsync();
        await session.SubmitAsync(action);
        await LoginSession.Until(() => action.ErrorMessage != null);
        await _fixture.Host.StartAsync(port);
        // Switching to stored credentials makes the same action log in as alice from storage, not
        // as the typed bob.
        action.UseStoredCredentials = true;
        Assert.Equal(LoginState.LoggingIn, await session.SubmitAndWaitAsync(action));
        Assert.Equal("alice", session.Username);
    }

    /// <summary>
    /// Gets past the password step with "&lt;name&gt;-pw", requires the OnBoardingOtp state, then
    /// starts the second-factor action with its own handler.
    /// </summary>
    private static async Task<OnBoardingOtpAction> SecondFactorPromptAsync(LoginSession session, string username)
    {
        var login = session.Start<CredentialsLoginAction>(new ConnectCredentialsLoginHandler(session.ActionCenter,
            session.Client.LoginApi, session.LoginData, session.AppSettings, session.Client.Storage));
        login.Username = username;
        login.Password = new SecureBytes($"{username}-pw");
        Assert.Equal(LoginState.OnBoardingOtp, await session.SubmitAndWaitAsync(login));
        return session.Start<OnBoardingOtpAction>(new OnBoardingOtpLoginHandler(session.ActionCenter,
            session.Client.LoginApi, session.LoginData, session.AppSettings));
    }

    /// <summary>
    /// NetworkCredential's SecurePassword turns the plain text into a SecureString.
    /// </summary>
    private static SecureString Secure(string text) => new NetworkCredential("", text).SecurePassword;

    /// <summary>
    /// Each call makes a new 2048-bit RSA key, has the fixture host issue a certificate for its
    /// CN=alice request, attaches the private key and writes a PKCS#12 file whose export password
    /// is the PIN.
    /// </summary>
    private void WriteUserCertificate(string path, string pin)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = X509Certificate2.CreateFromPem(_fixture.Host.IssueUserCertificate(request.CreateSigningRequestPem(), "alice"));
        using var withKey = certificate.CopyWithPrivateKey(key);
        File.WriteAllBytes(path, withKey.Export(X509ContentType.Pkcs12, pin));
    }
}
