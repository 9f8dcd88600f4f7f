/*
 * Connects to the program's UI link as a JSON-RPC peer over TCP, with newline-delimited
 * System.Text.Json messages. The constructor registers handlers for every notification the service
 * pushes. Each notification is appended, with its arguments, to one lock-guarded log that is never
 * cleared. Tests call service methods through CallAsync and read the log with WaitForAsync,
 * WaitForStateAsync and Count, so a wait can match notifications pushed long before it started.
 */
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
    /// <summary>
    /// Written by the RPC dispatcher and read by waiting tests on other threads, so every access
    /// locks this list.
    /// </summary>
    private readonly List<(string Name, JsonElement[] Args)> _received = new();

    public JsonRpc Rpc { get; }

    private UiClient(TcpClient tcp)
    {
        _tcp = tcp;
        var formatter = new SystemTextJsonFormatter();
        // One TCP stream serves both reading and writing.
        Rpc = new JsonRpc(new NewLineDelimitedMessageHandler(tcp.GetStream(), tcp.GetStream(), formatter));
        // All handlers are added before StartListening, so no notification pushed right after
        // connecting is lost.
        foreach (var name in new[] { "sendCurrentState", "sendWeblink", "sendStoredSettings", "appTriggered", "appCancelled", "webStatusUpdated" })
        {
            Rpc.AddLocalRpcMethod(name, new Action<JsonElement>(arg => Record(name, [arg])));
        }
        foreach (var name in new[] { "sendSamlLink", "logout" })
        {
            Rpc.AddLocalRpcMethod(name, new Action<JsonElement, JsonElement>((a, b) => Record(name, [a, b])));
        }
        Rpc.AddLocalRpcMethod("shutdown", new Action(() => Record("shutdown", [])));
        // The service's ping gets true back; UnansweredPingsRestartTheListener covers a peer that
        // never answers.
        Rpc.AddLocalRpcMethod("ping", new Func<bool>(() => true));
        Rpc.StartListening();
    }

    public static async Task<UiClient> ConnectAsync(int port)
    {
        // Retries for up to 30 seconds while the program's listener may still be starting. Past
        // the deadline the filter stops catching, and the SocketException reaches the caller.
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
                // A TcpClient that failed to connect is dropped, and a new one is made for the
                // next attempt.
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

    /// <summary>
    /// The args array is sent as positional parameters, and the result is read back as raw JSON.
    /// </summary>
    public Task<JsonElement> CallAsync(string method, params object?[] args) => Rpc.InvokeAsync<JsonElement>(method, args);

    /// <summary>
    /// The first argument of the first notification of that name that matches, waiting for it up
    /// to the timeout; with several conditions, each one after the notification of the one before.
    /// </summary>
    public async Task<JsonElement> WaitForAsync(string name, params Func<JsonElement, bool>[] matches)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            lock (_received)
            {
                // Each poll scans the log from its start; next counts how many conditions have
                // matched so far, in order.
                var next = 0;
                foreach (var (received, args) in _received)
                {
                    // A notification without arguments is tested against a default JsonElement.
                    var first = args.Length > 0 ? args[0] : default;
                    // Example: with conditions A and B and states s1 (meets A), s2 (fails B) and
                    // s3 (meets B), s1 moves next to 1, s2 is passed over, and s3 is returned.
                    if (received == name && matches[next](first) && ++next == matches.Length)
                    {
                        return first;
                    }
                }
            }
            // Polls every 25 ms for up to 20 seconds. Conditions that read outside state, such as
            // Count, are evaluated again on each pass.
            await Task.Delay(25);
        }
        lock (_received)
        {
            // The timeout message shows the arguments of the last notification of that name, or
            // "none".
            var last = _received.LastOrDefault(r => r.Name == name).Args;
            throw new TimeoutException($"No matching '{name}' in time; last: {(last == null ? "none" : string.Join(", ", last))}");
        }
    }

    public int Count(string name)
    {
        lock (_received)
        {
            return _received.Count(r => r.Name == name);
        }
    }

    /// <summary>
    /// Waits for pushed states that match, in this order.
    /// </summary>
    public Task<JsonElement> WaitForStateAsync(params Func<JsonElement, bool>[] matches) => WaitForAsync("sendCurrentState", matches);

    public void Dispose()
    {
        // The RPC link is disposed before the socket under it.
        Rpc.Dispose();
        _tcp.Dispose();
    }
}
