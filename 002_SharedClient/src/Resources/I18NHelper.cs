using System.Globalization;
using Shared.Debug;

namespace Shared.Client.Resources;

/// <summary>
/// Chooses the language of the texts the client shows.
/// </summary>
public static class I18NHelper
{
    /// <summary>
    /// Takes the interface's locale, such as "sv-SE" or "de"; an unknown locale leaves the
    /// language as it is.
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
        if (string.IsNullOrWhiteSpace(locale))
        {
            return;
        }

        try
        {
            var culture = CultureInfo.GetCultureInfo(locale.Trim().Replace('_', '-'));
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            Log.Warn($"Unknown locale '{locale}'.");
        }
    }
}
