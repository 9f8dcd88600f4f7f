using Hosts.Driver;
using NSubstitute;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Xunit;

namespace Shared.Tests.Gateway;

public class GatewayLogicTests
{
    [Fact]
    public void LogsInUpdatesTokensAndReportsUnreachableSites()
    {
        using var bed = new GatewayTestBed();
        var gateway = bed.CreateGateway();
        bed.Pump(() => gateway.IsConnected);
        Assert.True(bed.Channel!.LoggedIn);

        // Raising the entitlement update, even with unchanged data, must make the gateway send
        // update-tokens as the second method after login.
        bed.Tokens.OnEntitlementTokensUpdated += Raise.Event<EntitlementTokensUpdated>(bed.Tokens.AuthorizationData);
        bed.Pump(() => bed.Channel.Methods.Count == 2);
        Assert.Equal(new[] { "login", "update-tokens" }, bed.Channel.Methods);

        gateway.NotifySitesUnreachableUpdated(new[] { "site-b" });
        bed.Pump(() => bed.Channel.UnreachableSites.Count == 1);
        Assert.Equal("site-b", bed.Channel.UnreachableSites[0]);
    }

    /// <summary>
    /// Each rejection takes its own way to a new token, and the session comes up once the token is good.
    /// </summary>
    [Theory]
    [InlineData("claims-raw", TokenState.Invalid, "refresh claims-id")]
    [InlineData("claims-raw", TokenState.Expired, "update claims-id")]
    [InlineData("ent-raw", TokenState.Invalid, "update ent-id")]
    public void SurvivesARejectedToken(string raw, TokenState state, string expected)
    {
        using var bed = new GatewayTestBed();
        // Records are immutable, so the issued entry is replaced with a copy in the rejected state
        // before the gateway logs in.
        bed.Issued[raw] = bed.Issued[raw] with { State = state };
        var asked = new List<string>();
        // Arg.Do records every id the gateway asks to refresh or update. The first entry shows the
        // route taken: an invalid claims token is refreshed, while an expired claims token or an
        // invalid entitlement token gets a token id update.
        bed.Tokens.RefreshClaimsToken(Arg.Do<string>(id => asked.Add("refresh " + id)));
        bed.Tokens.UpdateTokenId(Arg.Do<string>(id => asked.Add("update " + id)), 0);
        var gateway = bed.CreateGateway();
        bed.Pump(() => asked.Count > 0);
        Assert.Equal(expected, asked[0]);
        Assert.False(gateway.IsConnected);

        // The token is marked valid, then the matching event is raised: a claims token update for
        // the claims token, an entitlement update otherwise. After that the gateway must connect.
        bed.Issued[raw] = bed.Issued[raw] with { State = TokenState.Valid };
        if (raw == "claims-raw")
            bed.Tokens.OnClaimsTokenUpdated += Raise.Event<ClaimsTokenUpdated>(new AuthenticationData(bed.Tokens.ClaimsToken!, new(), new(), null, null, null, false, false, null, null, false));
        else
            bed.Tokens.OnEntitlementTokensUpdated += Raise.Event<EntitlementTokensUpdated>(bed.Tokens.AuthorizationData);
        bed.Pump(() => gateway.IsConnected);
    }

    [Fact]
    public void RejectedDeviceClaimsLeaveTheGatewayDisconnected()
    {
        using var bed = new GatewayTestBed();
        bed.DeviceClaims.DeviceClaimsToken.Returns(new DeviceClaimsToken());
        // The issued table rejects exactly the raw text that TokenParser makes from the empty
        // device claims token the consumer returns, so that token is refused when the gateway
        // sends it.
        bed.Issued[TokenParser.CreateDeviceClaimsToken(new DeviceClaimsToken())!] = new("device", TokenState.Invalid);
        var gateway = bed.CreateGateway();
        // The wait ends once the channel has recorded more than one method, and the gateway must
        // not be connected at that point.
        bed.Pump(() => bed.Channel?.Methods.Count > 1);
        Assert.False(gateway.IsConnected);
    }

    [Theory]
    [InlineData("display-message")]
    [InlineData("token-renewal-notification")]
    [InlineData("session-removed")]
    [InlineData("send-logs")]
    public void AGatewaysRequestReachesItsHandler(string push)
    {
        using var bed = new GatewayTestBed();
        var gateway = bed.CreateGateway();
        bed.Pump(() => gateway.IsConnected);
        bed.Driver.Session!.PushAsync(GatewayTestBed.SiteName, push).Wait();
        // Each push has its own visible effect: a remedy message naming the site, a token id
        // update for the claims token, a second login after the session is removed, or the site
        // name among sent logs.
        Func<bool> handled = push switch
        {
            "display-message" => () => bed.Remedies.ReceivedCalls().Any(call => call.GetArguments()[0] is RemedyDisplayMessage { Message: "Message from the gateway of site-a" }),
            "token-renewal-notification" => () => bed.Tokens.ReceivedCalls().Any(call => call.GetMethodInfo().Name == "UpdateTokenId" && (string)call.GetArguments()[0]! == "claims-id"),
            "session-removed" => () => bed.Channel?.Methods.Count(method => method == "login") == 2,
            _ => () => bed.SentLogs.Contains(GatewayTestBed.SiteName)
        };
        bed.Pump(handled);
        // After the handler runs, the gateway must be connected again; for session-removed that
        // means after the new login.
        bed.Pump(() => gateway.IsConnected);
    }

    [Fact]
    public void ALogRequestIsRefusedAsUnsupportedWhereLogsCannotBeSent()
    {
        using var bed = new GatewayTestBed { SendsLogs = false };
        var gateway = bed.CreateGateway();
        bed.Pump(() => gateway.IsConnected);
        bed.Driver.Session!.PushAsync(GatewayTestBed.SiteName, "send-logs").Wait();
        // Exactly one answer is awaited, and its error code is the one the client uses to refuse a
        // request it cannot serve.
        bed.Pump(() => bed.Channel!.Answers.Count == 1);
        Assert.Equal(-33000, (int)bed.Channel!.Answers[0]["error"]!["code"]!);
    }

    [Fact]
    public void ALostDriverLinkEndsTheSessionAndItComesBack()
    {
        using var bed = new GatewayTestBed();
        var gateway = bed.CreateGateway();
        bed.Pump(() => gateway.IsConnected && bed.Status?.Status == SiteStatus.Up);

        // The loss is seen through the link's event: a single pass can lose the link and make it anew.
        var lost = false;
        // The flag is or-ed, so a later reconnect event cannot clear it.
        bed.DriverConnection.OnConnectionChanged += connected => lost |= !connected;
        bed.Driver.Session!.Dispose();
        bed.Pump(() => lost);
        // The gateway must reconnect and log in on the new session's channel, so the deadline is
        // doubled to 20 seconds.
        bed.Pump(() => gateway.IsConnected && bed.Driver.Session!.Channel(GatewayTestBed.SiteName)?.LoggedIn == true, 20);
    }
}
