// Stand-in for the native FIDO2 shim library: its log hook, which sends the shim's own lines to the
// callback the client set, up to the level it asked for.
using System.Runtime.InteropServices;

namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public delegate void LogCallback(string text);

    /// <summary>
    /// Level0 logs errors only, Level1 adds device events, Level2 details, Level3 every message.
    /// </summary>
    public enum Fido2ShimLogLevel
    {
        Level0,
        Level1,
        Level2,
        Level3
    }

    private static readonly ShimLog ShimLog = new();

    public static void shim_fido2_set_log_callback(LogCallback cb, Fido2ShimLogLevel level)
    {
        ShimLog.Set(cb == null ? null : cb.Invoke, (int)level);
        Write(Fido2ShimLogLevel.Level2, $"log level {level}");
    }

    private static void Write(Fido2ShimLogLevel level, string text) => ShimLog.Write((int)level, text);
}
