/*
 * Starts a controller host and a VPN driver, then builds the client's settings, storage, setup,
 * session logic and status provider over a temporary folder, wired together through a
 * SessionLogicFactory. Tests drive everything by polling: TickAsync runs one pass of setup and
 * session processing, and UntilAsync repeats it until a condition holds. Start can be called again
 * to rebuild the client over the same folder. The controller, driver, folder and Sessions
 * collection live for the whole fixture.
 */
using Xunit;
using Hosts.Controller;
using Hosts.Driver;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Implementations;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Communication;
using Shared.Cryptography;
using Shared.Debug;

namespace Shared.Tests.Sessions;

/// <summary>
/// The controller stand-in on a free port and the client's setup, sessions and status provider
/// joined as the program joins them, over a data folder of its own.
/// </summary>
public sealed class SessionFixture : IAsyncDisposable
{
    public ControllerHost Controller { get; } = new(App.AppRun.Config());

    public VpnDriverStandIn Driver { get; private set; }
    public string Folder { get; } = Directory.CreateTempSubdirectory("sessions-test").FullName;
    public JsonSettingsManager Settings { get; private set; }
    /// <summary>
    /// Created once, so it survives a second Start call.
    /// </summary>
    public SessionCollection Sessions { get; } = new();
    public Setup Setup { get; private set; }
    public SetupLogic SetupLogic { get; private set; }
    public SessionCollectionLogic SessionCollectionLogic { get; private set; }
    public StatusProvider StatusProvider { get; private set; }
    public LogPackageHandler LogPackageHandler { get; private set; }

    /// <summary>
    /// Order matters here. The controller must run before the driver, whose token reader takes the
    /// controller's CA PEM. Driver must also be set before Start, whose driver connections read its
    /// port.
    /// </summary>
    public static async Task<SessionFixture> StartAsync(bool isService = false)
    {
        var fixture = new SessionFixture();
        await fixture.Controller.StartAsync();
        fixture.Driver = new VpnDriverStandIn(new VpnDriverOptions { Gateway = new GatewayOptions { ReadToken = IssuedTokens.Reader(fixture.Controller.CaPem) } });
        fixture.Driver.Start();
        fixture.Start(isService);
        return fixture;
    }

    /// <summary>Builds the client over the data folder, as a restart would.</summary>
    public void Start(bool isService = false)
    {
        Settings = new JsonSettingsManager(Folder, isService, false);
        var storage = new JsonSecureStorage(Folder);
        var systemInformation = new NullSystemInformationProvider();
        var appSettings = new AppSettings { KeepCredentials = Settings.KeepCredentials };
        Setup = new Setup(Folder, Settings, storage, Sessions);
        LogPackageHandler = new LogPackageHandler(Folder);
        // Each session's driver connection is a text channel to the driver's TCP port.
        var factory = new SessionLogicFactory(Setup, Settings, storage, systemInformation, appSettings, LogPackageHandler, Folder,
            _ => new VpnDriverConnection("vpnd", new TcpTextCommunicationFactory(Driver.Port)));
        SetupLogic = new SetupLogic(Setup, Settings, factory.CreateControllerLoginApi);
        SessionCollectionLogic = new SessionCollectionLogic(factory, Sessions, new ClientIdleLogic());
        StatusProvider = new StatusProvider(SetupLogic, LogPackageHandler, Settings, storage, systemInformation, appSettings, Sessions)
        {
            SessionCollectionLogic = SessionCollectionLogic
        };
        // Profile settings received by a session reach the status provider, and refresh requests
        // reach the setup logic.
        factory.OnProfileSettingsReceived += StatusProvider.NotifyOnProfileConfigurationsUpdatedAsync;
        factory.OnRefreshSelectedProfile += SetupLogic.RefreshSelectedProfileAsync;
    }

    public async Task TickAsync()
    {
        var now = Time.GetTimeInSecondsSinceStart();
        // Setup is processed before the sessions, with one timestamp for both.
        SetupLogic.Process(now);
        await SessionCollectionLogic.ProcessAsync(now);
    }

    /// <summary>Runs the logic loop until the condition holds, at most ten seconds.</summary>
    public async Task UntilAsync(Func<bool> condition)
    {
        // The condition is checked before each tick, so one already met costs nothing. Polling
        // every 20 ms plus a tick gives it at most about 500 rounds in ten seconds.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The condition was not reached in time.");
            await TickAsync();
            await Task.Delay(20);
        }
    }

    public async Task<Profile> AddProfileAsync(string url)
    {
        var awaiter = SetupLogic.CreateNewProfileAsync(url);
        await UntilAsync(() => awaiter.IsCompleted);
        // GetResult returns the profile or throws the failure, so a refused URL fails the test
        // here.
        return awaiter.GetResult();
    }

    /// <summary>
    /// Returns the first pending action of the type, or null when there is none.
    /// </summary>
    public T PendingAction<T>() => StatusProvider.GetPendingConsumerActions().OfType<T>().FirstOrDefault();

    public async Task LoginAsync(string password = "alice-pw")
    {
        await UntilAsync(() => PendingAction<CredentialsLoginAction>() != null);
        var action = PendingAction<CredentialsLoginAction>();
        action.Username = "alice";
        action.Password = new SecureBytes(password);
        // Fills the credentials action once it appears, then submits it.
        action.SubmitWithLinks();
    }

    public async ValueTask DisposeAsync()
    {
        // The session logic is disposed before the controller and driver it talks to, and the
        // folder is deleted last.
        SessionCollectionLogic.Dispose();
        await Controller.DisposeAsync();
        Driver.Dispose();
        Directory.Delete(Folder, true);
    }
}
