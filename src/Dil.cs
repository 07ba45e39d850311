using System.Globalization;

namespace DRALETO.RasterCevirici
{
    /// <summary>Arayüz dili: sistem Türkçe ise Türkçe, değilse İngilizce.</summary>
    static class Dil
    {
        public static bool En = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "tr";

        public static string T(string tr, string en) => En ? en : tr;
    }
}
