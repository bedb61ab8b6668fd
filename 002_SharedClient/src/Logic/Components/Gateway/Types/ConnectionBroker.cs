/*
 * Holds a site's connection broker as an immutable name and host, set through a primary
 * constructor and serialized under lowercase JSON names.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// A connection broker of a site.
/// </summary>
public class ConnectionBroker(string name, string host)
{
    [JsonPropertyName("name")]
    public string Name { get; } = name;

    [JsonPropertyName("host")]
    public string Host { get; } = host;

    public override string ToString() => $"[ConnectionBroker: Name '{Name}', Host '{Host}']";
}
