using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The body of an authorization: the device claims collected for this login.
/// </summary>
public class AuthorizeRequestContract
{
    [JsonPropertyName("deviceClaimsToken")]
    public string? DeviceClaimsToken { get; set; }
}
