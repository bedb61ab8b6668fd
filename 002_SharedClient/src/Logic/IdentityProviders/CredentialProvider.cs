using System.Text.Json.Serialization;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Login with a user name and password.
/// </summary>
public class CredentialProvider : IdentityProvider
{
    public const string TypeName = "credentials";

    public CredentialProvider(string name) : base(name)
    {
    }

    /// <summary>
    /// What the user typed, kept in memory for renewals; never stored with the profile.
    /// </summary>
    [JsonIgnore]
    public Credentials Credentials { get; set; }

    [JsonIgnore]
    public override bool RequireUiAction => false;

    public override void DiscardToken(bool discardCredentials = false)
    {
        if (discardCredentials)
        {
            Credentials = null;
        }
    }
}
