using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// AES-256-CBC encryption with keys derived from a password (or key bytes) and a salt by PBKDF2.
/// An encrypted value is laid out as salt (32 bytes), IV (16 bytes), then the cipher text.
/// </summary>
public static class Crypto
{
    private const int KeySize = 32;
    private const int SaltSize = 32;
    private const int IvSize = 16;
    private const int Iterations = 100_000;
    private const int LegacyIterations = 1_000;

    /// <summary>
    /// Names the environment variable holding the key that the installer encrypted its values
    /// with (<see cref="DecryptNoSalt"/>).
    /// </summary>
    public const string InstallerKeyVariable = "EVSATIX_INSTALLER_KEY";

    public static byte[] Generate256BitsOfRandomEntropy()
    {
        return RandomNumberGenerator.GetBytes(KeySize);
    }

    public static byte[] Encrypt(byte[] plainData, byte[] salt, string password)
    {
        return Encrypt(plainData, salt, Encoding.UTF8.GetBytes(password));
    }

    public static byte[] Encrypt(byte[] plainData, byte[] salt, byte[] key)
    {
        using var aes = CreateAes(key, salt, Iterations, HashAlgorithmName.SHA256);
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(plainData, aes.IV);
        return [..salt, ..aes.IV, ..cipher];
    }

    /// <summary>
    /// Throws CryptographicException when the password does not fit the data.
    /// </summary>
    public static byte[] Decrypt(byte[] encryptedData, string password)
    {
        return Decrypt(encryptedData, Encoding.UTF8.GetBytes(password));
    }

    public static byte[] Decrypt(byte[] encryptedData, byte[] key)
    {
        return Decrypt(encryptedData, key, Iterations, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Decrypts data written by earlier versions, whose keys were derived with PBKDF2-SHA1 and
    /// fewer iterations.
    /// </summary>
    public static byte[] DecryptLegacy(byte[] encryptedData, string password)
    {
        return Decrypt(encryptedData, Encoding.UTF8.GetBytes(password), LegacyIterations, HashAlgorithmName.SHA1);
    }

    /// <summary>
    /// Decrypts a Base64 value that the installer wrote: IV (16 bytes) then AES-256-CBC cipher
    /// text, under the SHA-256 of the installer key, without salt. Throws when the value is not
    /// such a value or no installer key is set.
    /// </summary>
    public static string DecryptNoSalt(string base64)
    {
        var data = Convert.FromBase64String(base64);
        var installerKey = Environment.GetEnvironmentVariable(InstallerKeyVariable);
        if (string.IsNullOrEmpty(installerKey))
        {
            throw new CryptographicException("No installer key is set.");
        }

        if (data.Length < IvSize + 16)
        {
            throw new CryptographicException("The value is too short.");
        }

        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(installerKey));
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(IvSize), data.AsSpan(0, IvSize)));
    }

    private static byte[] Decrypt(byte[] encryptedData, byte[] key, int iterations, HashAlgorithmName hash)
    {
        if (encryptedData.Length < SaltSize + IvSize + 16)
        {
            throw new CryptographicException("The data is too short.");
        }

        using var aes = CreateAes(key, encryptedData[..SaltSize], iterations, hash);
        return aes.DecryptCbc(encryptedData.AsSpan(SaltSize + IvSize), encryptedData.AsSpan(SaltSize, IvSize));
    }

    private static Aes CreateAes(byte[] key, byte[] salt, int iterations, HashAlgorithmName hash)
    {
        var aes = Aes.Create();
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(key, salt, iterations, hash, KeySize);
        return aes;
    }
}
