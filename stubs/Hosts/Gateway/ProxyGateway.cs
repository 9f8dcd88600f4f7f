// Stand-in for a gateway as the proxy mode reaches it: a TLS endpoint that takes only client
// certificates signed by the controller's CA, sends READY and now and then PING, and carries the
// site's control channel in the gateway's control framing (type 250: JSON-RPC messages, zlib,
// fragments). Each tunnel is one control-channel session, answered by GatewayControlChannel.
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Hosts.Controller;
using Hosts.Driver;

namespace Hosts.Gateway;

public class ProxyGatewayOptions
{
    public string SiteName { get; set; } = "";

    /// <summary>
    /// 0 takes a free port.
    /// </summary>
    public int Port { get; set; }

    public X509Certificate2 ServerCertificate { get; set; }

    /// <summary>
    /// The CA that client certificates must chain to.
    /// </summary>
    public X509Certificate2 ClientCa { get; set; }

    /// <summary>
    /// Messages to the client above 100 bytes are zlib-compressed when this is set.
    /// </summary>
    public bool Compress { get; set; } = true;

    public TimeSpan PingInterval { get; set; } = TimeSpan.FromSeconds(30);

    public GatewayOptions Gateway { get; set; } = new();
}

public sealed class ProxyGateway : IDisposable
{
    private const byte Control = 250;
    private const byte Ready = 0;
    private const byte Ping = 2;
    private const byte Pong = 3;
    private const byte JsonRpc = 7;
    private const byte Fragment = 8;
    private const byte Zlib = 2;
    private const int MaxFragmentData = 65535 - 6;

    private readonly ProxyGatewayOptions _options;
    private readonly TcpListener _listener;
    private readonly List<Session> _sessions = new();

    public ProxyGateway(ProxyGatewayOptions options)
    {
        _options = options;
        _listener = new TcpListener(IPAddress.Loopback, options.Port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Starts an endpoint at the address of each gateway of the sites, relayed ones included, with a
    /// server certificate from the controller's CA.
    /// </summary>
    public static List<ProxyGateway> StartForSites(IEnumerable<ControllerConfig.Site> sites, CertificateAuthority ca, GatewayOptions gateway)
    {
        var started = new List<ProxyGateway>();
        foreach (var site in sites)
        {
            foreach (var address in site.Gateways.Concat(site.RelayedGateways ?? []).Select(g => g.Host).Distinct().Select(host => new Uri("tls://" + host)))
            {
                var endpoint = new ProxyGateway(new ProxyGatewayOptions
                {
                    SiteName = site.Name, Port = address.Port == -1 ? 443 : address.Port, ServerCertificate = ca.IssueServerCertificate(),
                    ClientCa = ca.Certificate, Gateway = gateway
                });
                endpoint.Start();
                started.Add(endpoint);
                Console.WriteLine($"Gateway of {site.Name} (proxy mode): 127.0.0.1:{endpoint.Port}");
            }
        }

        return started;
    }

    /// <summary>
    /// The sessions still open, oldest first.
    /// </summary>
    public List<Session> Sessions
    {
        get
        {
            lock (_sessions)
            {
                return _sessions.Where(session => !session.Closed).ToList();
            }
        }
    }

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    public void Dispose()
    {
        _listener.Stop();
        Sessions.ForEach(session => session.Close());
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

            _ = Task.Run(() => RunAsync(client));
        }
    }

    private async Task RunAsync(TcpClient client)
    {
        var stream = new SslStream(client.GetStream(), false, (_, certificate, _, _) => IsSignedByCa(certificate));
        try
        {
            await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _options.ServerCertificate,
                ClientCertificateRequired = true
            });
        }
        catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException)
        {
            Console.WriteLine($"Gateway of {_options.SiteName}: handshake refused: {e.Message}");
            client.Dispose();
            return;
        }

        var session = new Session(client, stream, _options.SiteName, _options.Gateway, _options.Compress);
        lock (_sessions)
        {
            _sessions.Add(session);
        }

        using var pings = new Timer(_ => session.Write(Ping, [1, 2, 3, 4]), null, _options.PingInterval, _options.PingInterval);
        session.Write(Ready, []);
        await session.ReadAsync();
    }

    private bool IsSignedByCa(X509Certificate certificate)
    {
        if (certificate == null)
        {
            return false;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(_options.ClientCa);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()));
    }

    /// <summary>
    /// One tunnel: what the client sent and the control channel that answers it.
    /// </summary>
    public sealed class Session
    {
        private readonly TcpClient _client;
        private readonly SslStream _stream;
        private readonly bool _compress;
        private readonly MemoryStream _fragments = new();

        public Session(TcpClient client, SslStream stream, string siteName, GatewayOptions gateway, bool compress)
        {
            _client = client;
            _stream = stream;
            _compress = compress;
            Channel = new GatewayControlChannel(siteName, gateway, message => Task.Run(() => Send(message)));
        }

        public GatewayControlChannel Channel { get; }

        public List<JsonNode> Received { get; } = new();

        public int Pongs { get; private set; }

        public bool Closed { get; private set; }

        public void Close()
        {
            Closed = true;
            _client.Dispose();
        }

        /// <summary>
        /// Sends a JSON-RPC message, zlib-compressed when it is above 100 bytes and that makes it
        /// smaller, in fragments when it does not fit one packet.
        /// </summary>
        public void Send(JsonNode message)
        {
            var text = Encoding.UTF8.GetBytes(message.ToJsonString());
            var compression = (byte)0;
            if (_compress && text.Length > 100)
            {
                var packed = new MemoryStream();
                using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
                {
                    zlib.Write(text);
                }

                if (packed.Length < text.Length)
                {
                    text = packed.ToArray();
                    compression = Zlib;
                }
            }

            if (1 + text.Length <= 65535)
            {
                Write(JsonRpc, [compression, .. text]);
                return;
            }

            for (var position = 0; position < text.Length; position += MaxFragmentData)
            {
                var size = Math.Min(MaxFragmentData, text.Length - position);
                var remaining = text.Length - position - size;
                Write(Fragment, [JsonRpc, compression, (byte)(remaining >> 24), (byte)(remaining >> 16), (byte)(remaining >> 8), (byte)remaining,
                    .. text.AsSpan(position, size)]);
            }
        }

        public void Write(byte subtype, byte[] body)
        {
            byte[] packet = [Control, subtype, (byte)(body.Length >> 8), (byte)body.Length, .. body];
            try
            {
                lock (_stream)
                {
                    _stream.Write(packet);
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                Closed = true;
            }
        }

        public async Task ReadAsync()
        {
            var header = new byte[4];
            try
            {
                while (true)
                {
                    await _stream.ReadExactlyAsync(header);
                    var body = new byte[header[2] << 8 | header[3]];
                    await _stream.ReadExactlyAsync(body);
                    if (header[0] != Control)
                    {
                        throw new InvalidDataException($"packet type {header[0]} where only control packets are sent");
                    }

                    Handle(header[1], body);
                }
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidDataException or System.Text.Json.JsonException)
            {
                Closed = true;
                _client.Dispose();
            }
        }

        private void Handle(byte subtype, byte[] body)
        {
            switch (subtype)
            {
                case Pong:
                    Pongs++;
                    break;
                case JsonRpc when body.Length > 1:
                    Receive(body[0], body.AsSpan(1));
                    break;
                case Fragment when body.Length > 6 && body[0] == JsonRpc:
                    var compression = body[1];
                    var remaining = body[2] << 24 | body[3] << 16 | body[4] << 8 | body[5];
                    _fragments.Write(body.AsSpan(6));
                    if (remaining == 0)
                    {
                        Receive(compression, _fragments.ToArray());
                        _fragments.SetLength(0);
                    }

                    break;
            }
        }

        private void Receive(byte compression, ReadOnlySpan<byte> payload)
        {
            var text = payload.ToArray();
            if (compression == Zlib)
            {
                using var zlib = new ZLibStream(new MemoryStream(text), CompressionMode.Decompress);
                var plain = new MemoryStream();
                zlib.CopyTo(plain);
                text = plain.ToArray();
            }

            var message = JsonNode.Parse(text);
            lock (Received)
            {
                Received.Add(message);
            }

            foreach (var answer in Channel.Handle(message))
            {
                Send(answer);
            }
        }
    }
}
