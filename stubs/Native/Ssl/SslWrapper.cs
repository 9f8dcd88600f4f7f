// Stand-in for the native TLS shim library: gateway tunnels (TLS over TCP through SslStream), zlib
// packing of control messages (ZLibStream), the shim's device log and log hook, and the Windows
// multi-user mapping filter driver, which is never present here.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public delegate void LogCallback(string text);

    /// <summary>
    /// Level0 logs errors only, Level1 adds tunnel events, Level2 details, Level3 every packet.
    /// </summary>
    public enum ShimLogLevel
    {
        Level0,
        Level1,
        Level2,
        Level3
    }

    public enum ShimMumResult
    {
        SUCCESS,
        NO_DLL
    }

    private const byte ZlibCompression = 2;
    private static readonly ConcurrentDictionary<uint, TlsTunnel> Tunnels = new();
    private static readonly ShimLog ShimLog = new();
    private static int _lastTunnel;

    public static string shim_get_ssl_version() =>
        $"SslStream (.NET {Environment.Version}, {RuntimeInformation.OSDescription})";

    public static void shim_set_log_callback(LogCallback cb, ShimLogLevel level) =>
        ShimLog.Set(cb == null ? null : cb.Invoke, (int)level);

    public static void shim_log_device(string message) => Write(ShimLogLevel.Level1, "device: " + message);

    /// <summary>
    /// Opens a tunnel and returns its handle, or 0 with the reason in <paramref name="error"/>.
    /// <paramref name="host"/> is the name the server certificate must carry ("" for an IP literal);
    /// <paramref name="verifyPeer"/> false accepts any server certificate; a non-null
    /// <paramref name="sourceIp"/> is the local address the connection leaves from.
    /// </summary>
    public static uint shim_connect(string siteName, string host, string ip, int port, int timeoutSeconds,
        bool verifyPeer, bool dtls, bool quic, string p12, string ca, string spaMode, string spaName,
        string spaKey, string sourceIp, string clientVersion, out VpnDriverError error)
    {
        Write(ShimLogLevel.Level1, $"site '{siteName}': connecting to {host} ({ip}) port {port}, client {clientVersion}");
        error = TlsTunnel.Open(host, ip, port, timeoutSeconds, verifyPeer, dtls, quic, p12, ca, spaMode, spaKey,
            sourceIp, out var tunnel);
        if (tunnel == null)
        {
            Write(ShimLogLevel.Level0, $"site '{siteName}': {error.ToLogString()}");
            return 0;
        }

        var handle = (uint)Interlocked.Increment(ref _lastTunnel);
        Tunnels[handle] = tunnel;
        Write(ShimLogLevel.Level1, $"site '{siteName}': tunnel {handle} open, {error.Message}");
        return handle;
    }

    public static int shim_write(uint tunnel, byte[] data, int len)
    {
        Write(ShimLogLevel.Level3, $"tunnel {tunnel}: writing {len} bytes");
        if (Tunnels.TryGetValue(tunnel, out var t) && t.Write(data, len))
        {
            return len;
        }

        Write(ShimLogLevel.Level0, $"tunnel {tunnel}: write failed");
        return -1;
    }

    public static void shim_disconnect(uint tunnel)
    {
        if (Tunnels.TryRemove(tunnel, out var t))
        {
            t.Dispose();
            Write(ShimLogLevel.Level1, $"tunnel {tunnel} closed");
        }
    }

    /// <summary>
    /// Compresses src[0..srcLen) into dst at dstOffset. Returns the size, or 0 when it would exceed
    /// dstCapacity (dst is then left untouched), or -1 for an unknown type.
    /// </summary>
    public static int shim_pack(byte type, byte[] src, int srcLen, byte[] dst, int dstOffset, int dstCapacity)
    {
        if (type != ZlibCompression)
        {
            return -1;
        }

        var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
        {
            zlib.Write(src, 0, srcLen);
        }

        if (packed.Length > dstCapacity || dstOffset + packed.Length > dst.Length)
        {
            return 0;
        }

        packed.GetBuffer().AsSpan(0, (int)packed.Length).CopyTo(dst.AsSpan(dstOffset));
        return (int)packed.Length;
    }

    /// <summary>
    /// Decompresses src[srcOffset..srcOffset+srcLen) into dst. Returns the size, or -1 for an unknown
    /// type, damaged data, or output longer than dstCapacity.
    /// </summary>
    public static int shim_unpack(byte type, byte[] src, int srcOffset, int srcLen, byte[] dst, int dstCapacity)
    {
        if (type != ZlibCompression)
        {
            return -1;
        }

        try
        {
            using var zlib = new ZLibStream(new MemoryStream(src, srcOffset, srcLen), CompressionMode.Decompress);
            var size = zlib.ReadAtLeast(dst.AsSpan(0, dstCapacity), dstCapacity, false);
            return size == dstCapacity && zlib.ReadByte() != -1 ? -1 : size;
        }
        catch (InvalidDataException e)
        {
            Write(ShimLogLevel.Level0, "unpack failed: " + e.Message);
            return -1;
        }
    }

    public static ShimMumResult shim_mum_enable()
    {
        Write(ShimLogLevel.Level1, "multi-user filter driver not installed");
        return ShimMumResult.NO_DLL;
    }

    public static void shim_mum_add_mapping(string ip) =>
        Write(ShimLogLevel.Level0, $"multi-user mapping for {ip} not added: no filter driver");

    public static void shim_mum_remove_mapping() =>
        Write(ShimLogLevel.Level0, "multi-user mapping not removed: no filter driver");

    /// <summary>
    /// The stream of an open tunnel, for the proxy engine's reader; null when it is not open.
    /// </summary>
    internal static Stream GetTunnelStream(uint tunnel) => Tunnels.TryGetValue(tunnel, out var t) ? t.Stream : null;

    private static void Write(ShimLogLevel level, string text) => ShimLog.Write((int)level, text);
}
