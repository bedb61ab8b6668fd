/*
 * Routes each kind of secret to one of three backends. Certificates and PKCS#12 bundles go through
 * the certificate manager. Small strings and the store flag go through the keychain instance.
 * Profiles, profile configurations and OIDC refresh tokens go into three DPAPI-backed files.
 * Certificate pins and profile passwords are DPAPI-encrypted with per-id entropy, then saved
 * through the keychain's static methods, whose targets do not use the instance prefix. Signing
 * looks the certificate up again by thumbprint on every call, in the store chosen by
 * UseLocalComputerCertificateStore. It signs with SHA-512 and PKCS#1 padding, through CNG when the
 * key is RSACng and through a CryptoAPI path otherwise.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Cryptography.Interface.Certificate;
using Shared.Debug;
using Shared.Extensions;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.SettingsManagement.DpApi;
using MicrosoftKeychain = Stratus.WindowsClient.SettingsManagement.Keychain;

namespace Stratus.WindowsClient.SettingsManagement;

public class SecureStorage : ISecureStorage, ISignableSecureCertificate
{
    /// <summary>
    /// Keychain target suffix, appended to the keychain's prefix, under which the flag is saved as
    /// bool text such as "True".
    /// </summary>
    private const string UseLocalComputerCertificateStoreKey = "UseLocalComputerCertificateStore";

    /// <summary>
    /// Fixed entropy for passwords saved before per-profile entropy; FetchCredentials tries it only
    /// after the per-profile attempt fails, then re-encrypts the password with the new entropy.
    /// </summary>
    private static readonly byte[] _legacyCredentialsEntropy = Convert.FromBase64String("UEhCG6WWC3jSGGO=");

    /// <summary>
    /// Dotted OID for SHA-512, passed as the hash identifier to RSACryptoServiceProvider.SignData
    /// on the CryptoAPI path.
    /// </summary>
    private static readonly string SHA512OID = CryptoConfig.MapNameToOID("SHA512");

    // Known Hardware Security Module (HSM)/Token 
    private static readonly HashSet<string> CryptographicProvidersWithSHA512Support =
    [
        // OTP / Nitrokey / Yubikey
        "Microsoft Enhanced RSA and AES Cryptographic Provider",
        "Microsoft Base Smart Card Crypto Provider"
    ];

    // Store opaque objects
    private readonly ICertificateManager _certificateManager;

    // Store strings
    private readonly MicrosoftKeychain _keychain;

    /// <summary>
    /// Three separate DPAPI files keyed by id; the constructor lets a caller override only the
    /// profile file's path.
    /// </summary>
    private readonly DpApiKeychain<ProfileConfigurationsContract> _profileConfigurationsStorage;
    private readonly DpApiKeychain<ProfilesDataContract> _profileStorage;
    private readonly DpApiKeychain<RefreshTokensContract> _refreshTokenStorage;

    public SecureStorage(ICertificateManager certificateManager, MicrosoftKeychain keychain, string? profileStorage = null)
    {
        _certificateManager = certificateManager;
        _keychain = keychain;

        // A null profileStorage falls back to the default local profile path.
        _profileStorage = new DpApiKeychain<ProfilesDataContract>(profileStorage ?? ProgramPaths.GetLocalProfilePath());
        _profileConfigurationsStorage =
            new DpApiKeychain<ProfileConfigurationsContract>(ProgramPaths.GetLocalProfileConfigurationsPath());
        _refreshTokenStorage = new DpApiKeychain<RefreshTokensContract>(ProgramPaths.GetRefreshTokensPath());
    }

    public List<SecureCertificate> FetchAuthenticationCertificates()
    {
        // Reads the store flag from the keychain on each call, so a change to the flag applies to
        // the next lookup.
        return FetchAuthenticationCertificates(UseLocalComputerCertificateStore);
    }

    public List<SecureCertificate> FetchAuthenticationCertificates(bool useLocalComputerCertificateStore)
    {
        // Each certificate becomes a SecureCertificate bound back to this instance, with its
        // thumbprint as Id; the signing and DER methods below find the certificate again by
        // matching that Id.
        return _certificateManager.FindAuthenticationCertificates(useLocalComputerCertificateStore)
            .Select(cert => new SecureCertificate(this)
            {
                Name = cert.GetNameInfo(X509NameType.SimpleName, false),
                Id = cert.Thumbprint,
                Issuer = cert.Issuer,
                SubjectAlternativeName = CertificateManager.GetSubjectAlternativeName(cert),
                Purpose = CertificateManager.GetPurpose(cert),
                ValidFrom = cert.NotBefore,
                ValidTo = cert.NotAfter,
                Template = CertificateManager.GetTemplate(cert),
            }).ToList();
    }

    public string? FetchOidcRefreshToken(string id)
    {
        return _refreshTokenStorage.Get(id);
    }

    public void StoreOidcRefreshToken(string id, string data)
    {
        _refreshTokenStorage.Store(id, data);
    }

    public void RemoveOidcRefreshToken(string id)
    {
        _refreshTokenStorage.Remove(id);
    }

    public void StoreOnBoardingCookie(string key, string value)
    {
        // Keys are lowercased on both store and fetch, so "Foo" and "foo" name the same keychain
        // entry.
        _keychain.StoreCustomValue(key.ToLower(), value);
    }

    public string? FetchOnBoardingCookie(string key)
    {
        return _keychain.GetCustomValue(key.ToLower());
    }

    public SmartCardProperties GetSmartCardProperties(SecureCertificate certificate)
    {
        // A missing certificate and a key that is not RSACng give the same result: no PIN
        // required. HardwarePin is true in both branches.
        RSACng? cng = GetCng(certificate);
        if (cng == null) return new SmartCardProperties { PinRequired = false, HardwarePin = true };
        return new SmartCardProperties
        {
            PinRequired = RequirePinCng(cng),
            HardwarePin = true,
        };
    }

    public byte[]? SignSecureCertificateDataUsingPin(SecureCertificate certificate, byte[] dataToSign,
        SecureString pin)
    {
        RSACng? cng = GetCng(certificate);

        if (cng == null) return null;

        // The PIN goes to the CNG key as the "SmartCardPin" property, in UTF-16 bytes, and must be
        // set before SignData so that the signing call can use it.
        var property = new CngProperty("SmartCardPin", pin.ToByteArray(System.Text.Encoding.Unicode), CngPropertyOptions.None);
        cng.Key.SetProperty(property);
        return cng.SignData(dataToSign, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
    }

    private RSACng? GetCng(SecureCertificate certificate)
    {
        // Repeats the thumbprint lookup in the currently selected store; the result is null if the
        // certificate is gone or its private key is not CNG RSA.
        X509Certificate2? selectedCertificate =
            _certificateManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore)
                .Find(certificate2 => certificate2.Thumbprint == certificate.Id);
        return selectedCertificate?.GetRSAPrivateKey() as RSACng;
    }

    // to trigger agent pin retrieval dialog
    public byte[]? SignSecureCertificateData(SecureCertificate certificate, byte[] dataToSign, out bool requiresPin)
    {
        X509Certificate2? selectedCertificate =
            _certificateManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore)
                .Find(certificate2 => certificate2.Thumbprint == certificate.Id);
        // Set before any return so the out value is always assigned; only the CryptoAPI path can
        // set it to true.
        requiresPin = false;
        if (selectedCertificate == null) return null;
        // Keys that are not RSACng go to SignDataSHA512RSA, which also decides requiresPin.
        if (selectedCertificate.GetRSAPrivateKey() is not RSACng rsaProvider)
            return SignDataSHA512RSA(selectedCertificate, dataToSign, out requiresPin);

        using (rsaProvider)
        {
            return rsaProvider.SignData(dataToSign, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);
        }
    }

    private static bool RequirePinCng(RSACng cng)
    {
        // A key with no "UI Policy" property counts as needing no PIN.
        if (!cng.Key.HasProperty("UI Policy", CngPropertyOptions.None)) return false;
        // The property bytes are pinned so their address can be read as a UiPolicy struct; the
        // handle is freed right after the copy.
        GCHandle uiPolicyHandle = GCHandle.Alloc(cng.Key.GetProperty("UI Policy", CngPropertyOptions.None).GetValue(), GCHandleType.Pinned);
        var uiPolicy = Marshal.PtrToStructure<CngInterop.UiPolicy>(uiPolicyHandle.AddrOfPinnedObject());
        uiPolicyHandle.Free();
        // Any non-zero flag counts as a PIN requirement: flags 0 give false, while 1 or 2 give
        // true.
        return uiPolicy.DwFlags != 0;
    }

    public byte[]? FetchSecureCertificateDer(SecureCertificate certificate)
    {
        X509Certificate2? selectedCertificate =
            _certificateManager.FindAuthenticationCertificates(UseLocalComputerCertificateStore)
                .Find(certificate2 => certificate2.Thumbprint == certificate.Id);
        // Null when no certificate in the selected store has the given thumbprint.
        return selectedCertificate != null ? CertificateManager.ExtractDer(selectedCertificate) : null;
    }

    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate)
    {
        // Malformed base64 makes Convert throw a FormatException before anything is stored.
        var bytes = Convert.FromBase64String(base64EncodedCaCertificate);
        _certificateManager.StoreCertificate(hostname, bytes);
    }

    public string? FetchCaCertificate(string hostname, bool useSystemStore)
    {
        byte[]? data = _certificateManager.GetCertificate(hostname, useSystemStore);
        return data != null ? Convert.ToBase64String(data) : null;
    }

    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate)
    {
        var bytes = Convert.FromBase64String(base64EncodedCaCertificate);
        // The pending CA certificate is kept beside the current one under a "Next-" prefix; host
        // "a" gives the name "Next-a".
        _certificateManager.StoreCertificate($"Next-{hostname}", bytes);
    }

    public string? FetchNextCaCertificate(string hostname)
    {
        // Always read with useSystemStore false, unlike FetchCaCertificate, which lets the caller
        // choose.
        byte[]? data = _certificateManager.GetCertificate($"Next-{hostname}", false);
        return data != null ? Convert.ToBase64String(data) : null;
    }

    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix)
    {
        // Order matters: the current CA is removed, the pending one is read, its "Next-" entry is
        // removed, and it is then stored under the plain hostname.
        RemoveCaCertificate(hostname);
        string? nextCertString = FetchNextCaCertificate(hostname);
        _certificateManager.RemoveCertificate($"Next-{hostname}");
        StoreCaCertificate(hostname, nextCertString!);
        // Every keychain target under the old on-boarding prefix gets that prefix replaced; each
        // entry is deleted, then saved again under its new target.
        _keychain.RenameKeys(previousOnBoardingPrefix, nextOnBoardingPrefix);
    }

    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12)
    {
        var bytes = Convert.FromBase64String(base64EncodedPkcs12);
        // Stored under the distinguished name; RemoveClientCertificate removes it by that same
        // name.
        _certificateManager.StoreP12(distinguishedName, bytes);
    }

    public string? FetchClientCertificate(string distinguishedName)
    {
        byte[]? data = _certificateManager.GetP12(distinguishedName);
        return data != null ? Convert.ToBase64String(data) : null;
    }

    public void RemoveCaCertificate(string hostname)
    {
        _certificateManager.RemoveCertificate(hostname);
    }

    public void RemoveClientCertificate(string distinguishedName)
    {
        // Client certificates use the same RemoveCertificate call as CA certificates, keyed by
        // distinguished name instead of hostname.
        _certificateManager.RemoveCertificate(distinguishedName);
    }

    public List<string> FetchProfileIds()
    {
        return _profileStorage.GetIds();
    }

    public void StoreProfile(string id, string data)
    {
        _profileStorage.Store(id, data);
    }

    public string? LoadProfile(string id)
    {
        return _profileStorage.Get(id);
    }

    public void RemoveProfile(string id)
    {
        _profileStorage.Remove(id);
    }

    public virtual IEnumerable<(string, string)> GetAndDeleteProfileConfigurations()
    {
        // Lazy iterator: nothing is read until enumeration starts. Each id is removed once the
        // loop resumes past it, and ids with empty values are dropped without being yielded. If
        // enumeration stops early, the remaining ids stay stored, including the last yielded one.
        foreach (string id in _profileConfigurationsStorage.GetIds())
        {
            string? value = _profileConfigurationsStorage.Get(id);
            if (!string.IsNullOrEmpty(value))
            {
                yield return (id, value);
            }

            _profileConfigurationsStorage.Remove(id);
        }
    }

    public virtual void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data)
    {
        _profileConfigurationsStorage.Store(configuringCollectiveIdentifier, data);
    }

    public event Action OnReload
    {
        // Subscriptions are ignored, so handlers never run.
        add { }
        remove { }
    }

    /// <summary>
    /// The desktop client keeps its secrets itself; a storage blob, which only a browser-based
    /// client keeps with its UI, is not taken.
    /// </summary>
    public void SaveFromBlob(string blob)
    {
        Log.Info("Ignoring the storage blob from the UI.");
    }

    /// <summary> Clears secure storage of all content. </summary>
    public void Wipe()
    {
        // Only these two are cleared; the keychain removes the entries whose target starts with
        // its own prefix.
        _certificateManager.Wipe();
        _keychain.Wipe();
    }

    public string? StoreAuthenticationCertificate(byte[] p12Bytes, string password)
    {
        return _certificateManager.StoreAuthenticationP12(p12Bytes, password);
    }

    public bool UseLocalComputerCertificateStore
    {
        get
        {
            // A missing or unparsable value leaves result false, so the flag defaults to false.
            bool.TryParse(_keychain.GetCustomValue(UseLocalComputerCertificateStoreKey), out bool result);
            return result;
        }
        // Saved as "True" or "False", which bool.TryParse reads back without regard to case.
        set => _keychain.StoreCustomValue(UseLocalComputerCertificateStoreKey, value.ToString());
    }

    public virtual SecureString? FetchCertificatePin(string thumbprint)
    {
        // A missing entry comes back as an empty string, so it returns null without a decryption
        // attempt.
        string? encryptedPin = MicrosoftKeychain.GetCertificatePin(thumbprint);

        // If the pin is not found in the keychain, return null
        if (!string.IsNullOrEmpty(encryptedPin))
        {
            // A failed decryption, for example under another Windows user, is logged and gives
            // null.
            string? pin = Decrypt(encryptedPin, GetEntropy(thumbprint));
            if (pin == null) return null;
            return pin.ToSecureString();
        }
        else
        {
            return null;
        }
    }

    public virtual void StoreCertificatePin(string thumbprint, SecureString? pin)
    {
        string? newCertificatePin = pin?.ToSystemString();
        // A null pin returns early and leaves any stored pin in place.
        if (newCertificatePin == null)
        {
            return;
        }
        // Base64 DPAPI output, bound to this thumbprint through the entropy.
        string? encryptedPin = Encrypt(newCertificatePin, GetEntropy(thumbprint));
        MicrosoftKeychain.StoreCertificatePin(thumbprint, encryptedPin);
    }

    /// <summary>
    /// The entropy is the UTF-8 bytes of the id, so data encrypted for one thumbprint or profile id
    /// fails to decrypt under another.
    /// </summary>
    private byte[] GetEntropy(string id)
    {
        // We use the certificate thumbprint as entropy since pin per thumbprint
        return System.Text.Encoding.UTF8.GetBytes(id);
    }

    public virtual void RemoveCertificatePin(string thumbprint)
    {
        MicrosoftKeychain.RemoveCertificatePin(thumbprint);
    }

    public virtual bool HasCredentials(string profileId)
    {
        // Loads and decrypts the credentials, then checks them with the Credentials IsNullOrEmpty
        // extension.
        return FetchCredentials(profileId) is { } credentials && !credentials.IsNullOrEmpty();
    }

    public virtual Credentials FetchCredentials(string profileId)
    {
        // A target that is not found yields empty strings, so an empty password is returned
        // without decryption.
        Credentials storedCredentials = MicrosoftKeychain.GetCredentials(profileId);
        (string? name, string? password) = storedCredentials;
        if (string.IsNullOrEmpty(password))
        {
            return storedCredentials;
        }

        // The entropy comes from the profile id; the silent first try avoids logging a failure
        // that is expected for legacy entries.
        byte[] entropy = GetEntropy(profileId);

        // Move to entropy per user
        string? decryptedPassword = Decrypt(password, entropy, true);
        // If the legacy entropy also fails, decryptedPassword stays null and the name is returned
        // with a null password.
        if (decryptedPassword == null)
        {
            // If we didn't get anything try using the old hardcoded entropy
            decryptedPassword = Decrypt(password, _legacyCredentialsEntropy);
            if (decryptedPassword != null)
            {
                // Then we know the credentials are using the old entropy, so we need to update the stored credentials
                string? encryptedPassword = Encrypt(decryptedPassword, entropy);
                // Saving again migrates the entry: later reads succeed on the first, per-profile
                // attempt.
                MicrosoftKeychain.StoreCredentials(new (name, encryptedPassword), profileId);
            }
        }

        return new (name, decryptedPassword);
    }

    public virtual void StoreCredentials(Credentials credentials, string profileId)
    {
        (string? name, string? password) = credentials;
        // Encrypted with the profile's entropy, which FetchCredentials tries first.
        string? encryptedPassword = Encrypt(password, GetEntropy(profileId));
        MicrosoftKeychain.StoreCredentials(new (name, encryptedPassword), profileId);
    }

    public virtual void RemoveCredentials(string profileId)
    {
        MicrosoftKeychain.RemoveCredentials(profileId);
    }

    private static string Encrypt(string encryptString, byte[] entropy)
    {
        // Uses DPAPI with CurrentUser scope, so only the same Windows user can decrypt. The output
        // is base64 because the keychain stores strings.
        return Convert.ToBase64String(
            ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(encryptString), entropy, DataProtectionScope.CurrentUser));
    }

    private static string? Decrypt(string decryptString, byte[] entropy, bool silent = false)
    {
        try
        {
            // A bad base64 string, wrong entropy or another user's data all throw here and end in
            // the catch.
            byte[] decryptedData =
                ProtectedData.Unprotect(Convert.FromBase64String(decryptString), entropy, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(decryptedData);
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                Log.Error("Failed to decrypt data. Reason: " + ex.Message);
            }
            // Every failure maps to null; silent only suppresses the log line.
            return null;
        }
    }

    // For cryptographic providers that doesn't supports SignData
    // read more about the method
    // https://docs.microsoft.com/en-us/dotnet/api/system.security.cryptography.rsa.signdata?view=net-5.0
    private static byte[]? SignDataSHA512RSA(X509Certificate2 certificate, byte[] data, out bool requiresPin)
    {
        using RSACryptoServiceProvider? rsaProvider = certificate.GetRSAPrivateKey() as RSACryptoServiceProvider;
        // A key that is neither RSACng nor RSACryptoServiceProvider cannot be signed here; the
        // result is null with requiresPin false.
        if (rsaProvider == null)
        {
            requiresPin = false;
            return null;
        }

        // Accessible = Key unlocked, Protected = Key protected and requires password
        requiresPin = !rsaProvider.CspKeyContainerInfo.Accessible || rsaProvider.CspKeyContainerInfo.Protected;

        // Providers in the set sign SHA-512 directly with the existing instance.
        if (CryptographicProvidersWithSHA512Support.Contains(rsaProvider.CspKeyContainerInfo.ProviderName))
        {
            // Sign data with RSA PKCS1 SHA2 support
            return rsaProvider.SignData(data, SHA512OID);
        }

        // When we don't have a key create one and convert it into the given cert 
        if (string.IsNullOrEmpty(rsaProvider.CspKeyContainerInfo.KeyContainerName))
        {
            // With no container name, the key parameters are exported, including the private part,
            // into a fresh provider that signs. ExportParameters(true) throws
            // CryptographicException for a non-exportable key.
            using var rsaProviderFix = new RSACryptoServiceProvider();
            try
            {
                RSAParameters certKeyInfo = ((RSACryptoServiceProvider)certificate.GetRSAPrivateKey()!).ExportParameters(true);
                rsaProviderFix.ImportParameters(certKeyInfo);
                return rsaProviderFix.SignData(data, SHA512OID);
            }
            catch (CryptographicException ex)
            {
                Log.Error("Failed to sign data with given certificate. Reason: " + ex.Message);
                // With cryptographic exceptions an pin will not fix the problem
                requiresPin = false;
                return null;
            }
        }

        // Reopens the named container so signing goes through a provider instance bound to the
        // stored key and its key number.
        var cspParameters = new CspParameters
        {
            KeyContainerName = rsaProvider.CspKeyContainerInfo.KeyContainerName,
            KeyNumber = rsaProvider.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange ? (int)KeyNumber.Exchange : (int)KeyNumber.Signature,
        };

        // Without UseMachineKeyStore, the container name would be looked up in the user key store
        // instead of the machine store.
        if (rsaProvider.CspKeyContainerInfo.MachineKeyStore)
        {
            cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
        }

        // PersistKeyInCsp true keeps the named container when this provider is disposed; with
        // false, disposal could delete the stored key.
        using var keyContainerProvider = new RSACryptoServiceProvider(cspParameters)
        {
            PersistKeyInCsp = true,
        };

        return keyContainerProvider.SignData(data, SHA512OID);
    }
}
