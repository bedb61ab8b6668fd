namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Profiles of one group are alternatives for each other; the weight orders them, and a weight
/// of 0 marks the fallback.
/// </summary>
public class Grouping(string name, int weight)
{
    public string Name { get; } = name;

    public int Weight { get; } = weight;

    public override string ToString() => $"[Group '{Name}', Weight {Weight}]";
}
