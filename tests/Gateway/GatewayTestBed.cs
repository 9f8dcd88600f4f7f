using Xunit;
using Hosts.Driver;
using NSubstitute;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Communication;
using Shared.Debug;

namespace Shared.Tests.Gateway;

/// <summary>
/// The driver stand-in on a free port, and the client's driver link and gateway logic joined as
/// a session joins them, with the tokens of one site.
/// </summary>
public sealed class GatewayTestBed : IDisposable
{
    public const string SiteName = "site-a";

    /// <summary>
    /// Maps raw token text to the id and state the gateway reports for it. Raw text not in the map
    /// reads as null.
    /// </summary>
    public readonly Dictionary<string, IssuedToken> Issued = new()
    {
        ["claims-raw"] = new("claims-id", TokenState.Valid),
        ["ent-raw"] = new("ent-id", TokenState.Valid)
    };

    public readonly VpnDriverStandIn Driver;
    public readonly SiteStatusProvider Sites = new();
    public readonly VpnDriverConnection DriverConnection;
    public readonly VpnDriverLogic DriverLogic;
    public readonly ITokenProvider Tokens = Substitute.For<ITokenProvider>();
    public readonly ICertificateProvider Certificates = Substitute.For<ICertificateProvider>();
    public readonly IRemedyConsumer Remedies = Substitute.For<IRemedyConsumer>();
    public readonly IDeviceClaimsTokenConsumer DeviceClaims = Substitute.For<IDeviceClaimsTokenConsumer>();
    /// <summary>
    /// A fresh temporary folder per bed, given to each log package handler and deleted with its
    /// contents on Dispose.
    /// </summary>
    public readonly string DataFolder = Directory.CreateTempSubdirectory().FullName;
    public readonly List<string> SentLogs = new();
    /// <summary>
    /// Read in CreateGateway, so it must be set before a gateway is created.
    /// </summary>
    public bool SendsLogs = true;
    private readonly List<IGatewayLogic> _gateways = new();

    public GatewayTestBed(int deployErrorCode = 0)
    {
        // The lambda looks Issued up at call time, so edits made after construction apply to later
        // logins.
        Driver = new VpnDriverStandIn(new VpnDriverOptions
        {
            DeployErrorCode = deployErrorCode,
            Gateway = new GatewayOptions { ReadToken = raw => Issued.GetValueOrDefault(raw) }
        });
        Driver.Start();
        // One entitlement for the site, with two equally weighted TLS gateways, expiring an hour
        // from now so it stays valid during a test.
        var entitlement = new EntitlementToken("ent-raw",
            new EntitlementTokenInfo { TokenId = "ent-id", AllocatedIpv4 = "10.8.0.2", AllocatedIpv6 = "fd08::2", ExpirationTime = DateTime.Now.AddHours(1) },
            new SiteInfo
            {
                Id = SiteName, Name = SiteName, ApiVersion = 3,
                Gateways = new[] { "gw-1", "gw-2" }.Select(name => new GatewayInfo { Name = name, Host = name + ".test", VpnProtocol = VpnProtocol.Tls, Weight = 1 }).ToList()
            });
        Tokens.ClaimsToken.Returns(new ClaimsToken("claims-raw", new ClaimsTokenInfo { TokenId = "claims-id" }));
        Tokens.AuthorizationData.Returns(new AuthorizationData { Tokens = { entitlement } });
        Tokens.GetEntitlementToken(SiteName).Returns(entitlement);
        // Every refresh and token id update reports success; tests that need to see the calls
        // attach Arg.Do handlers.
        Tokens.RefreshClaimsToken(default).ReturnsForAnyArgs(true);
        Tokens.UpdateTokenId(default, default).ReturnsForAnyArgs(true);
        // The site config is built from the entitlement with SPA off, giving the driver logic this
        // one site to deploy.
        Sites.UpdateSiteConfig(new SiteConfig(new List<Site> { SiteParser.CreateSite(entitlement, new SpaConfigWithMode(new SpaConfig(), "off")) }));
        DriverConnection = new VpnDriverConnection("vpnd", new TcpTextCommunicationFactory(Driver.Port));
        DriverLogic = new VpnDriverLogic(DriverConnection, new RetryTimer(1, RetryTimer.Behavior.Inactive), Sites, Certificates);
    }

    public SiteStatus? Status => Sites.Sites.Statuses.GetValueOrDefault(SiteName);

    public IGatewayLogic CreateGateway(string name = "gw-1")
    {
        // Each gateway gets its own log package handler. The send-logs handler is attached only
        // when SendsLogs is true, and it records the hostname it is called with.
        var logs = new LogPackageHandler(DataFolder);
        if (SendsLogs)
            logs.OnSendLogs += (_, hostname, _) => SentLogs.Add(hostname);
        var factory = new GatewayLogicFactory(new VpnDriverControlChannelFactory(DriverConnection), Tokens, DeviceClaims, Sites, Remedies, logs);
        // The same name fills both name arguments. The result is kept so that Pump and Dispose
        // reach it.
        var gateway = factory.CreateGatewayLogic(SiteName, name, name, new ClientAppSource())!;
        _gateways.Add(gateway);
        return gateway;
    }

    public GatewayControlChannel? Channel => Driver.Session?.Channel(SiteName);

    /// <summary>
    /// Runs the logics as the session loop does until the condition holds.
    /// </summary>
    public void Pump(Func<bool> until, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            // Asserting inside the loop fails the test with "Timed out" once the deadline passes,
            // instead of looping forever.
            Assert.True(DateTime.UtcNow < end, "Timed out");
            var now = Time.GetTimeInSecondsSinceStart();
            DriverLogic.Process(now);
            _gateways.ForEach(gateway => gateway.Process(now));
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        _gateways.ForEach(gateway => gateway.Dispose());
        DriverLogic.Dispose();
        Driver.Dispose();
        Directory.Delete(DataFolder, true);
    }
}
