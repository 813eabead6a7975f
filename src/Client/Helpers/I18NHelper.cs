using System.Globalization;
using Shared.Debug;

namespace Shared.Client.Helpers;

public static class I18NHelper
{
    /// <summary>
    /// Sets the UI language from a locale such as "de-DE", "de_DE" or "de_DE.UTF-8". An unknown
    /// or empty locale leaves the language as it is.
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
        var name = locale?.Split('.', '@')[0].Replace('_', '-');
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        try
        {
            var culture = CultureInfo.GetCultureInfo(name);
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
            Log.Warn($"Unknown locale '{locale}'; the language stays '{CultureInfo.CurrentUICulture.Name}'.");
        }
    }
}
