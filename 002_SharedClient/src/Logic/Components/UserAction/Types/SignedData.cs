using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Data signed with the user's certificate, sent to the controller as proof of holding its key;
/// all base64.
/// </summary>
public class SignedData
{
    /// <summary>
    /// The data that was signed.
    /// </summary>
    [JsonPropertyName("data")]
    public string Data { get; set; } = "";

    /// <summary>
    /// The signature over Data.
    /// </summary>
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";

    /// <summary>
    /// The signing certificate, DER.
    /// </summary>
    [JsonPropertyName("certificate")]
    public string Certificate { get; set; } = "";
}
