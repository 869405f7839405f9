using System.Globalization;

namespace PhotoPrint.Setup;

internal static class SetupText
{
    /// <summary>The Bulgarian text for a Bulgarian user interface, else the English.</summary>
    internal static string S(string english, string bulgarian) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "bg" ? bulgarian : english;
}
