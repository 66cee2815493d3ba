/*
 * Adds a Word menu that appears only for .docx files, the style logic behind it, and
 * Ctrl+Alt+arrow movement between table cells. Every menu command goes through WordInfo, which
 * fills meta.word from the stored styles and theme XML on first use and makes sure meta.wordStyles
 * exists. Style lookups fall back to built-in defaults when the document has no matching style.
 * ApplyWordStyle is the only method that changes the style spans in meta; the other commands only
 * read them to announce, toggle or report. RefreshWordMenu runs each time the menu opens, so the
 * menu's visibility follows the file that is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Timers;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Exposed read-only through IsTranscript at the end of this file.
        /// </summary>
        private bool transcriptMode;

        /// <summary>
        /// Returns true when the key was handled and false to leave it to other handlers. Example:
        /// with the caret in row 0, column 2 of a 3-column table, Ctrl+Alt+Right gives nextColumn
        /// 3, which equals columns, so "edge of table" is announced and the key is still consumed,
        /// leaving the caret where it was.
        /// </summary>
        private bool HandleTableNavigation(Keys keyData)
        {
            Keys keyCode = keyData & Keys.KeyCode;
            // The modifiers must be exactly Control plus Alt, so Ctrl+Alt+Shift+Down is not
            // treated as table movement.
            if ((keyData & Keys.Modifiers) != (Keys.Control | Keys.Alt)) return false;
            bool vertical = keyCode == Keys.Down || keyCode == Keys.Up;
            bool horizontal = keyCode == Keys.Right || keyCode == Keys.Left;
            if (!vertical && !horizontal) return false;
            TableInfo table = TableAt(editor.SelectionStart);
            int row, column;
            // A caret outside any table, or in a table position that maps to no cell, returns
            // false so the arrow keeps its normal meaning.
            if (table == null || !TableCellAt(table, editor.SelectionStart, out row, out column)) return false;
            // Only one arrow is pressed, so at most one of the row and column offsets is nonzero.
            int nextRow = row + (keyCode == Keys.Down ? 1 : keyCode == Keys.Up ? -1 : 0);
            int nextColumn = column + (keyCode == Keys.Right ? 1 : keyCode == Keys.Left ? -1 : 0);
            if (nextRow < 0 || nextRow >= table.rows || nextColumn < 0 || nextColumn >= table.columns)
            {
                AnnounceFromEditor(L.T("Rub tablice.", "Ivica tabele.", "Edge of table."));
                return true;
            }
            SelectTableCell(table, nextRow, nextColumn, true);
            return true;
        }


        /// <summary>
        /// The document needs metadata, must not be markdown, and needs a saved path whose
        /// extension is .docx, compared without regard to case; "Report.DOCX" counts, while a new
        /// unsaved document never does.
        /// </summary>
        private bool IsWordDocument
        {
            get
            {
                return meta != null && !meta.markdown && !string.IsNullOrEmpty(currentPath)
                    && string.Equals(Path.GetExtension(currentPath), ".docx", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The shortcut is only appended to the caption, for example "Normal - Ctrl+7"; no key
        /// binding is registered here. The accessible name drops the &amp; mnemonic markers so a
        /// screen reader does not speak them.
        /// </summary>
        private ToolStripMenuItem WordItem(string text, EventHandler click, string shortcut)
        {
            ToolStripMenuItem item = MenuItem(text + (shortcut == null ? "" : " - " + shortcut));
            item.Click += click;
            item.AccessibleName = item.Text.Replace("&", "");
            return item;
        }

        /// <summary>
        /// Builds the menu hidden; it becomes visible only through RefreshWordMenu. The method
        /// stores the menu and the keep-styles item in fields so that the refresh can reach them
        /// later.
        /// </summary>
        private ToolStripMenuItem BuildWordMenu()
        {
            wordMenu = MenuItem(L.T("&Word", "&Word", "W&ord"));

            ToolStripMenuItem styles = MenuItem(L.T("&Stilovi i naslovi", "&Stilovi i naslovi", "&Styles and headings"));
            styles.DropDownItems.Add(WordItem(L.T("Primijeni stil...", "Primeni stil...", "Apply style..."), delegate { ChooseWordStyle(); }, null));
            styles.DropDownItems.Add(WordItem(L.T("Normalno", "Normalno", "Normal"), delegate { ApplyWordStyle(WordStyleForLevel(0)); }, "Ctrl+7"));
            for (int i = 1; i <= 6; i++)
            {
                // The loop variable is copied because a C# for-loop variable is shared by every
                // closure. Without the copy, all six items would run with i equal to 7 after the
                // loop ends.
                int chosen = i;
                styles.DropDownItems.Add(WordItem(L.T("Naslov ", "Naslov ", "Heading ") + i,
                    delegate { ApplyWordStyle(WordStyleForLevel(chosen)); }, "Ctrl+" + i));
            }
            styles.DropDownItems.Add(new ToolStripSeparator());
            styles.DropDownItems.Add(WordItem(L.T("Pročitaj stil na kursoru", "Pročitaj stil na kursoru", "Read style at cursor"), delegate { ReadWordStyleAtCursor(); }, null));
            styles.DropDownItems.Add(WordItem(L.T("Popis naslova", "Spisak naslova", "Heading list"), delegate { ListWritingHeadings(); }, "Ctrl+Shift+H"));
            MarkSubmenu(styles);
            wordMenu.DropDownItems.Add(styles);

            ToolStripMenuItem fonts = MenuItem(L.T("&Font i veličina", "&Font i veličina", "&Font and size"));
            fonts.DropDownItems.Add(WordItem(L.T("Vrsta i veličina slova...", "Vrsta i veličina slova...", "Font and size..."), delegate { ChooseDocumentFont(); }, "Ctrl+Shift+F"));
            fonts.DropDownItems.Add(WordItem(L.T("Pročitaj oblikovanje na kursoru", "Pročitaj oblikovanje na kursoru", "Read formatting at cursor"), delegate { ReadFormattingAtCaret(); }, "Shift+F3"));
            fonts.DropDownItems.Add(WordItem(L.T("Vrati font stila odlomka", "Vrati font stila pasusa", "Reset to the paragraph style's font"), delegate { ResetToParagraphStyle(); }, null));
            MarkSubmenu(fonts);
            wordMenu.DropDownItems.Add(fonts);

            wordMenu.DropDownItems.Add(new ToolStripSeparator());
            wordMenu.DropDownItems.Add(WordItem(L.T("Podaci o Word dokumentu...", "Podaci o Word dokumentu...", "Word document information..."), delegate { ShowWordDocumentInfo(); }, null));
            // Kept in a field so RefreshWordMenu can update its check mark.
            keepWordStylesItem = WordItem(L.T("Zadrži Word stilove pri spremanju", "Zadrži Word stilove pri čuvanju", "Keep Word styles when saving"),
                delegate { ToggleKeepWordStyles(); }, null);
            wordMenu.DropDownItems.Add(keepWordStylesItem);

            // Visibility and the check mark are recomputed each time the menu opens, not when a
            // file is loaded.
            wordMenu.DropDownOpening += delegate { RefreshWordMenu(); };
            wordMenu.Visible = false;
            return wordMenu;
        }

        /// <summary>
        /// When no Word info is loaded yet, the check mark shows on, which matches the default of
        /// KeepsWordStyles.
        /// </summary>
        private void RefreshWordMenu()
        {
            if (wordMenu == null) return;
            wordMenu.Visible = IsWordDocument;
            if (keepWordStylesItem != null) keepWordStylesItem.Checked = meta == null || meta.word == null || meta.word.keepStyles;
        }

        /// <summary>
        /// Assumes meta is not null. It rebuilds the info when it is missing or has no styles,
        /// passing any stored styles XML and theme XML plus the editor font. A document whose
        /// parsed style list stays empty is therefore parsed again on every call. It also
        /// guarantees meta.wordStyles is non-null, so callers can search it and remove from it
        /// directly.
        /// </summary>
        private WordDocumentInfo WordInfo()
        {
            if (meta.word == null || meta.word.styles == null || meta.word.styles.Count == 0)
                meta.word = DocumentFormats.WordStyles(meta.word == null ? null : meta.word.stylesXml,
                    meta.word == null ? null : meta.word.themeXml, editor.Font);
            if (meta.wordStyles == null) meta.wordStyles = new List<WordStyleSpan>();
            return meta.word;
        }

        /// <summary>
        /// Always returns a style. Level 0 prefers the document's default style and then the first
        /// style with level 0; levels 1–6 ask HeadingStyle. If nothing is found, a style is built
        /// on the spot: level 3 becomes id "Heading3", name "heading 3", Arial bold at
        /// HeadingSize(3). Body text becomes "Normal" in the document's default font and size, or
        /// Arial and MinimumDisplayFontSize when those are unset. These built styles are not added
        /// to word.styles, so the Apply style list never shows them.
        /// </summary>
        private WordStyleInfo WordStyleForLevel(int level)
        {
            WordDocumentInfo word = WordInfo();
            WordStyleInfo style = level == 0 ? (word.DefaultStyle ?? word.styles.FirstOrDefault(s => s.level == 0)) : word.HeadingStyle(level);
            if (style != null) return style;
            if (level != 0) return new WordStyleInfo { id = "Heading" + level, name = "heading " + level, level = level, font = "Arial", size = WriterFormatting.HeadingSize(level), bold = true };
            return new WordStyleInfo { id = "Normal", name = "Normal", font = word.defaultFont ?? "Arial", size = word.defaultSize > 0 ? word.defaultSize : WriterForm.MinimumDisplayFontSize };
        }

        /// <summary>
        /// Heading spans are checked before other style spans. The end is inclusive: for a heading
        /// starting at 10 with length 5, positions 10 through 15 match, so a caret just after the
        /// last character still counts as inside it.
        /// </summary>
        private WordStyleInfo WordStyleAt(int position)
        {
            WordDocumentInfo word = WordInfo();
            HeadingInfo heading = meta.headings.FirstOrDefault(h => h != null && position >= h.start && position <= h.start + h.length);
            if (heading != null)
            {
                WordStyleInfo style = word.Style(heading.styleId);
                // The stored style id is trusted only if that style's level equals the heading's
                // recorded level; otherwise the document's style for that level is used.
                return style != null && style.level == heading.level ? style : WordStyleForLevel(heading.level);
            }
            WordStyleSpan styled = meta.wordStyles.FirstOrDefault(s => position >= s.start && position <= s.start + s.length);
            // A caret in no span, or in a span whose style id is unknown, reads as the body style.
            // The result is never null.
            return (styled == null ? null : word.Style(styled.styleId)) ?? WordStyleForLevel(0);
        }

        /// <summary>
        /// The id is added in parentheses only when it is non-empty and differs from the display
        /// name, ignoring case. Example: "Heading 1 (Heading1), Arial 16, bold, heading level 1".
        /// The "0.#" size format gives "12" for 12 and "10.5" for 10.5, using the current culture's
        /// decimal separator.
        /// </summary>
        private static string WordStyleDescription(WordStyleInfo style)
        {
            StringBuilder description = new StringBuilder(style.DisplayName);
            if (!string.Equals(style.DisplayName, style.id, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(style.id)) description.Append(" (" + style.id + ")");
            description.Append(", " + style.font + " " + style.size.ToString("0.#", CultureInfo.CurrentCulture));
            if (style.bold) description.Append(L.T(", podebljano", ", podebljano", ", bold"));
            if (style.italic) description.Append(L.T(", ukošeno", ", iskošeno", ", italic"));
            if (style.underline) description.Append(L.T(", podcrtano", ", podvučeno", ", underlined"));
            if (style.level > 0) description.Append(L.T(", razina naslova ", ", nivo naslova ", ", heading level ") + style.level);
            return description.ToString();
        }

        private void ChooseWordStyle()
        {
            if (!IsWordDocument) return;
            WordDocumentInfo word = WordInfo();
            WordStyleInfo current = WordStyleAt(editor.SelectionStart);
            // Position is set to the list index, so the value the dialog returns maps straight
            // back into word.styles; the entry whose id equals the caret's style is marked as
            // current.
            List<NavigationEntry> entries = word.styles.Select((s, i) => new NavigationEntry
            {
                Position = i,
                Text = WordStyleDescription(s) + (current != null && s.id == current.id ? L.T(" (trenutni)", " (trenutni)", " (current)") : "")
            }).ToList();
            int selected = NavigationDialog.Show(this, L.T("Primijeni Word stil", "Primeni Word stil", "Apply Word style"), entries);
            // Focus returns to the writing area before the style is applied, so the later
            // announcement comes from there. A cancelled dialog gives an index outside the range,
            // and nothing is applied.
            FocusWritingArea();
            if (selected >= 0 && selected < word.styles.Count) ApplyWordStyle(word.styles[selected]);
        }

        /// <summary>
        /// Changes nothing for read-only or markdown documents. The range runs from the start of
        /// the caret's paragraph to the end of the paragraph holding the last selected character.
        /// The length minus one is clamped at 0, so an empty selection uses only the caret's
        /// paragraph.
        /// </summary>
        private void ApplyWordStyle(WordStyleInfo style)
        {
            if (style == null || editor.ReadOnly || meta.markdown) return;
            WordDocumentInfo word = WordInfo();
            string text = editor.Text;
            int selectionStart = editor.SelectionStart, selectionLength = editor.SelectionLength;
            int first = ParagraphStart(text, selectionStart), last = ParagraphEnd(text, selectionStart + Math.Max(0, selectionLength - 1));
            Dictionary<int, FontStyle> traits = new Dictionary<int, FontStyle>();
            // Records each paragraph's current style traits before the spans are removed, because
            // WordStyleAt reads those spans. The loop stops when the next paragraph start does not
            // move forward or reaches last.
            for (int p = first; ; )
            {
                WordStyleInfo old = WordStyleAt(p);
                traits[p] = old == null ? FontStyle.Regular : old.Style;
                int next = SkipParagraphSeparator(text, ParagraphEnd(text, p));
                if (next <= p || next >= last) break;
                p = next;
            }
            // Drops every heading and style span that overlaps or merely touches [first, last], so
            // the new spans below do not duplicate old ones.
            meta.headings.RemoveAll(h => h.start <= last && h.start + h.length >= first);
            meta.wordStyles.RemoveAll(s => s.start <= last && s.start + s.length >= first);

            // loading is raised only while the formatting is rewritten, and the finally block
            // restores the earlier value even if an exception is thrown.
            bool oldLoading = loading;
            loading = true;
            try
            {
                // The size falls back to MinimumDisplayFontSize when the style's size is zero or
                // less. The built font's Name and Size, not the style's fields, are what get
                // applied and recorded, and the font is disposed after the loop.
                using (Font appliedFace = SafeFont(style.font, style.size > 0 ? style.size : WriterForm.MinimumDisplayFontSize, style.Style))
                {
                    for (int p = first; ; )
                    {
                        int end = ParagraphEnd(text, p);
                        int length = Math.Max(0, end - p);
                        FontStyle paragraphTraits;
                        // A paragraph start missing from traits leaves FontStyle at its default,
                        // Regular.
                        traits.TryGetValue(p, out paragraphTraits);
                        RichEditText.ApplyFace(editor, p, end, appliedFace.Name, appliedFace.Size, style.Style, paragraphTraits);
                        RichTextFormatting.SetHeadingLevel(editor, style.level);
                        // Empty paragraphs are formatted but get no span. Headings record the
                        // paragraph's current alignment, and regular is true when the style is not
                        // bold.
                        if (length > 0 && style.level > 0)
                        {
                            string alignment = RichTextFormatting.GetParagraphAlignment(editor, p);
                            meta.headings.Add(new HeadingInfo
                            {
                                start = p, length = length, level = style.level,
                                font = appliedFace.Name, size = appliedFace.Size, lineSpacing = 1.5f, alignment = alignment,
                                styleId = style.id, regular = !style.bold
                            });
                        }
                        else if (length > 0 && style.id != word.defaultStyleId && style.id != "Normal")
                        {
                            meta.wordStyles.Add(new WordStyleSpan { start = p, length = length, styleId = style.id });
                        }
                        int next = SkipParagraphSeparator(text, end);
                        if (next <= p || next >= last) break;
                        p = next;
                    }
                }
                // New spans were appended after the removals, so both lists are sorted by start
                // again.
                meta.headings = meta.headings.OrderBy(h => h.start).ToList();
                meta.wordStyles = meta.wordStyles.OrderBy(s => s.start).ToList();
                editor.Select(selectionStart, selectionLength);
            }
            finally { loading = oldLoading; }
            // These updates run only after loading has been restored.
            modified = true; caretHeadingLevel = -1; RefreshPageMap(); UpdateTitle(); UpdateStatus(); FocusWritingArea();
            AnnounceWithBraille(L.T("Stil ", "Stil ", "Style ") + style.DisplayName + ".", WordStyleBraille(style, false));
        }

        private void ReadWordStyleAtCursor()
        {
            if (!IsWordDocument) return;
            WordStyleInfo style = WordStyleAt(editor.SelectionStart);
            AnnounceWithBraille(L.T("Stil ", "Stil ", "Style ") + WordStyleDescription(style) + ".", WordStyleBraille(style, true));
        }

        /// <summary>
        /// The short form is "st" plus the lowercased id, for example "st heading2"; a null id
        /// becomes empty. The detailed form adds the font code, the style codes relative to
        /// Regular, and "h" plus the level for headings.
        /// </summary>
        private static string WordStyleBraille(WordStyleInfo style, bool details)
        {
            List<string> parts = new List<string> { "st", (style.id ?? "").ToLower(CultureInfo.CurrentCulture) };
            if (details)
            {
                parts.Add(BrailleFont(style.font, style.size));
                parts.AddRange(BrailleStyleCodes(FontStyle.Regular, style.Style));
                if (style.level > 0) parts.Add("h" + style.level);
            }
            return BrailleMessage(parts);
        }

        /// <summary>
        /// Applies the paragraph's own style again. ApplyWordStyle records each paragraph's traits
        /// before the change, so font and size reset while the traits are passed to ApplyFace.
        /// </summary>
        private void ResetToParagraphStyle()
        {
            if (IsWordDocument) ApplyWordStyle(WordStyleAt(editor.SelectionStart));
        }

        private void ToggleKeepWordStyles()
        {
            if (!IsWordDocument) return;
            // WordInfo is called first so meta.word exists before its flag is flipped. The
            // document is marked modified so the next save writes the new choice.
            WordDocumentInfo word = WordInfo();
            word.keepStyles = !word.keepStyles; modified = true; RefreshWordMenu(); UpdateTitle();
            AnnounceWithBraille(word.keepStyles
                ? L.T("Word stilovi zadržavaju se pri spremanju.", "Word stilovi se zadržavaju pri čuvanju.", "Word styles are kept when saving.")
                : L.T("Pri spremanju se pišu Writepadovi stilovi.", "Pri čuvanju se pišu Writepadovi stilovi.", "Writepad's styles are written when saving."),
                word.keepStyles ? "msg word styles on" : "msg word styles off");
        }

        /// <summary>
        /// Builds a plain-text report: the default style and font, the saving mode, heading counts
        /// per level, other paragraph styles, counts of tables, comments and revisions, font usage,
        /// and the full style list.
        /// </summary>
        internal string BuildWordDocumentInfo()
        {
            WordDocumentInfo word = WordInfo();
            StringBuilder report = new StringBuilder();
            string sep = Environment.NewLine;
            report.Append(L.T("Dokument: ", "Dokument: ", "Document: ") + Path.GetFileName(currentPath ?? "") + sep);
            WordStyleInfo normal = WordStyleForLevel(0);
            report.Append(L.T("Zadani stil: ", "Podrazumevani stil: ", "Default style: ") + WordStyleDescription(normal) + sep);
            // An unset default font shows as an empty name before the size.
            report.Append(L.T("Zadani font dokumenta: ", "Podrazumevani font dokumenta: ", "Document default font: ") + word.defaultFont + " " + word.defaultSize.ToString("0.#", CultureInfo.CurrentCulture) + sep);
            report.Append(L.T("Pri spremanju: ", "Pri čuvanju: ", "When saving: ") + (KeepsWordStyles
                ? L.T("zadržavaju se Word stilovi i tema dokumenta", "zadržavaju se Word stilovi i tema dokumenta", "the document's Word styles and theme are kept")
                : L.T("pišu se Writepadovi stilovi", "pišu se Writepadovi stilovi", "Writepad's styles are written")) + sep + sep);

            report.Append(L.T("Naslovi: ", "Naslovi: ", "Headings: ") + meta.headings.Count + sep);
            foreach (var group in meta.headings.GroupBy(h => h.level).OrderBy(g => g.Key))
                report.Append("  " + L.T("Naslov ", "Naslov ", "Heading ") + group.Key + ": " + group.Count() + sep);
            // Spans are grouped by style id; a known style shows its display name and an unknown
            // one shows the raw id.
            List<string> other = meta.wordStyles.GroupBy(x => x.styleId).Select(g => { WordStyleInfo st = word.Style(g.Key); return "  " + (st == null ? g.Key : st.DisplayName) + ": " + g.Count(); }).ToList();
            if (other.Count > 0)
            {
                report.Append(L.T("Odlomci u drugim stilovima:", "Pasusi u drugim stilovima:", "Paragraphs in other styles:") + sep);
                foreach (string line in other) report.Append(line + sep);
            }
            report.Append(L.T("Tablice: ", "Tabele: ", "Tables: ") + meta.tables.Count + sep +
                L.T("Komentari: ", "Komentari: ", "Comments: ") + meta.comments.Count + sep +
                L.T("Promjene: ", "Promene: ", "Revisions: ") + meta.revisions.Count + sep + sep);

            report.Append(L.T("Fontovi u tekstu (broj znakova):", "Fontovi u tekstu (broj karaktera):", "Fonts in the text (characters):") + sep);
            Dictionary<string, int> fonts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Font runs are counted on a detached, frozen copy, so the editor's own selection is
            // never moved while the text is walked.
            using (RichTextBox copy = RichEditText.DetachedCopy(editor))
            using (new RichEditText.Frozen(copy))
            {
                int length = copy.TextLength;
                for (int i = 0; i < length; )
                {
                    RichEditText.Format format;
                    // Math.Max makes sure each step covers at least one character, so the loop
                    // cannot stall on a run end that does not move forward.
                    int end = Math.Max(i + 1, RichEditText.RunEnd(copy, i, length, out format));
                    // The key holds only face and size and ignores case. Example: characters 0–40
                    // in Arial 12 and 40–50 in bold Arial 12 both count toward "Arial 12", giving
                    // 50.
                    string key = format.Face + " " + format.Size.ToString("0.#", CultureInfo.CurrentCulture);
                    int count;
                    if (!fonts.TryGetValue(key, out count)) count = 0;
                    fonts[key] = count + (end - i);
                    i = end;
                }
            }
            // The most-used font and size come first.
            foreach (var f in fonts.OrderByDescending(x => x.Value))
                report.Append("  " + f.Key + ": " + f.Value + sep);

            report.Append(sep + L.T("Stilovi odlomaka u dokumentu: ", "Stilovi pasusa u dokumentu: ", "Paragraph styles in the document: ") + word.styles.Count + sep);
            foreach (WordStyleInfo style in word.styles)
                report.Append("  " + WordStyleDescription(style) + sep);
            return report.ToString();
        }

        /// <summary>
        /// Each paragraph of help text is HTML-encoded before it goes into the markup. The last
        /// argument of HelpEntry is the shortcut shown for the entry, or null.
        /// </summary>
        private static void AppendWordHelp(StringBuilder html)
        {
            HelpHeading(html, L.T("Izbornik Word", "Meni Word", "Word menu"));
            html.Append("<p>").Append(WebUtility.HtmlEncode(L.T("Izbornik Word vidljiv je samo dok je otvoren Word dokument (.docx). Writepad pri otvaranju čita stilove dokumenta: zadani font, fontove i veličine stilova odlomaka i fontove teme (npr. Aptos ili Calibri). Naslovi se prepoznaju po Wordovim stilovima naslova u svakom jeziku Worda (npr. Naslov 1) i po razini strukture. Pri spremanju se stilovi i tema dokumenta zapisuju natrag.", "Meni Word je vidljiv samo dok je otvoren Word dokument (.docx). Writepad pri otvaranju čita stilove dokumenta: podrazumevani font, fontove i veličine stilova pasusa i fontove teme (npr. Aptos ili Calibri). Naslovi se prepoznaju po Wordovim stilovima naslova na svakom jeziku Worda (npr. Naslov 1) i po nivou strukture. Pri čuvanju se stilovi i tema dokumenta zapisuju nazad.", "The Word menu is shown only while a Word document (.docx) is open. When opening, Writepad reads the document's styles: the default font, the fonts and sizes of paragraph styles and the theme fonts (for example Aptos or Calibri). Headings are recognized by Word's heading styles in any language of Word and by the outline level. When saving, the document's styles and theme are written back."))).Append("</p>");
            HelpEntry(html, L.T("Stilovi i naslovi > Primijeni stil", "Stilovi i naslovi > Primeni stil", "Styles and headings > Apply style"), L.T("Popis stilova odlomaka dokumenta s fontom i veličinom; Enter primjenjuje stil na odlomak kursora ili označene odlomke. Podebljano, ukošeno i podcrtano unutar teksta ostaju.", "Spisak stilova pasusa dokumenta sa fontom i veličinom; Enter primenjuje stil na pasus kursora ili označene pasuse. Podebljano, iskošeno i podvučeno unutar teksta ostaju.", "A list of the document's paragraph styles with font and size; Enter applies the style to the caret's paragraph or the selected paragraphs. Bold, italic and underline within the text stay."), null);
            HelpEntry(html, L.T("Stilovi i naslovi > Normalno, Naslov 1 – 6", "Stilovi i naslovi > Normalno, Naslov 1 – 6", "Styles and headings > Normal, Heading 1 – 6"), L.T("Primjenjuje stil dokumenta za običan tekst ili za tu razinu naslova.", "Primenjuje stil dokumenta za običan tekst ili za taj nivo naslova.", "Applies the document's style for body text or for that heading level."), "Ctrl+7, Ctrl+1 – Ctrl+6");
            HelpEntry(html, L.T("Stilovi i naslovi > Pročitaj stil na kursoru", "Stilovi i naslovi > Pročitaj stil na kursoru", "Styles and headings > Read style at cursor"), L.T("Izgovara stil odlomka, njegov font i razinu naslova.", "Izgovara stil pasusa, njegov font i nivo naslova.", "Says the paragraph's style, its font and heading level."), null);
            HelpEntry(html, L.T("Font i veličina > Pročitaj oblikovanje na kursoru", "Font i veličina > Pročitaj oblikovanje na kursoru", "Font and size > Read formatting at cursor"), L.T("Ista naredba kao Shift+F3: font, veličina, podebljano, ukošeno, podcrtano, naslov, komentar i promjena na kursoru, na brajičnom retku npr. msg arial 12 b h1.", "Ista naredba kao Shift+F3: font, veličina, podebljano, iskošeno, podvučeno, naslov, komentar i promena na kursoru, na brajevom redu npr. msg arial 12 b h1.", "The same command as Shift+F3: font, size, bold, italic, underline, heading, comment and revision at the caret; on the braille display for example msg arial 12 b h1."), "Shift+F3");
            HelpEntry(html, L.T("Font i veličina > Vrati font stila odlomka", "Font i veličina > Vrati font stila pasusa", "Font and size > Reset to the paragraph style's font"), L.T("Tekst odlomka ponovno dobiva font i veličinu svojeg stila.", "Tekst pasusa ponovo dobija font i veličinu svog stila.", "The paragraph's text gets its style's font and size again."), null);
            HelpEntry(html, L.T("Podaci o Word dokumentu", "Podaci o Word dokumentu", "Word document information"), L.T("Zadani stil i font, broj naslova po razinama, odlomci u drugim stilovima, tablice, komentari, fontovi u tekstu i svi stilovi odlomaka dokumenta.", "Podrazumevani stil i font, broj naslova po nivoima, pasusi u drugim stilovima, tabele, komentari, fontovi u tekstu i svi stilovi pasusa dokumenta.", "The default style and font, headings per level, paragraphs in other styles, tables, comments, the fonts in the text and all paragraph styles of the document."), null);
            HelpEntry(html, L.T("Zadrži Word stilove pri spremanju", "Zadrži Word stilove pri čuvanju", "Keep Word styles when saving"), L.T("Uključeno: dokument se sprema sa svojim stilovima i temom. Isključeno: zapisuju se Writepadovi stilovi (Arial).", "Uključeno: dokument se čuva sa svojim stilovima i temom. Isključeno: zapisuju se Writepadovi stilovi (Arial).", "On: the document is saved with its own styles and theme. Off: Writepad's styles (Arial) are written."), null);
        }

        /// <summary>
        /// Counts as on when no Word info has been loaded yet, the same default as the menu check
        /// mark.
        /// </summary>
        private bool KeepsWordStyles { get { return meta.word == null || meta.word.keepStyles; } }

        private void ShowWordDocumentInfo()
        {
            if (!IsWordDocument) return;
            // A wait cursor is shown while the report is built, because the report walks every
            // formatting run in the text.
            Cursor.Current = Cursors.WaitCursor;
            string report = BuildWordDocumentInfo();
            Cursor.Current = Cursors.Default;
            AccessibleDialog.Alert(this, L.T("Podaci o Word dokumentu", "Podaci o Word dokumentu", "Word document information"), report);
            FocusWritingArea();
        }
        internal bool IsTranscript { get { return transcriptMode; } }
    }
}
