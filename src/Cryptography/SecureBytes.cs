using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// A secret kept as bytes that are zeroed on Dispose.
/// </summary>
public sealed class SecureBytes : IDisposable
{
    private readonly byte[] _bytes;

    public SecureBytes(byte[] bytes)
    {
        _bytes = (byte[])bytes.Clone();
    }

    public SecureBytes(string value) : this(Encoding.UTF8.GetBytes(value ?? ""))
    {
    }

    public SecureBytes Clone() => new(_bytes);

    /// <summary>The secret as text, for the one call that sends it.</summary>
    public string ToUnsecureString() => Encoding.UTF8.GetString(_bytes);

    public override string ToString() => "***";

    public void Dispose()
    {
        Array.Clear(_bytes);
    }
}
