// Part of the stand-ins for the native shims (SslWrapper, Fido2Wrapper): the log hook that each shim
// library keeps, sending its own lines to the callback the client set, up to the level it asked for.
namespace Shared;

internal sealed class ShimLog
{
    private Action<string> _sink;
    private int _level = -1;

    public void Set(Action<string> sink, int level)
    {
        _level = level;
        _sink = sink;
    }

    public void Write(int level, string text)
    {
        if (level <= _level)
        {
            _sink?.Invoke(text);
        }
    }
}
