/*
 * Carries the settings of a send-config call as JSON, with the property names set by attribute;
 * ConfigureParser.Parse acts only on the values that are not null.
 */
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// Settings the configurator sends to a service; options not given stay null.
/// </summary>
public class ConfigurationContract
{
    /// <summary>
    /// Parse applies this before every other value.
    /// </summary>
    [JsonPropertyName("profileLink")]
    public string? ProfileLink { get; set; }

    [JsonPropertyName("username")]
    public string? Username { get; set; }

    /// <summary>
    /// Username and password are paired: either alone gives a failure result.
    /// </summary>
    [JsonPropertyName("password")]
    public string? Password { get; set; }

    /// <summary>
    /// Read only when LocalComputerCertificateName is null; the certificate password alone has no
    /// effect.
    /// </summary>
    [JsonPropertyName("authenticationCertificatePath")]
    public string? AuthenticationCertificatePath { get; set; }

    [JsonPropertyName("authenticationCertificatePassword")]
    public string? AuthenticationCertificatePassword { get; set; }

    [JsonPropertyName("localComputerCertificateName")]
    public string? LocalComputerCertificateName { get; set; }

    [JsonPropertyName("logLevel")]
    public string? LogLevel { get; set; }

    /// <summary>
    /// True when no setting was given.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => ProfileLink is null && Username is null && Password is null &&
                           AuthenticationCertificatePath is null && AuthenticationCertificatePassword is null &&
                           LocalComputerCertificateName is null && LogLevel is null;
}
