using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Data signed with the user's certificate, sent to the controller as proof of holding its key.
/// </summary>
public class SignedData
{
    /// <summary>
    /// The data that was signed, base64.
    /// </summary>
    [JsonPropertyName("data")]
    public string Data { get; set; } = "";

    /// <summary>
    /// The signature over Data, base64.
    /// </summary>
    [JsonPropertyName("signature")]
    public string Signature { get; set; } = "";

    /// <summary>
    /// The signing certificate, base64 DER.
    /// </summary>
    [JsonPropertyName("certificate")]
    public string Certificate { get; set; } = "";
}
