/*
 * Holds one message in Japanese and English and picks one by language code.
 */
using System.Globalization;

namespace DalviLia.ChestCounter;

internal sealed record LocalText(string Japanese, string English)
{
    public static string DefaultLanguage =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? "ja" : "en";
    /// <summary>
    /// Only "en" gives English, so "fr" gets Japanese; DefaultLanguage itself returns only "ja" or
    /// "en".
    /// </summary>
    public static string Pick(string language, string japanese, string english) =>
        language == "en" ? english : japanese;
    public string For(string language) => Pick(language, Japanese, English);
}
