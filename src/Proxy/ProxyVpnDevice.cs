/*
 * Runs a native proxy through SdpProxyWrapper and exposes it as an IVpnDevice, routing traffic by
 * site instead of handling packets. The constructor creates and configures the native proxy, saves
 * the OS proxy settings as a baseline and starts the native loop on a background thread. Deploy
 * and Restart call Redeploy, which starts one connect thread per site through ReconnectSite and
 * ConnectSite. Each connected site is registered as a native gateway with its routes, and Redeploy
 * then sets DNS and PAC settings. Native code calls back into static delegates, which reach the
 * device or site through GCHandles. Logout removes the gateways and restores the OS proxy
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Proxy;

/// <summary>
/// WritePacket and Connect do nothing, because traffic flows through the native proxy's gateways
/// rather than through this device.
/// </summary>
public class ProxyVpnDevice : IVpnDevice
{
    /// <summary>
    /// listenPort and listenPacScriptPort are each passed with maxListenPorts as a start port and
    /// count to the native proxy, once for the proxy listener and once for the PAC listener. A null
    /// proxyAutoConfig is replaced by NullProxyAutoConfig.
    /// </summary>
    public ProxyVpnDevice(IProxyAutoConfig proxyAutoConfig = null,
                          string listenHost = "localhost",
                          ushort listenPort = 3128,
                          ushort listenPacScriptPort = 3198,
                          sbyte maxListenPorts = 10)
    {
        // This handle is passed as the param of the error callback, so native code holds a
        // reference back to this instance.
        var proxyHandle = GCHandle.Alloc(this);
        _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
        SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);
        SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort,
            maxListenPorts);
        SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr,
            listenPacScriptPort, maxListenPorts);
        // The current Log.Level goes to native code as an int, and native messages return through
        // ProxyLog, which maps the int back to LogLevel.
        SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback,
            (int)Log.Level);
        SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr,
            proxyErrorCallback, GCHandle.ToIntPtr(proxyHandle));
        SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
        _proxyRunning = false;
        _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
        _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();
        if (_currentOsProxyConfig.AutoConfigUrl.StartsWith("http://" +
                listenHost + ":") &&
            _currentOsProxyConfig.AutoConfigUrl.Contains("/sdp_proxy_pac_"))
        {
            _currentOsProxyConfig.AutoConfigUrl = "";
            _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
            _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
        }

        // Takes the PAC script of the saved baseline settings, not of this proxy's URL, because
        // that URL was cleared above.
        _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
        SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr,
            _currentPacScript);
        // An upstream proxy is forwarded only when the HTTP proxy is enabled and is the sole
        // configured proxy. It is passed as "server:port", for example "host:8080".
        if (_currentOsProxyConfig.HttpProxy.IsEnabled &&
            _currentOsProxyConfig.TotalProxies == 1)
        {
            Log.Info("Setting default proxy to use: " +
                     _currentOsProxyConfig.HttpProxy.Server + ":" +
                     _currentOsProxyConfig.HttpProxy.Port);
            SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr,
                _currentOsProxyConfig.HttpProxy.Server + ":" +
                _currentOsProxyConfig.HttpProxy.Port);
        }

        // ProxyOverride is a ';'-separated list, and each entry is passed unchanged as a no-proxy
        // regexp. "<local>" is skipped, so "a;<local>;b" registers only "a" and "b".
        if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
        {
            var excludedHosts =
                _currentOsProxyConfig.ProxyOverride.Split(';');
            for (var index = 0; index < excludedHosts.Length; index++)
            {
                var option = excludedHosts[index];
                if (option == "<local>")
                {
                    continue;
                }

                Log.Info("Not using any proxy for hostnames or IPs matching: " +
                         option);
                SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, option);
            }
        }

        Log.Info("Running Evsatix Sdp Proxy");
        // A background thread runs the blocking native loop, so it does not keep the process
        // alive.
        _sdpProxyThread = new Thread(SdpProxyLoop);
        _sdpProxyThread.IsBackground = true;
        _sdpProxyThread.Start();
    }

    /// <summary>
    /// Site statuses keyed by site name, locked on the object itself and reported through
    /// OnSiteStatusChanged.
    /// </summary>
    private readonly Sites _sites = new Sites();
    /// <summary>
    /// Sites that have connected and been registered as native gateways, keyed by site name.
    /// ConnectSite fills it, and Logout and Redeploy clear it.
    /// </summary>
    private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new Dictionary<string, VpnProxySite>();
    /// <summary>
    /// Guards _redeploying, so that Deploy and Restart set and clear it atomically.
    /// </summary>
    private readonly object _redeployLock = new object();
    private readonly nint _proxyPtr;
    private readonly Thread _sdpProxyThread;
    /// <summary>
    /// Static so the static native callbacks can reach it. Each construction overwrites it, as it
    /// also does _currentOsProxyConfig.
    /// </summary>
    private static IProxyAutoConfig _proxyAutoConfig;
    /// <summary>
    /// The last accepted deployment JSON, p12 and CA, compared by Deploy to skip repeats.
    /// </summary>
    private string _jsonDeployment;
    private VpnDeployment _vpnDeployment;
    private string _p12;
    private string _ca;
    /// <summary>
    /// The first non-null site IPv4 and IPv6 chosen by Redeploy, passed with every status event.
    /// </summary>
    private string _ip4;
    private string _ip6;
    private bool _proxyRunning;
    private bool _redeploying;
    private readonly string _currentPacScript = string.Empty;
    /// <summary>
    /// The policy PAC script last pushed to native code, kept so an unchanged script is not pushed
    /// again.
    /// </summary>
    private string _enforcePacScript = string.Empty;
    /// <summary>
    /// The OS proxy settings captured at construction, restored by Logout.
    /// </summary>
    private static OsProxyConfig _currentOsProxyConfig = null;
    /// <summary>
    /// The latest non-empty PAC URL reported by native code, kept even while OS updates are
    /// disabled.
    /// </summary>
    private static string _currentPacUrl = string.Empty;
    public event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
    public event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    public event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    public string Ip6 => _ip6;
    public string Ip4 => _ip4;
    public bool IsRedeploying => _redeploying;

    public void Connect()
    {
    }

    /// <summary>
    /// Static readonly delegate fields keep the delegates reachable for the process lifetime, so
    /// the garbage collector cannot collect one while native code holds its function pointer.
    /// </summary>
    private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;

    /// <summary>
    /// param is the GCHandle of the VpnProxySite that ConnectSite registered. The native buffer is
    /// copied into a managed array before HandleControlPacket, because buf is native memory.
    /// </summary>
    protected static void VpnProxySiteHandlerControlPacket(long id, IntPtr buf, int len, IntPtr param)
    {
        var paramHandle = GCHandle.FromIntPtr(param);
        var proxySite = (VpnProxySite)paramHandle.Target;
        Log.Debug(
            $"Vpn Control Packet Received on site: '{proxySite.Name}' ControlPacketLen: {len}");
        var data = new byte[len];
        Marshal.Copy(buf, data, 0, len);
        proxySite.HandleControlPacket(data, len, true);
    }

    private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;

    /// <summary>
    /// param is the device's GCHandle from ConnectSite, and a zero handle is ignored. Nothing
    /// happens while IsRedeploying is set, because Deploy and Restart manage connections then, or
    /// when no registered site has this id. Otherwise the site is marked Down and ReconnectSite
    /// deletes the old gateway and starts a new connect thread.
    /// </summary>
    protected static void VpnProxySiteClose(long id, IntPtr param)
    {
        if (param == IntPtr.Zero)
        {
            return;
        }

        var handle = GCHandle.FromIntPtr(param);
        var device = (ProxyVpnDevice)handle.Target;
        var proxySite = device.GetProxySiteByVpnId(id);
        if (!device.IsRedeploying && proxySite != null)
        {
            Log.Info("Vpn Site '" + proxySite.Name +
                     "' closed. Reconnecting.");
            device.SetSiteStatus(proxySite.Name, "", "", "", VpnSiteStatus.Down,
                VpnErrorCode.None);
            device.ReconnectSite(proxySite);
        }
    }

    private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;

    protected static void ProxyError(string message, IntPtr param)
    {
        Log.Error(LogExtensions.CreateCallerLog(_debugName, "Error: " + message));
    }

    private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;

    /// <summary>
    /// Native levels are cast to LogLevel, and an unknown value is logged as a warning that
    /// includes the message. A null message becomes "".
    /// </summary>
    protected static void ProxyLog(string message, int level)
    {
        switch ((LogLevel)level)
        {
            case LogLevel.Debug:
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case LogLevel.Dump:
                Log.Dump(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case LogLevel.Error:
                Log.Error(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case LogLevel.Fatal:
                Log.Fatal(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case LogLevel.Info:
                Log.Info(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case LogLevel.Trace:
                Log.Trace(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            case LogLevel.Warn:
                Log.Warn(LogExtensions.CreateCallerLog(_debugName, message ?? ""));
                break;
            default:
                Log.Warn(LogExtensions.CreateCallerLog(_debugName,
                    "Invalid Log Level. Message: " + message));
                break;
        }
    }

    private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;

    /// <summary>
    /// Null or empty URLs are ignored, so the last known URL stays. Others are remembered and
    /// pushed to the OS as an auto-config URL, unless Redeploy has disabled updates while sites
    /// connect. Redeploy later calls this again with the remembered URL.
    /// </summary>
    protected static void ProxyPacUpdated(string pacurl)
    {
        if (!string.IsNullOrEmpty(pacurl))
        {
            _currentPacUrl = pacurl;
            if (!_proxyPacUpdateDisabled)
            {
                Log.Info("Updating per-user proxy settings to PAC Url: " +
                         pacurl);
                var osProxyCfg = new OsProxyConfig();
                osProxyCfg.AutoConfigUrl = pacurl;
                osProxyCfg.IsAutoConfigUrlEnabled = true;
                _proxyAutoConfig.SetOsProxyConfig(osProxyCfg);
            }
        }
    }

    /// <summary>
    /// Linear scan under the dictionary lock that returns null when no registered site has this
    /// native gateway id.
    /// </summary>
    public VpnProxySite GetProxySiteByVpnId(long id)
    {
        lock (_vpnProxySites)
        {
            foreach (var proxySite in _vpnProxySites)
            {
                if (proxySite.Value.ProxySiteId == id)
                {
                    return proxySite.Value;
                }
            }
        }

        return null;
    }

    public bool WritePacket(byte[] pkt, int len)
    {
        Log.Info("WritePacket: Do Nothing");
        return true;
    }

    /// <summary>
    /// Does nothing without a deployment, so statuses stay unchanged after Logout.
    /// ConvertToSiteStatus may yield several entries, which are merged into the table. The event is
    /// raised under the same lock with the whole table and the current IPs.
    /// </summary>
    public void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
    {
        if (_vpnDeployment == null)
        {
            return;
        }

        Log.Info($"Update Site Status '{site}' - Status: {status}");
        lock (_sites)
        {
            foreach (var sitePair in SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode))
            {
                _sites.Statuses[sitePair.Key] = sitePair.Value;
            }

            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    /// <summary>
    /// Any null argument rejects the whole deployment. Identical strings are skipped first, and
    /// then a parsed deployment equal to the current one, when p12 and CA are unchanged too.
    /// </summary>
    public void Deploy(string deploymentJson, string p12, string ca)
    {
        if (deploymentJson == null || p12 == null || ca == null)
        {
            Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
            return;
        }

        // Cheap string comparison before any parsing.
        if (_vpnDeployment != null && deploymentJson == _jsonDeployment &&
            p12 == _p12 && ca == _ca)
        {
            return;
        }

        var deployJsonObj =
            Serializer.ToObject<VpnDeployment>(deploymentJson);
        if (deployJsonObj.Equals(_vpnDeployment) && p12 == _p12 && ca == _ca)
        {
            return;
        }

        // With _redeploying set, close callbacks do not reconnect sites and Restart returns early.
        // Redeploy runs synchronously here, so Deploy blocks until its wait loop ends.
        lock (_redeployLock)
        {
            _redeploying = true;
        }

        try
        {
            // Stored before Redeploy because ConnectSite reads _p12 and _ca, and Redeploy reads
            // _vpnDeployment.
            _p12 = p12;
            _ca = ca;
            _jsonDeployment = deploymentJson;
            _vpnDeployment = deployJsonObj;
            Redeploy();
        }
        finally
        {
            lock (_redeployLock)
            {
                _redeploying = false;
            }
        }
    }
    
    public void SendToServer(VpnDriverControlChannelMessageContract contract)
    {
        // Masks token values only in the log line. For example, "claimsToken":"abc" becomes
        // "claimsToken":"*". The unmasked contract.Message is what is sent.
        var regEx =
            @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""";
        var jsonedMsg = Regex.Replace(Serializer.ToJson(contract),
            regEx,
            @"""$1"":""*""");
        var success = false;
        lock (_vpnDeployment.Sites)
        {
            // The site must already be registered by ConnectSite, since the Dictionary indexer
            // throws KeyNotFoundException for a missing key.
            var site = _vpnProxySites[contract.SiteId];
            Log.Debug("SendToServer / " + site.Name + " : " + jsonedMsg);
            success = site.SendTo(Serializer.ToJson(contract.Message));
        }

        // A failed send is reported by site id through OnControlChannelErrorReceived.
        if (!success)
        {
            OnControlChannelErrorReceived?.Invoke(contract.SiteId);
        }
    }

    public void SendTo(string site, string msg)
    {
        Log.Debug("SendTo reply " + msg);
        // Parses the reply text as JSON and hands it with the site name to
        // OnControlChannelMessageReceived.
        var payloadAsJsonNode = Serializer.ToObject<JsonNode>(msg);
        OnControlChannelMessageReceived?.Invoke(site, payloadAsJsonNode);
    }

    public void Restart()
    {
        Log.Info("Restarting connection with all sites");
        // A Restart during another Restart or a Deploy returns without doing anything.
        lock (_redeployLock)
        {
            if (_redeploying)
            {
                return;
            }

            _redeploying = true;
        }

        // Runs on a new thread whose IsBackground is not set, so it stays a foreground thread.
        // Logout(false) only logs. Redeploy(false) keeps the existing status entries and replaces
        // every site connection, closing the old tunnels through its reset step.
        var restart = new Thread(() =>
        {
            try
            {
                Logout(false);
                Thread.Sleep(1000);
                Redeploy(false);
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }
            }
        });
        restart.Start();
    }

    /// <summary>
    /// With undeploy false, only the log lines run.
    /// </summary>
    public void Logout(bool undeploy = true)
    {
        Log.Info($"Logout undeploy={undeploy}");
        if (undeploy && _vpnDeployment != null)
        {
            var oldDeployment = _vpnDeployment;
            _vpnDeployment = null;
            _p12 = null;
            _ca = null;
            _jsonDeployment = null;
            _ip4 = null;
            _ip6 = null;
            // Clearing _keepConnecting first stops retry loops in ConnectSite and makes
            // ReconnectSite return at once, including when a close callback follows a gateway
            // deletion below. With _vpnDeployment null, SetSiteStatus becomes a no-op.
            _keepConnecting = false;
            lock (oldDeployment?.Sites)
            {
                Log.Debug("Sites Logout");

                foreach (var site in oldDeployment?.Sites ?? new List<VpnSite>())
                {
                    if (_vpnProxySites.ContainsKey(site.Name))
                    {
                            var proxySite = _vpnProxySites[site.Name];
                            if (proxySite != null)
                            {
                                Log.Info("Unregistering site '" + site.Name +
                                         "' from SdpProxy");
                                // Each registered site is removed from the native proxy, and after
                                // a 500 ms pause it is logged out and its tunnel closed.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr,
                                    proxySite.ProxySiteId);
                                Thread.Sleep(500);
                                proxySite.Logout();
                                proxySite.CloseTunnel(true);
                            }
                    }
                }
            }

            // Listeners first receive every site as "disconnected", and then the tables are
            // emptied.
            MarkAllSitesDown();
            lock (_sites)
            {
                _sites.Statuses.Clear();
                lock (_vpnProxySites)
                {
                    _vpnProxySites.Clear();
                }
            }

            // A policy PAC URL marked persistent stays in the OS settings. Otherwise the baseline
            // captured by the constructor is restored.
            if (oldDeployment.ProxyAutoConfigUrlPersist &&
                !string.IsNullOrEmpty(oldDeployment.ProxyAutoConfigUrl))
            {
                Log.Info(
                    "Leaving policy enforced settings to Proxy Auto Config Url: '" +
                    oldDeployment.ProxyAutoConfigUrl + "'");
                OsProxyConfig osProxyCfg = new OsProxyConfig();
                osProxyCfg.IsAutoConfigUrlEnabled = true;
                osProxyCfg.AutoConfigUrl = oldDeployment.ProxyAutoConfigUrl;
                _proxyAutoConfig.SetOsProxyConfig(osProxyCfg);
            }
            else
            {
                Log.Info("Restoring OS Proxy Settings.");
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }
        }

        Log.Info("Logout finished");
    }

    /// <summary>
    /// Clears host and IP, sets "disconnected" and no error on every status entry, then raises one
    /// event under the lock.
    /// </summary>
    private void MarkAllSitesDown()
    {
        lock (_sites)
        {
            foreach (var site in _sites.Statuses)
            {
                site.Value.Host = null;
                site.Value.Ip = null;
                site.Value.Status = "disconnected";
                site.Value.VpnErrorCode = VpnErrorCode.None;
            }

            OnSiteStatusChanged?.Invoke(_sites, _ip4, _ip6);
        }
    }

    /// <summary>
    /// With newSites true, the status table is rebuilt with one fresh entry per deployed site name.
    /// Restart passes false to keep the current entries.
    /// </summary>
    private void Redeploy(bool newSites = true)
    {
        if (_vpnDeployment == null)
        {
            Log.Warn("Deploy nothing");
            return;
        }

        lock (_sites)
        {
            if (newSites)
            {
                _sites.Statuses.Clear();
                foreach (var site in _vpnDeployment.Sites)
                {
                    _sites.Statuses[site.Name] = new SiteStatus();
                }
            }
        }

        Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");
        // The device addresses are the first non-null Ip4 and Ip6 across sites. For example, site
        // A with only Ip6 "x" and site B with Ip4 "y" give _ip4 "y" and _ip6 "x".
        string used4 = null;
        string used6 = null;
        // Re-enables connecting after a Logout has cleared it.
        _keepConnecting = true;
        // Earlier registrations are wiped in the proxy and locally so stale gateway ids do not
        // remain mapped, and their tunnels are closed.
        if (_vpnProxySites.Count > 0)
        {
            SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
            foreach (var oldSite in _vpnProxySites.Values)
            {
                oldSite.CloseTunnel(false);
            }

            _vpnProxySites.Clear();
        }

        foreach (var site in _vpnDeployment.Sites)
        {
            if (used4 == null)
            {
                used4 = site.Ip4;
            }

            if (used6 == null)
            {
                used6 = site.Ip6;
            }

            Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
            // Each site gets a new VpnProxySite, and ReconnectSite starts its connect thread
            // without waiting for it.
            var vpnProxySite = new VpnProxySite(site, this);
            ReconnectSite(vpnProxySite);
            _ip4 = used4;
            _ip6 = used6;
        }

        Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);
        // While sites connect, a PAC URL reported by native code is only remembered. It is applied
        // after DNS setup, when updates are re-enabled.
        _proxyPacUpdateDisabled = true;
        var waitSites = true;
        // Polls every 500 ms until at least one site has connected and registered itself in
        // ConnectSite, or no site is trying any more (errors that end the attempts, or Logout).
        do
        {
            lock (_vpnProxySites)
            {
                waitSites = _vpnProxySites.Count == 0 && _connectingSites > 0;
            }

            Thread.Sleep(500);
        } while (waitSites);

        // A Logout during the wait clears the deployment. Updates are re-enabled and DNS setup is
        // skipped.
        if (_vpnDeployment == null)
        {
            _proxyPacUpdateDisabled = false;
            return;
        }

        var haveSpecialDnsDomains = false;
        var dnsServers = new List<string>();
        var searchDomains = new List<string>();
        foreach (var dns in (_vpnDeployment.DnsServers ?? new List<string>()))
        {
            // Only servers without ':', which are IPv4, are added, and only when some site
            // supplied an IPv4 address.
            if (dns.IndexOf(':') == -1 && _ip4 != null)
            {
                SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dns);
                dnsServers.Add(dns);
                Log.Info("Default DNS Server: " + dns);
            }
        }

        foreach (var domain in (_vpnDeployment.SearchDomains ??
                                new List<string>()))
        {
            var dnsServer = string.Empty;
            var dnsDomain = domain;
            // A "dns.server." entry encodes a DNS server followed by a domain. Without ':' the
            // server is the first four dot-separated parts. For example, "dns.server.a.b.c.d.corp"
            // steps over the dots at offsets 12, 14, 16 and 18, giving server "a.b.c.d" and domain
            // "corp".
            if (domain.StartsWith("dns.server."))
            {
                haveSpecialDnsDomains = true;
                var search = domain.IndexOf(':', "dns.server.".Length);
                if (search == -1)
                {
                    var ccount = 0;
                    var pos = "dns.server.".Length;
                    while (ccount < 4 && (pos = domain.IndexOf('.', pos + 1)) != -1)
                    {
                        ccount++;
                    }

                    dnsDomain = domain.Substring(pos + 1);
                    dnsServer = domain.Substring("dns.server.".Length,
                        pos - "dns.server.".Length);
                    searchDomains.Add(domain);
                }
                else
                {
                    // With ':' anywhere after the prefix, the first '.' after the prefix splits
                    // server from domain. For example, "dns.server.x:y.corp" gives server "x:y"
                    // and domain "corp". An entry with no such dot is only logged.
                    var match = domain.IndexOf('.', "dns.server.".Length);
                    if (match != -1)
                    {
                        dnsDomain = domain.Substring(match + 1);
                        dnsServer = domain.Substring("dns.server.".Length, match - "dns.server.".Length);
                        searchDomains.Add(domain);
                    }
                    else
                    {
                        dnsDomain = string.Empty;
                        Log.Warn("Invalid DNS Search Domain: " + domain);
                    }
                }
            }

            if (dnsDomain != string.Empty)
            {
                // Domain "default" adds its server as another default DNS server. Domain
                // "nxdomain" is not added as a search domain. Any other domain is added as a
                // search domain, while its server reaches native code only through the rewriter
                // below.
                if (dnsDomain == "default" && dnsServer != string.Empty)
                {
                    Log.Info("Found special DNS domain .default");
                    Log.Info("Default DNS Server: " + dnsServer);
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsServer);
                    dnsServers.Add(dnsServer);
                }
                else if (dnsDomain == "nxdomain" && dnsServer != string.Empty)
                {
                    Log.Info("Skipping special DNS domain .nxdomain");
                }
                else
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr,
                        dnsDomain);
                    if (dnsServer != string.Empty)
                    {
                        Log.Info("DNS Server " + dnsServer +
                                 " will be used for Domain: " + dnsDomain);
                    }
                    else
                    {
                        Log.Info("DNS Domain " + dnsDomain + " added");
                    }
                }
            }
        }

        var formated = string.Join(",", dnsServers);
        var searchDomainsFormated = string.Join(",", searchDomains);
        // The rewriter is set up only when some "dns.server." entry appeared. It receives the
        // comma-joined server list and the comma-joined raw encoded entries.
        if (haveSpecialDnsDomains)
        {
            SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, formated,
                searchDomainsFormated);
        }

        _proxyPacUpdateDisabled = false;
        // Applies any PAC URL reported while updates were disabled. An empty URL does nothing.
        ProxyPacUpdated(_currentPacUrl);
        if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
        {
            Log.Info("Using Proxy Auto Config URL from policy: " +
                     _vpnDeployment.ProxyAutoConfigUrl);
            OsProxyConfig policyProxyConfig = new OsProxyConfig();
            policyProxyConfig.IsAutoConfigUrlEnabled = true;
            policyProxyConfig.AutoConfigUrl =
                _vpnDeployment.ProxyAutoConfigUrl;
            var policyPacScript =
                policyProxyConfig.GetProxyAutoConfigScript();
            Log.Debug("Pac File Content " + policyPacScript);
            // The policy script is pushed to native code only when it differs from the last one
            // pushed.
            if (_enforcePacScript != policyPacScript)
            {
                SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr,
                    policyPacScript);
                _enforcePacScript = policyPacScript;
            }
        }
        else
        {
            // Cleared so a later policy with the same script is pushed again.
            _enforcePacScript = string.Empty;
        }
    }

    /// <summary>
    /// _keepConnecting is set by Redeploy and cleared by Logout. _connectingSites counts live
    /// connect threads through Interlocked and is read by Redeploy's wait loop.
    /// </summary>
    private bool _keepConnecting = true;
    private int _connectingSites;

    public void ReconnectSite(VpnProxySite site)
    {
        if (!_keepConnecting)
        {
            return;
        }

        // A registered site first loses its native gateway, and after a 500 ms pause its id is
        // reset to -1 and its tunnel closed.
        if (site.ProxySiteId != -1)
        {
            SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
            Thread.Sleep(500);
            site.ProxySiteId = -1;
            site.CloseTunnel(true);
            Log.Info("Reconnecting to Site: '" + site.Name + "'");
        }

        // The counter is raised before the thread starts, so Redeploy's wait loop cannot miss the
        // pending attempt. The finally block lowers it however ConnectSite ends.
        Interlocked.Increment(ref _connectingSites);
        var retry = new Thread(() =>
                    {
                        try
                        {
                            ConnectSite(site);
                        }
                        finally
                        {
                            Interlocked.Decrement(ref _connectingSites);
                        }
                    })
                    {
                        IsBackground = true
                    };
        retry.Start();
        // The short pause staggers connect threads when Redeploy starts many sites in a row.
        Thread.Sleep(50);
    }

    private void ConnectSite(VpnProxySite site)
    {
        if (_vpnDeployment == null)
        {
            Log.Info(
                "Deployment had been aborted. Aborting connection to site " +
                site.Name);
            return;
        }

        while (_keepConnecting)
        {
            // The credentials are read again on each attempt, so they reflect the latest Deploy.
            var ssl = site.Connect(_p12, _ca);
            if (ssl == VpnErrorCode.None)
            {
                Log.Info("Site '" + site.Name +
                         "' connected. Registering in SdpProxy");
                // The site handle becomes the param of the control-packet callback, and the device
                // handle the param of the close callback. Null name and IPs are passed as "".
                var siteHandle = GCHandle.Alloc(site);
                var proxyHandle = GCHandle.Alloc(this);
                site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(
                    _proxyPtr, site.Name ?? "",
                    site.Ip4 ?? "", site.Ip6 ?? "", site.Tunnel,
                    vpnCtrlCallback, GCHandle.ToIntPtr(siteHandle), vpnCloseCallback, GCHandle.ToIntPtr(proxyHandle));
                Log.Info("Site '" + site.Name +
                         "' registered in SdpProxy");
                // Registration here ends Redeploy's wait, which waits for the first site to
                // appear.
                lock (_vpnProxySites)
                {
                    _vpnProxySites[site.Name] = site;
                }

                Log.Info("Registering routes for '" + site.Name + "'");
                foreach (var sroute in site.Routes)
                {
                    // Routes are "address/prefix". An address containing ':' is IPv6 and is added
                    // only if the site has Ip6. Otherwise it is IPv4 and needs Ip4. Static and
                    // dynamic routes both go through AddSiteRoute.
                    var sr = sroute.Split('/');
                    if ((sr[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (sr[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, sroute);
                        Log.Debug("Site '" + site.Name +
                                  "' Static route: " + sroute);
                    }
                }

                foreach (var sexcludedroute in site.ExcludedRoutes)
                {
                    var sr = sexcludedroute.Split('/');
                    if ((sr[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (sr[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteExcludedRoute(site.ProxySiteId, sexcludedroute);
                        Log.Debug("Site '" + site.Name +
                                  "' Excluded route: " + sexcludedroute);
                    }
                }

                foreach (var sdynamicroute in site.DynamicRoutes)
                {
                    var sr = sdynamicroute.Split('/');
                    if ((sr[0].IndexOf(':') == -1 && site.Ip4 != null) ||
                        (sr[0].IndexOf(':') != -1 && site.Ip6 != null))
                    {
                        AddSiteRoute(site.ProxySiteId, sdynamicroute);
                        Log.Debug("Site '" + site.Name +
                                  "' Dynamic route: " + sdynamicroute);
                    }
                }

                break;
            }

            // Certificate, server-name and CRL errors end the attempts. Any other error retries
            // after 2 s while _keepConnecting is set.
            if (ssl != VpnErrorCode.BadClientCertificate &&
                ssl != VpnErrorCode.BadServerCertificate &&
                ssl != VpnErrorCode.BadCACertificate &&
                ssl != VpnErrorCode.ServerNameError &&
                ssl != VpnErrorCode.CrlMissing &&
                ssl != VpnErrorCode.CrlCertRevoked)
            {
                Thread.Sleep(2000);
                continue;
            }

            Log.Warn(
                "Unrecoverable SSL Error while connecting with site. Aborting site connection");
            break;
        }
    }

    /// <summary>
    /// route must contain '/'. Without it, reading the second part throws
    /// IndexOutOfRangeException.
    /// </summary>
    public void AddSiteRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var parts = route.Split('/');
            Log.Debug($"Adding route {route} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, parts[0], parts[1],
                siteId);
        }
    }

    /// <summary>
    /// The route is "address/prefix", split into the two arguments, as in the other route methods.
    /// Each of them does nothing when the native handle is zero.
    /// </summary>
    public void AddSiteExcludedRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var parts = route.Split('/');
            Log.Debug(
                $"Adding Excluded route {route} through site {siteId}");
            SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, parts[0],
                parts[1], siteId);
        }
    }

    public void RemoveSiteRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var parts = route.Split('/');
            Log.Debug($"Removing route {route} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, parts[0], parts[1],
                siteId);
        }
    }

    public void RemoveSiteExcludedRoute(long siteId, string route)
    {
        if (_proxyPtr != IntPtr.Zero)
        {
            var parts = route.Split('/');
            Log.Debug(
                $"Removing Excluded route {route} from site {siteId}");
            SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, parts[0],
                parts[1], siteId);
        }
    }

    /// <summary>
    /// sdp_proxy_run blocks until the native proxy stops. A non-zero result throws on this
    /// background thread, and nothing here catches it.
    /// </summary>
    private void SdpProxyLoop()
    {
        _proxyRunning = true;
        if (_proxyPtr != IntPtr.Zero)
        {
            var ret = SdpProxyWrapper.sdp_proxy_run(_proxyPtr);
            if (ret != 0)
            {
                throw new ApplicationException("SdpProxy Aborted!");
            }
        }

        _proxyRunning = false;
    }

    /// <summary>
    /// Only a running loop is stopped. The finalizer waits for the loop thread to exit before
    /// freeing the native proxy.
    /// </summary>
    ~ProxyVpnDevice()
    {
        if (_proxyRunning && _proxyPtr != IntPtr.Zero)
        {
            Log.Info("Stopping SdpProxy Loop Thread.");
            SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
            Log.Info("Waiting for SdpProxy loop thread to stop.");
            _sdpProxyThread.Join();
            SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
            Log.Info("SdpProxy loop thread stopped.");
        }
    }

    private const string _debugName = "VPN Proxy Device";
    /// <summary>
    /// Static because the static ProxyPacUpdated callback reads it. Redeploy sets it during site
    /// connection.
    /// </summary>
    private static bool _proxyPacUpdateDisabled = false;


}
