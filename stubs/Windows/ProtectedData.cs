// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. Data is sealed with AES-GCM under a random key kept
// per scope in the folder that EVSATIX_DPAPI_DIR names (default: <config folder>/EvsatixHost/dpapi):
// "CurrentUser.key" there belongs to the OS user whose config folder it is and is readable by that
// user only. The optional entropy is the associated data, so unprotecting with other entropy, another
// user's key or a damaged blob throws CryptographicException, as DPAPI does.
namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1,
    }

    public static class ProtectedData
    {
        private const byte Version = 1;
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static readonly object KeyLock = new();

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            using var aes = new AesGcm(GetKey(scope), TagSize);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var cipher = new byte[userData.Length];
            var tag = new byte[TagSize];
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy ?? []);
            return [Version, ..nonce, ..tag, ..cipher];
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < 1 + NonceSize + TagSize || encryptedData[0] != Version)
            {
                throw new CryptographicException("The data is invalid.");
            }

            using var aes = new AesGcm(GetKey(scope), TagSize);
            var body = encryptedData.AsSpan(1);
            var plain = new byte[body.Length - NonceSize - TagSize];
            aes.Decrypt(body[..NonceSize], body[(NonceSize + TagSize)..], body.Slice(NonceSize, TagSize), plain, optionalEntropy ?? []);
            return plain;
        }

        private static byte[] GetKey(DataProtectionScope scope)
        {
            var folder = Environment.GetEnvironmentVariable("EVSATIX_DPAPI_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsatixHost", "dpapi");
            }

            var file = Path.Combine(folder, scope + ".key");
            lock (KeyLock)
            {
                if (File.Exists(file))
                {
                    return File.ReadAllBytes(file);
                }

                Directory.CreateDirectory(folder);
                var key = RandomNumberGenerator.GetBytes(32);
                var temp = file + "." + Environment.ProcessId + ".tmp";
                File.WriteAllBytes(temp, []);
                File.SetUnixFileMode(temp, scope == DataProtectionScope.CurrentUser
                    ? UnixFileMode.UserRead | UnixFileMode.UserWrite
                    : UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
                File.WriteAllBytes(temp, key);
                // Another process may have made the key meanwhile; the first one stays.
                try
                {
                    File.Move(temp, file, false);
                }
                catch (IOException)
                {
                    File.Delete(temp);
                }

                return File.ReadAllBytes(file);
            }
        }
    }
}
