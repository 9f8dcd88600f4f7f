// Stand-in for the native proxy engine library (local HTTP proxy, PAC server and per-site gateway
// tunnels). Each handle is one SdpProxyEngine: it keeps what it is given, serves its PAC script, reads
// the tunnels that SslWrapper opened and raises the callbacks. Carrying proxied traffic is not part of it.
using System.Runtime.InteropServices;

namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCloseCallback(long id, IntPtr param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public delegate void ProxyLogCallback(string message, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public delegate void ProxyErrorCallback(string message, IntPtr param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public delegate void ProxyPacCallback(string pacUrl);

    public static nint sdp_proxy_new() => GCHandle.ToIntPtr(GCHandle.Alloc(new SdpProxyEngine()));

    public static void sdp_proxy_free(nint p)
    {
        Get(p).Stop();
        GCHandle.FromIntPtr(p).Free();
    }

    public static void sdp_proxy_set_listen_host(nint p, string host) => Get(p).ListenHost = host;

    public static void sdp_proxy_set_pac_listen_host(nint p, string host) => Get(p).PacListenHost = host;

    public static void sdp_proxy_set_listen_port_range(nint p, ushort firstPort, sbyte count) =>
        Get(p).ListenPorts = (firstPort, count);

    public static void sdp_proxy_set_pac_listen_port_range(nint p, ushort firstPort, sbyte count) =>
        Get(p).PacListenPorts = (firstPort, count);

    /// <summary>
    /// Lines at <paramref name="level"/> or above (the client's log level numbering) reach the callback.
    /// </summary>
    public static void sdp_proxy_set_logcallback(nint p, ProxyLogCallback cb, int level) => Get(p).SetLog(cb, level);

    public static void sdp_proxy_set_errorcallback(nint p, ProxyErrorCallback cb, IntPtr param)
    {
        Get(p).ErrorCallback = cb;
        Get(p).ErrorParam = param;
    }

    /// <summary>
    /// The callback gets the URL of the PAC script each time the engine serves a new one.
    /// </summary>
    public static void sdp_proxy_set_paccallback(nint p, ProxyPacCallback cb) => Get(p).PacCallback = cb;

    public static void sdp_proxy_set_current_pac_script(nint p, string script) => Get(p).SetPacScript(script, false);

    public static void sdp_proxy_update_current_pac_script(nint p, string script) => Get(p).SetPacScript(script, true);

    public static void sdp_proxy_set_default_proxy(nint p, string hostColonPort) => Get(p).DefaultProxy = hostColonPort;

    public static void sdp_proxy_add_noproxy_regexp(nint p, string pattern) => Get(p).AddNoProxy(pattern);

    /// <summary>
    /// Takes over reading of <paramref name="tunnel"/>. Returns the gateway id, or -1 when the tunnel is
    /// not open.
    /// </summary>
    public static long sdp_proxy_add_gateway(nint p, string name, string ip4, string ip6, uint tunnel,
        VpnCtrlCallback ctrlCb, IntPtr ctrlParam, VpnCloseCallback closeCb, IntPtr closeParam) =>
        Get(p).AddGateway(name, ip4, ip6, tunnel, ctrlCb, ctrlParam, closeCb, closeParam);

    public static void sdp_proxy_del_gateway(nint p, long id) => Get(p).DelGateway(id);

    public static void sdp_proxy_reset(nint p) => Get(p).Reset();

    public static void sdp_proxy_add_dns_server(nint p, string ip) => Get(p).AddDnsServer(ip);

    public static void sdp_proxy_add_dns_search_domain(nint p, string domain) => Get(p).AddSearchDomain(domain);

    public static void sdp_proxy_setup_dns_rewriter(nint p, string dnsServers, string specialDomains) =>
        Get(p).SetupDnsRewriter(dnsServers, specialDomains);

    public static void sdp_proxy_add_route(nint p, string address, string prefixLength, long gatewayId) =>
        Get(p).SetRoute(address, prefixLength, gatewayId, false, true);

    public static void sdp_proxy_del_route(nint p, string address, string prefixLength, long gatewayId) =>
        Get(p).SetRoute(address, prefixLength, gatewayId, false, false);

    public static void sdp_proxy_add_excluded_route(nint p, string address, string prefixLength, long gatewayId) =>
        Get(p).SetRoute(address, prefixLength, gatewayId, true, true);

    public static void sdp_proxy_del_excluded_route(nint p, string address, string prefixLength, long gatewayId) =>
        Get(p).SetRoute(address, prefixLength, gatewayId, true, false);

    /// <summary>
    /// Blocks until <see cref="sdp_proxy_stop"/>; 0 on a clean stop.
    /// </summary>
    public static int sdp_proxy_run(nint p) => Get(p).Run();

    public static void sdp_proxy_stop(nint p) => Get(p).Stop();

    private static SdpProxyEngine Get(nint p) => (SdpProxyEngine)GCHandle.FromIntPtr(p).Target;
}
