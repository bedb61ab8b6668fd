using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// A secret (such as a password) kept in memory that the garbage collector does not move, and
/// cleared when disposed, so no stray copy of it stays behind.
/// </summary>
public sealed class SecureBytes : IDisposable
{
    private readonly byte[] _data;
    private bool _disposed;

    /// <summary>
    /// Keeps a copy of the bytes; the caller may clear its own.
    /// </summary>
    public SecureBytes(ReadOnlySpan<byte> data)
    {
        _data = GC.AllocateUninitializedArray<byte>(data.Length, pinned: true);
        data.CopyTo(_data);
    }

    /// <summary>
    /// The text as UTF-8 bytes.
    /// </summary>
    public SecureBytes(string text) : this(Encoding.UTF8.GetBytes(text))
    {
    }

    public int Length => _data.Length;

    /// <summary>
    /// A copy of the secret; clear it when done.
    /// </summary>
    public byte[] ToArray()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return (byte[])_data.Clone();
    }

    /// <summary>
    /// The secret as UTF-8 text, for sending it on.
    /// </summary>
    public string ToUnsecureString()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return Encoding.UTF8.GetString(_data);
    }

    public SecureBytes Clone()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return new SecureBytes(_data);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CryptographicOperations.ZeroMemory(_data);
    }
}
