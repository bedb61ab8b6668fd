/*
 * Converts a SecureString to plain text or to bytes in a given encoding, and turns plain text into
 * a read-only SecureString. Both reading paths go through ToSystemString.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Shared.Extensions;

public static class SecureStringExtensions
{
    /// <summary>
    /// The secret's characters in the encoding.
    /// </summary>
    public static byte[] ToByteArray(this SecureString secret, Encoding encoding)
    {
        // A null secret gives an empty byte array instead of throwing.
        var text = secret.ToSystemString() ?? "";
        return encoding.GetBytes(text);
    }

    /// <summary>
    /// The secret as plain text.
    /// </summary>
    public static string? ToSystemString(this SecureString? secret)
    {
        if (secret == null)
        {
            return null;
        }

        var pointer = IntPtr.Zero;
        try
        {
            // The secret is copied into unmanaged memory and read back from there as a managed
            // string.
            pointer = Marshal.SecureStringToGlobalAllocUnicode(secret);
            return Marshal.PtrToStringUni(pointer);
        }
        finally
        {
            // The pointer stays zero if the copy threw, so only memory that was allocated is
            // zeroed and freed.
            if (pointer != IntPtr.Zero)
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }

    /// <summary>
    /// The text as a read-only secret.
    /// </summary>
    public static SecureString ToSecureString(this string text)
    {
        var secret = new SecureString();
        foreach (var character in text)
        {
            secret.AppendChar(character);
        }

        // The result is made read-only, so callers cannot append to or change it.
        secret.MakeReadOnly();
        return secret;
    }
}
