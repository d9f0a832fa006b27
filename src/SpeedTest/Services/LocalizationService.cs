/*
 * Resolves UI strings from the embedded Strings resources for one process-wide culture, which
 * starts as es-ES.
 */
using System.Globalization;
namespace SpeedTest.Services;

/// <summary>Runtime lookup for embedded satellite resources.</summary>
public static class LocalizationService
{
    private static readonly System.Resources.ResourceManager Resources = new("SpeedTest.Resources.Strings", typeof(LocalizationService).Assembly);
    public static event EventHandler? LanguageChanged;
    public static CultureInfo CurrentCulture { get; private set; } = CultureInfo.GetCultureInfo("es-ES");
    /// <summary>
    /// A missing key returns the key itself, never null.
    /// </summary>
    public static string Get(string key) => Resources.GetString(key, CurrentCulture) ?? key;
    /// <summary>
    /// Both thread cultures change before LanguageChanged fires, with a null sender.
    /// </summary>
    public static void SetCulture(CultureInfo culture) { CurrentCulture = culture; CultureInfo.CurrentUICulture = culture; CultureInfo.CurrentCulture = culture; LanguageChanged?.Invoke(null, EventArgs.Empty); }
}
