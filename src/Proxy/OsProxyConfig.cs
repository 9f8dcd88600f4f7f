using System.Net.Http;
using Shared.Debug;

namespace Shared.Proxy;

/// <summary>
/// One manually set proxy server.
/// </summary>
public class OsProxyServer
{
    public bool IsEnabled { get; set; }
    public string Server { get; set; } = "";
    public int Port { get; set; }
}

/// <summary>
/// The user's proxy settings: a proxy auto-config URL, a manual HTTP proxy and the hosts that bypass
/// it (';'-separated, "&lt;local&gt;" for names without a dot). Unset parts are off.
/// </summary>
public class OsProxyConfig
{
    private static readonly TimeSpan PacTimeout = TimeSpan.FromSeconds(10);

    public string AutoConfigUrl { get; set; } = "";
    public bool IsAutoConfigUrlEnabled { get; set; }
    public OsProxyServer HttpProxy { get; set; } = new OsProxyServer();
    public string ProxyOverride { get; set; } = "";

    public int TotalProxies => HttpProxy.IsEnabled ? 1 : 0;

    /// <summary>
    /// The script behind the auto-config URL when it is in use, otherwise "". A script that cannot
    /// be fetched counts as none.
    /// </summary>
    public string GetProxyAutoConfigScript()
    {
        if (!IsAutoConfigUrlEnabled || string.IsNullOrEmpty(AutoConfigUrl))
        {
            return "";
        }

        try
        {
            using var client = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = PacTimeout };
            return client.GetStringAsync(AutoConfigUrl).GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException)
        {
            Log.Warn($"Proxy auto-config script '{AutoConfigUrl}' not fetched: {e.Message}");
            return "";
        }
    }
}
