/*
 * Runs one VPN site's tunnel for the proxy: it picks a gateway, opens the tunnel through
 * SslWrapper, and exchanges control messages over it. Connect chooses a gateway by weight and
 * health, resolves its address, opens the tunnel and reports the site status to ProxyVpnDevice;
 * CloseTunnel tears the tunnel down. Incoming control messages go through HandleControlPacket,
 * which answers pings, forwards JSON-RPC text to the device, turns route lists into dynamic route
 * additions and removals, and records gateway app health to trigger a reconnect. Fragmented
 * messages are reassembled into a synthetic packet and sent back through the same handler. SendTo
 * builds the same wire format in the other direction, compressing and fragmenting as needed. The
 * DeadAt and health fields of the VpnGateway objects are shared state: Connect and health messages
 * write them, and PickGateway and CheckAppHealth read them.
 */
using System.Text.Json.Serialization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Shared.Client.Spa;
using Shared.Debug;
using Shared.Extensions;
using Shared.Ssl;
using Shared.Utility;
using Shared.Vpn;
using Version = Shared.Utility.Version.ApplicationVersion;

namespace Shared.Proxy;

/// <summary>
/// One instance exists per site and owns the tunnel handle, the chosen gateway and the fragment
/// reassembly state, so a partly reassembled message belongs only to this site's tunnel.
/// </summary>
public class VpnProxySite
{
    /// <summary>
    /// Reference to the proxy VPN device, used to report status events.
    /// </summary>
    private ProxyVpnDevice _device;

    /// <summary>
    /// Debug name.
    /// </summary>
    private const string _debugName = "VPN Proxy Site";

    /// <summary>
    /// Size of control message header before dynamic data, type and sub-type.
    /// </summary>
    private const int CTRL_MSG_HDR_SIZE = 4;

    /// <summary>
    /// Size of compression header for control message, one byte.
    /// </summary>
    private const int CTRL_COMPRESSION_HDR_SIZE = 1;

    /// <summary>
    /// Size of fragment header for control message, one byte subtype, one byte compression and 4 bytes length.
    /// </summary>
    private const int CTRL_FRAGMENT_HDR_SIZE = 6;

    /// <summary>
    /// TLS record size.
    /// </summary>
    private const int TLS_RECORD_SIZE = 16384;

    /// <summary>
    /// Max fragment data lengthm, 65529 is max of total length 65535 minus fragment header size.
    /// </summary>
    private const int MAX_FRAGMENT_DATA_LEN = 65535 - CTRL_FRAGMENT_HDR_SIZE;

    /// <summary>
    /// Max control message packet size, 65539.
    /// </summary>
    private const int MAX_PACKET_SIZE = 65535 + CTRL_MSG_HDR_SIZE;

    /// <summary>
    /// Control message type.
    /// </summary>
    private const byte VpnTypeCtrl = 250;

    /// <summary>
    /// Control message subtype 'Ready'.
    /// </summary>
    private const byte VpnSubTypeReady = 0;

    /// <summary>
    /// Control message subtype 'Statistics'.
    /// </summary>
    private const byte VpnSubTypeStatistics = 1;

    /// <summary>
    /// Control message subtype 'Ping'.
    /// </summary>
    private const byte VpnSubTypePing = 2;

    /// <summary>
    /// Control message subtype 'Pong'.
    /// </summary>
    private const byte VpnSubTypePong = 3;

    /// <summary>
    /// Control message subtype 'RulesInPlace'.
    /// </summary>
    private const byte VpnSubTypeRulesInPlace = 4;

    /// <summary>
    /// Control message subtype 'Routes'.
    /// </summary>
    private const byte VpnSubTypeRoutes = 5;

    /// <summary>
    /// Control message subtype 'IpStates'.
    /// </summary>
    private const byte VpnSubTypeIpStates = 6;

    /// <summary>
    /// Control message subtype 'JsonRpc'.
    /// </summary>
    private const byte VpnSubTypeJsonRpc = 7;

    /// <summary>
    /// Control message subtype 'Fragment'.
    /// </summary>
    private const byte VpnSubTypeFragment = 8;

    /// <summary>
    /// Control message subtype 'AppHealth'.
    /// </summary>
    private const byte VpnSubTypeAppHealth = 9;

    /// <summary>
    /// Control message subtype 'ExcludedRoutes'.
    /// </summary>
    private const byte VpnSubTypeExcludedRoutes = 10;

    /// <summary>
    /// Control message compression type 'Uncompressed'.
    /// </summary>
    private const byte Uncompressed = 0;

    /// <summary>
    /// Control message compression type 'Zlib'.
    /// </summary>
    private const byte ZlibCompression = 2;

    /// <summary>
    /// Indicator for IPv4 route (4).
    /// </summary>
    private const byte IpRouteInet4 = 4;

    /// <summary>
    /// Indicator for IPv6 route (6).
    /// </summary>
    private const byte IpRouteInet6 = 6;

    /// <summary>
    /// Tunnel handle.
    /// </summary>
    private uint _tunnel;

    /// <summary>
    /// Current gateway to server.
    /// </summary>
    private VpnGateway _currentVpnGateway;

    /// <summary>
    /// Hostname to current gateway.
    /// </summary>
    private string _currentHost;

    /// <summary>
    /// IP to current gateway.
    /// </summary>
    private string _currentIP;

    /// <summary>
    /// Interested in rules for tunnel.
    /// </summary>
    private bool _tunnelRulesReady;

    /// <summary>
    /// Fragment operation packet.
    /// </summary>
    private byte[] fragmentPacket;

    /// <summary>
    /// Current position of payload in fragment packet.
    /// </summary>
    private uint fragmentPacketPos;

    /// <summary>
    /// Total length of payload in fragment packet.
    /// </summary>
    private uint fragmentTotalLength;

    /// <summary>
    /// Expected subtype in fragment packet.
    /// </summary>
    private byte fragmentSubtype;

    /// <summary>
    /// Expect compression type in fragment packet.
    /// </summary>
    private byte fragmentCompression;

    /// <summary>
    /// Dynamic routes from server gateway peer.
    /// </summary>
    private List<string> _dynamicRoutes;

    /// <summary>
    /// Dynamic excluded routes from server gateway peer.
    /// </summary>
    private List<string> _dynamicExcludedRoutes;

    /// <summary>
    /// The Routes and Gateways lists are assigned by reference, so health and DeadAt changes made
    /// here land on the same VpnGateway objects the site holds. The dynamic lists start empty, so
    /// the first ROUTES message adds every route it carries.
    /// </summary>
    public VpnProxySite(VpnSite site, ProxyVpnDevice vpn)
    {
        _device = vpn;
        _dynamicRoutes = new List<string>();
        _dynamicExcludedRoutes = new List<string>();

        Name = site.Name;
        Ip4 = site.Ip4;
        Ip6 = site.Ip6;
        Routes = site.Routes;
        Gateways = site.Gateways;
        ExcludedRoutes = site.ExcludedRoutes;
        SpaConfigWithMode = site.SpaConfigWithMode;
        EntitlementBasedRouting = site.EntitlementBasedRouting;
        ProxySiteId = -1;
    }

    /// <summary>
    /// Get the dynamic routes.
    /// </summary>
    public List<string> DynamicRoutes => _dynamicRoutes;

    /// <summary>
    /// Get the dynamic excluded routes.
    /// </summary>
    public List<string> DynamicExcludedRoutes => _dynamicExcludedRoutes;

    [JsonPropertyName("Name")]
    public string Name { get; set; }

    /// <summary>
    /// Ip4 and Ip6 are left out of written JSON while null; the route parser also uses a null Ip4
    /// or Ip6 to drop routes of that address family.
    /// </summary>
    [JsonPropertyName("Ip4"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip4 { get; set; }

    [JsonPropertyName("Ip6"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Ip6 { get; set; }

    [JsonPropertyName("Routes")]
    public List<string> Routes { get; set; }

    [JsonPropertyName("Gateways")]
    public List<VpnGateway> Gateways { get; set; }

    [JsonPropertyName("ExcludedRoutes")]
    public List<string> ExcludedRoutes { get; set; }

    [JsonPropertyName("SpaConfigWithMode")]
    public SpaConfigWithMode SpaConfigWithMode { get; set; }

    [JsonPropertyName("EntitlementBasedRouting")]
    public bool EntitlementBasedRouting { get; set; }

    /// <summary>
    /// UpdateDynamicRoutes passes whatever value this holds, -1 included, to the device's route add
    /// and remove calls.
    /// </summary>
    [JsonPropertyName("ProxySiteId")]
    public long ProxySiteId { get; set; }

    /// <summary>
    /// Zero means no open tunnel: Connect keeps a non-zero handle only on success, and CloseTunnel
    /// clears it before disconnecting.
    /// </summary>
    public uint Tunnel
    {
        get { return _tunnel; }
    }

    /// <summary>
    /// Returns an IP literal unchanged; otherwise it resolves the name and picks one returned
    /// address at random. Resolution failures are logged and give an empty string, which Connect
    /// passes on together with the hostname.
    /// </summary>
    private string Lookup(string host)
    {
        IPAddress ip;
        if (IPAddress.TryParse(host, out ip))
        {
            return host;
        }

        try
        {
            IPHostEntry ipHostInfo;
            Shared.Utility.Url.DNSLookup.Resolve(host, 10, out ipHostInfo);
            var r = new Random();

            // The upper bound of Random.Next is exclusive, so the index stays inside the address
            // list.
            return ipHostInfo.AddressList[r.Next(0, ipHostInfo.AddressList.Length)].ToString();
        }
        catch (SocketException ex)
        {
            SslWrapper.shim_log_device($"lookup of {host} failed: {ex.Message}");
        }
        catch (AggregateException ex)
        {
            // Handle swallows only socket errors inside the aggregate; if any inner exception is
            // of another type, Handle throws a new AggregateException out of Lookup.
            ex.Handle(e =>
            {
                if (e is SocketException)
                {
                    SslWrapper.shim_log_device($"lookup of {host} failed: {e.Message}");
                    return true;
                }

                return false;
            });
        }
        catch (IOException ex)
        {
            SslWrapper.shim_log_device($"lookup of {host} failed: {ex.Message}");
        }

        return "";
    }

    /// <summary>
    /// Uses weighted random choice among gateways whose last failure is at least 30 seconds old and
    /// whose unhealthy-app count equals the lowest of all. A gateway never marked dead has DeadAt
    /// at DateTime.MinValue and always passes the time test. Gateways must not be empty, because
    /// Min throws on an empty sequence.
    /// </summary>
    private VpnGateway PickGateway()
    {
        var minAppsUnhealthy = Gateways.Min(gw => gw.AppsUnhealthy);
        var weightTotal = 0;
        foreach (var gw in Gateways)
        {
            if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                gw.AppsUnhealthy <= minAppsUnhealthy)
            {
                // Both loops must apply the same filter, so that the weights summed here match the
                // ranges walked below.
                weightTotal += gw.Weight;
            }
        }

        if (weightTotal > 0)
        {
            var curWeight = 0;
            var r = new System.Random();
            // Example: eligible weights 1 and 3 give weightTotal 4. Pick 0 selects the first
            // gateway, and picks 1 to 3 select the second, because curWeight reaches 1 and then 4.
            var pick = r.Next(0, weightTotal);
            foreach (var gw in Gateways)
            {
                if (DateTime.Now.Subtract(gw.DeadAt).TotalSeconds >= 30 &&
                    gw.AppsUnhealthy <= minAppsUnhealthy)
                {
                    curWeight += gw.Weight;
                    if (curWeight > pick)
                    {
                        return gw;
                    }
                }
            }
        }

        // Reached when every gateway is filtered out or all eligible weights are zero; the first
        // gateway whose DeadAt is still MinValue is preferred.
        foreach (var gw in Gateways)
        {
            if (gw.DeadAt == DateTime.MinValue)
            {
                return gw;
            }
        }

        // As a last resort, when some gateway reports no unhealthy apps, the gateway that failed
        // longest ago wins; otherwise the one with the fewest unhealthy apps wins. Ties keep the
        // earlier gateway in the list.
        return minAppsUnhealthy == 0
            ? Gateways.Aggregate((VpnGateway)null,
                (best, next) => best == null || best.DeadAt > next.DeadAt ? next : best, best => best)
            : Gateways.Aggregate((VpnGateway)null,
                (best, next) => best == null || best.AppsUnhealthy > next.AppsUnhealthy ? next : best, best => best);
    }

    /// <summary>
    /// Picks a gateway, resolves it and opens the tunnel, then reports Connected or Down to the
    /// device; the returned code is the driver's error code.
    /// </summary>
    public VpnErrorCode Connect(string p12, string ca)
    {
        _currentVpnGateway = PickGateway();

        // Clears the chosen gateway's health counters and failure time first, so data from an
        // earlier attempt does not count against it; on failure DeadAt is set again below.
        _currentVpnGateway.AppsTotal = 0;
        _currentVpnGateway.AppsUnhealthy = 0;
        _currentVpnGateway.AppsHealthTime = DateTime.MinValue;
        _currentVpnGateway.DeadAt = DateTime.MinValue;

        _currentIP = Lookup(_currentVpnGateway.Hostname);
        // When Lookup returns the hostname unchanged, because it was already an IP literal, the
        // host is passed empty and the driver gets only the address; otherwise both the name and
        // the resolved IP are passed.
        _currentHost = _currentIP != _currentVpnGateway.Hostname ? _currentVpnGateway.Hostname : "";

        Log.Info(_debugName.CreateCallerLog($"Connecting to Site '{Name}' using {_currentHost}:{_currentVpnGateway.Port} ({_currentIP}) with {_currentVpnGateway.Protocol}."));

        VpnDriverError err;
        // The protocol string selects the transport: "dtls" and "quic" each raise their own flag,
        // and any other value leaves both false. The SPA arguments are null when the site has no
        // SpaConfigWithMode.
        _tunnel = SslWrapper.shim_connect(Name, _currentHost, _currentIP, _currentVpnGateway.Port, 30, true, _currentVpnGateway.Protocol.Equals("dtls"),
            _currentVpnGateway.Protocol.Equals("quic"),
            p12, ca, SpaConfigWithMode?.Mode.ToLower(), SpaConfigWithMode?.Name, SpaConfigWithMode?.Key, null, Version.Current().Version, out err);
        if (_tunnel == 0 || err.VpnErrorCode != VpnErrorCode.None)
        {
            // Stamping DeadAt keeps PickGateway from choosing this gateway again for 30 seconds.
            _currentVpnGateway.DeadAt = DateTime.Now;
            _device.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, err.VpnErrorCode);
            Log.Info(_debugName.CreateCallerLog($"Connection to {_currentHost} ({_currentIP}) failed: {err.ToLogString()}"));
            // A handle can come back together with an error; it is disconnected so no half-open
            // tunnel is left.
            if (_tunnel != 0)
            {
                SslWrapper.shim_disconnect(_tunnel);
                _tunnel = 0;
            }
        }
        else
        {
            _device.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Connected,
                VpnErrorCode.None);
            Log.Info(_debugName.CreateCallerLog($"Connection opened with {_currentHost} ({_currentIP})"));
        }

        return err.VpnErrorCode;
    }

    /// <summary>
    /// Logout from site.
    /// </summary>
    public void Logout()
    {
        if (_tunnel != 0)
        {
            Log.Info(_debugName.CreateCallerLog("Logging out from Site '" + Name + "'"));
        }
    }

    /// <summary>
    /// Close the tunnel.
    /// </summary>
    public void CloseTunnel(bool sendStatus = true)
    {
        // Down is reported even when no tunnel is open; passing false skips the report.
        if (sendStatus)
        {
            _device.SetSiteStatus(Name, null, null, null, VpnSiteStatus.Down, VpnErrorCode.None);
        }

        // Reset before the early return, so the next tunnel starts without the previous tunnel's
        // RulesInPlace flag.
        _tunnelRulesReady = false;

        if (_tunnel == 0)
        {
            return;
        }

        Log.Info(_debugName.CreateCallerLog("Closing VpnTunnel from Site '" + Name + "'"));

        // The field is cleared before the disconnect call, so Tunnel already reads zero while the
        // driver closes the handle, and a second CloseTunnel returns early.
        var tun = _tunnel;
        _tunnel = 0;
        SslWrapper.shim_disconnect(tun);
    }

    /// <summary>
    /// Check if this is a routeable IPv4 address.
    /// </summary>
    /// <param name="addr">The IPv4 address to check.</param>
    /// <returns>True if routeable.</returns>
    private static bool IsIP4Routeable(byte[] addr)
    {
        if (addr[0] == 0 || addr[0] == 127 ||
            (addr[0] == 255 && addr[1] == 255 && addr[2] == 255 && addr[3] == 255) ||
            (addr[0] & 0xf0) == 224 ||
            (addr[0] == 169 && addr[1] == 254))
        {
            // Not a valid routeable address
            return false;
        }

        return true;
    }

    /// <summary>
    /// Check if this is a routeable IPv6 address.
    /// </summary>
    /// <param name="addr">The IPv6 address to check.</param>
    /// <returns>True if routeable.</returns>
    private static bool IsIP6Routeable(byte[] addr)
    {
        // Rejects ff00::/8 multicast, fe80::/10 link-local (the second byte lands on 0x80 under
        // mask 0xC0), and the 2001::/16 and 2002::/16 prefixes. Expects sixteen bytes.
        if (addr[0] == 255 ||
            (addr[0] == 254 && (addr[1] & 0xc0) == 128) ||
            (addr[0] == 32 && (addr[1] == 1 || addr[1] == 2)))
        {
            // Not a valid routeable address
            return false;
        }

        // Finds the first nonzero byte: index 16 means the all-zero address ::, and index 15 with
        // value 1 means ::1.
        var i = 0;
        for (; i < 16; i++)
        {
            if (addr[i] != 0)
            {
                break;
            }
        }

        if (i == 16 || (i == 15 && addr[15] == 1))
        {
            // Address with no bits set or only local bit set
            return false;
        }

        return true;
    }

    /// <summary>
    /// Handle control data payload.
    /// </summary>
    /// <param name="packet">Packet to handle.</param>
    /// <param name="len">Length of packet.</param>
    /// <param name="checkHeader">Check if header is included in data, false if fragmented, then length is already known.</param>
    public void HandleControlPacket(byte[] packet, int len, bool checkHeader = false) //NOSONAR
    {
        // Every message starts with a four-byte header: byte 1 is the subtype and bytes 2 and 3
        // hold the big-endian payload length; byte 0 is not checked here. Anything shorter than
        // the header is dropped without a log.
        if (len < CTRL_MSG_HDR_SIZE)
        {
            return;
        }

        int packetLen;
        if (checkHeader)
        {
            // Example: bytes 2 and 3 of 0x01 0x02 give 258, so len must be 262 or the packet is
            // rejected.
            packetLen = packet[2] * 256 + packet[3];
            if (CTRL_MSG_HDR_SIZE + packetLen != len)
            {
                Log.Info(_debugName.CreateCallerLog("Invalid control packet."));
                return;
            }
        }
        else // Data already fragmented, length is previously known
        {
            // Reassembled fragments arrive with zeroed length bytes, so the payload length is
            // taken from len.
            packetLen = len - CTRL_MSG_HDR_SIZE;
        }

        switch (packet[1])
        {
            case VpnSubTypeReady:
                Log.Debug(_debugName.CreateCallerLog($"READY"));
                _device.SetSiteStatus(Name, _currentVpnGateway.Id, _currentHost, _currentIP, VpnSiteStatus.Up,
                    VpnErrorCode.None);
                break;

            case VpnSubTypePing:
                Log.Debug(_debugName.CreateCallerLog($"PING"));
                // The reply reuses the caller's buffer: only the subtype is flipped to Pong and
                // the same len bytes are echoed, so the caller's packet is modified.
                packet[1] = VpnSubTypePong;
                SslWrapper.shim_write(_tunnel, packet, len);
                Log.Debug(_debugName.CreateCallerLog($"Sent PONG back"));
                break;

            case VpnSubTypePong:
                Log.Debug(_debugName.CreateCallerLog($"PONG"));
                break;

            case VpnSubTypeRulesInPlace:
                Log.Debug(_debugName.CreateCallerLog($"RULES"));
                // The flag is set only here and cleared by CloseTunnel, so repeated RULES messages
                // change nothing.
                if (_tunnelRulesReady == false)
                {
                    _tunnelRulesReady = true;
                }

                break;

            case VpnSubTypeJsonRpc:
                Log.Debug(_debugName.CreateCallerLog($"JSONRPC"));

                // At least a compression byte and one byte of text are required.
                if (packetLen < 2) // Who sent this?
                {
                    Log.Debug(_debugName.CreateCallerLog($"Empty JSONRPC Packet."));
                    break;
                }

                // Byte 4 is the compression type and the text starts at byte 5; packetLen is then
                // reduced to the text length alone.
                var cmprType = packet[CTRL_MSG_HDR_SIZE];

                Log.Debug(_debugName.CreateCallerLog($"Compression '{cmprType}'"));

                var data = packet;
                var offs = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                packetLen -= CTRL_COMPRESSION_HDR_SIZE;

                // The sendTo message is compressed.
                switch (cmprType)
                {
                    case Uncompressed:
                        break;

                    case ZlibCompression:
                        Log.Debug(_debugName.CreateCallerLog($"Got compressed SendTo"));
                        // The output buffer is 64 times the compressed length, so 200 compressed
                        // bytes get 12800 bytes. shim_unpack returns the unpacked length, and a
                        // negative result drops the message.
                        var uncompress = new byte[packetLen * 64];
                        packetLen = SslWrapper.shim_unpack(cmprType, data, offs, packetLen, uncompress, uncompress.Length);
                        if (packetLen < 0)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Failed to unpack SendTo"));
                            return;
                        }

                        data = uncompress;
                        offs = 0;
                        break;

                    default:
                        Log.Debug(_debugName.CreateCallerLog($"Unsupported compression type"));
                        return;
                }

                // The text is decoded as UTF-8 from whichever buffer was selected and handed to
                // the device under this site's name.
                _device.SendTo(Name, System.Text.Encoding.UTF8.GetString(data, offs, packetLen));
                break;

            case VpnSubTypeExcludedRoutes:
            case VpnSubTypeRoutes:
                {
                    Log.Debug(_debugName.CreateCallerLog($"ROUTES"));

                    // Route messages are ignored entirely unless the site uses entitlement-based
                    // routing.
                    if (!EntitlementBasedRouting)
                        break;

                    // An empty payload is read as uncompressed with no route data, which gives an
                    // empty list and so removes every dynamic route of that kind.
                    var cmprTypeRoutes = packetLen > 0 ? packet[CTRL_MSG_HDR_SIZE] : Uncompressed;

                    Log.Debug(_debugName.CreateCallerLog($"Compression '{cmprTypeRoutes}'"));

                    var dataRoutes = packet;
                    var offsRoutes = CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE;
                    var lenRoutes = packetLen > CTRL_COMPRESSION_HDR_SIZE ? packetLen - CTRL_COMPRESSION_HDR_SIZE : 0;

                    // Compressed stream of routes
                    switch (cmprTypeRoutes)
                    {
                        case Uncompressed:
                            break;

                        case ZlibCompression:
                            Log.Debug(_debugName.CreateCallerLog($"Got compressed routes"));
                            // Uses the same 64-times sizing as JSON-RPC; after unpacking, parsing
                            // starts at offset 0 of the new buffer.
                            var uncompress = new byte[lenRoutes * 64];
                            lenRoutes = SslWrapper.shim_unpack(cmprTypeRoutes, dataRoutes, offsRoutes, lenRoutes, uncompress, uncompress.Length);
                            if (lenRoutes < 0)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Failed to unpack routes"));
                                return;
                            }

                            dataRoutes = uncompress;
                            offsRoutes = 0;
                            break;

                        default:
                            Log.Debug(_debugName.CreateCallerLog($"Unsupported compression type"));
                            return;
                    }

                    var addedRoutes = new List<string>();

                    // Packet: <TYPE><LEN><AF><PFX LEN><PFX> <AF><PFX LEN><PFX>
                    var afterData = lenRoutes + offsRoutes;
                    while (offsRoutes < afterData)
                    {
                        string newroute = null;

                        if (offsRoutes + 2 > afterData)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Short route data in ROUTES message, {offsRoutes}/{afterData}"));
                            break;
                        }

                        var af = dataRoutes[offsRoutes];
                        var pfxLen = dataRoutes[offsRoutes + 1];
                        offsRoutes += 2;
                        if (af == IpRouteInet4 && pfxLen <= 32)
                        {
                            if (offsRoutes + 4 > afterData)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv4 route data in ROUTES message, {offsRoutes}/{afterData}"));
                                break;
                            }

                            var ipp = new byte[4];
                            Array.Copy(dataRoutes, offsRoutes, ipp, 0, 4);
                            // A record with prefix length 0, a non-routable address, or arriving
                            // on a site without an Ip4 is consumed but not added.
                            if (Ip4 != null && pfxLen > 0 && IsIP4Routeable(ipp))
                            {
                                var i4 = new IPAddress(ipp);
                                newroute = i4 + "/" + pfxLen;
                            }

                            offsRoutes += 4;
                        }
                        else if (af == IpRouteInet6 && pfxLen <= 128)
                        {
                            if (offsRoutes + 16 > afterData)
                            {
                                Log.Debug(_debugName.CreateCallerLog($"Short IPv6 route data in ROUTES message, {offsRoutes}/{afterData}"));
                                break;
                            }

                            var ipp = new byte[16];
                            Array.Copy(dataRoutes, offsRoutes, ipp, 0, 16);
                            // Applies the same filtering for IPv6, keyed on the site having an
                            // Ip6.
                            if (Ip6 != null && pfxLen > 0 && IsIP6Routeable(ipp))
                            {
                                var i6 = new IPAddress(ipp);
                                newroute = i6 + "/" + pfxLen;
                            }

                            offsRoutes += 16;
                        }
                        else
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Got illegal address family"));
                            break;
                        }

                        // Dont allow duplicates
                        if (newroute != null && !addedRoutes.Exists(x => x.Equals(newroute)))
                        {
                            addedRoutes.Add(newroute);
                            Log.Debug("Got dynamic route: " + newroute);
                        }
                    }

                    // The subtype decides whether the parsed list replaces the excluded or the
                    // included dynamic routes; both subtypes share the parser above.
                    UpdateDynamicRoutes(addedRoutes, packet[1] == VpnSubTypeExcludedRoutes);
                    break;
                }

            // In a fragment payload, byte 4 is the subtype of the whole message, byte 5 its
            // compression type, and bytes 6 to 9 the big-endian count of bytes still to follow
            // after this fragment; the data comes next. A fragment with no data, any mismatch, or
            // an oversized total discards the partial message and resets reassembly.
            case VpnSubTypeFragment:
                {
                    // Without data after the fragment header we cannot proceed
                    if (packetLen <= CTRL_FRAGMENT_HDR_SIZE)
                    {
                        Log.Debug(_debugName.CreateCallerLog($"Too short fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        return;
                    }

                    // This is the remainder after this fragment, not the size of this fragment.
                    var curFragLength = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 2);
                    var curDataLength = (uint)packetLen - CTRL_FRAGMENT_HDR_SIZE;

                    // First fragment, extract lengths
                    if (fragmentPacketPos == 0)
                    {
                        // On the first fragment, the total is this chunk plus the remainder;
                        // together with the five leading bytes it has to fit in one .NET array.
                        if ((long)curFragLength + curDataLength > Array.MaxLength - 5)
                        {
                            Log.Debug(_debugName.CreateCallerLog($"Too large fragmented packet"));
                            fragmentPacketPos = 0;
                            fragmentPacket = null;
                            return;
                        }

                        fragmentSubtype = packet[CTRL_MSG_HDR_SIZE];
                        fragmentCompression = packet[CTRL_MSG_HDR_SIZE + 1];
                        // Example: a 100000-byte message first arrives as 65529 bytes with
                        // remainder 34471, giving a total of 100000. The second fragment must then
                        // carry 34471 with remainder 0, matching 100000 - 65529 = 0 + 34471.
                        fragmentTotalLength = curFragLength + curDataLength;
                        // Five leading bytes are reserved for a rebuilt header and compression
                        // byte; the buffer starts at only this chunk's size.
                        fragmentPacket = new byte[5 + curDataLength];
                    }
                    else if (packet[CTRL_MSG_HDR_SIZE] != fragmentSubtype || packet[CTRL_MSG_HDR_SIZE + 1] != fragmentCompression ||
                        (long)fragmentTotalLength - fragmentPacketPos != (long)curFragLength + curDataLength) // Sanity check
                    {
                        // Reached when a later fragment's subtype, compression or remaining count
                        // disagrees with what the first fragment set up.
                        Log.Debug(_debugName.CreateCallerLog($"Out of order fragment"));
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                        return;
                    }

                    // Grow the reassembly buffer as data arrives, never beyond the announced total
                    var neededLength = 5L + fragmentPacketPos + curDataLength;
                    if (fragmentPacket.Length < neededLength)
                    {
                        // Growth at least doubles the buffer, which keeps copying low over many
                        // fragments. The cap makes the finished buffer exactly 5 plus the total.
                        Array.Resize(ref fragmentPacket,
                            (int)Math.Min(5L + fragmentTotalLength, Math.Max(neededLength, 2L * fragmentPacket.Length)));
                    }

                    Array.Copy(packet, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragmentPacket,
                        5 + fragmentPacketPos, curDataLength);
                    fragmentPacketPos += curDataLength;

                    // Fragmented packet done
                    if (fragmentPacketPos == fragmentTotalLength)
                    {
                        // The rebuilt packet looks unfragmented, with the compression byte at
                        // index 4. Passing 5 plus the total with checkHeader false makes packetLen
                        // equal total + 1, which covers the compression byte that the JSON-RPC and
                        // route handlers read.
                        fragmentPacket[0] = VpnTypeCtrl;
                        fragmentPacket[1] = fragmentSubtype;
                        fragmentPacket[2] = fragmentPacket[3] = 0;
                        fragmentPacket[4] = fragmentCompression;

                        HandleControlPacket(fragmentPacket, 5 + (int)fragmentTotalLength);

                        // State is cleared after dispatch, so the next fragment starts a new
                        // message.
                        fragmentPacketPos = 0;
                        fragmentPacket = null;
                    }
                    break;
                }

            case VpnSubTypeAppHealth:
                // App health matters only when there is another gateway to switch to. The payload
                // must be exactly nine bytes: one skipped byte, then the big-endian total and
                // unhealthy app counts.
                if (Gateways.Count > 1)
                {
                    if (packetLen == CTRL_COMPRESSION_HDR_SIZE + 8)
                    {
                        _currentVpnGateway.AppsTotal = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 1);
                        _currentVpnGateway.AppsUnhealthy = GetUInt32(packet, CTRL_MSG_HDR_SIZE + 5);
                        _currentVpnGateway.AppsHealthTime = DateTime.Now;

                        Log.Info(_debugName.CreateCallerLog($"[{_currentVpnGateway.Id}] Got AppHealth {_currentVpnGateway.AppsUnhealthy}/{_currentVpnGateway.AppsTotal}"));

                        // Reconnect when a healthier gateway is available.
                        if (!CheckAppHealth())
                        {
                            // Another gateway looks healthier, so the device is asked to reconnect
                            // this site.
                            _device.ReconnectSite(this);
                            return;
                        }
                    }
                    else
                    {
                        Log.Warn(_debugName.CreateCallerLog("Bad apphealth message"));
                    }
                }

                break;
        }
    }

    /// <summary>
    /// Health reports older than 600 seconds are first reset to zero, so a gateway with an expired
    /// report counts as fully healthy. It then returns false when any gateway that has not failed
    /// within the last 120 seconds reports fewer unhealthy apps than the current one. The strict
    /// comparison means the current gateway never beats itself, and the method needs the current
    /// gateway set by Connect.
    /// </summary>
    public bool CheckAppHealth()
    {
        var now = DateTime.Now;
        foreach (var gw in Gateways)
        {
            if (gw.AppsHealthTime > DateTime.MinValue)
            {
                if (now.Subtract(gw.AppsHealthTime).TotalSeconds > 600.0)
                {
                    Log.Info(_debugName.CreateCallerLog("Reset AppHealth for gateway with id '" + gw.Id + "'"));
                    gw.AppsTotal = 0;
                    gw.AppsUnhealthy = 0;
                    gw.AppsHealthTime = DateTime.MinValue;
                }
            }
        }

        foreach (var gw in Gateways)
        {
            if (now.Subtract(gw.DeadAt).TotalSeconds > 120.0 && gw.AppsUnhealthy < _currentVpnGateway.AppsUnhealthy)
            {
                Log.Warn(_debugName.CreateCallerLog("Unhealthy gateway detected"));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads four bytes big-endian starting at pos; for example 00 00 01 02 gives 258.
    /// </summary>
    private uint GetUInt32(byte[] x, int pos)
    {
        return (uint)x[pos] << 24 | (uint)x[pos + 1] << 16 | (uint)x[pos + 2] << 8 | x[pos + 3];
    }

    /// <summary>
    /// Update dynamic routes.
    /// Routing is done entitlement based.
    /// </summary>
    /// <param name="routes">List of routes that should be set.</param>
    /// <param name="excluded">Routes are excluded.</param>
    private void UpdateDynamicRoutes(List<string> routes, bool excluded)
    {
        // oldroutes is the stored list itself; it is only read here and replaced at the end, never
        // modified.
        var oldroutes = excluded ? _dynamicExcludedRoutes : _dynamicRoutes;

        // Clean out all routes that should no longer be routed
        foreach (var route in oldroutes)
        {
            // Any route in the old list that is missing from the new one is removed from the
            // device.
            if (!routes.Exists(x => x.Equals(route)))
            {
                Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was removed, removing from SdpProxy"));
                if (excluded)
                    _device.RemoveSiteExcludedRoute(ProxySiteId, route);
                else
                    _device.RemoveSiteRoute(ProxySiteId, route);
            }
        }

        // Add all new routes that should now be routed
        foreach (var route in routes)
        {
            // A route counts as new only if the previous list lacked it, and routes already in the
            // static site definition are not added again.
            if (!oldroutes.Exists(x => x.Equals(route)) && // New route
                !Routes.Exists(x => x.Equals(route)))      // Not in site definition where we already have it
            {
                Log.Debug(_debugName.CreateCallerLog("Route '" + route + "' was added, updating in SdpProxy"));
                if (excluded)
                    _device.AddSiteExcludedRoute(ProxySiteId, route);
                else
                    _device.AddSiteRoute(ProxySiteId, route);
            }
        }

        // The new list becomes the stored one, including the routes skipped because they are
        // static.
        if (excluded)
            _dynamicExcludedRoutes = routes;
        else
            _dynamicRoutes = routes;
    }

    /// <summary>
    /// Wraps JSON-RPC text in a control message and writes it to the tunnel, returning true only
    /// when every write completes in full. The length field counts the compression byte plus the
    /// data, which matches what HandleControlPacket reads.
    /// </summary>
    public bool SendTo(string msg)
    {
        var jsonrpc = System.Text.Encoding.UTF8.GetBytes(msg);
        var len = jsonrpc.Length;
        var payload = new byte[CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + len];
        payload[0] = VpnTypeCtrl;
        payload[1] = VpnSubTypeJsonRpc;
        payload[4] = Uncompressed;
        Buffer.BlockCopy(jsonrpc, 0, payload, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);

        // Messages over 100 bytes are zlib-packed into the payload after the compression byte,
        // with room for at most the original length. A result of 0 or less keeps len and the
        // Uncompressed marker.
        if (len > 100)
        {
            var compressed = SslWrapper.shim_pack(ZlibCompression, jsonrpc, len, payload, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE, len);
            if (compressed > 0)
            {
                len = compressed;
                payload[4] = ZlibCompression;
            }
        }

        // Adds the compression byte to the length. Example: a 20-byte uncompressed message gets
        // len 21 and length bytes 0 and 21, and 25 bytes are written.
        ++len;

        // Over DTLS, a message that would exceed one 16384-byte TLS record is refused and nothing
        // is written.
        if (len + CTRL_MSG_HDR_SIZE > TLS_RECORD_SIZE && _currentVpnGateway.Protocol.Equals("dtls"))
        {
            Log.Debug(_debugName.CreateCallerLog($"Packet size too large for DTLS: {len + CTRL_MSG_HDR_SIZE}"));
            return false;
        }

        bool written;
        // A length over 65535 cannot fit the 16-bit field, so the message is sent as Fragment
        // messages in the layout HandleControlPacket reassembles.
        if (len > 65535)
        {
            written = true;
            var pos = 0;

            // Each fragment header carries the compression byte itself, so the count drops back to
            // the data length alone.
            len--;

            // Fits in 65535 - 4 one fragment, otherwise more than one fragment
            var data = new byte[MAX_PACKET_SIZE];

            while (pos < len)
            {
                data[0] = VpnTypeCtrl;
                data[1] = VpnSubTypeFragment;

                // Max 65529 in one packet
                var fragSize = len - pos;
                if (fragSize > MAX_FRAGMENT_DATA_LEN)
                {
                    fragSize = MAX_FRAGMENT_DATA_LEN;
                }
                // Each fragment's length field counts the six-byte fragment header plus its data,
                // which is at most 65535.
                data[2] = (byte)((fragSize + CTRL_FRAGMENT_HDR_SIZE) / 256);
                data[3] = (byte)((fragSize + CTRL_FRAGMENT_HDR_SIZE) % 256);

                data[4] = VpnSubTypeJsonRpc;
                data[5] = payload[4];

                // Bytes 6 to 9 carry what remains after this fragment. Example: 100000 data bytes
                // go out as 65529 with 34471 remaining, then as 34471 with 0 remaining.
                var remaining = len - pos - fragSize;
                data[6] = (byte)((remaining >> 24) & 0xff);
                data[7] = (byte)((remaining >> 16) & 0xff);
                data[8] = (byte)((remaining >> 8) & 0xff);
                data[9] = (byte)((remaining) & 0xff);

                Array.Copy(payload, CTRL_MSG_HDR_SIZE + CTRL_COMPRESSION_HDR_SIZE + pos, data,
                    CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE, fragSize);
                // A short write stops the loop and makes SendTo return false; fragments already
                // written stay sent.
                if (SslWrapper.shim_write(_tunnel, data, CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragSize) !=
                    CTRL_MSG_HDR_SIZE + CTRL_FRAGMENT_HDR_SIZE + fragSize)
                {
                    written = false;
                    break;
                }

                pos += fragSize;
            }
        }
        else
        {
            // Here len counts the compression byte plus the data and is at most 65535.
            payload[2] = (byte)(len / 256);
            payload[3] = (byte)(len % 256);

            written = SslWrapper.shim_write(_tunnel, payload, CTRL_MSG_HDR_SIZE + len) == CTRL_MSG_HDR_SIZE + len;
        }

        return written;
    }
}
