/*
 * Exercises the user actions a logged-in client receives. Each test logs a user in through
 * LoggedInAsync, then either feeds a consumable or remedy to a UserActionLifeCycleLogic or runs a
 * ControllerLogic pass. It then checks which actions appear in the ActionCenter under their ids. A
 * test answers an action with ActivateAction and detects completion by polling until the action,
 * or every pending consumer action, is gone. Token renewal is proven by comparing TokenIds
 * captured before and after.
 */
using Hosts.Controller;
using Shared.Base.Types;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Cryptography;
using Shared.Tests.Controller;
using Xunit;

namespace Shared.Tests.Actions;

public class UserActionTests : IClassFixture<ActionsFixture>
{
    private readonly ActionsFixture _fixture;

    public UserActionTests(ActionsFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task PromptIsAUserActionDeclinedAndAnsweredById()
    {
        using var session = await LoggedInAsync("alice");
        var lifecycle = Lifecycle(session);
        await lifecycle.ConsumeAsync(new PasswordWarningConsumable("Your password expires soon.", DateTime.UtcNow.AddDays(3)));
        // A password warning becomes a PasswordExpirationAction under the fixed id
        // "password-expiration".
        var warning = Assert.IsType<PasswordExpirationAction>(session.ActionCenter.GetUserActionFromId("password-expiration"));

        // Deactivating keeps the very same action registered; only activating removes it, which
        // the poll waits for.
        session.ActionCenter.DeactivateAction(warning.Id);
        Assert.Same(warning, session.ActionCenter.GetUserActionFromId(warning.Id));
        session.ActionCenter.ActivateAction(warning.Id);
        await LoginSession.Until(() => session.ActionCenter.GetUserActionFromId(warning.Id) == null);
    }

    [Fact]
    public async Task EnterPasswordRemedyKeepsAWrongPasswordErrorThenRenewsTheClaims()
    {
        using var session = await LoggedInAsync("alice");
        var lifecycle = Lifecycle(session);
        // Captured so the final assertion can prove that the right password replaced the claims
        // token.
        var tokenId = session.Client.Tokens.ClaimsToken!.Info.TokenId;
        await lifecycle.ConsumeEnterPasswordAsync(new RemedyEnterPassword("Confirm your password.",
            new RemedyProperties("password", Guid.Empty, "local"), "remedy-1"));
        var action = Assert.IsType<EnterPasswordCredentialsAction>(session.ActionCenter.GetUserActionFromId("remedy-1"));

        // Activating with a wrong password keeps the action and sets InvalidPassword on it instead
        // of removing it.
        action.Password = "wrong";
        session.ActionCenter.ActivateAction("remedy-1");
        await LoginSession.Until(() => action.ErrorMessage != null);
        Assert.Equal(DisplayMessages.InvalidPassword, action.ErrorMessage.Message);
        action.RemoveErrorMessage();
        Assert.Null(action.ErrorMessage);

        action.Password = "alice-pw";
        // Activating again with the right password removes the action and renews the claims token.
        session.ActionCenter.ActivateAction("remedy-1");
        await LoginSession.Until(() => session.ActionCenter.GetUserActionFromId("remedy-1") == null);
        Assert.NotEqual(tokenId, session.Client.Tokens.ClaimsToken!.Info.TokenId);
    }

    [Fact]
    public async Task PushRemedyIsAcceptedAfterTheClientsCall()
    {
        using var session = await LoggedInAsync("carol");
        var tokenId = session.Client.Tokens.ClaimsToken!.Info.TokenId;
        await Lifecycle(session).ConsumeOtpAsync(new RemedyOtp("Approve on your phone.",
            new RemedyProperties("mfa", Guid.NewGuid(), "push"), "remedy-2", "group-1"));
        var action = Assert.IsType<OtpAction>(session.ActionCenter.GetUserActionFromId("remedy-2"));
        Assert.True(action.Push);

        // For carol's push remedy, activation alone is enough; completion shows as no pending
        // consumer actions left.
        session.ActionCenter.ActivateAction("remedy-2");
        await LoginSession.Until(() => session.ActionCenter.GetPendingConsumerActions().Count == 0);
        Assert.NotEqual(tokenId, session.Client.Tokens.ClaimsToken!.Info.TokenId);
    }

    [Fact]
    public async Task ControllerLogicRefreshesClaimsAndEntitlementsRenewsTheVpnCertificateAndChecksTheNextCa()
    {
        using var session = await LoggedInAsync("alice");
        var logic = Logic(session, Lifecycle(session));
        var tokens = session.Client.Tokens;
        // Ids of the claims token and the first entitlement token, taken before the pass to prove
        // both are replaced.
        var (claimsId, entitlementId) = (tokens.ClaimsToken!.Info.TokenId, tokens.AuthorizationData!.Tokens[0].TokenInfo.TokenId);
        var certificate = session.Client.CertificateProvider.VpnCertificate;

        // RefreshClaimsToken must accept the current claims id; together with the forced VPN
        // certificate update, one ProcessAsync pass is expected to renew claims, entitlements and
        // the VPN certificate.
        Assert.True(tokens.RefreshClaimsToken(claimsId));
        session.Client.CertificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        await logic.ProcessAsync(Time.GetTimeInSecondsSinceStart());

        Assert.NotEqual(claimsId, tokens.ClaimsToken!.Info.TokenId);
        Assert.NotEqual(entitlementId, tokens.AuthorizationData!.Tokens[0].TokenInfo.TokenId);
        Assert.NotEqual(certificate, session.Client.CertificateProvider.VpnCertificate);
        // The pass must ask the controller for the next CA, and afterwards no next CA is stored
        // for this host.
        Assert.Contains("GET /certificate-authority/ca/next", _fixture.Host.Requests);
        Assert.Null(session.Client.Storage.FetchNextCaCertificate(_fixture.Url.Url.Host));
    }

    [Fact]
    public async Task RenewalOfTheClaimsTokenAsksForThePasswordAndTheSecondFactor()
    {
        using var session = await LoggedInAsync("bob");
        var logic = Logic(session, Lifecycle(session));
        var tokens = session.Client.Tokens;
        var claimsId = tokens.ClaimsToken!.Info.TokenId;
        // As on a new device: the controller asks for the second factor again.
        session.Client.Storage.Wipe();

        // After UpdateTokenId succeeds for the current claims id, the next pass is expected to
        // raise a "token-renewal" action of type renewCredentials.
        Assert.True(tokens.UpdateTokenId(claimsId, 0));
        await logic.ProcessAsync(Time.GetTimeInSecondsSinceStart());
        var renewal = Assert.IsType<RenewAction>(session.ActionCenter.GetUserActionFromId("token-renewal"));
        Assert.Equal("renewCredentials", renewal.Type);
        renewal.Password = "bob-pw";
        session.ActionCenter.ActivateAction(renewal.Id);

        // A second pass, after the password was given, replaces "token-renewal" with a
        // "renewal-mfa" OTP action, which the restored second factor answers.
        await logic.ProcessAsync(Time.GetTimeInSecondsSinceStart());
        var mfa = Assert.IsType<OtpAction>(session.ActionCenter.GetUserActionFromId("renewal-mfa"));
        Assert.Null(session.ActionCenter.GetUserActionFromId("token-renewal"));
        mfa.Otp = ControllerHost.Totp(ControllerFixture.BobSecret, DateTime.UtcNow);
        session.ActionCenter.ActivateAction(mfa.Id);
        await LoginSession.Until(() => session.ActionCenter.GetUserActionFromId(mfa.Id) == null);
        Assert.NotEqual(claimsId, tokens.ClaimsToken!.Info.TokenId);
    }

    /// <summary>
    /// Logs in with "&lt;name&gt;-pw" and, if a second factor is asked for, always answers with a
    /// TOTP from BobSecret whatever the username. The session is returned undisposed; the caller's
    /// using owns it.
    /// </summary>
    private async Task<LoginSession> LoggedInAsync(string username)
    {
        var session = new LoginSession(_fixture, "local");
        var login = session.Start<CredentialsLoginAction>(new ConnectCredentialsLoginHandler(session.ActionCenter,
            session.Client.LoginApi, session.LoginData, session.AppSettings, session.Client.Storage));
        login.Username = username;
        login.Password = new SecureBytes($"{username}-pw");
        if (await session.SubmitAndWaitAsync(login) == LoginState.OnBoardingOtp)
        {
            var otp = session.Start<OnBoardingOtpAction>(new OnBoardingOtpLoginHandler(session.ActionCenter,
                session.Client.LoginApi, session.LoginData, session.AppSettings));
            otp.Otp = ControllerHost.Totp(ControllerFixture.BobSecret, DateTime.UtcNow);
            Assert.Equal(LoginState.LoggingIn, await session.SubmitAndWaitAsync(otp));
        }

        return session;
    }

    /// <summary>
    /// Client.Api fills both API parameters of the lifecycle logic.
    /// </summary>
    private UserActionLifeCycleLogic Lifecycle(LoginSession session) => new(session.ActionCenter, session.ProviderHandlers,
        session.Client.Api, session.Client.Api, session.LoginData.IdentityProvider, _fixture.Url);

    /// <summary>
    /// A fresh ControllerLogic per test over the session's tokens and certificate provider; each
    /// ProcessAsync call is given the seconds since start.
    /// </summary>
    private ControllerLogic Logic(LoginSession session, UserActionLifeCycleLogic lifecycle) => new(_fixture.Url,
        session.LoginData.IdentityProvider, session.Client.Api, lifecycle, session.Client.Tokens,
        session.Client.CertificateProvider, new SiteStatusProvider(), 3600);
}
