/*
 * Holds three read-only strings naming a remedy's claim suffix, provider and name.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// Which claim a remedy answers, and for which identity provider.
/// </summary>
public class RemedyProperties
{
    /// <summary>
    /// A Guid is stored as its hyphenated ToString form, which Guid.TryParse reads back when an OTP
    /// seed is set up.
    /// </summary>
    public RemedyProperties(string claimSuffix, Guid providerId, string name)
        : this(claimSuffix, providerId.ToString(), name)
    {
    }

    public RemedyProperties(string claimSuffix, string providerId, string name)
    {
        ClaimSuffix = claimSuffix;
        ProviderId = providerId;
        Name = name;
    }

    public string ClaimSuffix { get; }

    public string ProviderId { get; }

    public string Name { get; }

    public override string ToString()
    {
        return $"[ClaimSuffix: {ClaimSuffix}, ProviderId: {ProviderId}, Name: {Name}]";
    }
}
