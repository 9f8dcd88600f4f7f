/*
 * Exercises one site's control channel over a substituted driver link: the test raises received
 * messages as events and inspects what the channel sends. One test shows that a read blocks until
 * the driver delivers a message. The other runs a JSON-RPC client over the channel against a
 * gateway that never answers. Only the client's own timeout, and the cancellation it sends, can
 * end that request.
 */
using System.Text.Json;
using NSubstitute;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using StreamJsonRpc;
using Xunit;

namespace Shared.Tests.Gateway;

/// <summary>
/// A site's control channel over a driver link that a test plays.
/// </summary>
public class ControlChannelTests
{
    private readonly IVpnDriverControlChannelCommunication _driver = Substitute.For<IVpnDriverControlChannelCommunication>();

    [Fact]
    public async Task AReadWaitsForTheDriversMessage()
    {
        using var channel = new VpnDriverControlChannel(_driver, "site-a");
        // The read starts before any message exists, and the delay lets it reach its wait, so the
        // message arrives while the read is pending.
        var read = Task.Run(channel.ReadMessage);
        await Task.Delay(200);

        _driver.OnControlChannelMessageReceived += Raise.Event<ControlChannelMessageReceivedDelegate>("site-a", new { ping = 1 });

        // The anonymous object raised by the driver comes back from the read as compact JSON text.
        Assert.Equal("{\"ping\":1}", await read.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    /// <summary>
    /// The gateway leaves the request unanswered and answers only the cancellation that the timeout sends.
    /// </summary>
    [Fact]
    public async Task ARequestTheGatewayNeverAnswersFailsAfterTheTimeout()
    {
        _driver.When(d => d.SendControlChannelMessage(Arg.Any<VpnDriverControlChannelMessageContract>())).Do(call =>
        {
            // Sent messages carry a JsonDocument. The error reply reuses the id found in the
            // cancel request's params, so it ends the request that was cancelled and not some
            // other one.
            var message = ((JsonDocument)call.Arg<VpnDriverControlChannelMessageContract>().Message).RootElement;
            if (message.GetProperty("method").GetString() == "$/cancelRequest")
                _driver.OnControlChannelMessageReceived += Raise.Event<ControlChannelMessageReceivedDelegate>("site-a",
                    new { jsonrpc = "2.0", id = message.GetProperty("params").GetProperty("id").GetInt32(), error = new { code = -32800, message = "Canceled" } });
        });
        using var channel = new VpnDriverControlChannel(_driver, "site-a");
        var rpc = new JsonRpc(new TextMessageHandler(channel, new SystemTextJsonFormatter()));
        rpc.StartListening();
        using var client = new ControlChannelClient(rpc, 3, "gw-1");

        var request = client.BeginUpdateTokens(null, null, null);
        // Polls once a second for up to 40 seconds until the client has collected an outcome,
        // which can only come from its timeout.
        for (var i = 0; i < 40 && !request.ResultCollected(); i++)
            await Task.Delay(1000);

        // The cancelled request surfaces to the caller as an IOException.
        Assert.Throws<IOException>(() => request.GetResult());
    }
}
