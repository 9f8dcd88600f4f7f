/*
 * Drives a proxy-mode VPN device through ProxyTestBed, which joins a gateway, the driver and the
 * site configuration. Each test uses Pump to wait until the site is Up, acts on one side, then
 * pumps again until the other side reacts. The checks cover taking over and restoring the OS proxy
 * settings, fragmented control messages in both directions, reconnection, gateway list changes, a
 * refused server certificate and deployments that end without a site.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Hosts.Controller;
using NSubstitute;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;
using Xunit;

namespace Shared.Tests.Proxy;

/// <summary>
/// The proxy device keeps static state (the OS proxy settings it took over), so these run one at a time.
/// </summary>
public class ProxyVpnDeviceTests
{
    [Fact]
    public void DeploysASiteLogsInThroughItsTunnelAndRestoresTheProxySettingsAtLogout()
    {
        using var bed = new ProxyTestBed();
        // Deployment is complete only when the site is Up and the OS proxy auto-config URL points
        // at the proxy's PAC path, so the test waits for both together.
        bed.Pump(() => bed.Status?.Status == SiteStatus.Up && bed.ProxySettings.GetOsProxyConfig().AutoConfigUrl?.Contains("/sdp_proxy_pac_") == true);
        Assert.Equal("127.0.0.1", bed.Status!.Ip);

        var gateway = bed.CreateGatewayLogic();
        bed.Pump(() => gateway.IsConnected && bed.Session!.Channel.LoggedIn);
        bed.Pump(() => bed.Session!.Pongs > 0);

        // Clearing the site configuration acts as the logout. Assert.Same below requires the very
        // settings object taken over at start to be back, not an equal copy.
        bed.Sites.UpdateSiteConfig(null);
        bed.Pump(() => !bed.Driver.Connected);
        Assert.Same(bed.UserProxySettings, bed.ProxySettings.GetOsProxyConfig());
        Assert.Equal(SiteStatus.Disconnected, bed.Status!.Status);
    }

    /// <summary>
    /// Messages above one packet go in fragments both ways; the gateway sends them compressed or plain.
    /// In hex and sent plain, 65 496 random bytes make a message whose last fragment carries 2 bytes.
    /// </summary>
    [Theory]
    [InlineData(true, 100_000)]
    [InlineData(false, 100_000)]
    [InlineData(false, 65_496)]
    public void ALargeControlMessageArrivesWhole(bool compress, int randomBytes)
    {
        using var bed = new ProxyTestBed(compress);
        // OutOfSync false means the driver has finished applying the deployment.
        bed.Pump(() => bed.Status?.Status == SiteStatus.Up && bed.Driver.OutOfSync == false);
        // Hex doubles the length, so 100 000 bytes give 200 000 characters. It holds only 0-9 and
        // A-F, so it can be interpolated into the JSON below without escaping.
        var text = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(randomBytes));

        // Gateway to client: the message must arrive once, tagged with the site.
        bed.Session!.Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "display-message", ["params"] = new JsonObject { ["message"] = text } });
        bed.Pump(() => bed.Received.Count == 1);
        Assert.Equal(ProxyTestBed.SiteName, bed.Received[0].Site);
        Assert.Equal(text, JsonNode.Parse(bed.Received[0].Message)!["params"]!["message"]!.GetValue<string>());

        // Client to gateway: the same text comes back as the only entry of an unreachable-sites
        // list.
        bed.Driver.SendControlChannelMessage(new VpnDriverControlChannelMessageContract
        {
            SiteId = ProxyTestBed.SiteName,
            Message = JsonDocument.Parse($"{{\"jsonrpc\":\"2.0\",\"method\":\"unreachable-sites\",\"params\":{{\"sites\":[\"{text}\"]}}}}")
        });
        bed.Pump(() => bed.Session.Received.Count == 1);
        Assert.Equal(text, bed.Session.Received[0]["params"]!["sites"]![0]!.GetValue<string>());
    }

    [Fact]
    public void AGatewayClosingTheTunnelMakesTheSiteReconnect()
    {
        using var bed = new ProxyTestBed();
        bed.Pump(() => bed.Status?.Status == SiteStatus.Up && bed.Driver.OutOfSync == false);
        var first = bed.Session!;
        var statuses = new List<string>();
        // Subscribed before the close so that both the drop and the recovery are recorded.
        bed.Driver.OnSiteStatusChanged += (sites, _, _) => statuses.Add(sites.Statuses[ProxyTestBed.SiteName].Status);

        first.Close();
        bed.Pump(() => bed.Session != null && bed.Session != first && statuses.LastOrDefault() == SiteStatus.Up);
        Assert.Contains(SiteStatus.Disconnected, statuses);
    }

    [Fact]
    public void ARenewedVpnCertificateOpensNewTunnels()
    {
        using var bed = new ProxyTestBed();
        bed.Pump(() => bed.Status?.Status == SiteStatus.Up && bed.Driver.OutOfSync == false);
        var first = bed.Session!;

        // The certificates mock now returns a newly issued certificate, and the device must notice
        // it and move the site to a new tunnel.
        bed.Certificates.VpnCertificate.Returns(ProxyTestBed.NewVpnCertificate());
        bed.Pump(() => first.Closed && bed.Session != null && bed.Status?.Status == SiteStatus.Up);
    }

    [Fact]
    public void ARestartClosesTheTunnelsItReplaces()
    {
        using var bed = new ProxyTestBed();
        bed.Pump(() => bed.Status?.Status == SiteStatus.Up && bed.Driver.OutOfSync == false);
        var first = bed.Session!;

        bed.Device.Restart();
        bed.Pump(() => first.Closed && bed.Session != first && bed.Status?.Status == SiteStatus.Up);
    }

    [Fact]
    public void ADroppedGatewayIsLeftForOneOfTheNewList()
    {
        using var bed = new ProxyTestBed();
        using var second = bed.StartGateway();
        bed.Pump(() => bed.Status?.Status == SiteStatus.Up && bed.Driver.OutOfSync == false);
        var first = bed.Session!;

        // The gateway list now holds only the second gateway, so the first must lose its session.
        bed.Sites.UpdateGateways(ProxyTestBed.SiteName, [new("gw-2", $"127.0.0.1:{second.Port}", "tls", 1)]);
        bed.Pump(() => second.Sessions.Count == 1 && bed.Status?.Status == SiteStatus.Up && first.Closed);
        Assert.Empty(bed.Gateway.Sessions);
    }

    /// <summary>
    /// A gateway certificate that does not chain to the controller's CA ends the attempts: the site
    /// stays down with the error and the deployment completes.
    /// </summary>
    [Fact]
    public void ABadServerCertificateStopsTheRetries()
    {
        using var otherCa = new CertificateAuthority("Other CA");
        using var bed = new ProxyTestBed(serverCa: otherCa);
        var errors = new List<VpnErrorCode>();
        bed.Driver.OnError += (code, _) => errors.Add(code);
        bed.Pump(() => errors.Count > 0 && !bed.Driver.OutOfSync);
        Assert.Equal(VpnErrorCode.BadServerCertificate, bed.Status!.VpnErrorCode);
        Assert.Equal(SiteStatus.Disconnected, bed.Status.Status);

        // Still exactly one error after 2.5 seconds shows that no further attempt was made.
        Thread.Sleep(2500);
        Assert.Single(errors);
    }

    /// <summary>
    /// A deployment that no site joins ends: at a logout while its site still retries an absent
    /// gateway, and at once when it holds no site.
    /// </summary>
    [Fact]
    public void ADeploymentWithoutAConnectedSiteEnds()
    {
        using var bed = new ProxyTestBed();
        bed.Gateway.Dispose();
        // With the gateway disposed the site keeps retrying, so the deployment stays OutOfSync
        // until the logout below ends it.
        bed.Pump(() => bed.Driver.OutOfSync);
        bed.Sites.UpdateSiteConfig(null);
        bed.Pump(() => !bed.Driver.Connected && !bed.Driver.OutOfSync);

        var empty = Shared.Utility.Json.Serializer.ToJson(SiteConfigToDeploy.ToDeployment(new SiteConfig([])));
        // The call runs on a pool thread with a ten-second limit, so a deployment that waits for a
        // site fails the test instead of hanging it.
        Assert.True(Task.Run(() => bed.Device.Deploy(empty, ProxyTestBed.NewVpnCertificate(), ProxyTestBed.Ca.Pem)).Wait(TimeSpan.FromSeconds(10)));
    }
}
