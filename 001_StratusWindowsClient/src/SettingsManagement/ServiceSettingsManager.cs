/*
 * Supplies settings for the service process, replacing parts of the base manager. The controller
 * URL, the admin-controlled profile list and the preferred authentication certificate name live in
 * the keychain under fixed keys. Credentials and certificates go through the secure storage.
 * Several values are fixed rather than stored: autostart and user approval are always true,
 * timeouts are the defaults, and there are no default profiles. Scripts live under the
 * machine-wide program-data folder. IsService starts as true and changes only through
 * OverrideIsService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client;
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.SettingsManagement;

public class ServiceSettingsManager : SettingsManager, IConfiguratorSettingsManager
{
    private readonly SecureStorage _storage;
    private readonly Keychain _keyChain;

    private const string AuthenticationCertificateKey = "AuthenticationCertificate";
    private const string ControllerUrlKey = "ControllerUrl";
    private const string ProfilesControlledByAdminCollectivesKey = "ProfilesControlledByAdminCollectives";

    /// <summary>
    /// Not readonly, so that OverrideIsService can change it after construction.
    /// </summary>
    private bool _isService;

    public ServiceSettingsManager(SecureStorage secureStorage, Keychain keyChain)
    {
        _storage = secureStorage;
        _keyChain = keyChain;
        _isService = true;
    }

    public override bool IsService => _isService;

    // Use this method carefully. This is used in situations where we want to override the default value of IsService.
    public void OverrideIsService(bool isService)
    {
        _isService = isService;
    }

    public override TimeoutSettings TimeoutSettings => TimeoutSettings.DefaultTimeouts;

    public override bool AutoStart
    {
        get => true;
        // Assignments are ignored, so AutoStart always reads true.
        set { }
    }

    public override Uri? ControllerUrl
    {
        get
        {
            var controllerUrl = _keyChain.GetCustomValue(ControllerUrlKey);

            // A missing or empty stored value means no controller is configured.
            if (string.IsNullOrEmpty(controllerUrl))
            {
                return null;
            }

            return Uri.IsWellFormedUriString(controllerUrl, UriKind.Absolute)
                ? new Uri(controllerUrl)
                : new Uri($"https://{controllerUrl}");
        }

        set
        {
            // Setting null deletes the key rather than storing an empty value.
            if (value == null)
            {
                RemoveControllerUrl();
                return;
            }

            var controllerUrl = value.ToString();
            _keyChain.StoreCustomValue(ControllerUrlKey, controllerUrl);
        }
    }

    public override List<string>? DefaultProfiles => null;

    public override IReadOnlyList<string> ProfilesControlledByAdminCollectives
    {
        // Stored as one semicolon-joined string. Empty segments are dropped, so "a;;b;" reads as a
        // and b, and a missing key reads as an empty list.
        get => _keyChain.GetCustomValue(ProfilesControlledByAdminCollectivesKey)?.Split(";")?.Where(x => !string.IsNullOrEmpty(x))?.ToList() ?? new List<string>();
        set
        {
            // A null or empty list removes the key, and the getter then returns an empty list.
            if (value != null && value.Any())
            {
                _keyChain.StoreCustomValue(ProfilesControlledByAdminCollectivesKey, string.Join(";", value));
            }
            else
            {
                RemoveProfilesControlledByAdminCollectives();
            }
        }
    }

    public string PreferredAuthenticationCertificateName
    {
        get => _keyChain.GetCustomValue(AuthenticationCertificateKey);
        set => _keyChain.StoreCustomValue(AuthenticationCertificateKey, value);
    }

    public bool UseLocalComputerCertificateStore
    {
        get => _storage.UseLocalComputerCertificateStore;
        set => _storage.UseLocalComputerCertificateStore = value;
    }

    public void StoreCredentials(Credentials credentials)
    {
        // StoreCredentials, RemoveCredentials and GetCredentials all pass the same empty
        // identifier, so the three calls address one credentials entry.
        _storage.StoreCredentials(credentials, string.Empty);
    }

    public string StoreAuthenticationCert(string authenticationCertificatePath, string authenticationCertificatePassword)
    {
        // The whole file is read into memory first; a missing or unreadable path throws here
        // before anything is stored.
        var authenticationCertificateData = File.ReadAllBytes(authenticationCertificatePath);
        return _storage.StoreAuthenticationCertificate(authenticationCertificateData, authenticationCertificatePassword);
    }

    public void RemoveControllerUrl()
    {
        _keyChain.RemoveCustomValue(ControllerUrlKey);
    }

    public void RemoveProfilesControlledByAdminCollectives()
    {
        _keyChain.RemoveCustomValue(ProfilesControlledByAdminCollectivesKey);
    }

    public void RemoveCredentials()
    {
        _storage.RemoveCredentials(string.Empty);
    }

    public void RemoveCaCert(string controllerUrl)
    {
        _storage.RemoveCaCertificate(controllerUrl);
    }

    public void RemoveAuthenticationCertificateName()
    {
        _keyChain.RemoveCustomValue(AuthenticationCertificateKey);
    }

    public Credentials GetCredentials()
    {
        return _storage.FetchCredentials(string.Empty);
    }

    public SecureCertificate? GetAuthenticationCert()
    {
        // Returns the first stored certificate whose name equals the preferred name, or null when
        // none matches.
        return _storage.FetchAuthenticationCertificates().Find(certificate => certificate.Name == PreferredAuthenticationCertificateName);
    }

    public List<SecureCertificate> GetLocalComputerCertificates()
    {
        // Always asks for the local computer store, whatever UseLocalComputerCertificateStore
        // holds.
        return _storage.FetchAuthenticationCertificates(useLocalComputerCertificateStore: true);
    }

    /// <summary>
    /// Nothing needs reloading: each getter here reads the keychain or the storage on every access,
    /// or returns a fixed value.
    /// </summary>
    public void ReloadConfiguration()
    {
    }

    public override bool HasUserApproval => true;

    /// <summary>
    /// The program-data folder is created on each access, but the Scripts subfolder inside it is
    /// not created here.
    /// </summary>
    public override string? ScriptsPath => Path.Combine(ProgramPaths.GetProgramDataPath("Evsatix"), "Scripts");
}
