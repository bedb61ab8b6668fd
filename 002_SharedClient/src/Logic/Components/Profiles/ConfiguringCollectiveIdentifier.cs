namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Names the collective that configures profiles, by its CA fingerprint.
/// </summary>
public class ConfiguringCollectiveIdentifier
{
    public string CaFingerprint { get; set; } = "";

    public override string ToString() => CaFingerprint;
}
