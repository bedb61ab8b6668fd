namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Names the collective that configures profiles, by its CA fingerprint.
/// </summary>
public class ConfiguringCollectiveIdentifier(string caFingerprint)
{
    public string CaFingerprint { get; } = caFingerprint;

    public override string ToString() => CaFingerprint;
}
