/*
 * Gathers bold, italic and underlined runs, comments and revisions into one position-sorted list
 * for a navigation dialog. It also builds accessibility toggles that save settings on every
 * change, and drives the page-number, header/footer and line-spacing menus. Every change to page
 * furniture goes through PageFurnitureChanged, which marks the document modified and refreshes
 * page state; the result is then spoken, and any braille string is handed to the editor through
 * CaretReading first. Page-entry announcements are not spoken at once: NotePageChange stores them
 * in pending fields, and CaretPreamble or FlushPageMarker later consumes and clears them along
 * with any pending table marker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.XPath;

namespace WriterApp {
    internal sealed partial class WriterForm : AccessibleForm {
        /// <summary>
        /// Builds one style per character, masked to bold, italic and underline, from either the
        /// markdown model or the rich-text probe. If the probe fails, every slot stays Regular (the
        /// array's zero value), so no formatting entries appear and only comments and revisions are
        /// listed.
        /// </summary>
        internal List<MarkedTextEntry> CollectMarkedText() {
            List<MarkedTextEntry> entries = new List<MarkedTextEntry>();
            string text = editor.Text;
            int n = text.Length;
            if (n > 0) {
                FontStyle[] styles = new FontStyle[n];
                // Masking drops every other style bit, so a run is split only when one of these
                // three attributes changes.
                if (meta.markdown) {
                    MarkdownDocument doc = Markdown();
                    for (int i = 0; i < n; i++)
                        styles[i] = doc.StyleAt(i) & AnnouncedStyles;
                } else {
                    FontStyle[] styles2; string[] fonts1; float[] sizes1;
                    if (RichTextFormatProbe.TryReadRange(editor, 0, n, out styles2, out fonts1, out sizes1))
                        for (int i = 0; i < n; i++)
                            styles[i] = styles2[i] & AnnouncedStyles;
                }

                // Scans the text for maximal runs of one non-regular style. Line breaks and
                // headings are skipped at the start of a run and also end it.
                int p = 0;
                while (p < n) {
                    FontStyle wanted = styles[p];
                    if (wanted == FontStyle.Regular || text[p] == '\n' || text[p] == '\r' || InHeading(p)) { p++; continue; }
                    // Example: in "Hi bold\nx" with characters 3 to 6 bold, p starts at 3 and q
                    // stops at 7 on the '\n', so the span is "bold". Because character p already
                    // passes every test, q always ends past p.
                    int q = p;
                    while (q < n && styles[q] == wanted && text[q] != '\n' && text[q] != '\r' && !InHeading(q)) q++;
                    string span = ShortSpoken(text.Substring(p, q - p), 300);
                    // Runs whose shortened text comes out empty add no entry, but p still jumps to
                    // q.
                    if (span.Length > 0) {
                        // The entry's position skips leading whitespace, so choosing it places the
                        // caret on the run's first visible character.
                        int start = p;
                        while (start < q && char.IsWhiteSpace(text[start])) start++;
                        // Order 2 puts formatting after any revision or comment that starts at the
                        // same position.
                        entries.Add(new MarkedTextEntry { start = start, order = 2, line = BrailleMessage(BrailleStyleCodes(FontStyle.Regular, wanted)) + ": " + span + " (" + StyleName(wanted) + ", " + PlaceOf(start) + ")" });
                    }
                    p = q;
                }
            }
            // A null replies list counts as zero replies. The reply count appears in the line only
            // when it is above zero.
            foreach (NoteInfo c in meta.comments.OrderBy(note => note.start)) {
                int replies = c.replies == null ? 0 : c.replies.Count;
                entries.Add(new MarkedTextEntry { start = c.start, order = 1, line = "msg cmn: " + ShortSpoken(CommentedText(c), 300) + " (" + L.T("komentar: ", "komentar: ", "comment: ") + ShortSpoken(c.text, 300) + (replies > 0 ? L.T(", odgovora: ", ", odgovora: ", ", replies: ") + replies : "") + ", " + PlaceOf(c.start) + ")" });
            }
            // Revisions get order 0, so they come first among entries that share a start position.
            foreach (RevisionInfo r in OrderedRevisions())
                entries.Add(new MarkedTextEntry { start = r.start, order = 0, line = "msg rev: " + DescribeRevisionPlace(r, false) });
            // LINQ OrderBy is a stable sort, so entries with equal start and order keep the order
            // in which they were added.
            return entries.OrderBy(e => e.start).ThenBy(e => e.order).ToList();
        }
        /// <summary>
        /// The dialog is disposed before its choice is used. The stored start is clamped to
        /// TextLength so the selection never goes past the end of the text. Focus returns to the
        /// writing area whether or not an entry was chosen.
        /// </summary>
        private void ShowMarkedTextWindow() {
            if (!Visible || IsDisposed) return;
            MarkedTextEntry chosen;
            using (MarkedTextForm dialog = new MarkedTextForm(CollectMarkedText())) {
                dialog.ShowDialog(this);
                chosen = dialog.Chosen;
            }
            if (chosen != null) {
                editor.Select(Math.Min(chosen.start, editor.TextLength), 0);
                editor.ScrollToCaret();
            }
            FocusWritingArea();
        }
        /// <summary>
        /// Each option wraps its writer so that settings are saved right after the value changes. A
        /// failed save is swallowed, so the new value still holds in memory. The "&amp;"
        /// accelerator markers are stripped from display names.
        /// </summary>
        internal List<AccessibilityOption> AccessibilityOptions() {
            List<AccessibilityOption> options = new List<AccessibilityOption>();
            Action<string, Func<bool>, Action<bool>> add = delegate(string name, Func<bool> read, Action<bool> write) {
                options.Add(new AccessibilityOption {
                    name = name.Replace("&", ""),
                    read = read,
                    write = delegate(bool value) { write(value); try { settings.Save(); } catch { } }
                });
            };
            // Resets the last-announced comment, footnote and revision to -1 and the last font
            // description to null. The next caret reading then treats the current state as new
            // instead of unchanged. The bool argument is ignored.
            Action<bool> announcementChanged = delegate(bool value) { lastCommentAnnouncement = lastFootnoteAnnouncement = lastRevisionAnnouncement = -1; lastFontDescription = null; };
            // Dark mode repaints the writing area, every open form and the revision highlights,
            // because all three use theme colours.
            add(L.T("Tamni način", "Tamni režim", "Dark mode"), () => settings.darkMode, delegate(bool value) { settings.darkMode = value; ApplyWritepadTheme(); AccessibilityVisuals.ApplyOpenForms(); RefreshRevisionHighlights(); });
            add(L.T("Prikaz za disleksiju", "Prikaz za disleksiju", "Dyslexia-friendly display"), () => settings.dyslexiaMode, delegate(bool value) { settings.dyslexiaMode = value; ApplyWritepadTheme(); AccessibilityVisuals.ApplyOpenForms(); });
            add(L.T("Najavi novi redak", "Najavi novi red", "Announce new line"), () => settings.announceNewLine, delegate(bool value) { settings.announceNewLine = value; });
            add(L.T("&Uključi zvuk pisaćeg stroja", "&Uključi zvuk pisaće mašine", "Enable &typewriter sound"), () => settings.typewriterSoundEnabled, delegate(bool value) { settings.SetTypewriterSound(value); });
            add(L.T("Uključi zvuk &brajičnog stroja", "Uključi zvuk &Brajeve mašine", "Enable &braille writer sound"), () => settings.brailleSoundEnabled, delegate(bool value) { settings.SetBrailleSound(value); });
            add(L.T("Najavi komentare", "Najavi komentare", "Announce comments"), () => settings.announceComments, delegate(bool value) { settings.announceComments = value; announcementChanged(value); });
            add(L.T("Najavi revizije", "Najavi revizije", "Announce revisions"), () => settings.announceRevisions, delegate(bool value) { settings.announceRevisions = value; announcementChanged(value); });
            add(L.T("Najavi bold, italic i underline", "Najavi bold, italic i underline", "Announce bold, italic and underline"), () => settings.formattingSignals, delegate(bool value) { settings.formattingSignals = value; announcementChanged(value); });
            add(L.T("Najavi oblikovanje zvučnim signalima", "Najavi oblikovanje zvučnim signalima", "Announce formatting with tones"), () => settings.formattingSounds, delegate(bool value) { settings.formattingSounds = value; announcementChanged(value); });
            add(L.T("Najavi promjenu fonta i veličine", "Najavi promenu fonta i veličine", "Announce font and size changes"), () => settings.announceFontChanges, delegate(bool value) { settings.announceFontChanges = value; announcementChanged(value); });
            add(L.T("Najavi naslove", "Najavi naslove", "Announce headings"), () => settings.announceHeadings, delegate(bool value) { settings.announceHeadings = value; announcementChanged(value); });
            // Clearing lastLineSpacingKey makes the next CaretPreamble only record the current
            // spacing as a baseline, so turning the option on does not announce a change at once.
            add(L.T("Najavi prored", "Najavi prored", "Announce line spacing"), () => settings.announceLineSpacing, delegate(bool value) { settings.announceLineSpacing = value; lastLineSpacingKey = null; announcementChanged(value); });
            add(L.T("Najavi zaglavlje, podnožje i broj stranice", "Najavi zaglavlje, podnožje i broj stranice", "Announce header, footer and page number"), () => settings.announcePageFurniture, delegate(bool value) { settings.announcePageFurniture = value; announcementChanged(value); });
            return options;
        }
        /// <summary>
        /// Menu check marks are synced after the dialog closes because its toggles may have changed
        /// the same settings the menu shows.
        /// </summary>
        private void ShowAccessibilityWindow() {
            if (!Visible || IsDisposed) return;
            using (AccessibilityOptionsForm dialog = new AccessibilityOptionsForm(AccessibilityOptions())) dialog.ShowDialog(this);
            SyncAccessibilityMenuChecks();
            FocusWritingArea();
        }
        private void SyncAccessibilityMenuChecks() {
            UpdateAccessibilityMenuChecks();
            RefreshTrackingMenu();
            if (announceNewLineItem != null) announceNewLineItem.Checked = settings.announceNewLine;
            if (typewriterSoundItem != null) typewriterSoundItem.Checked = settings.typewriterSoundEnabled;
            if (brailleSoundItem != null) brailleSoundItem.Checked = settings.brailleSoundEnabled;
        }

        /// <summary>
        /// Slot 0 maps to left, 2 to right, and any other value to centre.
        /// </summary>
        private static string HorizontalSpoken(int slot) {
            return L.T(slot == 0 ? "lijevo" : slot == 2 ? "desno" : "sredina",
                slot == 0 ? "levo" : slot == 2 ? "desno" : "sredina",
                slot == 0 ? "left" : slot == 2 ? "right" : "centre");
        }
        private static string HorizontalBraille(int slot) { return slot == 0 ? "left" : slot == 2 ? "right" : "center"; }
        /// <summary>
        /// Example: ("Page 2 of 5.", "Table") gives "Page 2 of 5. Table". A null or empty first
        /// part returns the second part, and two nulls give "".
        /// </summary>
        private static string JoinSpoken(string first, string second) { return string.IsNullOrEmpty(first) ? second ?? "" : string.IsNullOrEmpty(second) ? first : first + " " + second; }
        /// <summary>
        /// CaretReading is set before speaking so the braille text goes along with this
        /// announcement. It holds three tab-separated fields, with tabs removed from the text so
        /// the fields stay aligned. An empty braille string clears it.
        /// </summary>
        private void AnnounceWithBraille(string spoken, string braille) {
            editor.CaretReading = string.IsNullOrEmpty(braille) ? "" : "braille\t" + NoTabs(spoken) + "\t" + NoTabs(braille);
            AnnounceFromEditor(spoken);
        }
        /// <summary>
        /// Creates six position items: indexes 0 to 2 go under Top and 3 to 5 under Bottom, and the
        /// horizontal value is HorizontalPositions[i % 3]. For example, i = 4 gives bottom with
        /// HorizontalPositions[1]. Each item is stored in pageNumberPositionItems so
        /// RefreshPageToolsMenu can tick it later.
        /// </summary>
        private ToolStripMenuItem BuildPageNumberMenu() {
            ToolStripMenuItem menu = MenuItem(L.T("&Brojevi stranica", "&Brojevi stranica", "Page &numbers"));
            ToolStripMenuItem top = MenuItem(L.T("&Vrh stranice", "&Vrh stranice", "&Top of page"));
            ToolStripMenuItem bottom = MenuItem(L.T("&Dno stranice", "&Dno stranice", "&Bottom of page"));
            pageNumberPositionItems = new ToolStripMenuItem[6];
            string[] labels = {
                L.T("&Lijevo", "&Levo", "&Left"),
                L.T("&Sredina", "&Sredina", "&Center"),
                L.T("&Desno", "&Desno", "&Right")
            };
            for (int i = 0; i < 6; i++) {
                // vertical and horizontal are declared inside the loop, so each click delegate
                // captures its own pair and not the last iteration's values.
                string vertical = i < 3 ? "top" : "bottom";
                string horizontal = HorizontalPositions[i % 3];
                ToolStripMenuItem item = Item(labels[i % 3], delegate {
                    SetPageNumberPosition(vertical, horizontal);
                });
                pageNumberPositionItems[i] = item;
                (i < 3 ? top : bottom).DropDownItems.Add(item);
            }
            MarkSubmenu(top); MarkSubmenu(bottom);
            menu.DropDownItems.AddRange(new ToolStripItem[] {
                top, bottom, new ToolStripSeparator(),
                Item(L.T("&Oblik brojeva stranica...", "&Oblik brojeva stranica...", "&Format page numbers..."), delegate { ConfigurePageNumbers(); }),
                Item(L.T("&Ukloni brojeve stranica", "&Ukloni brojeve stranica", "Re&move page numbers"), delegate { RemovePageNumbers(); }),
                new ToolStripSeparator(),
                Item(L.T("&Pročitaj broj stranice", "&Pročitaj broj stranice", "R&ead page number"), delegate { ReadPageNumber(); })
            });
            MarkSubmenu(menu);
            return menu;
        }
        private void RefreshPageToolsMenu() {
            // Returns early if the menu has not been built or no page-number settings exist yet.
            if (pageNumberPositionItems == null || meta == null || meta.pageNumbers == null) return;
            for (int i = 0; i < pageNumberPositionItems.Length; i++) {
                ToolStripMenuItem item = pageNumberPositionItems[i];
                // At most one item is checked: the one whose stored vertical and horizontal match.
                // None are checked while numbering is disabled.
                item.Checked = meta.pageNumbers.enabled && meta.pageNumbers.vertical == (i < 3 ? "top" : "bottom") &&
                    meta.pageNumbers.horizontal == HorizontalPositions[i % 3];
            }
        }
        /// <summary>
        /// Maps the caret's character offset to a page through pageMap. The map is only as current
        /// as its last refresh.
        /// </summary>
        private int CaretPage { get { return pageMap.PageAt(editor.SelectionStart); } }
        /// <summary>
        /// Returns null when DocumentFeatureTools.PageNumber gives null for this page; callers read
        /// that as an unnumbered page. Only the horizontal side goes into the marker, because
        /// callers add top or bottom themselves. Braille example: "pg " + number + ", left".
        /// </summary>
        private string PageNumberMarker(int page, out string braille) {
            braille = null;
            string formatted = DocumentFeatureTools.PageNumber(meta.pageNumbers, page);
            if (formatted == null) return null;
            int slot = PageFurniture.Slot(meta.pageNumbers.horizontal);
            braille = "pg " + formatted + ", " + HorizontalBraille(slot);
            return L.T("Broj stranice ", "Broj stranice ", "Page number ") + formatted + ", " + HorizontalSpoken(slot);
        }
        private void SetPageNumberPosition(string vertical, string horizontal) {
            NormalizeNoteData();
            PageNumberSettings numbers = meta.pageNumbers;
            // Start page, start number and stop are reset only when numbering was off. Moving the
            // position of numbering that is already on keeps its custom values.
            if (!numbers.enabled) { numbers.startPage = 1; numbers.startNumber = 1; numbers.stopEnabled = false; }
            numbers.enabled = true;
            numbers.vertical = vertical; numbers.horizontal = horizontal;
            // Page state is refreshed before the marker is built, so the announced number reflects
            // the new settings.
            PageFurnitureChanged();
            string braille;
            string marker = PageNumberMarker(CaretPage, out braille);
            string spoken = (vertical == "top" ? L.T("Brojevi stranica su na vrhu stranice.", "Brojevi stranica su na vrhu stranice.", "Page numbers are at the top of the page.") :
                L.T("Brojevi stranica su na dnu stranice.", "Brojevi stranica su na dnu stranice.", "Page numbers are at the bottom of the page.")) + " " +
                (marker == null ? L.T("Ova stranica nije numerirana.", "Ova stranica nije numerisana.", "This page is not numbered.") : marker + ".");
            AnnounceWithBraille(spoken, braille);
        }
        private void ConfigurePageNumbers() {
            NormalizeNoteData();
            // If the dialog returns false, nothing is marked modified and focus simply returns to
            // the writing area.
            if (!PageNumberDialog.Show(this, meta)) { FocusWritingArea(); return; }
            PageFurnitureChanged();
            string braille = null;
            // A marker is built only while numbering is enabled; otherwise braille stays null and
            // only the disabled message is spoken.
            string marker = meta.pageNumbers.enabled ? PageNumberMarker(CaretPage, out braille) : null;
            AnnounceWithBraille(meta.pageNumbers.enabled ? L.T("Numeriranje stranica je uključeno.", "Numerisanje stranica je uključeno.", "Page numbering is enabled.") +
                (marker == null ? "" : " " + marker + ".") : L.T("Numeriranje stranica je isključeno.", "Numerisanje stranica je isključeno.", "Page numbering is disabled."), braille);
        }
        /// <summary>
        /// Only the enabled flag is cleared; position and start values stay stored. The document is
        /// marked modified only if numbering was actually on.
        /// </summary>
        private void RemovePageNumbers() {
            NormalizeNoteData();
            bool had = meta.pageNumbers.enabled;
            meta.pageNumbers.enabled = false;
            if (had) PageFurnitureChanged(); else FocusWritingArea();
            AnnounceFromEditor(had ? L.T("Brojevi stranica su uklonjeni.", "Brojevi stranica su uklonjeni.", "Page numbers were removed.") :
                L.T("Dokument nema brojeve stranica.", "Dokument nema brojeve stranica.", "The document has no page numbers."));
        }
        private void ReadPageNumber() {
            // The page map is refreshed first, so both the caret page and the total page count are
            // current. Example prefix: "Page 3 of 10. ".
            RefreshPageMap();
            int page = CaretPage;
            string braille;
            string marker = PageNumberMarker(page, out braille);
            string prefix = L.T("Stranica ", "Stranica ", "Page ") + page + L.T(" od ", " od ", " of ") + pageMap.Count + ". ";
            FocusWritingArea();
            if (marker == null) { AnnounceFromEditor(prefix + L.T("Stranica nije numerirana.", "Stranica nije numerisana.", "The page is not numbered.")); return; }
            AnnounceWithBraille(prefix + marker + ", " + (meta.pageNumbers.vertical == "top" ?
                L.T("na vrhu stranice.", "na vrhu stranice.", "at the top of the page.") : L.T("na dnu stranice.", "na dnu stranice.", "at the bottom of the page.")), braille);
        }
        /// <summary>
        /// Marks the document modified, updates the title, invalidates page layout, re-ticks the
        /// position items and returns focus, in that order. Callers build their announcement after
        /// this.
        /// </summary>
        private void PageFurnitureChanged() { modified = true; UpdateTitle(); InvalidateDocumentPages(); RefreshPageToolsMenu(); FocusWritingArea(); }
        private ToolStripMenuItem BuildHeaderFooterMenu(bool header) {
            ToolStripMenuItem menu = MenuItem(header ? L.T("&Zaglavlje", "&Zaglavlje", "&Header") : L.T("&Podnožje", "&Podnožje", "&Footer"));
            menu.DropDownItems.Add(Item(header ? L.T("&Umetni ili uredi zaglavlje...", "&Umetni ili uredi zaglavlje...", "&Insert or edit header...") :
                L.T("&Umetni ili uredi podnožje...", "&Umetni ili uredi podnožje...", "&Insert or edit footer..."), delegate { EditHeaderFooter(header); }));
            menu.DropDownItems.Add(Item(header ? L.T("U&kloni zaglavlje", "U&kloni zaglavlje", "Re&move header") :
                L.T("U&kloni podnožje", "U&kloni podnožje", "Re&move footer"), delegate { RemoveHeaderFooter(header); }));
            menu.DropDownItems.Add(new ToolStripSeparator());
            // The read item gets a shortcut: Shift+F1 for the header, Shift+F2 for the footer.
            menu.DropDownItems.Add(Item(header ? L.T("&Pročitaj zaglavlje", "&Pročitaj zaglavlje", "&Read header") :
                L.T("&Pročitaj podnožje", "&Pročitaj podnožje", "&Read footer"), delegate { ReadHeaderFooter(header); }, Keys.Shift | (header ? Keys.F1 : Keys.F2)));
            MarkSubmenu(menu);
            return menu;
        }
        /// <summary>
        /// PageFurniture.Texts gives the left, centre and right slot texts for this page; empty
        /// slots are skipped and line breaks become ", ". Example: {"Title", "", "p1"} gives
        /// "Header, left, Title, right, p1" and braille "hd, left, Title, right, p1". Returns null
        /// when all three slots are empty.
        /// </summary>
        private string HeaderFooterMarker(bool header, int page, out string braille) {
            braille = null;
            string[] texts = PageFurniture.Texts(meta, header, page, pageMap.Count);
            List<string> spoken = new List<string>(), marked = new List<string>();
            for (int i = 0; i < 3; i++) if (texts[i].Length > 0) { string oneLine = texts[i].Replace("\n", ", "); spoken.Add(HorizontalSpoken(i) + ", " + oneLine); marked.Add(HorizontalBraille(i) + ", " + oneLine); }
            if (spoken.Count == 0) return null;
            braille = (header ? "hd, " : "ft, ") + string.Join(", ", marked);
            return (header ? L.T("Zaglavlje, ", "Zaglavlje, ", "Header, ") : L.T("Podnožje, ", "Podnožje, ", "Footer, ")) + string.Join(", ", spoken);
        }
        private void EditHeaderFooter(bool header) {
            NormalizeNoteData();
            // Cancelling the dialog leaves the document unmodified.
            if (!HeaderFooterDialog.Show(this, meta.headerFooter, header)) { FocusWritingArea(); return; }
            PageFurnitureChanged();
            string braille;
            string marker = HeaderFooterMarker(header, CaretPage, out braille);
            // The header or footer can be set yet still be empty on the caret's page, and then the
            // empty message is spoken without braille.
            if (marker == null) { AnnounceFromEditor(header ? L.T("Zaglavlje ove stranice je prazno.", "Zaglavlje ove stranice je prazno.", "The header of this page is empty.") : L.T("Podnožje ove stranice je prazno.", "Podnožje ove stranice je prazno.", "The footer of this page is empty.")); return; }
            AnnounceWithBraille((header ? L.T("Zaglavlje je umetnuto. ", "Zaglavlje je umetnuto. ", "The header was inserted. ") :
                L.T("Podnožje je umetnuto. ", "Podnožje je umetnuto. ", "The footer was inserted. ")) + marker + ".", braille);
        }
        private void RemoveHeaderFooter(bool header) {
            NormalizeNoteData();
            HeaderFooterSettings furniture = meta.headerFooter;
            // Whether anything existed is read before clearing, so the right message is chosen and
            // the document is marked modified only when something was removed.
            bool had = furniture.Has(header);
            // The default, first-page and even-page variants are all replaced, so no variant
            // survives a removal.
            if (header) { furniture.header = new HeaderFooterText(); furniture.firstHeader = new HeaderFooterText(); furniture.evenHeader = new HeaderFooterText(); }
            else { furniture.footer = new HeaderFooterText(); furniture.firstFooter = new HeaderFooterText(); furniture.evenFooter = new HeaderFooterText(); }
            if (had) PageFurnitureChanged(); else FocusWritingArea();
            AnnounceFromEditor(had ? (header ? L.T("Zaglavlje je uklonjeno.", "Zaglavlje je uklonjeno.", "The header was removed.") : L.T("Podnožje je uklonjeno.", "Podnožje je uklonjeno.", "The footer was removed.")) :
                (header ? L.T("Dokument nema zaglavlje.", "Dokument nema zaglavlje.", "The document has no header.") : L.T("Dokument nema podnožje.", "Dokument nema podnožje.", "The document has no footer.")));
        }
        private void ReadHeaderFooter(bool header) {
            NormalizeNoteData();
            string braille;
            string marker = HeaderFooterMarker(header, CaretPage, out braille);
            FocusWritingArea();
            // Even when empty, braille gets a short "hd none" or "ft none" so the display matches
            // the speech.
            if (marker == null) { AnnounceWithBraille(header ? L.T("Ova stranica nema zaglavlja.", "Ova stranica nema zaglavlja.", "This page has no header.") : L.T("Ova stranica nema podnožja.", "Ova stranica nema podnožja.", "This page has no footer."), header ? "hd none" : "ft none"); return; }
            AnnounceWithBraille(marker + ".", braille);
        }
        /// <summary>
        /// Returns an empty string, never null, when the option is off, no document is loaded, or
        /// the document has no page furniture at all. Parts go in the order header, page number,
        /// footer, and braille parts are joined with "; ".
        /// </summary>
        private string PageEntryMarker(int page, out string braille) {
            braille = null;
            if (!settings.announcePageFurniture || meta == null || !PageFurniture.HasAny(meta)) return "";
            List<string> parts = new List<string>(), marks = new List<string>();
            string text;
            string mark;
            if ((text = HeaderFooterMarker(true, page, out mark)) != null) { parts.Add(text + "."); marks.Add(mark); }
            // When the page has no number but a header was found or a footer is set, "Page n of
            // m." is put first instead, with no braille mark of its own. Example: page 2 of 5 with
            // only a centred header "X" gives "Page 2 of 5. Header, centre, X.".
            if ((text = PageNumberMarker(page, out mark)) != null) { parts.Add(text + "."); marks.Add(mark); }
            else if (parts.Count > 0 || meta.headerFooter.Has(false)) parts.Insert(0, L.T("Stranica ", "Stranica ", "Page ") + page + L.T(" od ", " od ", " of ") + pageMap.Count + ".");
            if ((text = HeaderFooterMarker(false, page, out mark)) != null) { parts.Add(text + "."); marks.Add(mark); }
            if (parts.Count == 0) return "";
            braille = string.Join("; ", marks);
            return string.Join(" ", parts);
        }
        /// <summary>
        /// Nothing is queued while typingEditPending is set. UpdatePageStatus receives true when
        /// nothing is pending and false when an announcement is stored for a later caret reading.
        /// </summary>
        private void NotePageChange(int page) {
            string braille = null;
            string announcement = typingEditPending ? "" : PageEntryMarker(page, out braille);
            if (announcement.Length == 0) {
                pendingPageMarker = pendingPageBraille = null;
                UpdatePageStatus(true);
                return;
            }
            UpdatePageStatus(false);
            pendingPageMarker = announcement;
            pendingPageBraille = braille;
        }
        /// <summary>
        /// All four pending fields are cleared before speaking, so each queued marker is spoken at
        /// most once, even if speaking leads to another reading.
        /// </summary>
        private void FlushPageMarker() {
            string spoken = JoinSpoken(pendingPageMarker, pendingTableMarker);
            string braille = JoinSpoken(pendingPageBraille, pendingTableBraille);
            pendingPageMarker = pendingPageBraille = pendingTableMarker = pendingTableBraille = null;
            if (spoken.Length > 0) AnnounceWithBraille(spoken, braille);
        }
        /// <summary>
        /// Builds the spoken and braille text to put before a caret reading. A pending page marker
        /// is used and cleared only when speak is true; otherwise it waits for a later reading.
        /// </summary>
        private string CaretPreamble(int position, bool speak, out string braille) {
            var parts = new List<string>();
            var marks = new List<string>();
            braille = "";
            if (speak && pendingPageMarker != null) {
                parts.Add(pendingPageMarker); if (!string.IsNullOrEmpty(pendingPageBraille)) marks.Add(pendingPageBraille);
                pendingPageMarker = pendingPageBraille = null;
            }
            if (speak && pendingTableMarker != null) {
                // A null table braille part counts as empty in string.Join.
                parts.Add(pendingTableMarker); marks.Add(pendingTableBraille);
            }
            // The table marker is dropped even when speak is false, so it never carries over to a
            // later reading.
            pendingTableMarker = pendingTableBraille = null;
            LineSpacingInfo spacing;
            // Line spacing is checked only for rich text and only when the paragraph probe
            // succeeds.
            if (settings.announceLineSpacing && !meta.markdown && ParagraphProbe.TryRead(editor, position, out spacing)) {
                // A change is spoken only against a known previous key, so the first reading after
                // a reset just sets the baseline.
                if (speak && lastLineSpacingKey != null && spacing.Key != lastLineSpacingKey) {
                    parts.Add(spacing.Spoken + ".");
                    marks.Add("msg " + spacing.Braille);
                }
                // The key is updated even when nothing is spoken, so silent caret moves do not
                // cause a spacing announcement later.
                lastLineSpacingKey = spacing.Key;
            }
            braille = string.Join(" ", marks);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// One item is made per entry in LineSpacingChoices, labelled with the format "0.0#": 1
        /// shows as "1.0", 1.15 as "1.15" and 2.5 as "2.5". Each item captures its own value
        /// because value is declared inside the loop.
        /// </summary>
        private ToolStripMenuItem BuildLineSpacingMenu() {
            ToolStripMenuItem menu = MenuItem(L.T("Prore&d", "Prore&d", "&Line spacing"));
            lineSpacingItems = new ToolStripMenuItem[LineSpacingChoices.Length];
            for (int i = 0; i < LineSpacingChoices.Length; i++) {
                float value = LineSpacingChoices[i];
                lineSpacingItems[i] = Item(value.ToString("0.0#", L.Culture), delegate { SetLineSpacing(new LineSpacingInfo { Rule = 5, Value = value, Before = -1f, After = -1f }); });
                menu.DropDownItems.Add(lineSpacingItems[i]);
            }
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add(Item(L.T("&Mogućnosti proreda...", "&Mogućnosti proreda...", "Line spacing &options..."), delegate { LineSpacingOptions(); }));
            menu.DropDownItems.Add(new ToolStripSeparator());
            spaceBeforeItem = Item(L.T("Dodaj razmak &prije odlomka", "Dodaj razmak &pre pasusa", "Add space &before paragraph"), delegate { ToggleParagraphSpace(true); });
            spaceAfterItem = Item(L.T("Dodaj razmak &nakon odlomka", "Dodaj razmak &posle pasusa", "Add space &after paragraph"), delegate { ToggleParagraphSpace(false); });
            menu.DropDownItems.Add(spaceBeforeItem);
            menu.DropDownItems.Add(spaceAfterItem);
            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add(Item(L.T("Pro&čitaj prored", "Pro&čitaj prored", "&Read line spacing"), delegate { ReadLineSpacing(); }));
            // Items are refreshed each time the menu opens, so their state follows the paragraph
            // the caret is in at that moment.
            menu.DropDownOpening += delegate { RefreshLineSpacingMenu(); };
            MarkSubmenu(menu);
            return menu;
        }
    }
}
