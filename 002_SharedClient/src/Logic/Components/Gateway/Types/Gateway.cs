using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

/// <summary>
/// A gateway of a site; Protocol is the lowercase protocol name ("tls", "dtls", "quic").
/// </summary>
public class Gateway(string name, string host, string protocol, int weight)
{
    [JsonPropertyName("name")]
    public string Name { get; } = name;

    [JsonPropertyName("host")]
    public string Host { get; } = host;

    [JsonPropertyName("protocol")]
    public string Protocol { get; } = protocol;

    [JsonPropertyName("weight")]
    public int Weight { get; } = weight;

    public override string ToString() => $"[Gateway: Name '{Name}', Host '{Host}', Protocol '{Protocol}', Weight {Weight}]";
}
