/*
 * The interface language. Every caption is written in the code in Croatian, Serbian (Latin script)
 * and English; T picks the one for the language chosen with Set, and Culture formats numbers and
 * dates to match. Croatian, the zero value, holds until Set is first called.
 */
using System.Globalization;

namespace WriterApp
{
    internal static class L
    {
        private static UiLanguage language;
        private static CultureInfo culture = CultureInfo.GetCultureInfo("hr-HR");

        internal static CultureInfo Culture { get { return culture; } }

        internal static void Set(UiLanguage value)
        {
            language = value;
            culture = CultureInfo.GetCultureInfo(value == UiLanguage.English ? "en-US" : value == UiLanguage.Serbian ? "sr-Latn-RS" : "hr-HR");
        }

        /// <summary>
        /// Returns the text for the current language; a missing translation falls back to the
        /// Croatian text.
        /// </summary>
        internal static string T(string hr, string sr, string en)
        {
            string text = language == UiLanguage.English ? en : language == UiLanguage.Serbian ? sr : hr;
            return text ?? hr;
        }
    }
}
