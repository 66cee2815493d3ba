/*
 * The proofreading pass behind ProofreadingForm. Without a LocalSpelling, Scan looks for typography
 * slips (a run of spaces between words, a word typed twice, a space before punctuation), each with
 * the fix to offer; with one, it looks for words the dictionary does not know, as the dialog's
 * spelling mode lists only those. Only issues lying wholly inside the requested range are
 * returned, with offsets into the whole text, in text order.
 * Web addresses are never checked, nor, in Markdown, code spans, fenced code and front matter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace WriterApp
{
    /// <summary>
    /// One finding. Replacement is the fix for a typography issue and null for a spelling issue,
    /// whose fixes come from LocalSpelling.Suggest.
    /// </summary>
    internal sealed class ProofIssue
    {
        public int Start, Length;
        public string Word, Replacement, Message;
        public bool Spelling;
    }

    internal static class Proofreading
    {
        /// <summary>
        /// Only spaces between two visible characters count, so indentation and the two trailing
        /// spaces of a Markdown line break are left alone.
        /// </summary>
        static readonly Regex DoubleSpace = new Regex(@"(?<=\S) {2,}(?=\S)", RegexOptions.Compiled);
        static readonly Regex RepeatedWord = new Regex(@"(?<![\p{L}\p{M}\d_])([\p{L}\p{M}]+)[ \t]+\1(?![\p{L}\p{M}\d_])", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// The mark must end the word, so " .5", " ..." and a Markdown image " ![" are not
        /// reported.
        /// </summary>
        static readonly Regex SpaceBeforePunctuation = new Regex(@"(?<=\S)[ \t]+([,.;:!?])(?!\S)", RegexOptions.Compiled);
        /// <summary>
        /// Letters with inner apostrophes; a run touching a digit or underscore is not a word.
        /// </summary>
        static readonly Regex Word = new Regex(@"(?<![\p{L}\p{M}\d_])[\p{L}\p{M}]+(?:['’][\p{L}\p{M}]+)*(?![\p{L}\p{M}\d_])", RegexOptions.Compiled);
        static readonly Regex Address = new Regex(@"\b(?:(?:https?|ftp|file|mailto):|www\.)\S+|[^\s<>@()\[\]]+@[^\s<>@()\[\]]+\.\w+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Checks text[start, start + length) for spelling, or for typography when spelling is
        /// null. Throws OperationCanceledException once token is cancelled.
        /// </summary>
        internal static List<ProofIssue> Scan(string text, int start, int length, bool markdown, LocalSpelling spelling, CancellationToken token)
        {
            int end = start + length;
            var skipped = Address.Matches(text).Cast<Match>().Select(x => Tuple.Create(x.Index, x.Length)).ToList();
            if (markdown) skipped.AddRange(MarkdownDocument.Parse(text).CodeRanges);
            var issues = new List<ProofIssue>();
            Action<Regex, string, Func<Match, string>> find = (rule, message, fix) =>
            {
                for (Match match = rule.Match(text, start); match.Success && match.Index + match.Length <= end; match = match.NextMatch())
                {
                    token.ThrowIfCancellationRequested();
                    if (skipped.Any(x => match.Index < x.Item1 + x.Item2 && match.Index + match.Length > x.Item1)) continue;
                    if (fix == null && spelling.Check(match.Value)) continue;
                    issues.Add(new ProofIssue { Start = match.Index, Length = match.Length, Word = match.Value, Replacement = fix?.Invoke(match), Message = message, Spelling = fix == null });
                }
            };
            if (spelling != null)
                find(Word, L.T("Nepoznata riječ.", "Nepoznata reč.", "Unknown word."), null);
            else
            {
                find(DoubleSpace, L.T("Dvostruki razmak.", "Dvostruki razmak.", "Double space."), x => " ");
                find(RepeatedWord, L.T("Ponovljena riječ.", "Ponovljena reč.", "Repeated word."), x => x.Groups[1].Value);
                find(SpaceBeforePunctuation, L.T("Razmak ispred interpunkcije.", "Razmak ispred interpunkcije.", "Space before punctuation."), x => x.Groups[1].Value);
            }
            return issues.OrderBy(x => x.Start).ToList();
        }
    }
}
