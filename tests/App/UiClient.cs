using System.Net.Sockets;
using System.Text.Json;
using StreamJsonRpc;

namespace Shared.Tests.App;

/// <summary>
/// A UI on the UI link: calls the service and keeps every notification it pushes.
/// </summary>
public sealed class UiClient : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly List<(string Name, JsonElement[] Args)> _received = new();

    public JsonRpc Rpc { get; }

    private UiClient(TcpClient tcp)
    {
        _tcp = tcp;
        var formatter = new SystemTextJsonFormatter();
        Rpc = new JsonRpc(new NewLineDelimitedMessageHandler(tcp.GetStream(), tcp.GetStream(), formatter));
        foreach (var name in new[] { "sendCurrentState", "sendWeblink", "sendStoredSettings" })
        {
            Rpc.AddLocalRpcMethod(name, new Action<JsonElement>(arg => Record(name, [arg])));
        }
        foreach (var name in new[] { "sendSamlLink", "logout" })
        {
            Rpc.AddLocalRpcMethod(name, new Action<JsonElement, JsonElement>((a, b) => Record(name, [a, b])));
        }
        Rpc.AddLocalRpcMethod("shutdown", new Action(() => Record("shutdown", [])));
        Rpc.AddLocalRpcMethod("ping", new Func<bool>(() => true));
        Rpc.StartListening();
    }

    public static async Task<UiClient> ConnectAsync(int port)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync("127.0.0.1", port);
                return new UiClient(tcp);
            }
            catch (SocketException) when (DateTime.UtcNow < deadline)
            {
                tcp.Dispose();
                await Task.Delay(100);
            }
        }
    }

    private void Record(string name, JsonElement[] args)
    {
        lock (_received)
        {
            _received.Add((name, args));
        }
    }

    public Task<JsonElement> CallAsync(string method, params object?[] args) => Rpc.InvokeAsync<JsonElement>(method, args);

    /// <summary>
    /// The first argument of the first notification of that name that matches, waiting for it up
    /// to the timeout.
    /// </summary>
    public async Task<JsonElement> WaitForAsync(string name, Func<JsonElement, bool> match, int timeoutSeconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            lock (_received)
            {
                foreach (var (received, args) in _received)
                {
                    var first = args.Length > 0 ? args[0] : default;
                    if (received == name && match(first))
                    {
                        return first;
                    }
                }
            }
            await Task.Delay(25);
        }
        throw new TimeoutException($"No matching '{name}' within {timeoutSeconds} s");
    }

    /// <summary>
    /// Waits for a pushed state that matches.
    /// </summary>
    public Task<JsonElement> WaitForStateAsync(Func<JsonElement, bool> match, int timeoutSeconds = 20) =>
        WaitForAsync("sendCurrentState", match, timeoutSeconds);

    public void Dispose()
    {
        Rpc.Dispose();
        _tcp.Dispose();
    }
}
