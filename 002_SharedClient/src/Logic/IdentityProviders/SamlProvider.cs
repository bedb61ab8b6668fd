using System.Text.Json.Serialization;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Login at an external identity provider's web page, which hands back a SAML token.
/// </summary>
public class SamlProvider : IdentityProvider
{
    public const string TypeName = "saml";

    public SamlProvider(string name) : base(name)
    {
    }

    /// <summary>
    /// The token of the last web login; null when there is none.
    /// </summary>
    [JsonIgnore]
    public string Token { get; set; }

    /// <summary>
    /// The page the user logs in at.
    /// </summary>
    [JsonIgnore]
    public string RedirectUrl { get; set; }

    public string Username { get; set; }

    [JsonIgnore]
    public override bool RequireUiAction => true;

    public override void DiscardToken(bool discardCredentials = false)
    {
        Token = null;
    }
}
