// Part of the controller stand-in (stubs/Controller): time-based one-time codes (RFC 6238: HMAC-SHA1,
// 30-second steps, 6 digits) from a base32 secret, as an authenticator app makes them.
using System.Security.Cryptography;

namespace Evsatix.Stubs.Controller;

public static class Totp
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Code(string base32Secret, DateTimeOffset time)
    {
        var counter = time.ToUnixTimeSeconds() / 30;
        var message = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(message);
        }

        var hash = HMACSHA1.HashData(FromBase32(base32Secret), message);
        var offset = hash[^1] & 0x0f;
        var binary = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (binary % 1_000_000).ToString("D6");
    }

    /// <summary>
    /// The code of now, of the step before or of the step after.
    /// </summary>
    public static bool Verify(string base32Secret, string? code, DateTimeOffset now)
    {
        return code != null && new[] { -30, 0, 30 }.Any(shift => Code(base32Secret, now.AddSeconds(shift)) == code.Trim());
    }

    private static byte[] FromBase32(string text)
    {
        var bits = 0;
        var value = 0;
        var bytes = new List<byte>();
        foreach (var c in text.Trim().TrimEnd('=').ToUpperInvariant())
        {
            var index = Base32Alphabet.IndexOf(c);
            if (index < 0)
            {
                throw new FormatException($"'{c}' is not a base32 digit.");
            }

            value = (value << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                bytes.Add((byte)(value >> (bits - 8)));
                bits -= 8;
            }
        }

        return bytes.ToArray();
    }
}
