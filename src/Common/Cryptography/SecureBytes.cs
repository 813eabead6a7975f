namespace Shared.Cryptography;

/// <summary>
/// Secret bytes (e.g. a password) held in a private copy that Dispose wipes.
/// </summary>
public class SecureBytes : IDisposable
{
    private readonly byte[] _bytes;

    public SecureBytes(byte[] bytes)
    {
        _bytes = (byte[])bytes.Clone();
    }

    public static SecureBytes Empty => new([]);

    public int Length => _bytes.Length;

    public SecureBytes Clone() => new(_bytes);

    /// <summary>
    /// A copy of the bytes, for the moment they must be sent.
    /// </summary>
    public byte[] ToArray() => (byte[])_bytes.Clone();

    public void Dispose()
    {
        Array.Clear(_bytes);
    }
}
