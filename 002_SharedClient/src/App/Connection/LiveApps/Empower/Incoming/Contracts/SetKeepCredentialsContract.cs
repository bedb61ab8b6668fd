/*
 * Request body whose JSON member keepCredentials binds to KeepCredentials; if the member is
 * missing, the flag stays false.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class SetKeepCredentialsContract
{
    [JsonPropertyName("keepCredentials")]
    public bool KeepCredentials { get; set; }
}
