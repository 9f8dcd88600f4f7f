/*
 * Sets up proxy mode end to end in-process. A ProxyGateway listens with a server certificate from
 * the test CA or another CA and accepts client certificates of the test CA. A ProxyVpnDevice on
 * two free local ports is driven by ProxyVpnDriver, which the driver logic and one gateway logic
 * use as their driver. The site's only gateway points at the local gateway's port, so deploy and
 * login reach it. Control channel messages the driver receives are recorded in Received.
 */
using Hosts.Controller;
using Hosts.Driver;
using Hosts.Gateway;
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
using Shared.Debug;
using Shared.Proxy;
using Shared.Tests.App;
using Xunit;

namespace Shared.Tests.Proxy;

/// <summary>
/// A gateway endpoint on a free port with a certificate of the test CA (or of another CA), and the
/// proxy device joined to the driver logic and a gateway logic as the proxy mode joins them.
/// </summary>
public sealed class ProxyTestBed : IDisposable
{
    public const string SiteName = "site-a";
    /// <summary>
    /// Shared by all beds, so certificates issued in one test chain to the same CA as in every
    /// other.
    /// </summary>
    public static readonly CertificateAuthority Ca = new("Test CA");

    /// <summary>
    /// Enabled HTTP proxy settings, which construction hands to ProxySettings as the OS proxy
    /// config before the device is created.
    /// </summary>
    public readonly OsProxyConfig UserProxySettings = new() { HttpProxy = { IsEnabled = true, Server = "proxy.example", Port = 8080 } };
    public readonly NullProxyAutoConfig ProxySettings = new();
    public readonly ProxyGateway Gateway;
    public readonly SiteStatusProvider Sites = new();
    public readonly ICertificateProvider Certificates = Substitute.For<ICertificateProvider>();
    public readonly ITokenProvider Tokens = Substitute.For<ITokenProvider>();
    public readonly ProxyVpnDevice Device;
    public readonly ProxyVpnDriver Driver;
    public readonly VpnDriverLogic DriverLogic;
    public readonly List<(string Site, string Message)> Received = new();
    public readonly string DataFolder = Directory.CreateTempSubdirectory().FullName;
    private IGatewayLogic? _gatewayLogic;

    public ProxyTestBed(bool compress = true, CertificateAuthority? serverCa = null)
    {
        // The gateway starts first so its port is known when the site's gateway host is built
        // below.
        Gateway = StartGateway(serverCa, compress);
        // Each bed gets a newly signed client certificate, and the driver is given the test CA's
        // PEM even when the gateway's server certificate comes from another CA.
        Certificates.VpnCertificate.Returns(NewVpnCertificate());
        Certificates.CaCertificate.Returns(Ca.Pem);
        ProxySettings.SetOsProxyConfig(UserProxySettings);
        // The assignment inside the call sets Device while the driver is created; the device gets
        // two free local ports.
        Driver = new ProxyVpnDriver(Certificates, Device = new ProxyVpnDevice(ProxySettings, "localhost", (ushort)AppRun.FreePort(), (ushort)AppRun.FreePort(), 1));
        // Each received message is stored as text together with its site name.
        Driver.OnControlChannelMessageReceived += (site, message) => Received.Add((site, message!.ToString()!));

        var entitlement = new EntitlementToken("ent-raw", new EntitlementTokenInfo { TokenId = "ent", AllocatedIpv4 = "10.8.0.2" },
            new SiteInfo
            {
                Id = SiteName, Name = SiteName, ApiVersion = 3, Routes = ["10.10.0.0/16"],
                Gateways = [new GatewayInfo { Name = "gw-1", Host = $"127.0.0.1:{Gateway.Port}", VpnProtocol = VpnProtocol.Tls, Weight = 1 }]
            });
        Tokens.ClaimsToken.Returns(new ClaimsToken("claims-raw", new ClaimsTokenInfo { TokenId = "claims" }));
        Tokens.AuthorizationData.Returns(new AuthorizationData { Tokens = { entitlement } });
        Tokens.GetEntitlementToken(SiteName).Returns(entitlement);
        Sites.UpdateSiteConfig(new SiteConfig([SiteParser.CreateSite(entitlement, new SpaConfigWithMode(new SpaConfig(), "off"))]));
        DriverLogic = new VpnDriverLogic(Driver, new RetryTimer(1, RetryTimer.Behavior.Inactive), Sites, Certificates);
    }

    public SiteStatus? Status => Sites.Sites.Statuses.GetValueOrDefault(SiteName);

    /// <summary>
    /// The latest session the gateway accepted, or null before any.
    /// </summary>
    public ProxyGateway.Session? Session => Gateway.Sessions.LastOrDefault();

    public ProxyGateway StartGateway(CertificateAuthority? serverCa = null, bool compress = true)
    {
        var gateway = new ProxyGateway(new ProxyGatewayOptions
        {
            SiteName = SiteName, ServerCertificate = (serverCa ?? Ca).IssueServerCertificate(), ClientCa = Ca.Certificate, Compress = compress,
            PingInterval = TimeSpan.FromMilliseconds(200),
            Gateway = new GatewayOptions { ReadToken = raw => raw.EndsWith("-raw") ? new IssuedToken(raw[..^4], TokenState.Valid) : null }
        });
        gateway.Start();
        return gateway;
    }

    public static string NewVpnCertificate()
    {
        var keys = new SslProvider().GenerateKeyPair();
        // A new key pair is signed by the test CA for a fixed subject, and the SSL provider
        // returns the resulting certificate text.
        return new SslProvider().CreateCertificate(keys, Ca.SignRequest(keys.PublicKey, "CN=alice"));
    }

    public IGatewayLogic CreateGatewayLogic()
    {
        var factory = new GatewayLogicFactory(new VpnDriverControlChannelFactory(Driver), Tokens, Substitute.For<IDeviceClaimsTokenConsumer>(), Sites,
            Substitute.For<IRemedyConsumer>(), new LogPackageHandler(DataFolder));
        // Only the last gateway logic created is kept for Pump and Dispose.
        return _gatewayLogic = factory.CreateGatewayLogic(SiteName, "gw-1", "gw-1", new ClientAppSource())!;
    }

    /// <summary>
    /// Runs the logics as the session loop does until the condition holds.
    /// </summary>
    public void Pump(Func<bool> until, double seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!until())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out");
            var now = Time.GetTimeInSecondsSinceStart();
            DriverLogic.Process(now);
            // The gateway logic is skipped until CreateGatewayLogic has run; the pause is 20 ms
            // and the default deadline 15 seconds.
            _gatewayLogic?.Process(now);
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        // The gateway logic, if any, is disposed before the driver logic, and the gateway process
        // is disposed last, before the folder is deleted.
        _gatewayLogic?.Dispose();
        DriverLogic.Dispose();
        Gateway.Dispose();
        Directory.Delete(DataFolder, true);
    }
}
