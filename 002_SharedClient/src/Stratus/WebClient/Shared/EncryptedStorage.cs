using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Shared.Cryptography;

namespace Stratus.WebClient.Shared;

/// <summary>
/// Holds one encrypted blob plus one wrapped copy of its key for each password.
/// </summary>
public class EncryptedStorage
{
    /// <summary>
    /// The JSON name stays singular, and renaming it would stop already stored data from loading.
    /// </summary>
    [JsonPropertyName("EncryptedKey")]
    public List<byte[]> EncryptedKeys { get; set; } = new();

    [JsonPropertyName("EncryptedBlob")]
    public byte[] EncryptedBlob { get; set; }

    /// <summary>
    /// Adds one entry to EncryptedKeys for each element of encryptionKeys, in the same order. An
    /// empty list yields a blob that no key can open.
    /// </summary>
    public static EncryptedStorage CreateEncryptedStorage(List<string> encryptionKeys, string blob)
    {
        // AES 256 bit key or the data blob
        var aesKey = Crypto.Generate256BitsOfRandomEntropy();
        // 256 random bits to encrypt the aesKey with, because it will be encrypted multiple times, once for each of the provided encryption keys.
        // Use a different random bytes as salt to encrypt the AES Key.
        var salt = Crypto.Generate256BitsOfRandomEntropy();
        // Encrypt the data blob once
        var encBlob = Crypto.Encrypt(System.Text.Encoding.UTF8.GetBytes(blob), salt, aesKey);

        var encryptedKeys = new List<byte[]>();
        // For each encryption key, encoded the AES key using another AES encryption key.
        foreach (var k in encryptionKeys)
        {
            encryptedKeys.Add(Crypto.Encrypt(aesKey, salt, k));
        }

        return new EncryptedStorage {EncryptedKeys = encryptedKeys, EncryptedBlob = encBlob};
    }

    public string? DecryptBlob(List<string> decryptionKeys)
    {
        // Every wrapped key is tried with every password, so the cost grows as keys times
        // passwords. The first combination that works wins.
        foreach (var encKey in EncryptedKeys)
        {
            foreach (var k in decryptionKeys)
            {
                try
                {
                    var aesKey = Crypto.Decrypt(encKey, k);
                    var blobBytes = Crypto.Decrypt(EncryptedBlob, aesKey);
                    return System.Text.Encoding.UTF8.GetString(blobBytes);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // Only a CryptographicException leads to the legacy attempt. Any other
                    // exception from the current scheme escapes the method.
                    try
                    {
                        global::Shared.Debug.Log.Warn("Failed to decrypt key. Will try legacy decryption.");
                        var aesKey = Crypto.DecryptLegacy(encKey, k);
                        var blobBytes = Crypto.Decrypt(EncryptedBlob, aesKey);
                        return System.Text.Encoding.UTF8.GetString(blobBytes);
                    }
                    catch (Exception ex)
                    {
                        // The failure is swallowed so the remaining combinations still get tried.
                        global::Shared.Debug.Log.Debug("Failed to decrypt key. Will try the next key. " + ex.Message);
                    }
                }
            }
        }

        // Null means no combination worked, which includes the case where either list is empty.
        return null;
    }
}
