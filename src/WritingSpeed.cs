/*
 * Turns a typed text and the time it took into speed figures. WritingSpeed.Measure counts
 * characters other than CR and LF, whitespace-separated tokens holding a letter or digit as words,
 * and the syllables of each such token through CountSyllables, then stores the counts and the time
 * in a WritingSpeedResult. The result computes each per-minute rate whenever it is read, and
 * Report joins the time and the rates into a six-line summary whose labels come from L.T.
 */
using Microsoft.Win32;
using System;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using WeCantSpell.Hunspell;

namespace WriterApp
{
    /// <summary>
    /// The fields are public and Measure sets them directly; the three rates are recomputed from
    /// them on every read, so they always match the current Time and counts.
    /// </summary>
    sealed class WritingSpeedResult
    {
        public TimeSpan Time;
        public int Characters;
        public int Words;
        public int Syllables;

        public double CharactersPerMinute { get { return PerMinute(Characters); } }
        public double WordsPerMinute { get { return PerMinute(Words); } }
        public double SyllablesPerMinute { get { return PerMinute(Syllables); } }

        double PerMinute(int count)
        {
            // Below one second the raw count is returned instead of dividing by a tiny time;
            // otherwise 14 characters in 30 s give 14 * 60 / 30 = 28.
            if (Time.TotalSeconds < 1) return count;
            return count * 60.0 / Time.TotalSeconds;
        }

        public string Report()
        {
            CultureInfo culture = L.Culture;
            StringBuilder report = new StringBuilder();
            report.AppendLine(L.T("Rezultat mjerenja", "Rezultat merenja", "Measurement result"));
            report.AppendLine(L.T("Ukupno vrijeme: ", "Ukupno vreme: ", "Total time: ") + FormatDuration(Time));
            report.AppendLine(L.T("Broj znakova (s prazninama): ", "Broj karaktera (sa razmacima): ", "Characters (including spaces): ") + Characters.ToString(culture));
            // Math.Round takes halves to the even neighbour, so a rate of 27.5 or 28.5 prints as
            // 28.
            report.AppendLine(L.T("Prosječna brzina (znakova u minuti): ", "Prosečna brzina (karaktera u minuti): ", "Average speed (characters per minute): ") + Math.Round(CharactersPerMinute).ToString(culture));
            report.AppendLine(L.T("Brzina u riječima (riječi u minuti): ", "Brzina u rečima (reči u minuti): ", "Speed in words (words per minute): ") + Math.Round(WordsPerMinute).ToString(culture));
            report.Append(L.T("Brzina u slogovima (slogova u minuti): ", "Brzina u slogovima (slogova u minuti): ", "Speed in syllables (syllables per minute): ") + Math.Round(SyllablesPerMinute).ToString(culture));
            return report.ToString();
        }

        /// <summary>
        /// Rounds to whole seconds first, so 125.4 s prints "2 min 5 s", 59.6 s prints "1 min 0 s",
        /// and anything under a minute prints only seconds.
        /// </summary>
        static string FormatDuration(TimeSpan time)
        {
            int seconds = (int)Math.Round(time.TotalSeconds);
            int minutes = seconds / 60;
            seconds %= 60;
            if (minutes <= 0) return seconds + " s";
            return minutes + " min " + seconds + " s";
        }
    }

    // Writing-speed measurement: character, word and syllable counts.
    static class WritingSpeed
    {
        public static WritingSpeedResult Measure(string text, TimeSpan time)
        {
            text = text ?? "";
            int chars = 0;
            // Spaces, tabs and punctuation count as characters and only the line-break characters
            // do not, so "Ana ima psa." plus a line break and "Da" gives 14.
            foreach (char c in text) { if (c != '\r' && c != '\n') chars++; }
            string[] parts = text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int words = 0, syllables = 0;
            foreach (string part in parts)
            {
                // A token of punctuation only, such as a lone dash, is not a word and adds no
                // syllables, though its characters were already counted.
                if (!HasLetter(part)) continue;
                words++;
                syllables += CountSyllables(part);
            }
            return new WritingSpeedResult { Time = time, Characters = chars, Words = words, Syllables = syllables };
        }
        static bool HasLetter(string word)
        {
            // Digits count too, so "2" is a word even though it has no syllables.
            foreach (char c in word) { if (char.IsLetterOrDigit(c)) return true; }
            return false;
        }
        static bool IsVowel(char ch) { return "aeiouAEIOUаеиоуАЕИОУ".IndexOf(ch) >= 0; }
        static bool IsR(char ch) { return ch == 'r' || ch == 'R' || ch == '\u0440' || ch == '\u0420'; }

        // One syllable per vowel, with "ije" counting once; 'r' counts only as the syllabic nucleus
        // between two consonants (prst has one syllable, brdo two).
        internal static int CountSyllables(string word)
        {
            string text = word.ToLowerInvariant();
            int count = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (IsVowel(ch))
                {
                    // In "rijeka" the i at index 1 is followed by j and e, so that triple adds one
                    // syllable and the loop resumes after the e; the final a brings the count to
                    // 2.
                    if ((ch == 'i' || ch == '\u0438') && i + 2 < text.Length && (text[i + 1] == 'j' || text[i + 1] == '\u0458') && (text[i + 2] == 'e' || text[i + 2] == '\u0435'))
                    {
                        count++;
                        i += 2;
                        continue;
                    }
                    count++;
                    continue;
                }
                if (!IsR(ch) || !char.IsLetter(ch)) continue;
                bool left = i > 0 && char.IsLetter(text[i - 1]);
                bool right = i + 1 < text.Length && char.IsLetter(text[i + 1]);
                bool afterVowel = left && IsVowel(text[i - 1]);
                bool beforeVowel = right && IsVowel(text[i + 1]);
                // The r counts when neither neighbour is a vowel and at least one is a letter: in
                // "Hrvatska" it sits between h and v and adds one, while a lone "r" has no letter
                // neighbour and adds none.
                if (!afterVowel && !beforeVowel && (left || right)) count++;
            }
            return count;
        }
    }
}
