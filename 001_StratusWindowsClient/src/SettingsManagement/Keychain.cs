using CredentialManagement;
using Shared.Client.Tokens;
using Shared.Debug;
using Credential = CredentialManagement.Credential;

namespace Stratus.WindowsClient.SettingsManagement;

/// <summary>
/// Thin wrapper over Windows Credential Manager generic entries persisted per local computer;
/// static members use a fixed target prefix, instance members use the configured one.
/// </summary>
public class Keychain
{
    private const string CertificatePinName = "EvsatixCertificatePin";

    private readonly string _targetPrefix;

    public Keychain(string targetPrefix = "Evsatix:")
    {
        _targetPrefix = targetPrefix;
    }

    /// <summary> Store credentials. "Evsatix:Credentials" as 'target' </summary>
    public static void StoreCredentials(Credentials clientCredentials, string profileId)
    {
        (string? name, string? password) = clientCredentials;
        // Saving to an existing target overwrites it, so one entry exists per profile id; an empty
        // profile id gives the bare "Evsatix:Credentials" target.
        using var windowsCredential = new Credential
        {
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer,
            Username = name,
            Password = password,
            Target = $"Evsatix:Credentials{profileId}"
        };
        windowsCredential.Save();
    }

    /// <summary> Gets the stored credentials. </summary>
    public static Credentials GetCredentials(string profileId)
    {
        using var windowsCredential = new Credential();
        windowsCredential.Type = CredentialType.Generic;
        windowsCredential.PersistanceType = PersistanceType.LocalComputer;
        windowsCredential.Target = $"Evsatix:Credentials{profileId}";

        // Null username or password from the store are turned into empty strings, so callers
        // always get non-null fields.
        windowsCredential.Load();
        var username = "";
        if (windowsCredential.Username != null) username = windowsCredential.Username;
        var password = "";
        if (windowsCredential.Password != null) password = windowsCredential.Password;

        return new Credentials(username, password);
    }

    /// <summary> Removes the stored credentials. </summary>
    public static void RemoveCredentials(string profileId)
    {
        using var windowsCredential = new Credential();
        windowsCredential.Type = CredentialType.Generic;
        windowsCredential.PersistanceType = PersistanceType.LocalComputer;
        windowsCredential.Target = $"Evsatix:Credentials{profileId}";

        windowsCredential.Load();
        windowsCredential.Delete();
    }

    /// <summary> Store the certificate pin </summary>
    /// <param name="data">The certificate pin to store</param>
    public static void StoreCertificatePin(string id, string data)
    {
        using var windowsCredential = new Credential
        {
            Type = CredentialType.Generic,
            PersistanceType = PersistanceType.LocalComputer,
            Username = CertificatePinName,
            Password = data,
            Target = $"Evsatix:CertificatePin{id}"
        };
        windowsCredential.Save();
    }

    /// <summary> Returns the certificate pin you stored before </summary>
    public static string GetCertificatePin(string id)
    {
        using var windowsCredential = new Credential();
        windowsCredential.Type = CredentialType.Generic;
        windowsCredential.PersistanceType = PersistanceType.LocalComputer;
        windowsCredential.Target = $"Evsatix:CertificatePin{id}";

        windowsCredential.Load();

        var password = "";
        if (windowsCredential.Password != null) password = windowsCredential.Password;

        return password;
    }

    /// <summary> Clear the certificate pin </summary>
    public static void RemoveCertificatePin(string id)
    {
        using var windowsCredential = new Credential();
        windowsCredential.Type = CredentialType.Generic;
        windowsCredential.PersistanceType = PersistanceType.LocalComputer;
        windowsCredential.Target = $"Evsatix:CertificatePin{id}";

        windowsCredential.Load();
        windowsCredential.Delete();
    }

    /// <summary> Store a specific value or band of bytes </summary>
    /// <param name="target">The name that you will use to retrieve this data. The old "Comment"</param>
    /// <param name="value">Base64 From Random Assortment Of Bytes</param>
    public void StoreCustomValue(string target, string value)
    {
        using var windowsCredential = new Credential
        {
            Type = CredentialType.Generic, PersistanceType = PersistanceType.LocalComputer, Password = value,
            Target = $"{_targetPrefix}{target}"
        };

        windowsCredential.Save();
    }

    /// <summary> Returns the custom value you stored previously </summary>
    public string GetCustomValue(string target)
    {
        using var windowsCredential = new Credential();
        windowsCredential.Type = CredentialType.Generic;
        windowsCredential.PersistanceType = PersistanceType.LocalComputer;
        windowsCredential.Target = $"{_targetPrefix}{target}";

        windowsCredential.Load();

        // Can return null when no entry exists for the target.
        return windowsCredential.Password;
    }

    /// <summary> Deletes the custom value if found </summary>
    public void RemoveCustomValue(string target)
    {
        using var windowsCredential = new Credential();
        windowsCredential.Type = CredentialType.Generic;
        windowsCredential.PersistanceType = PersistanceType.LocalComputer;
        windowsCredential.Target = $"{_targetPrefix}{target}";

        windowsCredential.Load();

        windowsCredential.Delete();
    }

    /// <summary>
    /// Matches targets starting with the prefix plus oldPrefix, and Replace swaps every occurrence
    /// of oldPrefix in the full target, not only the leading one.
    /// </summary>
    public void RenameKeys(string oldPrefix, string newPrefix)
    {
        using var credentialSet = new CredentialSet($"{_targetPrefix}{oldPrefix}*");
        credentialSet.Load();
        foreach (Credential credential in credentialSet)
        {
            string target = credential.Target.Replace(oldPrefix, newPrefix);
            Log.Info($"Renaming credential '{credential.Target}' to '{target}'.");
            // The entry must be deleted under its old target before the target is changed,
            // otherwise the old entry would remain alongside the new one.
            credential.Delete();
            credential.Target = target;
            credential.Save();
        }
    }

    /// <summary> Clears all keychain items. Use with caution. </summary>
    public void Wipe()
    {
        // Removes only entries under this instance's prefix; static credential and PIN entries
        // live under the fixed prefix and are only removed if it matches.
        using var credentialSet = new CredentialSet($"{_targetPrefix}*");
        credentialSet.Load();
        foreach (Credential credential in credentialSet)
        {
            credential.Delete();
        }
    }
}
