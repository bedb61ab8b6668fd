using Shared.Debug;

namespace Shared.Extensions;

public static class DnsSuffixExtensions
{
    /// <summary>
    /// True when one of the device's DNS suffixes is the given suffix (case and a leading or
    /// trailing dot aside); false for an empty suffix.
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> suffixes, string? suffix, bool logWhatYouFind)
    {
        if (string.IsNullOrWhiteSpace(suffix))
        {
            return false;
        }

        var wanted = suffix.Trim().Trim('.');
        foreach (var found in suffixes)
        {
            if (logWhatYouFind)
            {
                Log.Info($"Found DNS suffix '{found}'.");
            }

            if (string.Equals(found?.Trim().Trim('.'), wanted, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
