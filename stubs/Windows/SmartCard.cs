// Stand-in for CNG keys (System.Security.Cryptography.RSACng, CngKey), which throw
// PlatformNotSupportedException off Windows, and for the smart cards whose keys they open.
// A certificate's RSA key opens as an RSACng (GetRSAPrivateKey), as the
// Windows key storage providers give it. The key is on a smart card when the folder that
// EVSATIX_SMARTCARD_DIR names (default: <config folder>/EvsatixHost/smartcard) holds
// "<thumbprint>.pin" with the card's PIN: the key's "UI Policy" property then protects it, and it
// signs or decrypts only after the right PIN was set through its "SmartCardPin" property. No PIN
// dialog can be shown here, so without the PIN, or with a wrong one, it throws
// CryptographicException, as the card does when its dialog is cancelled or the PIN is wrong.
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace System.Security.Cryptography
{
    public sealed class CngKey : IDisposable
    {
        private const string UiPolicyProperty = "UI Policy";
        private const string SmartCardPinProperty = "SmartCardPin";
        private const int ProtectKeyFlag = 1;

        private readonly string? _cardPin;
        private string? _pin;

        internal CngKey(RSA key, string? cardPin)
        {
            Rsa = key;
            _cardPin = cardPin;
        }

        internal RSA Rsa { get; }

        public bool HasProperty(string name, CngPropertyOptions options)
        {
            return name == UiPolicyProperty && _cardPin != null || name == SmartCardPinProperty && _pin != null;
        }

        /// <summary>
        /// NCRYPT_UI_POLICY of a card's key: version 1, the protect-key flag, no strings.
        /// </summary>
        public CngProperty GetProperty(string name, CngPropertyOptions options)
        {
            if (name != UiPolicyProperty || _cardPin == null)
            {
                throw new CryptographicException($"The property '{name}' was not found.");
            }

            var value = new byte[8 + 3 * IntPtr.Size];
            BitConverter.TryWriteBytes(value.AsSpan(0, 4), 1);
            BitConverter.TryWriteBytes(value.AsSpan(4, 4), ProtectKeyFlag);
            return new CngProperty(name, value, options);
        }

        public void SetProperty(CngProperty property)
        {
            if (property.Name == SmartCardPinProperty)
            {
                _pin = Encoding.Unicode.GetString(property.GetValue() ?? []).TrimEnd('\0');
            }
        }

        internal void Unlock()
        {
            if (_cardPin == null)
            {
                return;
            }

            if (_pin == null)
            {
                throw new CryptographicException("The operation was canceled by the user.");
            }

            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(_pin), Encoding.UTF8.GetBytes(_cardPin)))
            {
                throw new CryptographicException("The card cannot be accessed because the wrong PIN was presented.");
            }
        }

        public void Dispose()
        {
            Rsa.Dispose();
        }

        internal static string? CardPin(string thumbprint)
        {
            var folder = Environment.GetEnvironmentVariable("EVSATIX_SMARTCARD_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsatixHost", "smartcard");
            }

            var file = Path.Combine(folder, thumbprint + ".pin");
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
    }

    public sealed class RSACng : RSA
    {
        public RSACng(CngKey key)
        {
            Key = key;
            KeySizeValue = key.Rsa.KeySize;
            LegalKeySizesValue = key.Rsa.LegalKeySizes;
        }

        public CngKey Key { get; }

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            return Key.Rsa.ExportParameters(includePrivateParameters);
        }

        public override void ImportParameters(RSAParameters parameters)
        {
            throw new CryptographicException("The key of a certificate cannot be replaced.");
        }

        public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            Key.Unlock();
            return Key.Rsa.SignHash(hash, hashAlgorithm, padding);
        }

        public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            return Key.Rsa.VerifyHash(hash, signature, hashAlgorithm, padding);
        }

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
        {
            return Key.Rsa.Encrypt(data, padding);
        }

        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        {
            Key.Unlock();
            return Key.Rsa.Decrypt(data, padding);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Key.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}

namespace Stratus.WindowsClient
{
    /// <summary>
    /// RSACertificateExtensions.GetRSAPrivateKey as Windows answers it, with the key as an RSACng.
    /// The framework's class of that name is public too, so a class under its name would make the
    /// call ambiguous; in namespace Stratus.WindowsClient the program's calls find it first, as
    /// they find the file access extensions.
    /// </summary>
    public static class CngCertificateExtensions
    {
        private static readonly MethodInfo PlatformGetRSAPrivateKey = typeof(X509Certificate2).Assembly
            .GetType("System.Security.Cryptography.X509Certificates.RSACertificateExtensions")!
            .GetMethod(nameof(GetRSAPrivateKey), [typeof(X509Certificate2)])!;

        public static RSA? GetRSAPrivateKey(this X509Certificate2 certificate)
        {
            return PlatformGetRSAPrivateKey.Invoke(null, [certificate]) is RSA key
                ? new RSACng(new CngKey(key, CngKey.CardPin(certificate.Thumbprint)))
                : null;
        }
    }
}
