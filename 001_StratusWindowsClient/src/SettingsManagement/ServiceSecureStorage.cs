using System.Security;
using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;
using Stratus.WindowsClient.Resources;

namespace Stratus.WindowsClient.SettingsManagement;

/// <summary>
/// Service variant with one machine-wide set of credentials: every profile id is replaced by an
/// empty string, mapping to the single "Evsatix:Credentials" target.
/// </summary>
public class ServiceSecureStorage : SecureStorage
{
    public ServiceSecureStorage(ICertificateManager certificateManager, Keychain keychain)
        : base(certificateManager, keychain, ProgramPaths.GetLocalServiceProfilePath())
    {
    }

    public override Credentials FetchCredentials(string unused)
    {
        return base.FetchCredentials(string.Empty);
    }

    public override void StoreCredentials(Credentials credentials, string unused)
    {
        base.StoreCredentials(credentials, string.Empty);
    }

    public override void RemoveCredentials(string unused)
    {
        base.RemoveCredentials(string.Empty);
    }

    /// <summary>
    /// Profile configurations are not used in the service; this returns null instead of an empty
    /// sequence, so callers must not enumerate it.
    /// </summary>
    public override IEnumerable<(string, string)> GetAndDeleteProfileConfigurations()
    {
        return null!;
    }

    public override void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data)
    {

    }
}
