/*
 * Drives the device network logic with substituted system information and token providers, feeding
 * it adapters and DNS suffixes and stepping its clock by hand. Start wires the suspend, resume and
 * address-change events into one event list; suspend and resume also flip the site status
 * provider's Suspended flag the way a host would. Check then processes one tick. Tests change what
 * the substitutes return between ticks and assert the recorded event sequence.
 */
using System.Net;
using System.Net.NetworkInformation;
using NSubstitute;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests.Gateway;

public class DeviceNetworkLogicTests
{
    private readonly ISystemInformationProvider _system = Substitute.For<ISystemInformationProvider>();
    private readonly ITokenProvider _tokens = Substitute.For<ITokenProvider>();
    private readonly SiteStatusProvider _sites = new();
    private readonly List<string> _events = new();
    /// <summary>
    /// Test clock in seconds. It starts at the current time since start, and only Check moves it
    /// forward.
    /// </summary>
    private double _seconds = Time.GetTimeInSecondsSinceStart().Seconds;

    private DeviceNetworkLogic Start(params string[] addresses)
    {
        var adapters = new[] { Adapter(addresses) };
        _system.GetFilteredNetworkInterfaces().Returns(adapters);
        _system.GetFilteredDnsSuffixes().Returns(new[] { "home.test" });
        _tokens.AuthorizationData.Returns(new AuthorizationData { TrustedNetworkCheckDnsSuffix = "corp.test" });
        var logic = new DeviceNetworkLogic(_tokens, _sites, _system);
        logic.OnSuspend += () => { _events.Add("suspend"); _sites.Suspended = true; };
        logic.OnResume += () => { _events.Add("resume"); _sites.Suspended = false; };
        logic.OnIpAddressChange += () => _events.Add("address");
        logic.Initialize();
        return logic;
    }

    /// <summary>
    /// Each check runs one check period after the last.
    /// </summary>
    private void Check(DeviceNetworkLogic logic)
    {
        logic.Process(new Time(_seconds));
        // The clock advances after processing, so the first tick runs at the starting time.
        _seconds += 31;
    }

    [Fact]
    public void SuspendsOnATrustedNetworkAndResumesOffIt()
    {
        using var logic = Start("192.0.2.10");
        Check(logic);
        // CORP.test. must count as corp.test, so the trusted suffix has to match regardless of
        // case and a trailing dot.
        _system.GetFilteredDnsSuffixes().Returns(new[] { "home.test", "CORP.test." });
        Check(logic);
        // Two checks on the trusted network yield a single suspend, so the event is raised only on
        // the change.
        Check(logic);
        _system.GetFilteredDnsSuffixes().Returns(new[] { "home.test" });
        Check(logic);
        // Likewise, the second check off the trusted network must not resume again.
        Check(logic);
        Assert.Equal(new[] { "suspend", "resume" }, _events);
    }

    /// <summary>
    /// Only a routable unicast address counts as an address change. Added loopback, IPv4 and IPv6
    /// link-local, and multicast addresses must raise nothing.
    /// </summary>
    [Theory]
    [InlineData("192.0.2.11", true)]
    [InlineData("2001:db8::1", true)]
    [InlineData("127.0.0.2", false)]
    [InlineData("169.254.3.4", false)]
    [InlineData("224.0.0.251", false)]
    [InlineData("fe80::1", false)]
    [InlineData("::1", false)]
    public void AnAddressChangeCountsOnlyForUsableAddresses(string added, bool counts)
    {
        using var logic = Start("192.0.2.10");
        // The first check records the initial address set, so the second check compares against
        // it.
        Check(logic);
        var adapters = new[] { Adapter("192.0.2.10", added) };
        _system.GetFilteredNetworkInterfaces().Returns(adapters);
        Check(logic);
        Assert.Equal(counts ? new[] { "address" } : Array.Empty<string>(), _events);
    }

    /// <summary>
    /// Builds a substituted adapter that is up and lists the given addresses as its unicast
    /// addresses.
    /// </summary>
    private static NetworkInterface Adapter(params string[] addresses)
    {
        var unicast = Substitute.For<UnicastIPAddressInformationCollection>();
        var informations = addresses.Select(address =>
        {
            var information = Substitute.For<UnicastIPAddressInformation>();
            information.Address.Returns(IPAddress.Parse(address));
            return information;
        }).ToList();
        // A factory hands out a new enumerator on every call, so the logic can enumerate the
        // addresses more than once.
        unicast.GetEnumerator().Returns(_ => informations.GetEnumerator());
        var properties = Substitute.For<IPInterfaceProperties>();
        properties.UnicastAddresses.Returns(unicast);
        var adapter = Substitute.For<NetworkInterface>();
        adapter.Name.Returns("eth0");
        adapter.Description.Returns("Test adapter");
        adapter.OperationalStatus.Returns(OperationalStatus.Up);
        adapter.GetIPProperties().Returns(properties);
        return adapter;
    }
}
