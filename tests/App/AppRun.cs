using System.Net;
using System.Net.Sockets;
using Hosts.Controller;
using Hosts.Driver;
using Hosts.IdentityProvider;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Tests.Controller;
using Xunit;

namespace Shared.Tests.App;

/// <summary>
/// The controller, identity provider and VPN driver stand-ins and the program, all on free 127.0.0.1 ports over a data folder of
/// their own; the program is joined as Program.Main joins it.
/// </summary>
public sealed class AppRun : IAsyncDisposable
{
    public ControllerHost Controller { get; } = new(Config());

    /// <summary>alice with password and bob with an on-boarding code, on one site of one gateway, behind the identity providers "local", "other" and "saml".</summary>
    public static ControllerConfig Config() => new()
    {
        Users =
        {
            new() { Username = "alice", Password = "alice-pw", DistinguishedName = "CN=alice,O=Test", Sites = { "site-a" } },
            new() { Username = "bob", Password = "bob-pw", OtpSecret = ControllerFixture.BobSecret, Sites = { "site-a" } },
        },
        IdentityProviders =
        {
            new ProviderNameObject { Id = Guid.NewGuid(), Name = "local", Type = "Credentials" },
            new ProviderNameObject { Id = Guid.NewGuid(), Name = "other", Type = "Credentials" },
            new ProviderNameObject { Id = Guid.NewGuid(), Name = "saml", Type = "Saml" },
        },
        Sites = { new ControllerConfig.Site { Id = "s1", Name = "site-a", Gateways = { new GatewayInfo { Name = "gw-1", Host = "127.0.0.1:1" } } } },
    };

    public string Folder { get; } = Directory.CreateTempSubdirectory("app-test").FullName;
    public int UiPort { get; } = FreePort();
    public IdentityProviderHost IdentityProvider { get; } = new("alice", 0);
    public VpnDriverStandIn Driver { get; private set; }
    public LogicFactory Logic { get; private set; }
    public Client.App.App App { get; private set; }
    private Task _run;
    private ClientType _clientType;

    public string EnrollmentUrl => Controller.EnrollmentUrl("local");
    public string SamlEnrollmentUrl => Controller.EnrollmentUrl("saml");

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts the controller and the VPN driver with the gateways' pushes after login; settings
    /// written before the program starts are its stored ones.
    /// </summary>
    public static async Task<AppRun> StartAsync(ClientType clientType = ClientType.Desktop, Action<AppRun> beforeStart = null,
        params string[] gatewayPushes)
    {
        var run = new AppRun();
        run.IdentityProvider.Start();
        run.Controller.IdentityProvider = run.IdentityProvider;
        await run.Controller.StartAsync();
        run.Driver = new VpnDriverStandIn(new VpnDriverOptions
        {
            Gateway = new GatewayOptions { ReadToken = IssuedTokens.Reader(run.Controller.CaPem), PushAfterLogin = gatewayPushes.ToList(),
                Apps = { ["intranet"] = "https://127.0.0.1:1/intranet" } }
        });
        run.Driver.Start();
        beforeStart?.Invoke(run);
        run._clientType = clientType;
        run.StartProgram();
        return run;
    }

    private void StartProgram()
    {
        Logic = new LogicFactory(new LogicOptions(Folder, _clientType, false, Driver.Port, 0, 0));
        App = new Client.App.App(Logic, new ServiceListenerFactory(Logic, UiPort));
        _run = Task.Run(App.RunUntilExit);
    }

    /// <summary>
    /// Stops the program and starts it again on the same data folder and ports.
    /// </summary>
    public async Task RestartAsync()
    {
        Logic.StatusProvider.Shutdown();
        await _run.WaitAsync(TimeSpan.FromSeconds(20));
        App.Dispose();
        StartProgram();
    }

    public async Task<UiClient> ReadyAsync(string blob = null)
    {
        var ui = await UiClient.ConnectAsync(UiPort);
        await ui.CallAsync("ready", true, blob);
        return ui;
    }

    public async ValueTask DisposeAsync()
    {
        if (!_run.IsCompleted)
        {
            Logic.StatusProvider.Shutdown();
        }
        await _run.WaitAsync(TimeSpan.FromSeconds(20));
        App.Dispose();
        Driver.Dispose();
        IdentityProvider.Dispose();
        await Controller.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}
