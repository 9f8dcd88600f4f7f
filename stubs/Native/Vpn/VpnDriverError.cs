// Part of the stand-in for the native TLS shim (see SslWrapper): the error that its connect call
// hands back through its out parameter.
using System.Runtime.InteropServices;

namespace Shared.Vpn;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;
    public string Message;

    public VpnDriverError(VpnErrorCode code, string message)
    {
        VpnErrorCode = code;
        Message = message;
    }

    public string ToLogString() => $"{VpnErrorCode} ({(int)VpnErrorCode}): {Message ?? "no message"}";
}
