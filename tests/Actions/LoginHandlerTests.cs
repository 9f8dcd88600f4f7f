using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Hosts.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Resources;
using Shared.Cryptography;
using Xunit;

namespace Shared.Tests.Actions;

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
            session.Client.LoginApi, session.LoginData, session.AppSettings));
        action.Username = "alice";
        action.Password = new SecureBytes("wrong");

        var round = await session.SubmitAsync(action);
        Assert.False(round.IsCompleted);
        Assert.Equal(DisplayMessages.InvalidPassword, action.ErrorMessage?.Message);
        action.RemoveErrorMessage();
        Assert.Null(action.ErrorMessage);

        action.Password = new SecureBytes("alice-pw");
        Assert.Equal(LoginState.LoggingIn, await session.SubmitAndWaitAsync(action));
        Assert.Equal("alice", session.Username);
        Assert.Empty(session.ActionCenter.GetPendingConsumerActions());
    }

    [Theory]
    [InlineData("saml")]
    [InlineData("oidc")]
    public async Task ExternalSignInGoesThroughTheBrowserLink(string providerName)
    {
        using var session = new LoginSession(_fixture, providerName);
        string link = null;
        session.ActionCenter.OnSendSamlLink += (url, _) => link = url;
        ILoginHandler Handler() => providerName == "saml"
            ? new ConnectSamlLoginHandler(session.ActionCenter, session.Client.LoginApi, session.LoginData, session.AppSettings, session.ProviderHandlers)
            : new ConnectOidcLoginHandler(session.ActionCenter, session.Client.LoginApi, session.LoginData, session.AppSettings, session.Client.Storage, session.ProviderHandlers);
        var action = session.Start<ExternalLoginAction>(Handler());

        var round = await session.SubmitAsync(action);
        Assert.True(action.LoginInProgress);
        Assert.StartsWith(_fixture.IdentityProvider.Url, link);

        // The browser signs in at the identity provider, which sends it back to the client.
        using (var browser = new HttpClient())
        {
            (await browser.GetAsync(link)).EnsureSuccessStatusCode();
        }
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
}
