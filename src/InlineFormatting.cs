/*
 * Tracks inline emphasis markup (asterisk, underscore and bracketed underline forms) as character
 * spans in a text, so styling can follow the text while it is edited. Discover finds spans with
 * regexes, skipping code ranges and overlaps of the same style. Observe shifts spans after each
 * edit and drops any whose markers are no longer where recorded. Find picks the smallest span
 * around a selection, and Opening and Closing build the markers for a style.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace WriterApp
{
    /// <summary>
    /// Start is the index of the opening marker and CloseStart the index of the closing marker,
    /// with the body between them. Matches confirms, by ordinal comparison, that both markers are
    /// still at those positions.
    /// </summary>
    internal sealed class InlineFormatSpan
    {
        internal int Start, CloseStart; internal string Open, Close; internal FontStyle Style;
        internal int BodyStart { get { return Start + Open.Length; } }
        internal int End { get { return CloseStart + Close.Length; } }
        internal bool Matches(string text)
        {
            return Start >= 0 && CloseStart >= BodyStart && End <= text.Length &&
                string.CompareOrdinal(text, Start, Open, 0, Open.Length) == 0 &&
                string.CompareOrdinal(text, CloseStart, Close, 0, Close.Length) == 0;
        }
        /// <summary>True when the whole span, markers included, lies within start to end.</summary>
        internal bool ContainsContent(int start, int end) { return start <= Start && End <= end; }
        /// <summary>A copy with the opening marker moved by startDelta and the closing one by closeDelta.</summary>
        internal InlineFormatSpan Shifted(int startDelta, int closeDelta)
        {
            return new InlineFormatSpan { Start = Start + startDelta, CloseStart = CloseStart + closeDelta, Open = Open, Close = Close, Style = Style };
        }
    }

    internal sealed class InlineFormattingSession
    {
        internal readonly List<InlineFormatSpan> Spans = new List<InlineFormatSpan>();

        /// <summary>
        /// Applies an edit that replaced removed characters at start with added ones. An edit
        /// inside the body moves only the closing marker, an edit before the span moves both
        /// markers, and an edit touching a marker drops the span. Example: with Start 4, Open "**"
        /// and CloseStart 10, inserting 3 characters at 7 gives CloseStart 13, while inserting them
        /// at 2 gives Start 7 and CloseStart 13.
        /// </summary>
        internal void Edit(int start, int removed, int added)
        {
            int end = start + removed; int delta = added - removed;
            // Iterates over a copy because spans can be removed inside the loop.
            foreach (var item in Spans.ToList())
            {
                if (start >= item.BodyStart && end <= item.CloseStart) item.CloseStart += delta;
                else if (end <= item.Start) { item.Start += delta; item.CloseStart += delta; }
                else if (start < item.End) Spans.Remove(item);
            }
        }

        /// <summary>
        /// Derives the edit from a common prefix and suffix, and the suffix is limited so it cannot
        /// overlap the prefix. Example: "abc" to "abXc" gives prefix 2 and suffix 1, so 0
        /// characters are removed and 1 is added at 2.
        /// </summary>
        internal void Observe(string before, string after)
        {
            int prefix = 0, suffix = 0;
            while (prefix < before.Length && prefix < after.Length && before[prefix] == after[prefix]) prefix++;
            while (suffix < before.Length - prefix && suffix < after.Length - prefix &&
                before[before.Length - suffix - 1] == after[after.Length - suffix - 1]) suffix++;
            Observe(after, prefix, before.Length - prefix - suffix, after.Length - prefix - suffix);
        }

        internal void Observe(string after, int start, int removed, int added)
        {
            if (Spans.Count == 0) return; Edit(start, removed, added);
            Spans.RemoveAll(x => !x.Matches(after));
        }

        internal void Discover(string text) { Discover(text, MarkdownDocument.Parse(text).CodeRanges); }

        internal void Discover(string text, List<Tuple<int, int>> code)
        {
            // Stale spans are dropped first so that spans still tracked take precedence over new
            // matches. The triple-asterisk pattern runs before the double and single ones, so ***
            // is not read as ** plus *.
            Spans.RemoveAll(x => !x.Matches(text));
            AddMatches(text, @"(?<![\\*])(?<open>\*{3})(?<body>\S(?:[^\r\n]*?\S)?)(?<close>\*{3})(?!\*)", FontStyle.Bold | FontStyle.Italic, code);
            AddMatches(text, @"(?<![\\*])(?<open>\*{2})(?!\*)(?<body>\S(?:[^\r\n]*?\S)?)(?<close>\*{2})(?!\*)", FontStyle.Bold, code);
            AddMatches(text, @"(?<![\\*])(?<open>\*)(?!\*)(?<body>\S(?:[^*\r\n]*?\S)?)(?<close>\*)(?!\*)", FontStyle.Italic, code);
            AddMatches(text, @"(?<![\\\w_])(?<open>__)(?!_)(?<body>\S(?:[^\r\n]*?\S)?)(?<close>__)(?![\w_])", FontStyle.Bold, code);
            AddMatches(text, @"(?<![\\\w_])(?<open>_)(?!_)(?<body>\S(?:[^_\r\n]*?\S)?)(?<close>_)(?![\w_])", FontStyle.Italic, code);
            // Matches [text]{.underline}; the lookbehind excludes a preceding "!". The body holds
            // brackets only in balanced pairs, so an earlier bracketed note is not taken in.
            AddMatches(text, @"(?<![\\!])(?<open>\[)(?<body>(?:[^\[\]\r\n]|\[[^\[\]\r\n]*\])*?)(?<close>\]\{\.underline\})", FontStyle.Underline, code);
        }

        private void AddMatches(string text, string pattern, FontStyle style, List<Tuple<int, int>> code)
        {
            foreach (Match match in Regex.Matches(text, pattern))
            {
                int start = match.Index, end = start + match.Length;
                // Code ranges are (start, length) pairs. A match is skipped if it overlaps code or
                // an existing span that shares any style bit.
                if (code.Any(x => start < x.Item1 + x.Item2 && end > x.Item1) ||
                    Spans.Any(x => (x.Style & style) != 0 && start < x.End && end > x.Start)) continue;
                Spans.Add(new InlineFormatSpan { Start = start, CloseStart = match.Groups["close"].Index,
                    Open = match.Groups["open"].Value, Close = match.Groups["close"].Value, Style = style });
            }
        }

        /// <summary>
        /// Accepts a selection inside the body or one covering the whole span including its
        /// markers. The smallest matching span wins.
        /// </summary>
        internal InlineFormatSpan Find(FontStyle style, int start, int length)
        {
            return Spans.Where(x => (x.Style & style) != 0 &&
                ((start >= x.BodyStart && start + length <= x.CloseStart) ||
                 (length > 0 && start == x.Start && start + length == x.End)))
                .OrderBy(x => x.End - x.Start).FirstOrDefault();
        }

        /// <summary>
        /// Opening and Closing use mirrored orders so the markers nest. Bold, Italic and Underline
        /// together give "[***" and "***]{.underline}".
        /// </summary>
        internal static string Opening(FontStyle style)
        {
            return ((style & FontStyle.Underline) != 0 ? "[" : "") + ((style & FontStyle.Bold) != 0 ? "**" : "") +
                ((style & FontStyle.Italic) != 0 ? "*" : "");
        }

        internal static string Closing(FontStyle style)
        {
            return ((style & FontStyle.Italic) != 0 ? "*" : "") + ((style & FontStyle.Bold) != 0 ? "**" : "") +
                ((style & FontStyle.Underline) != 0 ? "]{.underline}" : "");
        }
    }
}
