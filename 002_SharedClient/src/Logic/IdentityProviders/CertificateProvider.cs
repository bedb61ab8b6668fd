using System.Text.Json.Serialization;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Login with a user certificate, possibly on a smart card with a PIN.
/// </summary>
public class CertificateProvider : IdentityProvider
{
    public const string TypeName = "certificate";

    public CertificateProvider(string name) : base(name)
    {
    }

    /// <summary>
    /// The certificate chosen for the last login; null before one was chosen.
    /// </summary>
    [JsonIgnore]
    public SecureCertificate SecureCertificate { get; set; }

    /// <summary>
    /// The certificate's signature of the login request, when its key could sign; null when it
    /// could not.
    /// </summary>
    [JsonIgnore]
    public byte[]? Signature { get; set; }

    [JsonIgnore]
    public override bool RequireUiAction => false;
}
