using Hosts.Controller;
using Hosts.IdentityProvider;
using Shared.Client.App;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;
using Shared.Tests.Controller;
using Xunit;

namespace Shared.Tests.Actions;

/// <summary>
/// The controller stand-in with the identity provider stand-in behind it: alice signs in with a
/// password, a certificate or at the identity provider; bob needs a code, carol a push and dave a
/// FIDO2 key on a new device.
/// </summary>
public sealed class ActionsFixture : IAsyncLifetime
{
    public IdentityProviderHost IdentityProvider { get; } = new("alice", 0);

    public ControllerHost Host { get; } = new(new ControllerConfig
    {
        Users =
        {
            new() { Username = "alice", Password = "alice-pw", DistinguishedName = "CN=alice", Sites = { "site-a" } },
            new() { Username = "bob", Password = "bob-pw", OtpSecret = ControllerFixture.BobSecret, Sites = { "site-a" } },
            new() { Username = "carol", Password = "carol-pw", SecondFactor = "push", Sites = { "site-a" } },
            new() { Username = "dave", Password = "dave-pw", SecondFactor = "fido2", Sites = { "site-a" } },
        },
        IdentityProviders =
        {
            new ProviderNameObject { Id = Guid.NewGuid(), Name = "local", Type = "Credentials" },
            new ProviderNameObject { Id = Guid.NewGuid(), Name = "saml", Type = "Saml" },
            new ProviderNameObject { Id = Guid.NewGuid(), Name = "oidc", Type = "Oidc" },
            new ProviderNameObject { Id = Guid.NewGuid(), Name = "certificate", Type = "Certificate" },
        },
        Sites = { new ControllerConfig.Site { Id = "s1", Name = "site-a", Gateways = { new GatewayInfo { Name = "gw-1", Host = "127.0.0.1:1" } } } },
    });

    public ControllerUrl Url => new(Host.Url, null);

    public Task InitializeAsync()
    {
        IdentityProvider.Start();
        Host.IdentityProvider = IdentityProvider;
        return Host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        IdentityProvider.Dispose();
    }
}

/// <summary>
/// One profile's login as the session drives it: the action center that the UI sees, and the
/// rounds of a login handler (each submit of the action asks for the next round).
/// </summary>
public sealed class LoginSession : IDisposable
{
    private ILoginHandler _handler;
    private Task<LoginHandlerResult> _round;

    public LoginSession(ActionsFixture fixture, string providerName)
    {
        Client.LoginApi.InitializeController(fixture.Url, fixture.Host.CaFingerprint, providerName, null, out var provider, out _, out _);
        LoginData = new LoginData(provider, fixture.Url);
        ProviderHandlers = new ProviderHandlerFactory(ActionCenter, Client.Storage);
    }

    public ClientStack Client { get; } = new();
    public ActionCenter ActionCenter { get; } = new(new ShortcutHandler());
    public AppSettings AppSettings { get; } = new();
    public LoginData LoginData { get; }
    public ProviderHandlerFactory ProviderHandlers { get; }
    public string Username => Client.Tokens.ClaimsToken?.Info.Username;

    public T Pending<T>() => ActionCenter.GetPendingConsumerActions().OfType<T>().Single();

    public T Start<T>(ILoginHandler handler) where T : ILoginAction
    {
        _handler = handler;
        _round = handler.StartAsync();
        return Pending<T>();
    }

    /// <summary>Submits the action and runs the round it asks for; the round may wait for more input.</summary>
    public async Task<Task<LoginHandlerResult>> SubmitAsync(ILoginAction action)
    {
        action.SubmitWithLinks();
        Assert.Equal(LoginState.NeedsProcessing, (await _round.WaitAsync(TimeSpan.FromSeconds(10))).LoginState);
        return _round = _handler.ProcessAsync();
    }

    public async Task<LoginState> SubmitAndWaitAsync(ILoginAction action) =>
        (await (await SubmitAsync(action)).WaitAsync(TimeSpan.FromSeconds(10))).LoginState;

    public Task<LoginHandlerResult> Round => _round.WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>The round that input from elsewhere (the browser) asked for.</summary>
    public Task<LoginHandlerResult> ProcessAsync() => (_round = _handler.ProcessAsync()).WaitAsync(TimeSpan.FromSeconds(10));

    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out.");
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        _handler?.Dispose();
        Client.Dispose();
    }
}
