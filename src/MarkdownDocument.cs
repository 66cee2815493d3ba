/*
 * Converts Markdown source into plain output text, lists of style, code and heading runs, and a
 * per-character map from source offsets to output offsets, then applies all of it to a
 * RichTextBox. Parse walks the source one line at a time and decides each line's block role: front
 * matter, fence, fenced code, rule, heading or plain text. It hands the text part of each line to
 * Inline, which recurses into nested markup. Every source offset consumed passes through Skip or
 * Literal, so SourceToText stays complete and Map can later translate stored positions. Render
 * relies on that map to move metadata positions onto the rendered text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed class MarkdownDocument
    {
        /// <summary>
        /// Group 1 gives the heading level. It is matched at the offset just past any block-quote
        /// prefix.
        /// </summary>
        static readonly Regex Heading = new Regex(@"^ {0,3}(#{1,6})(?:[ \t]+|$)", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is a run of at least three backticks or tildes, and group 2 is whatever follows
        /// it on the line.
        /// </summary>
        static readonly Regex Fence = new Regex(@"^ {0,3}(`{3,}|~{3,})(.*)$", RegexOptions.Compiled);
        static readonly Regex HeadingAttributes = new Regex(@"\s+\{[^{}\n]*\}\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Whitespace is required before the hashes, so a title ending in "C#" keeps its hash. "#
        /// Title ##" yields "Title".
        /// </summary>
        static readonly Regex ClosingHashes = new Regex(@"\s+#+\s*$", RegexOptions.Compiled);
        static readonly Regex SetextUnderline = new Regex(@"^ {0,3}(=+|-+)[ \t]*$", RegexOptions.Compiled);
        static readonly Regex HorizontalRule = new Regex(@"^ {0,3}([-*_])(?:[ \t]*\1){2,}[ \t]*$", RegexOptions.Compiled);
        static readonly Regex BlockQuote = new Regex(@"^(?: {0,3}>[ ]?)+", RegexOptions.Compiled);
        /// <summary>
        /// The \G anchor makes the match start exactly at the offset passed to Match, rather than
        /// anywhere later in the range.
        /// </summary>
        static readonly Regex Autolink = new Regex(@"\G<(?:(?:https?|ftp|mailto|file):[^\s<>]*|[^\s<>@]+@[^\s<>@]+\.[^\s<>@]+)>", RegexOptions.Compiled);
        static readonly Regex HtmlTag = new Regex(@"\G</?[A-Za-z][A-Za-z0-9-]*(?:\s+[^<>]*)?/?>", RegexOptions.Compiled);
        public string Source;
        public string Text;
        /// <summary>
        /// Has Source.Length + 1 entries. Entry i is the output offset where source character i
        /// landed, or where the next emitted character went if i produced nothing. The last entry
        /// is the total output length.
        /// </summary>
        public int[] SourceToText;
        public readonly List<MarkdownHeading> Headings = new List<MarkdownHeading>();
        public readonly List<MarkdownRun> Runs = new List<MarkdownRun>();
        /// <summary>
        /// Source (start, length) pairs for front matter, fence lines, fenced lines, code spans and
        /// math spans. Delimiters are included.
        /// </summary>
        public readonly List<Tuple<int, int>> CodeRanges = new List<Tuple<int, int>>();
        readonly StringBuilder output = new StringBuilder();
        readonly List<MarkdownRun> styleRuns = new List<MarkdownRun>();
        readonly List<MarkdownRun> codeRuns = new List<MarkdownRun>();

        public static MarkdownDocument Parse(string source)
        {
            return Parse(source, true);
        }

        /// <summary>
        /// When blankBeforeHeader is true, an ATX heading line directly after a plain paragraph
        /// line is treated as text, unless the line is block-quoted.
        /// </summary>
        public static MarkdownDocument Parse(string source, bool blankBeforeHeader)
        {
            // A null source becomes empty. The loop then never runs, Text is empty and
            // SourceToText holds a single zero.
            MarkdownDocument document = new MarkdownDocument { Source = source ?? "" };
            document.SourceToText = new int[document.Source.Length + 1];
            bool inFence = false;
            bool yaml = false;
            bool skipNextLine = false;
            bool prevPlain = false;
            string fence = null;
            for (int start = 0; start < document.Source.Length;)
            {
                // A line ends at either CR or LF, so LF, CRLF and lone CR endings all split lines.
                int lineEnd = start;
                while (lineEnd < document.Source.Length && document.Source[lineEnd] != '\n' && document.Source[lineEnd] != '\r') lineEnd++;
                int lineLength = lineEnd - start;
                bool blank = IsBlank(document.Source, start, lineEnd);
                bool plain = false;
                // The first-character test avoids running the Fence regex on most lines. Only a
                // space, backtick or tilde can begin a fence.
                Match fenceMatch = document.Source[start] == ' ' || document.Source[start] == '`' || document.Source[start] == '~' ? Fence.Match(document.Source, start, lineLength) : Match.Empty;
                // Outside a fence, any fence line opens one. Inside, a closing line needs the same
                // character, a run at least as long and nothing but whitespace after it. After
                // "````" opens a fence, "```" stays code while "`````" closes it.
                bool toggleFence = fenceMatch.Success && (!inFence || (fenceMatch.Groups[1].Value[0] == fence[0] && fenceMatch.Groups[1].Length >= fence.Length && string.IsNullOrWhiteSpace(fenceMatch.Groups[2].Value)));
                // Front matter is recognised only when the first line is "---" followed by a
                // non-blank line. It runs until a "---" or "..." line, and that closing line is
                // skipped too.
                if (!inFence && (yaml || (start == 0 && IsYamlStart(document.Source, lineEnd))))
                {
                    if (start == 0) yaml = true;
                    else if (IsLine(document.Source, start, lineEnd, "---") || IsLine(document.Source, start, lineEnd, "...")) yaml = false;
                    document.Skip(start, lineEnd);
                    document.CodeRanges.Add(Tuple.Create(start, lineLength));
                }
                else if (skipNextLine)
                {
                    document.Skip(start, lineEnd);
                    skipNextLine = false;
                }
                else if (toggleFence)
                {
                    // Fence lines themselves emit nothing. Only the fence string is kept, so the
                    // closing test can compare against it.
                    inFence = !inFence;
                    fence = inFence ? fenceMatch.Groups[1].Value : null;
                    document.Skip(start, lineEnd);
                    document.CodeRanges.Add(Tuple.Create(start, lineLength));
                }
                else if (inFence)
                {
                    // Fenced content is copied verbatim with no inline parsing. The code run
                    // excludes the line terminator, which is appended after this branch.
                    int count = document.output.Length;
                    document.Literal(start, lineEnd);
                    document.codeRuns.Add(new MarkdownRun { Start = count, Length = document.output.Length - count, Code = true });
                    document.CodeRanges.Add(Tuple.Create(start, lineLength));
                }
                else if (!blank && HorizontalRule.Match(document.Source, start, lineLength).Success)
                {
                    document.Skip(start, lineEnd);
                }
                else
                {
                    // Nested quote markers such as "> > " are consumed together and emit nothing.
                    Match quoteMatch = document.Source[start] == '>' || document.Source[start] == ' ' ? BlockQuote.Match(document.Source, start, lineLength) : Match.Empty;
                    int markerEnd = start + (quoteMatch.Success ? quoteMatch.Length : 0);
                    // The heading test is skipped after a plain line, so "text" followed by "#
                    // more" renders the "#" literally.
                    Match h = blankBeforeHeader && prevPlain && !quoteMatch.Success ? Match.Empty : Heading.Match(document.Source, markerEnd, lineEnd - markerEnd);
                    int textStart = markerEnd + (h.Success ? h.Length : 0);
                    int textEnd = lineEnd;
                    int level = h.Success ? h.Groups[1].Length : 0;
                    if (h.Success)
                    {
                        // Attributes are stripped before closing hashes, so "## Title ## {#id}"
                        // reduces to "Title".
                        Match attributes = HeadingAttributes.Match(document.Source, textStart, textEnd - textStart);
                        if (attributes.Success) textEnd = attributes.Index;
                        Match closing = ClosingHashes.Match(document.Source, textStart, textEnd - textStart);
                        if (closing.Success) textEnd = closing.Index;
                    }
                    else if (!blank && !StartsIndented(document.Source, start, lineEnd) && !quoteMatch.Success)
                    {
                        plain = true;
                        int next = lineEnd;
                        if (next < document.Source.Length && document.Source[next] == '\r') next++;
                        if (next < document.Source.Length && document.Source[next] == '\n') next++;
                        int nextEnd = next;
                        while (nextEnd < document.Source.Length && document.Source[nextEnd] != '\r' && document.Source[nextEnd] != '\n') nextEnd++;
                        // The underline only counts under a paragraph's first line. "Title" then
                        // "===" gives level 1, and "Title" then "---" gives level 2 instead of a
                        // rule. Under a second paragraph line, "---" falls through to the rule
                        // test and is dropped.
                        if (!prevPlain && nextEnd > next && SetextUnderline.Match(document.Source, next, nextEnd - next).Success)
                        {
                            level = SetextLevel(document.Source, next, nextEnd);
                            skipNextLine = true;
                            plain = false;
                            Match attributes = HeadingAttributes.Match(document.Source, textStart, textEnd - textStart);
                            if (attributes.Success) textEnd = attributes.Index;
                        }
                    }
                    // On non-heading lines, a trailing backslash is dropped only when the run of
                    // backslashes has odd length. "line\" loses it, while "line\\" keeps both for
                    // Inline's escape handling.
                    if (!h.Success && level == 0 && textEnd > textStart && document.Source[textEnd - 1] == '\\' && Backslashes(document.Source, textEnd - 1, textStart) % 2 == 1) textEnd--;
                    // The prefix (quote and heading markers), the inline text and the stripped
                    // suffix are mapped in source order, keeping SourceToText monotonic.
                    document.Skip(start, textStart);
                    int title = document.output.Length;
                    document.Inline(textStart, textEnd, FontStyle.Regular, 0);
                    document.Skip(textEnd, lineEnd);
                    // The heading stores its whole source line as Start/Length and the rendered
                    // title span as OutputStart/OutputLength. Title is trimmed, but the output
                    // span is not.
                    if (level > 0) document.Headings.Add(new MarkdownHeading { Start = start, Length = lineEnd - start, Level = level, OutputStart = title, OutputLength = document.output.Length - title, Title = document.output.ToString(title, document.output.Length - title).Trim() });
                }
                // Blank lines, fences, headings and quoted lines all reset prevPlain. Only a plain
                // paragraph line sets it.
                prevPlain = plain;
                int next2 = lineEnd;
                if (next2 < document.Source.Length && document.Source[next2] == '\r') next2++;
                if (next2 < document.Source.Length && document.Source[next2] == '\n') next2++;
                // A CRLF pair counts as one terminator and yields a single '\n'. A last line
                // without a terminator adds nothing.
                if (next2 > lineEnd) { document.Skip(lineEnd, next2); document.output.Append('\n'); }
                document.SourceToText[next2] = document.output.Length;
                start = next2;
            }
            // This covers input that ends mid-line, where the loop's last write was not at
            // Source.Length.
            document.SourceToText[document.Source.Length] = document.output.Length;
            document.Text = document.output.ToString();
            // Inline adds a nested span's run before the enclosing span's run. Reversing puts
            // outer runs first. Each nested run already carries the combined style, and Render
            // replaces the whole font per run, so inner runs applied later win. Code runs come
            // last so their font overrides both.
            for (int i = document.styleRuns.Count - 1; i >= 0; i--) document.Runs.Add(document.styleRuns[i]);
            document.Runs.AddRange(document.codeRuns);
            return document;
        }

        /// <summary>
        /// An empty range counts as blank.
        /// </summary>
        static bool IsBlank(string s, int start, int end)
        {
            for (int i = start; i < end; i++) if (s[i] != ' ' && s[i] != '\t') return false;
            return true;
        }

        static bool StartsIndented(string s, int start, int end)
        {
            // A leading tab or four spaces marks the line as indented. Such lines are never
            // paragraph text or setext titles, but their content still goes through Inline.
            return end - start >= 4 && (s[start] == '\t' || (s[start] == ' ' && s[start + 1] == ' ' && s[start + 2] == ' ' && s[start + 3] == ' '));
        }

        static bool IsLine(string s, int start, int end, string value)
        {
            while (end > start && (s[end - 1] == ' ' || s[end - 1] == '\t')) end--;
            while (start < end && (s[start] == ' ' || s[start] == '\t')) start++;
            return end - start == value.Length && string.CompareOrdinal(s, start, value, 0, value.Length) == 0;
        }

        /// <summary>
        /// A "---" first line followed by a blank line or end of input is not front matter. It is
        /// then handled as a rule.
        /// </summary>
        static bool IsYamlStart(string s, int end)
        {
            if (!IsLine(s, 0, end, "---")) return false;
            int next = end;
            if (next < s.Length && s[next] == '\r') next++;
            if (next < s.Length && s[next] == '\n') next++;
            int nextEnd = next;
            while (nextEnd < s.Length && s[nextEnd] != '\r' && s[nextEnd] != '\n') nextEnd++;
            return nextEnd > next && !IsBlank(s, next, nextEnd);
        }

        static int SetextLevel(string s, int start, int end)
        {
            // The regex has already ensured the line uses one kind of character, so the first '='
            // or '-' decides the level.
            for (int i = start; i < end; i++) if (s[i] == '=') return 1;
            else if (s[i] == '-') return 2;
            return 2;
        }

        static int Backslashes(string s, int at, int limit)
        {
            int count = 0;
            // Counts consecutive backslashes leftwards from at, stopping at limit.
            while (at >= limit && s[at] == '\\') { count++; at--; }
            return count;
        }

        /// <summary>
        /// The end offset is inclusive, so the position just after the skipped range is also
        /// mapped. Later Skip or Literal calls overwrite it as output grows. end may equal
        /// Source.Length, which the extra array slot allows.
        /// </summary>
        void Skip(int start, int end)
        {
            for (int i = start; i <= end; i++) SourceToText[i] = output.Length;
        }

        void Literal(int start, int end)
        {
            // Copies the half-open range [start, end) and leaves end mapped just past the last
            // copied character.
            for (int i = start; i < end; i++) { SourceToText[i] = output.Length; output.Append(Source[i]); }
            SourceToText[end] = output.Length;
        }

        /// <summary>
        /// Only a backtick run of exactly count characters closes the span. Longer or shorter runs
        /// are skipped whole. For "``a`b``" with count 2, the lone tick is passed over and the
        /// index of the final "``" is returned. Returns -1 if there is no match.
        /// </summary>
        int CodeClose(int from, int end, int count)
        {
            for (int i = from; i < end; i++)
            {
                if (Source[i] != '`') continue;
                int n = RunLength(Source, i, end, '`');
                if (n == count) return i;
                i += n - 1;
            }
            return -1;
        }

        /// <summary>
        /// Escaped characters and complete code spans are stepped over, so markers inside them
        /// cannot close. A closer cannot sit at from, must follow a non-whitespace character and,
        /// for '_', must not be followed by a letter or digit. A run of three also closes a shorter
        /// opener at its tail: for count 2 it returns i + 1, leaving the surplus '*' inside the
        /// span.
        /// </summary>
        int EmphasisClose(char marker, int count, int from, int end)
        {
            for (int i = from; i < end; i++)
            {
                char c = Source[i];
                if (c == '\\') i++;
                else if (c == '`')
                {
                    int ticks = RunLength(Source, i, end, '`');
                    int close = CodeClose(i + ticks, end, ticks);
                    i = close < 0 ? i + ticks - 1 : close + ticks - 1;
                }
                else if (c == marker)
                {
                    int length = RunLength(Source, i, end, marker);
                    bool flanking = i > from && !char.IsWhiteSpace(Source[i - 1]) && (marker != '_' || i + length >= end || !char.IsLetterOrDigit(Source[i + length]));
                    if (flanking)
                    {
                        if (length == count) return i;
                        if (length == 3) return i + 3 - count;
                    }
                    i += length - 1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the first unescaped marker that is not at from and follows a non-whitespace
        /// character. When allowSpaces is false, any whitespace met before such a marker ends the
        /// search with -1.
        /// </summary>
        int SimpleClose(string marker, int from, int end, bool allowSpaces)
        {
            for (int i = from; i < end; i++)
            {
                if (Source[i] == '\\') { i++; continue; }
                if (!allowSpaces && char.IsWhiteSpace(Source[i])) return -1;
                if (string.CompareOrdinal(Source, i, marker, 0, marker.Length) == 0 && i > from && !char.IsWhiteSpace(Source[i - 1])) return i;
            }
            return -1;
        }

        /// <summary>
        /// Expects the opening character at open, so depth becomes 1 there. Nested pairs are
        /// counted, while escaped characters and complete code spans are ignored. Returns the index
        /// of the matching closer, or -1.
        /// </summary>
        int BracketClose(int open, int end, char opening, char closing)
        {
            int depth = 0;
            for (int i = open; i < end; i++)
            {
                char c = Source[i];
                if (c == '\\') { i++; continue; }
                if (c == '`')
                {
                    int ticks = RunLength(Source, i, end, '`');
                    int close = CodeClose(i + ticks, end, ticks);
                    if (close >= 0) i = close + ticks - 1;
                    else i += ticks - 1;
                    continue;
                }
                if (c == opening) depth++;
                else if (c == closing && --depth == 0) return i;
            }
            return -1;
        }

        static int RunLength(string s, int at, int end, char c)
        {
            int n = at;
            while (n < end && s[n] == c) n++;
            return n - at;
        }

        static bool IsAsciiPunctuation(char c)
        {
            // Only ASCII punctuation and symbols are escapable. A backslash before anything else
            // stays a literal backslash.
            return c < 128 && (char.IsPunctuation(c) || char.IsSymbol(c));
        }

        /// <summary>
        /// The body is emitted literally and carries the surrounding emphasis style. CodeRanges
        /// records the full source span, including delimiters.
        /// </summary>
        void AddCode(int sourceStart, int sourceEnd, int bodyStart, int bodyEnd, FontStyle style)
        {
            int count = output.Length;
            Literal(bodyStart, bodyEnd);
            codeRuns.Add(new MarkdownRun { Start = count, Length = output.Length - count, Style = style, Code = true });
            CodeRanges.Add(Tuple.Create(sourceStart, sourceEnd - sourceStart));
        }

        /// <summary>
        /// A recursive pass over [start, end). Each nested span calls back in with depth + 1. At
        /// depth 12, markup that would recurse is no longer opened, and its markers are emitted as
        /// ordinary text. Code spans and escapes are still handled at that depth.
        /// </summary>
        void Inline(int start, int end, FontStyle style, int depth)
        {
            int styleStart = output.Length;
            for (int i = start; i < end;)
            {
                char c = Source[i];
                // "\*" becomes "*". The backslash maps to the escaped character's output position.
                if (c == '\\' && i + 1 < end && (IsAsciiPunctuation(Source[i + 1]) || Source[i + 1] == ' '))
                {
                    Skip(i, i + 1);
                    Literal(i + 1, i + 2);
                    i += 2;
                    continue;
                }
                if (c == '`')
                {
                    int ticks = RunLength(Source, i, end, '`');
                    int close = CodeClose(i + ticks, end, ticks);
                    // An unmatched tick run is copied whole, so "``" is not retried as two single
                    // ticks.
                    if (close < 0) { Literal(i, i + ticks); i += ticks; continue; }
                    Skip(i, i + ticks);
                    AddCode(i, close + ticks, i + ticks, close, style);
                    Skip(close, close + ticks);
                    i = close + ticks;
                    continue;
                }
                // The opening $ must not be followed by $ or whitespace. The closing $ must follow
                // a non-space character and not precede a digit. "costs $5 or $6" stays literal,
                // and "$x$" renders x in the code font.
                if (c == '$' && i + 1 < end && Source[i + 1] != '$' && !char.IsWhiteSpace(Source[i + 1]))
                {
                    int close = SimpleClose("$", i + 1, end, true);
                    if (close > 0 && (close + 1 >= end || !char.IsDigit(Source[close + 1])))
                    {
                        Skip(i, i + 1);
                        AddCode(i, close + 1, i + 1, close, style);
                        Skip(close, close + 1);
                        i = close + 1;
                        continue;
                    }
                }
                if (c == '<' && depth < 12)
                {
                    // A comment with its "-->" inside the range is removed entirely. An
                    // unterminated "<!--" falls through to the other tests.
                    if (i + 3 < end && string.CompareOrdinal(Source, i, "<!--", 0, 4) == 0)
                    {
                        int close = Source.IndexOf("-->", i + 4, end - i - 4, StringComparison.Ordinal);
                        if (close >= 0) { Skip(i, close + 3); i = close + 3; continue; }
                    }
                    Match autolink = Autolink.Match(Source, i, end - i);
                    // The address text is kept and only the angle brackets are dropped.
                    if (autolink.Success)
                    {
                        Skip(i, i + 1);
                        Literal(i + 1, i + autolink.Length - 1);
                        Skip(i + autolink.Length - 1, i + autolink.Length);
                        i += autolink.Length;
                        continue;
                    }
                    Match html = HtmlTag.Match(Source, i, end - i);
                    // Tags are dropped, but text between an opening and closing tag is still
                    // rendered.
                    if (html.Success) { Skip(i, i + html.Length); i += html.Length; continue; }
                }
                if ((c == '[' || (c == '!' && i + 1 < end && Source[i + 1] == '[')) && depth < 12 && TryBracket(ref i, end, style, depth)) continue;
                // Runs longer than three, and underscores after a letter or digit, are copied
                // literally. Otherwise the opener must be followed by non-whitespace. With no
                // closer, only one marker is emitted and the rest are retried. "***a*" becomes
                // "**" followed by an italic "a".
                if ((c == '*' || c == '_') && depth < 12)
                {
                    int length = RunLength(Source, i, end, c);
                    int opening = Math.Min(length, 3);
                    bool intraword = c == '_' && i > 0 && char.IsLetterOrDigit(Source[i - 1]);
                    int close = length > 3 || intraword || i + length >= end || char.IsWhiteSpace(Source[i + length]) ? -1 : EmphasisClose(c, opening, i + opening, end);
                    if (close >= 0)
                    {
                        Skip(i, i + opening);
                        Inline(i + opening, close, style | (opening == 3 ? FontStyle.Bold | FontStyle.Italic : opening == 2 ? FontStyle.Bold : FontStyle.Italic), depth + 1);
                        Skip(close, close + opening);
                        i = close + opening;
                    }
                    else if (length > 3 || intraword) { Literal(i, i + length); i += length; }
                    else { Literal(i, i + 1); i++; }
                    continue;
                }
                if (c == '~' && depth < 12)
                {
                    bool strike = i + 1 < end && Source[i + 1] == '~';
                    int width = strike ? 2 : 1;
                    // "~~" strikes through. A single "~" removes its markers without changing
                    // style, and its content may not contain whitespace. A "~~~" opener and a
                    // single-tilde closer followed by another '~' are rejected.
                    int close = i + width >= end || char.IsWhiteSpace(Source[i + width]) || (strike && i + 2 < end && Source[i + 2] == '~') ? -1 : SimpleClose(strike ? "~~" : "~", i + width, end, strike);
                    if (close > 0 && (strike || close + 1 >= end || Source[close + 1] != '~'))
                    {
                        Skip(i, i + width);
                        Inline(i + width, close, strike ? style | FontStyle.Strikeout : style, depth + 1);
                        Skip(close, close + width);
                        i = close + width;
                        continue;
                    }
                    // An unmatched "~~" is copied as a pair. An unmatched single '~' falls to the
                    // default copy below.
                    if (strike) { Literal(i, i + 2); i += 2; continue; }
                }
                // "^text^" is matched only with no whitespace inside. The markers are removed and
                // style is unchanged. "^[" is excluded here.
                if (c == '^' && depth < 12 && i + 1 < end && Source[i + 1] != '[' && !char.IsWhiteSpace(Source[i + 1]))
                {
                    int close = SimpleClose("^", i + 1, end, false);
                    if (close > 0)
                    {
                        Skip(i, i + 1);
                        Inline(i + 1, close, style, depth + 1);
                        Skip(close, close + 1);
                        i = close + 1;
                        continue;
                    }
                }
                Literal(i, i + 1);
                i++;
            }
            // The run covers everything this call emitted, including nested spans. The top-level
            // call passes Regular and so adds no run.
            if (style != FontStyle.Regular) styleRuns.Add(new MarkdownRun { Start = styleStart, Length = output.Length - styleStart, Style = style });
        }

        /// <summary>
        /// Accepts "[label](target)", "[label][ref]" and, without a leading '!', "[label]{attrs}".
        /// The target must start right after ']', so "[a] (b)" is not matched. Labels starting with
        /// "[^" are rejected. On false, neither i nor the output has changed, so the caller
        /// continues with the next rule.
        /// </summary>
        bool TryBracket(ref int i, int end, FontStyle style, int depth)
        {
            int labelStart = Source[i] == '!' ? i + 1 : i;
            if (labelStart + 1 < end && Source[labelStart + 1] == '^') return false;
            int labelEnd = BracketClose(labelStart, end, '[', ']');
            if (labelEnd < 0 || labelEnd + 1 >= end) return false;
            char opening = Source[labelEnd + 1];
            int targetEnd;
            FontStyle effective = style;
            if (opening == '(') targetEnd = BracketClose(labelEnd + 1, end, '(', ')');
            else if (opening == '[') targetEnd = BracketClose(labelEnd + 1, end, '[', ']');
            else if (opening == '{' && labelStart == i)
            {
                targetEnd = BracketClose(labelEnd + 1, end, '{', '}');
                // A ".underline" or ".ul" class among the attributes adds Underline. "[word]{.ul}"
                // renders an underlined "word".
                if (targetEnd > 0 && Regex.IsMatch(Source.Substring(labelEnd + 2, targetEnd - labelEnd - 2), @"(?:^|\s)\.(?:underline|ul)(?:\s|$)")) effective |= FontStyle.Underline;
            }
            else return false;
            if (targetEnd < 0) return false;
            // Covers the optional '!' and the '['. The label is parsed inline, and the closing
            // bracket plus the whole target emit nothing.
            Skip(i, labelStart + 1);
            Inline(labelStart + 1, labelEnd, effective, depth + 1);
            Skip(labelEnd, targetEnd + 1);
            i = targetEnd + 1;
            return true;
        }

        public int Map(int position)
        {
            // Positions are clamped to [0, Source.Length], so out-of-range values map to the start
            // or the end of the text.
            return SourceToText[Math.Max(0, Math.Min(Source.Length, position))];
        }

        public FontStyle StyleAt(int position)
        {
            // Only style runs are consulted, not code runs. A skipped opening marker maps to where
            // its span's text starts, so the "**" of "**a**" reports Bold.
            if (position < 0 || position >= Source.Length) return FontStyle.Regular;
            int text = Map(position);
            FontStyle result = FontStyle.Regular;
            foreach (MarkdownRun run in styleRuns) if (text >= run.Start && text < run.Start + run.Length) result |= run.Style;
            return result;
        }

        public DocumentMeta Render(RichTextBox box, DocumentMeta original)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // Round-tripping through JSON gives an independent copy, so positions can be rewritten
            // without altering original.
            DocumentMeta meta = serializer.Deserialize<DocumentMeta>(serializer.Serialize(original));
            meta.markdown = false;
            Dictionary<string, Font> fonts = new Dictionary<string, Font>();
            Func<string, float, FontStyle, Font> barFont = delegate(string name, float size, FontStyle fontStyle)
            {
                string key = name + "|" + size + "|" + (int)fontStyle;
                Font font;
                // Fonts are cached by name, size and style so each combination is created once.
                // All of them are disposed when Render exits, even on an exception.
                if (!fonts.TryGetValue(key, out font)) { font = new Font(name, size, fontStyle); fonts[key] = font; }
                return font;
            };
            try
            {
                // Formatting for the whole text is reset before headings and runs are applied.
                Font arial = new Font("Arial", 12f);
                if (arial.Equals(box.Font)) { arial.Dispose(); arial = box.Font; }
                box.Font = arial;
                box.Text = Text;
                box.SelectAll();
                RichTextFormatting.SetParagraph(box, 1.5f, "left");
                RichTextFormatting.SetHeadingLevel(box, 0);
                // Stored headings are first moved from source offsets to output offsets. Each
                // length comes from the mapped end.
                foreach (HeadingInfo heading in meta.headings)
                {
                    int end = Map(heading.start + heading.length);
                    heading.start = Map(heading.start);
                    heading.length = end - heading.start;
                }
                foreach (MarkdownHeading heading in Headings)
                {
                    // A Markdown heading replaces any stored heading at the same output start. An
                    // empty title removes the match without adding a new entry.
                    meta.headings.RemoveAll(delegate(HeadingInfo x) { return x.start == heading.OutputStart; });
                    if (heading.OutputLength > 0) meta.headings.Add(new HeadingInfo { start = heading.OutputStart, length = heading.OutputLength, level = heading.Level, font = "Arial", size = WriterFormatting.HeadingSize(heading.Level), alignment = "left" });
                }
                // Empty or out-of-range headings are dropped and the rest are sorted by start.
                // Lengths are clipped to the text end when selected.
                List<HeadingInfo> headings = meta.headings.Where(delegate(HeadingInfo x) { return x.length > 0 && x.start < box.TextLength; }).OrderBy(delegate(HeadingInfo x) { return x.start; }).ToList();
                foreach (HeadingInfo heading in headings)
                {
                    box.Select(heading.start, Math.Min(heading.length, box.TextLength - heading.start));
                    box.SelectionFont = barFont("Arial", WriterFormatting.HeadingSize(heading.level), FontStyle.Bold);
                    RichTextFormatting.SetHeadingLevel(box, heading.level);
                }
                foreach (MarkdownRun run in Runs.Where(delegate(MarkdownRun x) { return x.Length > 0; }))
                {
                    box.Select(run.Start, run.Length);
                    HeadingInfo heading = headings.FirstOrDefault(delegate(HeadingInfo x) { return run.Start >= x.start && run.Start < x.start + x.length; });
                    // Each run replaces the whole selection font. Code uses Consolas, and a run
                    // starting inside a heading gets the heading's size plus Bold.
                    box.SelectionFont = barFont(run.Code ? "Consolas" : "Arial", heading == null ? 12f : WriterFormatting.HeadingSize(heading.level), run.Style | (heading == null ? FontStyle.Regular : FontStyle.Bold));
                }
                foreach (BookmarkInfo bookmark in meta.bookmarks) bookmark.position = Map(bookmark.position);
                foreach (NoteInfo note in meta.comments.Concat(meta.footnotes))
                {
                    int end = Map(note.start + note.length);
                    note.start = Map(note.start);
                    // Notes keep at least one character even when all their source text rendered
                    // to nothing.
                    note.length = Math.Max(1, end - note.start);
                }
                foreach (TableInfo table in meta.tables)
                {
                    int end = Map(table.start + table.length);
                    table.start = Map(table.start);
                    table.length = end - table.start;
                }
                foreach (ChapterInfo chapter in meta.chapters)
                {
                    int end = Map(chapter.start + chapter.length);
                    chapter.start = Map(chapter.start);
                    chapter.length = end - chapter.start;
                }
                if (meta.revisions != null) foreach (RevisionInfo revision in meta.revisions)
                {
                    int end = Map(revision.start + revision.length);
                    revision.start = Map(revision.start);
                    // Revisions may be null, unlike the other lists, and their lengths are clamped
                    // at zero.
                    revision.length = Math.Max(0, end - revision.start);
                }
                box.Select(0, 0);
                return meta;
            }
            finally { foreach (Font font in fonts.Values) font.Dispose(); }
        }
    }
}
