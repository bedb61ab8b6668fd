/*
 * Keeps one object of type T in a file, serialized to JSON and encrypted with Windows DPAPI for
 * the current user, with the lower-cased file path as extra entropy. A read tries the current
 * entropy first and then the legacy one. Data recovered with the legacy entropy is written back
 * with the current one, and a file that neither can decrypt is emptied. CanRead and CanWrite
 * create the folder and an empty file when needed; StoreProtectedData refuses a missing file, so
 * on first use one of them must run first. Access to the file goes through a lock held by each
 * instance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Optional;
using Shared.Debug;
using Shared.Utility.Json;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

public class DpApiStorage<T>
{
    /// <summary>
    /// Entropy used by earlier versions. Data protected with it is still read and then stored again with the current entropy.
    /// </summary>
    private static readonly byte[] _legacyStorageEntropy = Convert.FromBase64String("LegacyEntropyPlaceholder");

    private readonly string _filePath;
    private readonly byte[] _storageEntropy;
    private readonly object _writeLock;

    public DpApiStorage(string filePath)
    {
        _filePath = filePath;
        // Data written under one path decrypts only under that same path, ignoring letter case. A
        // file read under another path fails both decryption attempts and is emptied.
        _storageEntropy = Encoding.UTF8.GetBytes(_filePath.ToLowerInvariant());
        _writeLock = new object();
    }

    private void CreatePathIfNotExists()
    {
        // This quick check runs outside the lock; the lock below guards only the creation step.
        if (File.Exists(_filePath)) return;
        // lock to avoid creating the file concurrently
        lock (_writeLock)
        {
            var path = Path.GetDirectoryName(_filePath);
            // A path with no directory part, such as a root, leaves the file uncreated, so CanRead
            // and CanWrite then report false.
            if (path == null) return;
            Directory.CreateDirectory(path);
            // Opened, not created anew, so a file another thread made and wrote meanwhile keeps its data.
            using var fs = File.Open(_filePath, FileMode.OpenOrCreate);
        }
    }

    public bool CanWrite()
    {
        CreatePathIfNotExists();
        // CanWrite and CanRead run the same check. They report only whether the file exists after
        // the creation attempt, not whether it can be accessed.
        return File.Exists(_filePath);
    }

    public bool CanRead()
    {
        CreatePathIfNotExists();
        return File.Exists(_filePath);
    }

    public bool StoreProtectedData(T data)
    {
        if (!File.Exists(_filePath))
        {
            return false;
        }

        // Serialization and encryption run outside the lock; only the rewrite of the file is
        // locked.
        var json = Serializer.ToJson(data);

        var unprotectedBytes = Encoding.UTF8.GetBytes(json);
        var protectedBytes = ProtectedData.Protect(unprotectedBytes, _storageEntropy, DataProtectionScope.CurrentUser);
        lock (_writeLock)
        {
            // FileMode.Create truncates the file, so afterwards it holds exactly the new protected
            // bytes.
            using var protectedFile = File.Open(_filePath, FileMode.Create);
            protectedFile.Write(protectedBytes, 0, protectedBytes.Length);
            return true;
        }
    }

    public Option<T> ReadProtectedData()
    {
        if (!File.Exists(_filePath))
        {
            return Option.None<T>();
        }

        lock (_writeLock)
        {
            byte[] protectedBytes;
            using (var protectedFile = File.Open(_filePath, FileMode.Open))
            {
                // An empty file means no data. Such a file is left by first creation or by the
                // decryption-failure path below.
                if (protectedFile.Length == 0)
                    return Option.None<T>();
                using var ms = new MemoryStream();

                const int chunkSize = 512; //chunk size
                var buffer = new byte[chunkSize];
                int bytesRead;
                // Copies the file into memory in 512-byte chunks until Read returns 0.
                while ((bytesRead = protectedFile.Read(buffer, 0, buffer.Length)) > 0)
                    ms.Write(buffer, 0, bytesRead);
                protectedBytes = ms.ToArray();
            }

            try
            {
                var unprotectedBytes = ProtectedData.Unprotect(protectedBytes, _storageEntropy, DataProtectionScope.CurrentUser);
                return Option.Some(Serializer.ToObject<T>(Encoding.UTF8.GetString(unprotectedBytes)));
            }
            catch (CryptographicException)
            {
                // This tryCatch is about the legacy encryption key in DPApi
                try
                {
                    var unprotectedBytes = ProtectedData.Unprotect(protectedBytes, _legacyStorageEntropy, DataProtectionScope.CurrentUser);
                    var result = Serializer.ToObject<T>(Encoding.UTF8.GetString(unprotectedBytes));
                    // Stores the data again with the current entropy, so later reads succeed on
                    // the first attempt. This nested call takes the same lock again, which a C#
                    // lock allows on the same thread.
                    StoreProtectedData(result);
                    return Option.Some(result);
                }
                catch (CryptographicException ex)
                {
                    Log.Error("Failed to decrypt using DPAPI. Emptying the encrypted file so it is written anew. " + ex.Message);
                    // Only decryption failures reach this point. Emptying the file makes later
                    // reads return None, and the next store writes a fresh object.
                    File.WriteAllBytes(_filePath, Array.Empty<byte>());
                    return Option.None<T>();
                }
            }
        }
    }
}
