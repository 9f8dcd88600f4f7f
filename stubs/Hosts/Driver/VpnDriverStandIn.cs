// Stand-in for the VPN driver (a device): the local service that the client's driver link talks to
// over TCP on 127.0.0.1, one JSON-RPC message per line. It deploys the sites it is given, reports
// their status and how long the network has been idle, and answers each site's gateway control
// channel behind "send-to".
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using StreamJsonRpc;

namespace Hosts.Driver;

public class VpnDriverOptions
{
    /// <summary>
    /// 0 takes a free port.
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// When not 0, deploy is refused with this driver error code (4 is a refused client certificate).
    /// </summary>
    public int DeployErrorCode { get; set; }

    public GatewayOptions Gateway { get; set; } = new();
}

public class VpnDriverStandIn : IDisposable
{
    private readonly VpnDriverOptions _options;
    private readonly TcpListener _listener;
    private readonly List<DriverSession> _sessions = new();

    public VpnDriverStandIn(VpnDriverOptions options)
    {
        _options = options;
        _listener = new TcpListener(IPAddress.Loopback, options.Port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// The session of the client connected last.
    /// </summary>
    public DriverSession? Session
    {
        get
        {
            lock (_sessions)
            {
                return _sessions.LastOrDefault();
            }
        }
    }

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }
            lock (_sessions)
            {
                _sessions.Add(new DriverSession(client, _options));
            }
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_sessions)
        {
            _sessions.ForEach(session => session.Dispose());
        }
    }
}

/// <summary>
/// One client's link: the deployed sites, their status, and their gateways' control channels.
/// </summary>
public class DriverSession : IDisposable
{
    private readonly TcpClient _client;
    private readonly VpnDriverOptions _options;
    private readonly JsonRpc _rpc;
    private readonly Dictionary<string, JsonNode> _sites = new();
    private readonly Dictionary<string, GatewayControlChannel> _channels = new();
    private DateTime _lastUp;

    public DriverSession(TcpClient client, VpnDriverOptions options)
    {
        _client = client;
        _options = options;
        var stream = client.GetStream();
        _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, new SystemTextJsonFormatter()), this);
        _rpc.StartListening();
        _ = ReportIdleAsync();
    }

    public List<string> Calls { get; } = new();

    public string? LogLevel { get; private set; }

    public List<JsonNode> DisconnectedGateways { get; } = new();

    [JsonRpcIgnore]
    public GatewayControlChannel? Channel(string siteName)
    {
        lock (this)
        {
            return _channels.GetValueOrDefault(siteName);
        }
    }

    [JsonRpcMethod("hello")]
    public void Hello() => Record("hello");

    [JsonRpcMethod("deploy")]
    public async Task<object?> DeployAsync(JsonElement siteConfig)
    {
        Record("deploy");
        if (_options.DeployErrorCode != 0)
        {
            throw new LocalRpcException("Deploy refused") { ErrorCode = _options.DeployErrorCode };
        }
        lock (this)
        {
            var sites = JsonNode.Parse(siteConfig.GetRawText())!["sites"]!.AsArray();
            Console.WriteLine($"VPN driver: deploy {string.Join("; ", sites.Select(site => $"{site!["name"]}: {string.Join(", ", site["gateways"]!.AsArray().Select(gw => $"{gw!["id"]} at {gw["address"]}"))}"))}");
            foreach (var gone in _sites.Keys.Except(sites.Select(site => (string)site!["name"]!)).ToList())
            {
                _sites.Remove(gone);
                _channels.Remove(gone);
            }
            foreach (var site in sites)
            {
                var name = (string)site!["name"]!;
                _sites[name] = site.DeepClone();
                if (!_channels.ContainsKey(name))
                {
                    _channels[name] = new GatewayControlChannel(name, _options.Gateway, push => NotifyAsync("send-to", "staticid", name, push));
                    _lastUp = DateTime.UtcNow;
                }
            }
        }
        await SendStatusAsync();
        return null;
    }

    [JsonRpcMethod("undeploy")]
    public async Task UndeployAsync()
    {
        Record("undeploy");
        lock (this)
        {
            foreach (var site in _sites.Values)
            {
                site["down"] = true;
            }
        }
        await SendStatusAsync();
        lock (this)
        {
            _sites.Clear();
            _channels.Clear();
        }
    }

    /// <summary>
    /// Drops a gateway of a site; the site stays up while it has another gateway.
    /// </summary>
    [JsonRpcMethod("disconnect")]
    public async Task DisconnectAsync(JsonElement gateway)
    {
        Record("disconnect");
        var node = JsonNode.Parse(gateway.GetRawText())!;
        Console.WriteLine($"VPN driver: disconnect {node["site-id"]}/{node["gw-id"]}");
        lock (this)
        {
            DisconnectedGateways.Add(node);
            var gateways = _sites.GetValueOrDefault((string)node["site-id"]!)?["gateways"]?.AsArray();
            var dropped = gateways?.FirstOrDefault(gw => (string?)gw?["id"] == (string?)node["gw-id"]);
            gateways?.Remove(dropped);
        }
        await SendStatusAsync();
    }

    [JsonRpcMethod("setloglevel")]
    public int SetLogLevel(string level)
    {
        Record("setloglevel");
        LogLevel = level;
        return 0;
    }

    [JsonRpcMethod("log-extra-info")]
    public object? LogExtraInfo()
    {
        Record("log-extra-info");
        return null;
    }

    [JsonRpcMethod("send-to")]
    public async Task SendToAsync(JsonElement contract)
    {
        var node = JsonNode.Parse(contract.GetRawText())!;
        var id = (string?)node["id"];
        var siteId = (string)node["site-id"]!;
        var channel = Channel(siteId);
        if (channel == null)
        {
            await NotifyAsync("send-to-error", id, siteId);
            return;
        }
        foreach (var output in channel.Handle(node["message"]!))
        {
            await NotifyAsync("send-to", id, siteId, output);
        }
    }

    /// <summary>
    /// Every second while a site is up, the seconds since the last traffic: none passes here, so
    /// since a site last came up.
    /// </summary>
    private async Task ReportIdleAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        while (!_rpc.Completion.IsCompleted && await timer.WaitForNextTickAsync())
        {
            uint? idle;
            lock (this)
            {
                idle = _sites.Values.Any(site => site["down"]?.GetValue<bool>() != true) ? (uint)(DateTime.UtcNow - _lastUp).TotalSeconds : null;
            }
            if (idle != null)
            {
                await NotifyAsync("network-idle", idle);
            }
        }
    }

    /// <summary>
    /// Sends what the gateway of a site pushes, as it arrives through the tunnel.
    /// </summary>
    [JsonRpcIgnore]
    public Task PushAsync(string siteName, string method) => NotifyAsync("send-to", "staticid", siteName, Channel(siteName)!.CreatePush(method));

    private Task SendStatusAsync()
    {
        var statuses = new JsonObject();
        string? ip4 = null, ip6 = null;
        lock (this)
        {
            foreach (var (name, site) in _sites)
            {
                var gateway = site["gateways"]?.AsArray().FirstOrDefault();
                var up = site["down"]?.GetValue<bool>() != true && gateway != null;
                statuses[name] = new JsonObject
                {
                    ["status"] = up ? "up" : "disconnected",
                    ["host"] = up ? (string?)gateway!["address"] : null,
                    ["ip"] = up ? (string?)site["ipv4"] : null,
                    ["error-code"] = 0
                };
                ip4 ??= up ? (string?)site["ipv4"] : null;
                ip6 ??= up ? (string?)site["ipv6"] : null;
            }
        }
        return NotifyAsync("status", statuses, ip4, ip6);
    }

    private async Task NotifyAsync(string method, params object?[] arguments)
    {
        try
        {
            await _rpc.NotifyAsync(method, arguments);
        }
        catch (Exception e) when (e is ConnectionLostException or ObjectDisposedException)
        {
        }
    }

    private void Record(string call)
    {
        lock (Calls)
        {
            Calls.Add(call);
        }
    }

    [JsonRpcIgnore]
    public void Dispose()
    {
        _rpc.Dispose();
        _client.Dispose();
    }
}
