/*
 * Converts between the editor's rich text plus its metadata and a standalone HTML page, in both
 * directions. Build walks the box line by line and uses meta headings and tables, which are keyed
 * by the offset where a line starts. It groups consecutive bulleted lines into lists, and
 * AppendInline turns each line into runs of equal font style; footnote and comment sections are
 * appended last. Apply tokenizes the body with regular expressions, tracks emphasis nesting and
 * the open heading, and inserts every text piece through AppendText, which formats it on
 * insertion. Both methods move the box selection to read or write formatting: Build restores the
 * selection afterwards, while Apply leaves the caret at the end.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WriterApp
{
    /// <summary>
    /// Returned by Apply: Title is tag-stripped and entity-decoded, and is empty when there is no
    /// title element. Headings holds spans whose offsets refer to the box text as Apply left it.
    /// </summary>
    internal sealed class HtmlApplyResult
    {
        public string Title;
        public List<HeadingInfo> Headings = new List<HeadingInfo>();
    }

    internal static class HtmlDocumentCodec
    {
        /// <summary>
        /// Build writes into meta as well as reading it: A4 margins are applied and projectTitle is
        /// overwritten before any HTML is produced. A blank title falls back to a localized
        /// default.
        /// </summary>
        public static string Build(RichTextBox box, DocumentMeta meta, string language, string title)
        {
            if (box == null) throw new ArgumentNullException("box");
            if (meta == null) throw new ArgumentNullException("meta");
            WriterFormatting.ApplyA4Margins(meta);

            string documentTitle = string.IsNullOrWhiteSpace(title)
                ? L.T("Nova Writepad bilježnica", "Nova Writepad beležnica", "New Writepad notebook")
                : title.Trim();
            meta.projectTitle = documentTitle;

            StringBuilder html = new StringBuilder();
            // A blank language becomes "hr". The screen layout draws an A4 sheet: a 16cm width
            // plus 2×2.5cm padding gives 21cm, and a 24.7cm height plus 5cm gives 29.7cm. The
            // print rule removes that frame and leaves the 2.5cm @page margin.
            html.Append("<!doctype html>\r\n<html lang=\"").Append(Attr(string.IsNullOrWhiteSpace(language) ? "hr" : language)).Append("\">\r\n")
                .Append("<head>\r\n  <meta charset=\"utf-8\">\r\n")
                .Append("  <meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">\r\n")
                .Append("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n")
                .Append("  <title>").Append(WebUtility.HtmlEncode(documentTitle)).Append("</title>\r\n")
                .Append("  <style>\r\n    @page { size: A4; margin: 2.5cm; }\r\n    html { background: #777; }\r\n    body { box-sizing: content-box; width: 16cm; min-height: 24.7cm; ")
                .Append("margin: 1cm auto; padding: 2.5cm; background: #fff; color: #000; font-family: Arial, sans-serif; ")
                .Append("font-size: 12pt; line-height: 1.5; }\r\n")
                .Append("    h1 { font: bold 18pt/1.5 Arial, sans-serif; }\r\n    h2 { font: bold 16pt/1.5 Arial, sans-serif; }\r\n")
                .Append("    h3 { font: bold 14pt/1.5 Arial, sans-serif; }\r\n    h4 { font: bold 13pt/1.5 Arial, sans-serif; }\r\n")
                .Append("    h5 { font: bold 12pt/1.5 Arial, sans-serif; }\r\n    h6 { font: bold 11pt/1.5 Arial, sans-serif; }\r\n")
                .Append("    .page-break { display: block; break-after: page; page-break-after: always; }\r\n")
                .Append("    @media print { html { background: #fff; } body { width: auto; min-height: 0; margin: 0; padding: 0; } }\r\n")
                .Append("  </style>\r\n</head>\r\n<body>\r\n<main id=\"document\">\r\n");

            // Formatting is read by selecting individual characters, so the caller's selection is
            // saved here and put back at the end.
            int selectionStart = box.SelectionStart;
            int selectionLength = box.SelectionLength;
            string[] lines = box.Lines;
            // lineStarts[i] is the text offset of line i, so each '\n' is taken as one line
            // boundary. For example, "ab\ncd" gives [0, 3].
            List<int> lineStarts = new List<int> { 0 };
            string text = box.Text;
            for (int i = 0; i < text.Length; i++) if (text[i] == '\n') lineStarts.Add(i + 1);
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                int start = lineStarts[lineIndex];
                string line = lines[lineIndex];
                // A heading applies only when its start equals this line's start exactly. Levels
                // outside 1–6 are ignored, and such a line is written as a paragraph.
                HeadingInfo heading = meta.headings.FirstOrDefault(h => h.start == start && h.level >= 1 && h.level <= 6);
                string tag = heading == null ? "p" : "h" + heading.level.ToString();
                // The heading's stored alignment wins over the paragraph alignment. Math.Min keeps
                // an empty last line, which starts at TextLength, inside range.
                string alignment = heading != null && !string.IsNullOrWhiteSpace(heading.alignment)
                    ? heading.alignment : RichTextFormatting.GetParagraphAlignment(box, Math.Min(start, box.TextLength));
                // A table is anchored at a line start and covers table.rows consecutive lines from
                // there.
                TableInfo table = meta.tables.FirstOrDefault(t => t.start == start && t.rows > 0 && t.columns > 0);
                if (table != null)
                {
                    html.Append("<table>");
                    if (!string.IsNullOrWhiteSpace(table.caption)) html.Append("<caption>").Append(WebUtility.HtmlEncode(table.caption)).Append("</caption>");
                    html.Append("<tbody>");
                    // The loop stops early when the text ends before all declared rows are
                    // present.
                    for (int rr = 0; rr < table.rows && lineIndex + rr < lines.Length; rr++)
                    {
                        string tableLine = lines[lineIndex + rr];
                        // rowAbsolute is the absolute offset of the row's first cell. Each later
                        // cell begins one separator past the previous one: with cells "ab" and "c"
                        // starting at r, the second cell starts at r+3.
                        int rowAbsolute = RichEditText.SkipRowStart(tableLine, 0, tableLine.Length) + lineStarts[lineIndex + rr];
                        string[] row = RichEditText.TableRowCells(tableLine);
                        html.Append("<tr>");
                        for (int cc = 0; cc < table.columns; cc++)
                        {
                            // Missing cells become empty td elements, so every row has exactly
                            // table.columns cells.
                            string cell = cc < row.Length ? row[cc] : "";
                            html.Append("<td>"); AppendInline(html, box, cell, rowAbsolute); html.Append("</td>");
                            rowAbsolute += cell.Length + 1;
                        }
                        html.Append("</tr>");
                    }
                    html.Append("</tbody></table>\r\n");
                    // This skips the rows just consumed. The -1 allows for the for loop's own
                    // increment.
                    lineIndex += table.rows - 1;
                    continue;
                }
                // Consecutive bulleted non-heading lines form an HTML list; others stay paragraphs.
                box.Select(start, 0);
                // Headings are never put into lists, even when the line carries a bullet.
                if (heading == null && box.SelectionBullet)
                {
                    html.Append("<ul>");
                    while (true)
                    {
                        html.Append("<li>"); AppendInline(html, box, lines[lineIndex], start); html.Append("</li>");
                        if (lineIndex + 1 >= lines.Length) break;
                        int next = lineStarts[lineIndex + 1];
                        box.Select(next, 0);
                        // A list ends at the first non-bulleted line or at a line where a heading
                        // starts.
                        if (!box.SelectionBullet || meta.headings.Any(h => h.start == next)) break;
                        lineIndex++; start = next;
                    }
                    html.Append("</ul>\r\n");
                    // lineIndex still points at the last list item, so the for increment moves
                    // past it.
                    continue;
                }
                html.Append("  <").Append(tag).Append(" style=\"text-align:").Append(Attr(alignment)).Append("\">");
                // An empty line is written as <br> so the empty paragraph keeps its height when
                // rendered.
                if (line.Length == 0) html.Append("<br>");
                else AppendInline(html, box, line, start);
                html.Append("</").Append(tag).Append(">\r\n");
            }
            // An empty box still produces one empty paragraph.
            if (lines.Length == 0) html.Append("  <p><br></p>\r\n");
            if (meta.footnotes.Count > 0)
            {
                html.Append("<section role=\"doc-endnotes\" aria-labelledby=\"writer-footnotes\"><h2 id=\"writer-footnotes\">")
                    .Append(WebUtility.HtmlEncode(L.T("Fusnote", "Fusnote", "Footnotes"))).Append("</h2><ol>");
                // Footnotes are listed in meta order, and their text is HTML-encoded.
                foreach (NoteInfo note in meta.footnotes) html.Append("<li id=\"writer-footnote-").Append(note.id).Append("\">").Append(WebUtility.HtmlEncode(note.text)).Append("</li>");
                html.Append("</ol></section>");
            }
            if (meta.comments.Count > 0)
            {
                html.Append("<section aria-labelledby=\"writer-comments\"><h2 id=\"writer-comments\">")
                    .Append(WebUtility.HtmlEncode(L.T("Komentari", "Komentari", "Comments"))).Append("</h2><ol>");
                foreach (NoteInfo comment in meta.comments) html.Append("<li>").Append(WebUtility.HtmlEncode(DocumentFormats.CommentBodyForPrint(comment))).Append("</li>");
                html.Append("</ol></section>");
            }
            html.Append("</main>\r\n</body>\r\n</html>\r\n");
            // The saved selection is clamped to the current length, so both start and length stay
            // inside the text.
            box.Select(Math.Min(selectionStart, box.TextLength), Math.Min(selectionLength, Math.Max(0, box.TextLength - Math.Min(selectionStart, box.TextLength))));
            return html.ToString();
        }

        /// <summary>
        /// Splits one line into runs that share a FontStyle by selecting each character in turn.
        /// Tags are opened as strong, em, u and closed in reverse order, so the output stays well
        /// nested. For example, "aBc" with a bold B yields "a&lt;strong&gt;B&lt;/strong&gt;c". A
        /// form feed becomes a page-break span.
        /// </summary>
        private static void AppendInline(StringBuilder html, RichTextBox box, string line, int absoluteStart)
        {
            for (int i = 0; i < line.Length; )
            {
                if (line[i] == '\f')
                {
                    html.Append("<span class=\"page-break\" role=\"separator\" aria-label=\"")
                        .Append(Attr(L.T("Prekid stranice", "Prelom stranice", "Page break"))).Append("\"></span>");
                    i++;
                    continue;
                }
                // At the end of the text the selection length is 0, so the insertion font is read.
                // When SelectionFont is null, box.Font is used instead.
                box.Select(Math.Min(box.TextLength, absoluteStart + i), absoluteStart + i < box.TextLength ? 1 : 0);
                Font baseFont = box.SelectionFont ?? box.Font;
                FontStyle outer = baseFont.Style;
                int j = i + 1;
                // A run also stops before a form feed, so the page break is handled at the top of
                // the outer loop.
                for (; j < line.Length && line[j] != '\f'; j++)
                {
                    box.Select(Math.Min(box.TextLength, absoluteStart + j), absoluteStart + j < box.TextLength ? 1 : 0);
                    Font f = box.SelectionFont ?? box.Font;
                    if (f.Style != outer) break;
                }
                if ((outer & FontStyle.Bold) != 0) html.Append("<strong>");
                if ((outer & FontStyle.Italic) != 0) html.Append("<em>");
                if ((outer & FontStyle.Underline) != 0) html.Append("<u>");
                // Tabs are written as &#9; character references.
                html.Append(WebUtility.HtmlEncode(line.Substring(i, j - i)).Replace("\t", "&#9;"));
                if ((outer & FontStyle.Underline) != 0) html.Append("</u>");
                if ((outer & FontStyle.Italic) != 0) html.Append("</em>");
                if ((outer & FontStyle.Bold) != 0) html.Append("</strong>");
                i = j;
            }
        }

        /// <summary>
        /// Replaces the box content entirely. The regex tokenizer reads tags and text runs without
        /// building a DOM tree. Blank input throws InvalidDataException before the box is touched.
        /// </summary>
        public static HtmlApplyResult Apply(RichTextBox box, string html)
        {
            if (box == null) throw new ArgumentNullException("box");
            if (string.IsNullOrWhiteSpace(html)) throw new InvalidDataException(L.T("HTML kod je prazan.", "HTML kod je prazan.", "The HTML code is empty."));

            HtmlApplyResult result = new HtmlApplyResult();
            Match titleMatch = Regex.Match(html, "<title\\b[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            result.Title = titleMatch.Success ? WebUtility.HtmlDecode(Regex.Replace(titleMatch.Groups[1].Value, "<[^>]+>", "")).Trim() : "";
            Match bodyMatch = Regex.Match(html, "<body\\b[^>]*>(.*?)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Without a body element, the whole input is treated as content.
            string source = bodyMatch.Success ? bodyMatch.Groups[1].Value : html;
            // The backreference makes a script or style block end at its own matching closing tag,
            // and its contents are dropped with it.
            source = Regex.Replace(source, "<(script|style)\\b[^>]*>.*?</\\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);

            box.Clear();
            box.Font = new Font("Arial", 12f, FontStyle.Regular);
            // Emphasis uses counters rather than flags, so <b><b>x</b></b> stays bold until the
            // outer close. Math.Max stops stray closing tags from driving a counter below zero.
            int bold = 0, italic = 0, underline = 0;
            int headingLevel = 0, headingStart = -1;
            bool inBlock = false;
            int emptyLineAt = -1;
            string alignment = "left";
            // Each token is a comment, a tag, or a run of text between tags.
            foreach (Match token in Regex.Matches(source, "<!--[\\s\\S]*?-->|<[^>]+>|[^<]+", RegexOptions.Singleline))
            {
                string value = token.Value;
                if (value.StartsWith("<!--")) continue;
                if (value.StartsWith("<"))
                {
                    string lower = value.ToLowerInvariant();
                    bool closing = Regex.IsMatch(lower, "^<\\s*/");
                    // Names must start with a letter or digit, so tokens such as <!doctype fail
                    // this match and are skipped.
                    Match name = Regex.Match(lower, "^<\\s*/?\\s*([a-z0-9]+)");
                    if (!name.Success) continue;
                    string tag = name.Groups[1].Value;
                    // Only the opening page-break tag matters: it inserts '\f'. Its closing tag
                    // later falls through as a non-block tag and has no effect.
                    if (!closing && (lower.Contains("class=\"page-break\"") || lower.Contains("class='page-break'") || lower.Contains("data-page-break")))
                    {
                        AppendText(box, "\f", headingLevel, bold, italic, underline, alignment);
                        continue;
                    }
                    if (tag == "strong" || tag == "b") bold = Math.Max(0, bold + (closing ? -1 : 1));
                    else if (tag == "em" || tag == "i") italic = Math.Max(0, italic + (closing ? -1 : 1));
                    else if (tag == "u") underline = Math.Max(0, underline + (closing ? -1 : 1));
                    else if (!closing && tag == "br")
                    {
                        // A <br> right after a newline adds no character, so <br><br> yields a single
                        // line break. It marks an empty line that the next opening block keeps.
                        if (!box.Text.EndsWith("\n")) AppendText(box, "\n", headingLevel, bold, italic, underline, alignment);
                        else emptyLineAt = box.TextLength;
                    }
                    else
                    {
                        int level = Regex.IsMatch(tag, "^h[1-6]$") ? int.Parse(tag.Substring(1)) : 0;
                        bool block = level > 0 || tag == "p" || tag == "li" || tag == "blockquote" || tag == "div" || tag == "section" || tag == "article";
                        if (block && !closing)
                        {
                            // Closing block tags add nothing; blocks are separated when the next
                            // one opens. The first block adds no leading newline, and a newline or
                            // form feed that is already there is not doubled unless it ends an
                            // empty line marked by a <br>.
                            if (inBlock && (emptyLineAt == box.TextLength || !box.Text.EndsWith("\n")) && !box.Text.EndsWith("\f"))
                                AppendText(box, "\n", 0, 0, 0, 0, "left");
                            inBlock = true;
                            // Alignment comes from the opening tag. It is reset to left only after
                            // a heading closes, so a paragraph's alignment carries on until the
                            // next block opens.
                            alignment = ParseAlignment(value);
                            if (level > 0) { headingLevel = level; headingStart = box.TextLength; }
                        }
                        // A heading is recorded only when the closing level matches the open one.
                        // For example, "<h2>Intro</h2>" opened at offset 10 gives start 10, length
                        // 5, level 2.
                        if (level > 0 && closing && headingLevel == level && headingStart >= 0)
                        {
                            result.Headings.Add(new HeadingInfo { start = headingStart, length = Math.Max(0, box.TextLength - headingStart), level = level, font = "Arial", size = WriterFormatting.HeadingSize(level), lineSpacing = 1.5f, alignment = alignment });
                            headingLevel = 0; headingStart = -1; alignment = "left";
                        }
                    }
                    continue;
                }
                string decoded = WebUtility.HtmlDecode(value);
                // Whitespace that contains a line break, such as indentation between tags, is
                // dropped. Whitespace without a break, such as a space between inline tags, is
                // kept.
                if (!string.IsNullOrWhiteSpace(decoded) || !decoded.Contains("\r") && !decoded.Contains("\n")) AppendText(box, WebUtility.HtmlDecode(Regex.Replace(value, "[ \\t\\r\\n]*[\\r\\n][ \\t\\r\\n]*", " ")), headingLevel, bold, italic, underline, alignment);
            }
            // A heading still open at the end of input is recorded up to the end of the text.
            if (headingLevel > 0 && headingStart >= 0)
                result.Headings.Add(new HeadingInfo { start = headingStart, length = Math.Max(0, box.TextLength - headingStart), level = headingLevel, font = "Arial", size = WriterFormatting.HeadingSize(headingLevel), lineSpacing = 1.5f, alignment = alignment });
            // The insertion point is reset to plain 12pt Arial, left-aligned, with no heading
            // level, so typing continues as body text.
            box.Select(box.TextLength, 0);
            box.SelectionFont = new Font("Arial", 12f, FontStyle.Regular);
            RichTextFormatting.SetParagraph(box, 1.5f, "left");
            RichTextFormatting.SetHeadingLevel(box, 0);
            return result;
        }

        /// <summary>
        /// Inserts text at the end, then formats exactly the inserted range. Headings are always
        /// bold at HeadingSize(level); other text is 12pt, with bold, italic and underline taken
        /// from the counters. Empty input does nothing.
        /// </summary>
        private static void AppendText(RichTextBox box, string value, int headingLevel, int bold, int italic, int underline, string alignment)
        {
            if (string.IsNullOrEmpty(value)) return;
            int start = box.TextLength;
            box.Select(start, 0);
            box.SelectedText = value;
            FontStyle style = (headingLevel > 0 || bold > 0) ? FontStyle.Bold : FontStyle.Regular;
            if (italic > 0) style |= FontStyle.Italic;
            if (underline > 0) style |= FontStyle.Underline;
            box.Select(start, value.Length);
            box.SelectionFont = new Font("Arial", headingLevel > 0 ? WriterFormatting.HeadingSize(headingLevel) : 12f, style);
            RichTextFormatting.SetParagraph(box, 1.5f, alignment);
            RichTextFormatting.SetHeadingLevel(box, headingLevel);
            box.Select(box.TextLength, 0);
        }

        /// <summary>
        /// A CSS text-align value takes precedence over an align attribute, and the default is
        /// "left". For example, style="text-align:Center" returns "center".
        /// </summary>
        private static string ParseAlignment(string tag)
        {
            Match style = Regex.Match(tag, "text-align\\s*:\\s*(left|right|center|justify)", RegexOptions.IgnoreCase);
            if (style.Success) return style.Groups[1].Value.ToLowerInvariant();
            Match attr = Regex.Match(tag, "align\\s*=\\s*['\"]?(left|right|center|justify)", RegexOptions.IgnoreCase);
            return attr.Success ? attr.Groups[1].Value.ToLowerInvariant() : "left";
        }

        /// <summary>
        /// Null becomes empty. The apostrophe is also encoded, so the value can sit inside either
        /// kind of attribute quote.
        /// </summary>
        private static string Attr(string value)
        {
            return WebUtility.HtmlEncode(value ?? "").Replace("'", "&#39;");
        }
    }
}
