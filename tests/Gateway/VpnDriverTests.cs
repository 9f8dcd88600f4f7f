using Xunit;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Tests.Gateway;

public class VpnDriverTests
{
    [Fact]
    public void DeploysTheSitesAndShowsTheirStatus()
    {
        using var bed = new GatewayTestBed();
        bed.Pump(() => bed.Status?.Status == SiteStatus.Up);

        Assert.Equal("10.8.0.2", bed.Status!.Ip);
        Assert.Equal("gw-1.test", bed.Status.Host);
        // The first three calls the session records must be hello, setloglevel and deploy, in that
        // order. The level sent must match the client's log level.
        Assert.Equal(new[] { "hello", "setloglevel", "deploy" }, bed.Driver.Session!.Calls.Take(3));
        Assert.Equal(Debug.Log.Level.ToString(), bed.Driver.Session.LogLevel);
    }

    [Fact]
    public void DropsARemovedGatewayAndUndeploysAnEmptyConfiguration()
    {
        using var bed = new GatewayTestBed();
        bed.Pump(() => bed.Status?.Status == SiteStatus.Up);

        // Leaving only gw-2 in the list must move the site to gw-2 and send one disconnect for
        // gw-1, identified by its site and gateway ids.
        bed.Sites.UpdateGateways(GatewayTestBed.SiteName, new List<Shared.Client.Logic.Components.Gateway.Types.Gateway> { new("gw-2", "gw-2.test", "tls", 1) });
        bed.Pump(() => bed.Status?.Host == "gw-2.test" && bed.Driver.Session!.DisconnectedGateways.Count == 1);
        var dropped = bed.Driver.Session!.DisconnectedGateways.Single();
        Assert.Equal(("staticid", GatewayTestBed.SiteName, "gw-1"), ((string)dropped["id"]!, (string)dropped["site-id"]!, (string)dropped["gw-id"]!));

        bed.Sites.UpdateSiteConfig(new SiteConfig(new List<Site>()));
        bed.Pump(() => bed.Status?.Status == SiteStatus.Disconnected);
        Assert.Contains("undeploy", bed.Driver.Session.Calls);
    }

    [Fact]
    public void ARefusedClientCertificateAsksForANewOne()
    {
        using var bed = new GatewayTestBed(deployErrorCode: 4);
        bed.Pump(() => bed.Certificates.CertificationForceUpdate == CertificationForceUpdate.VpnCert);
        Assert.True(bed.DriverConnection.OutOfSync);
    }
}
