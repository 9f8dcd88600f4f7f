// Part of the stand-in for the native proxy engine (see SdpProxyWrapper): one engine instance. It keeps
// its settings, routes and DNS, serves the PAC script it holds, and reads each registered gateway
// tunnel, raising the control-packet and close callbacks. It carries no proxied traffic: IP packets
// that arrive on a tunnel are dropped and the proxy port is not opened.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Shared.Ssl;

namespace Shared.Proxy;

internal sealed class SdpProxyEngine
{
    private const byte ControlType = 250;
    private const string DirectPacScript = "function FindProxyForURL(url, host) { return \"DIRECT\"; }";

    // The numbering of the client's log levels: Dump, Trace, Debug, Info, Warn, Error.
    private const int LevelTrace = 1;
    private const int LevelDebug = 2;
    private const int LevelInfo = 3;

    private readonly object _lock = new();
    private readonly Dictionary<long, Gateway> _gateways = new();
    private readonly List<(string Address, int Prefix, long GatewayId, bool Excluded)> _routes = new();
    private readonly List<string> _dnsServers = new();
    private readonly List<string> _searchDomains = new();
    private readonly List<string> _noProxy = new();
    private readonly ManualResetEventSlim _stopped = new();
    private long _lastGatewayId = -1;
    private int _pacVersion;
    private TcpListener _pacListener;
    private string _userPacScript = "";
    private string _policyPacScript = "";
    private string _dnsRewriter = "";

    public string ListenHost { get; set; } = "localhost";
    public string PacListenHost { get; set; } = "localhost";
    public (ushort First, int Count) ListenPorts { get; set; }
    public (ushort First, int Count) PacListenPorts { get; set; }
    public string DefaultProxy { get; set; }
    public SdpProxyWrapper.ProxyErrorCallback ErrorCallback { get; set; }
    public IntPtr ErrorParam { get; set; }
    public SdpProxyWrapper.ProxyPacCallback PacCallback { get; set; }
    private SdpProxyWrapper.ProxyLogCallback _logCallback;
    private int _logLevel;

    public void SetLog(SdpProxyWrapper.ProxyLogCallback callback, int level)
    {
        _logLevel = level;
        _logCallback = callback;
    }

    /// <summary>
    /// The user's own script comes first; a script set by policy replaces it.
    /// </summary>
    public void SetPacScript(string script, bool policy)
    {
        lock (_lock)
        {
            if (policy)
            {
                _policyPacScript = script ?? "";
            }
            else
            {
                _userPacScript = script ?? "";
            }
        }

        Log(LevelDebug, $"{(policy ? "policy" : "user")} PAC script set ({script?.Length ?? 0} characters)");
        AnnouncePac();
    }

    public void AddNoProxy(string pattern) => Keep(_noProxy, pattern, "no-proxy pattern");

    public void AddDnsServer(string ip)
    {
        if (IPAddress.TryParse(ip, out _))
        {
            Keep(_dnsServers, ip, "DNS server");
        }
        else
        {
            Error($"invalid DNS server '{ip}'");
        }
    }

    public void AddSearchDomain(string domain) => Keep(_searchDomains, domain, "DNS search domain");

    public void SetupDnsRewriter(string servers, string entries)
    {
        lock (_lock)
        {
            _dnsRewriter = $"{servers};{entries}";
        }

        Log(LevelInfo, $"DNS rewriter: servers '{servers}', entries '{entries}'");
    }

    public long AddGateway(string name, string ip4, string ip6, uint tunnel, SdpProxyWrapper.VpnCtrlCallback ctrl,
        IntPtr ctrlParam, SdpProxyWrapper.VpnCloseCallback close, IntPtr closeParam)
    {
        var stream = SslWrapper.GetTunnelStream(tunnel);
        if (stream == null)
        {
            Error($"gateway '{name}': tunnel {tunnel} is not open");
            return -1;
        }

        var gateway = new Gateway(Interlocked.Increment(ref _lastGatewayId), ctrl, ctrlParam, close, closeParam);
        lock (_lock)
        {
            _gateways[gateway.Id] = gateway;
        }

        Log(LevelInfo, $"gateway {gateway.Id} '{name}' ({ip4} {ip6}) on tunnel {tunnel}");
        new Thread(() => Read(gateway, stream)) { IsBackground = true, Name = "SdpProxy " + name }.Start();
        return gateway.Id;
    }

    /// <summary>
    /// The gateway's routes go with it; its tunnel raises no callback afterwards.
    /// </summary>
    public void DelGateway(long id)
    {
        lock (_lock)
        {
            if (_gateways.Remove(id, out var gateway))
            {
                gateway.Removed = true;
            }

            _routes.RemoveAll(r => r.GatewayId == id);
        }

        Log(LevelInfo, $"gateway {id} removed");
    }

    public void Reset()
    {
        lock (_lock)
        {
            foreach (var gateway in _gateways.Values)
            {
                gateway.Removed = true;
            }

            _gateways.Clear();
            _routes.Clear();
            _dnsServers.Clear();
            _searchDomains.Clear();
            _dnsRewriter = "";
        }

        Log(LevelInfo, "gateways, routes and DNS reset");
    }

    public void SetRoute(string address, string prefix, long gatewayId, bool excluded, bool add)
    {
        if (!IPAddress.TryParse(address, out var ip) || !int.TryParse(prefix, out var length) || length < 0 ||
            length > (ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128))
        {
            Error($"invalid route {address}/{prefix}");
            return;
        }

        var route = (ip.ToString(), length, gatewayId, excluded);
        lock (_lock)
        {
            if (!add)
            {
                _routes.Remove(route);
            }
            else if (!_routes.Contains(route))
            {
                _routes.Add(route);
            }
        }

        Log(LevelDebug, $"{(add ? "added" : "removed")} {(excluded ? "excluded " : "")}route {ip}/{length} of gateway {gatewayId}");
    }

    /// <summary>
    /// Serves the PAC script on the first free port of the PAC range until stopped. Returns 0, or 1
    /// when the PAC listen host does not resolve.
    /// </summary>
    public int Run()
    {
        Log(LevelInfo, $"proxy port range {ListenHost}:{ListenPorts.First}+{ListenPorts.Count} is not opened: no traffic is carried");
        IPAddress address;
        try
        {
            address = Dns.GetHostAddresses(PacListenHost).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
        }
        catch (SocketException e)
        {
            Error($"PAC listen host '{PacListenHost}': {e.Message}");
            return 1;
        }

        for (var port = PacListenPorts.First; port < PacListenPorts.First + PacListenPorts.Count && _pacListener == null; port++)
        {
            var listener = new TcpListener(address, port);
            try
            {
                listener.Start();
                _pacListener = listener;
            }
            catch (SocketException)
            {
                Log(LevelDebug, $"PAC port {port} in use");
            }
        }

        if (_pacListener == null)
        {
            Error($"no free PAC port from {PacListenPorts.First}");
        }
        else
        {
            _ = ServePacAsync(_pacListener);
            AnnouncePac();
        }

        _stopped.Wait();
        _pacListener?.Stop();
        Log(LevelInfo, "stopped");
        return 0;
    }

    public void Stop() => _stopped.Set();

    private void AnnouncePac()
    {
        if (_pacListener == null || _stopped.IsSet)
        {
            return;
        }

        var port = ((IPEndPoint)_pacListener.LocalEndpoint).Port;
        var url = $"http://{PacListenHost}:{port}/sdp_proxy_pac_{Interlocked.Increment(ref _pacVersion)}";
        Log(LevelInfo, "PAC URL " + url);
        PacCallback?.Invoke(url);
    }

    private async Task ServePacAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => AnswerPac(client));
        }
    }

    private void AnswerPac(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                stream.ReadTimeout = 5000;
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = reader.ReadLine()?.Split(' ') ?? [];
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }

                var found = request.Length > 1 && request[1].StartsWith("/sdp_proxy_pac_");
                string script;
                lock (_lock)
                {
                    script = _policyPacScript != "" ? _policyPacScript : _userPacScript != "" ? _userPacScript : DirectPacScript;
                }

                var body = found ? Encoding.UTF8.GetBytes(script) : [];
                var status = found ? "200 OK\r\nContent-Type: application/x-ns-proxy-autoconfig" : "404 Not Found";
                stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                stream.Write(body);
            }
            catch (IOException e)
            {
                Log(LevelDebug, "PAC request failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Reads one packet at a time: a control packet (250, subtype, body length big-endian, body) goes
    /// whole to the control callback; an IPv4 or IPv6 packet is dropped. The end of the tunnel raises
    /// the close callback unless the gateway was removed.
    /// </summary>
    private void Read(Gateway gateway, Stream stream)
    {
        var packet = new byte[40 + 65535];
        try
        {
            while (!gateway.Removed)
            {
                stream.ReadExactly(packet, 0, 4);
                var header = 4;
                int length;
                switch (packet[0] == ControlType ? 0 : packet[0] >> 4)
                {
                    case 0:
                        length = 4 + (packet[2] << 8 | packet[3]);
                        break;
                    case 4:
                        length = packet[2] << 8 | packet[3];
                        break;
                    case 6:
                        stream.ReadExactly(packet, 4, 2);
                        header = 6;
                        length = 40 + (packet[4] << 8 | packet[5]);
                        break;
                    default:
                        throw new InvalidDataException($"unknown packet type {packet[0]}");
                }

                if (length < header)
                {
                    throw new InvalidDataException($"bad packet length {length}");
                }

                stream.ReadExactly(packet, header, length - header);
                if (packet[0] != ControlType)
                {
                    Log(LevelTrace, $"gateway {gateway.Id}: {length}-byte IP packet dropped");
                    continue;
                }

                Log(LevelTrace, $"gateway {gateway.Id}: control packet {packet[1]}, {length} bytes");
                if (gateway.Removed)
                {
                    break;
                }

                var pinned = GCHandle.Alloc(packet, GCHandleType.Pinned);
                try
                {
                    gateway.Ctrl(gateway.Id, pinned.AddrOfPinnedObject(), length, gateway.CtrlParam);
                }
                finally
                {
                    pinned.Free();
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or NotSupportedException)
        {
            Log(LevelInfo, $"gateway {gateway.Id}: tunnel ended: {e.Message}");
        }

        if (!gateway.Removed)
        {
            gateway.Close(gateway.Id, gateway.CloseParam);
        }
    }

    private void Keep(List<string> list, string value, string what)
    {
        lock (_lock)
        {
            list.Add(value);
        }

        Log(LevelInfo, $"{what} '{value}'");
    }

    private void Log(int level, string message)
    {
        if (level >= _logLevel)
        {
            _logCallback?.Invoke(message, level);
        }
    }

    private void Error(string message) => ErrorCallback?.Invoke(message, ErrorParam);

    private sealed record Gateway(long Id, SdpProxyWrapper.VpnCtrlCallback Ctrl, IntPtr CtrlParam,
        SdpProxyWrapper.VpnCloseCallback Close, IntPtr CloseParam)
    {
        public volatile bool Removed;
    }
}
