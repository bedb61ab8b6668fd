using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A login with user name and password.
/// </summary>
public class LoginCredentialsContract
{
    /// <summary>
    /// The user name.
    /// </summary>
    [JsonPropertyName("username")]
    public string? Username { get; set; }

    /// <summary>
    /// The password; never logged.
    /// </summary>
    [JsonPropertyName("password")]
    public string? Password { get; set; }

    /// <summary>
    /// True to keep the credentials after login.
    /// </summary>
    [JsonPropertyName("rememberMe")]
    public bool RememberMe { get; set; }

    /// <summary>
    /// True to log in with the stored credentials.
    /// </summary>
    [JsonPropertyName("useStoredCredentials")]
    public bool UseStoredCredentials { get; set; }
}
