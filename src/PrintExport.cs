/*
 * Collects user choices through modal dialogs and turns document settings into page offsets,
 * page-number text, chapter labels and RTF tables. PageNumberDialog writes a new
 * PageNumberSettings into DocumentMeta only when OK is pressed; DocumentFeatureTools.PageNumber
 * later reads those settings to decide whether a physical page gets a number and how it is
 * written. PageMap lays the editor text out page by page to record where each page starts, so a
 * caret offset maps to a page and back. The other dialogs return a value and do not touch the
 * document.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Web.WebView2.WinForms;

namespace WriterApp {
    internal static class PageNumberDialog {
        /// <summary>
        /// Returns true only on OK. It then replaces meta.pageNumbers with a new object, so a
        /// cancel leaves the existing settings untouched.
        /// </summary>
        public static bool Show(IWin32Window owner, DocumentMeta meta) {
            // When the document has no settings, defaults fill the controls. The settings object
            // is only read here and never modified.
            PageNumberSettings settings = meta.pageNumbers ?? new PageNumberSettings();
            using (Form dialog = DialogLayout.Form(L.T("Oblik brojeva stranica", "Oblik brojeva stranica", "Format page numbers"), 680, 520)) {
                CheckBox enabled = new CheckBox { Left = 18, Top = 18, Width = 620, Text = L.T("Uključi numeriranje stranica", "Uključi numerisanje stranica", "Enable page numbering"), Checked = settings.enabled, AccessibleName = L.T("Uključi numeriranje stranica", "Uključi numerisanje stranica", "Enable page numbering") };
                string startLabel = L.T("Počni numerirati od stranice:", "Počni numerisati od stranice:", "Start numbering at page:");
                NumericUpDown startPage = Number(18, 88, settings.startPage, startLabel);
                string firstLabel = L.T("Prvi prikazani broj:", "Prvi prikazani broj:", "First displayed number:");
                NumericUpDown startNumber = Number(350, 88, settings.startNumber, firstLabel);
                CheckBox stop = new CheckBox { Left = 18, Top = 145, Width = 620, Text = L.T("Prekini numeriranje na određenoj stranici", "Prekini numerisanje na određenoj stranici", "Stop numbering at a specific page"), Checked = settings.stopEnabled, AccessibleName = L.T("Prekini numeriranje", "Prekini numerisanje", "Stop numbering") };
                string stopLabel = L.T("Posljednja numerirana stranica:", "Poslednja numerisana stranica:", "Last numbered page:");
                // The initial stop page is raised to at least the start page, so the dialog never
                // opens with a stop before the start.
                NumericUpDown stopPage = Number(18, 205, Math.Max(settings.stopPage, settings.startPage), stopLabel);
                stopPage.Enabled = stop.Checked;
                string posLabel = L.T("Položaj na stranici:", "Položaj na stranici:", "Position on page:");
                // Only "top" selects the first item. Any other or missing value shows as bottom.
                ComboBox vertical = Combo(
                    posLabel, 18, 285, 285, new object[] {
                        L.T("Na vrhu stranice", "Na vrhu stranice", "Top of page"), L.T("Na dnu stranice", "Na dnu stranice", "Bottom of page")
                    }, settings.vertical == "top" ? 0 : 1
                );
                string alignLabel = L.T("Poravnanje:", "Poravnanje:", "Alignment:");
                // Unknown or missing alignment values fall back to center (index 1).
                int alignIndex = settings.horizontal == "left" ? 0 : settings.horizontal == "right" ? 2 : 1;
                ComboBox horizontal = Combo(alignLabel, 350, 285, 285, new object[] { L.T("Lijevo", "Levo", "Left"), L.T("Sredina", "Sredina", "Center"), L.T("Desno", "Desno", "Right") }, alignIndex);
                string formatLabel = L.T("Oblik broja:", "Oblik broja:", "Number format:");
                // The order of formats must match the order of the combo items, because the
                // selected index maps straight into this array on save. An unknown stored format
                // gives IndexOf -1, which Math.Max turns into 0 (arabic).
                string[] formats = { "arabic", "roman-upper", "roman-lower", "letter-lower", "letter-upper" };
                ComboBox format = Combo(formatLabel, 18, 365, 285, new object[] { "1, 2, 3", "I, II, III", "i, ii, iii", "a, b, c", "A, B, C" }, Math.Max(0, Array.IndexOf(formats, settings.format)));
                string showLabel = L.T("Prikaz:", "Prikaz:", "Show as:");
                // Same index-to-array pairing as formats. Item i of the combo must describe
                // patterns[i].
                string[] patterns = { "number", "page", "page-of" };
                ComboBox pattern = Combo(showLabel, 350, 365, 285, new object[] { L.T("Samo broj (3)", "Samo broj (3)", "Number only (3)"), L.T("Stranica 3", "Stranica 3", "Page 3"), L.T("Stranica 3 od 10", "Stranica 3 od 10", "Page 3 of 10") }, Math.Max(0, Array.IndexOf(patterns, settings.pattern)));
                CheckBox first = new CheckBox { Left = 18, Top = 415, Width = 620, Text = L.T("Prikaži broj i na prvoj stranici", "Prikaži broj i na prvoj stranici", "Show the number on the first page"), Checked = settings.showOnFirstPage };
                first.AccessibleName = first.Text;
                dialog.Controls.AddRange(new Control[] {
            enabled, DialogLayout.Label(startLabel, 18, 62, 300), startPage, DialogLayout.Label(firstLabel, 350, 62, 285), startNumber, stop,
            DialogLayout.Label(stopLabel, 18, 179, 360), stopPage, DialogLayout.Label(posLabel, 18, 259, 285), vertical, DialogLayout.Label(alignLabel, 350, 259, 285), horizontal,
            DialogLayout.Label(formatLabel, 18, 339, 285), format, DialogLayout.Label(showLabel, 350, 339, 285), pattern, first
        });
                // Greys out every option while numbering is off. The stop page is editable only
                // when numbering and the stop box are both checked.
                Action toggle = () => {
                    bool on = enabled.Checked;
                    startPage.Enabled = startNumber.Enabled = vertical.Enabled = horizontal.Enabled = format.Enabled = pattern.Enabled = first.Enabled = stop.Enabled = on;
                    stopPage.Enabled = on && stop.Checked;
                };
                // Calls toggle once after wiring the handlers, so the initial enabled states match
                // the loaded settings rather than the control defaults.
                enabled.CheckedChanged += delegate { toggle(); }; stop.CheckedChanged += delegate { toggle(); }; toggle();
                Button ok = DialogLayout.Button(L.T("U redu", "U redu", "OK"), 420, 470, DialogResult.OK), cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 540, 470, DialogResult.Cancel);
                dialog.Controls.AddRange(new Control[] { ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                // The stop page is saved as at least the start page, even if the user lowered it
                // below the start. Math.Max on SelectedIndex guards against -1 before indexing
                // formats and patterns.
                meta.pageNumbers = new PageNumberSettings {
                    enabled = enabled.Checked, startPage = (int)startPage.Value, startNumber = (int)startNumber.Value,
                    stopEnabled = stop.Checked, stopPage = Math.Max((int)startPage.Value, (int)stopPage.Value),
                    vertical = vertical.SelectedIndex == 0 ? "top" : "bottom",
                    horizontal = horizontal.SelectedIndex == 0 ? "left" : horizontal.SelectedIndex == 2 ? "right" : "center",
                    format = formats[Math.Max(0, format.SelectedIndex)], pattern = patterns[Math.Max(0, pattern.SelectedIndex)], showOnFirstPage = first.Checked
                };
                return true;
            }
        }
        /// <summary>
        /// Clamps the value into 1..100000 before assigning it, because NumericUpDown throws when
        /// Value is set outside Minimum..Maximum. For example, a stored 0 shows as 1.
        /// </summary>
        private static NumericUpDown Number(int left, int top, int value, string name) { return new NumericUpDown { Left = left, Top = top, Width = 210, Minimum = 1, Maximum = 100000, Value = Math.Max(1, Math.Min(100000, value)), AccessibleName = name }; }
        /// <summary>
        /// The selected index must be valid for items; the callers guarantee this by clamping
        /// IndexOf results to 0.
        /// </summary>
        private static ComboBox Combo(string name, int left, int top, int width, object[] items, int selected) { ComboBox value = new ComboBox { Left = left, Top = top, Width = width, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = name }; value.Items.AddRange(items); value.SelectedIndex = selected; return value; }
    }

    /// <summary>
    /// Levels holds one flag per heading checkbox, in order, so index 0 is heading level 1.
    /// </summary>
    internal sealed class TocResult { public bool[] Levels; public bool IncludePageNumbers; }
    internal static class TocDialog {
        public static TocResult Show(IWin32Window owner) {
            using (Form dialog = DialogLayout.Form(L.T("Dodaj sadržaj", "Dodaj sadržaj", "Add table of contents"), 620, 470)) {
                dialog.Controls.Add(DialogLayout.Label(L.T("Odaberite razine naslova koje će sadržaj uključiti:", "Izaberite nivoe naslova koje će sadržaj uključiti:", "Select heading levels to include:"), 18, 18, 570));
                CheckBox[] levels = new CheckBox[3];
                // With three boxes, col is always 0 and row equals i, giving tops of 55, 97 and
                // 139 in a single column.
                for (int i = 0; i < levels.Length; i++) { int col = i < 3 ? 0 : 1; int row = i < 3 ? i : i - 3; levels[i] = new CheckBox { Left = 18 + col * 285, Top = 55 + row * 42, Width = 250, Text = L.T("Naslov ", "Naslov ", "Heading ") + (i + 1), Checked = true, AccessibleName = L.T("Uključi naslov ", "Uključi naslov ", "Include heading ") + (i + 1) }; dialog.Controls.Add(levels[i]); }
                CheckBox pages = new CheckBox { Left = 18, Top = 280, Width = 550, Text = L.T("Uključi brojeve stranica", "Uključi brojeve stranica", "Include page numbers"), Checked = true, AccessibleName = L.T("Uključi brojeve stranica", "Uključi brojeve stranica", "Include page numbers") }; Button ok = DialogLayout.Button(L.T("U redu", "U redu", "OK"), 350, 330, DialogResult.OK), cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 470, 330, DialogResult.Cancel); dialog.Controls.AddRange(new Control[] { pages, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                // Returns null on cancel, so callers must test for null before reading Levels.
                return dialog.ShowDialog(owner) == DialogResult.OK ? new TocResult { Levels = levels.Select(x => x.Checked).ToArray(), IncludePageNumbers = pages.Checked } : null;
            }
        }
    }

    /// <summary>
    /// ToString returns Text so the ListBox shows the entry's text while keeping the whole entry as
    /// the item.
    /// </summary>
    internal sealed class NavigationEntry { public string Text; public int Position; public override string ToString() { return Text; } }
    internal static class NavigationDialog {
        /// <summary>
        /// Returns the Position of the chosen entry, or -1 when the list is null or empty (after an
        /// alert), cancelled, or has no selection.
        /// </summary>
        public static int Show(IWin32Window owner, string title, IList<NavigationEntry> entries) {
            if (entries == null || entries.Count == 0) { AccessibleDialog.Alert(owner, title, L.T("Nema dostupnih stavki za navigaciju.", "Nema dostupnih stavki za navigaciju.", "There are no navigation items available.")); return -1; }
            using (Form dialog = DialogLayout.Form(title, 720, 530)) {
                Label label = DialogLayout.Label(L.T("Odaberite stavku strelicama i pritisnite Enter.", "Izaberite stavku strelicama i pritisnite Enter.", "Select an item with the arrow keys and press Enter."), 18, 18, 670);
                // The entries themselves are the list items, in the same order, so
                // list.SelectedIndex indexes straight back into entries.
                ListBox list = new ListBox { Left = 18, Top = 48, Width = 670, Height = 370, AccessibleName = title }; list.Items.AddRange(entries.Cast<object>().ToArray()); list.SelectedIndex = 0;
                Button ok = DialogLayout.Button(L.T("Idi", "Idi", "Go"), 458, 435, DialogResult.OK), cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 578, 435, DialogResult.Cancel);
                // A double-click on a selected item closes the dialog as if Go were pressed.
                list.DoubleClick += delegate { if (list.SelectedIndex >= 0) dialog.DialogResult = DialogResult.OK; };
                dialog.Controls.AddRange(new Control[] { label, list, ok, cancel }); dialog.AcceptButton = ok; dialog.CancelButton = cancel; dialog.Shown += delegate { list.Focus(); };
                return dialog.ShowDialog(owner) == DialogResult.OK && list.SelectedIndex >= 0 ? entries[list.SelectedIndex].Position : -1;
            }
        }
    }

    internal static class StatisticsDialog {
        /// <summary>
        /// Returns Export only when the export button was clicked. Close, Escape and the window
        /// close box all return Close.
        /// </summary>
        public static StatisticsAction Show(IWin32Window owner, IEnumerable<string> items) {
            using (Form dialog = DialogLayout.Form(L.T("Statistika pisanja", "Statistika pisanja", "Writing statistics"), 790, 590)) {
                ListBox list = new ListBox { Left = 18, Top = 48, Width = 742, Height = 430, AccessibleName = L.T("Statistika pisanja i zapis aktivnosti", "Statistika pisanja i zapis aktivnosti", "Writing statistics and activity log") };
                // The first item is selected only when one exists, because setting SelectedIndex 0
                // on an empty ListBox throws.
                list.Items.AddRange(items.Cast<object>().ToArray()); if (list.Items.Count > 0) list.SelectedIndex = 0;
                dialog.Controls.Add(DialogLayout.Label(L.T("Čitajte stavke strelicama gore i dolje.", "Čitajte stavke strelicama gore i dole.", "Read items with the Up and Down arrow keys."), 18, 18, 742));
                // DialogResult.None keeps the button from closing the form by itself. The click
                // handler records the action first and then closes with OK.
                Button export = DialogLayout.Button(L.T("Izvezi u TXT", "Izvezi u TXT", "Export to TXT"), 350, 495, DialogResult.None); export.Width = 130;
                Button close = DialogLayout.Button(L.T("Zatvori", "Zatvori", "Close"), 630, 495, DialogResult.Cancel);
                StatisticsAction action = StatisticsAction.Close;
                export.Click += delegate { action = StatisticsAction.Export; dialog.DialogResult = DialogResult.OK; };
                dialog.Controls.AddRange(new Control[] { list, export, close }); dialog.CancelButton = close; dialog.Shown += delegate { list.Focus(); };
                // The ShowDialog result is ignored; the captured action variable is what tells the
                // caller how the dialog ended.
                dialog.ShowDialog(owner);
                return action;
            }
        }
    }
    /// <summary>
    /// Starts holds the character offset at which each page begins, in ascending order. Create
    /// always puts 0 first.
    /// </summary>
    internal sealed class PageMap {
        public List<int> Starts = new List<int>();
        /// <summary>
        /// Reports at least one page, so even an empty document counts as page 1.
        /// </summary>
        public int Count { get { return Math.Max(1, Starts.Count); } }
        /// <summary>
        /// Binary search for the last start that is at or before position, returned as a 1-based
        /// page. With Starts {0, 500, 1200} and position 700: middle 1 gives 500 &lt;= 700, so
        /// result is 2 and low is 2; middle 2 gives 1200 &gt; 700, so high is 1 and the loop ends
        /// with 2. Positions before every start return 1.
        /// </summary>
        public int PageAt(int position) {
            int low = 0, high = Starts.Count - 1, result = 1;
            while (low <= high) { int middle = low + (high - low) / 2; if (Starts[middle] <= position) { result = middle + 1; low = middle + 1; } else high = middle - 1; }
            return result;
        }
        /// <summary>
        /// Pages outside 1..Count give -1 instead of an offset.
        /// </summary>
        public int PositionForPage(int page) { return page >= 1 && page <= Count ? Starts[page - 1] : -1; }
        /// <summary>
        /// Lays out at the normal text scale of 1.0.
        /// </summary>
        public static PageMap Create(RichTextBox editor, DocumentMeta meta) { return Create(editor, meta, 1.0f); }
        public static PageMap Create(RichTextBox editor, DocumentMeta meta, float textScale) {
            // An empty or missing editor yields the single page starting at 0 without any layout
            // work.
            PageMap map = new PageMap(); map.Starts.Add(0); if (editor == null || editor.TextLength == 0) return map;
            // The bitmap returned through out must outlive the graphics, so it is disposed in the
            // outer finally after the using block has released the graphics.
            Bitmap fallbackImage; using (Graphics graphics = PageLayout.CreateLayoutGraphics(out fallbackImage)) {
                try {
                    try {
                        // A missing meta is replaced with default settings so layout always has
                        // values to read.
                        string text = editor.Text; int length = editor.TextLength, pos = 0; DocumentMeta source = meta ?? new DocumentMeta();
                        // Each call to Next returns the offset where the following page begins.
                        // That offset is recorded unless it is the end of the text. The exception
                        // is text ending in a form feed, whose trailing page break must still
                        // produce a final empty page. FormatRangeDone sits in a finally so it runs
                        // even if layout throws.
                        while (pos < length) { pos = PageLayout.Next(editor, text, source, graphics, pos, true, 1.0f, textScale); if (pos < length || text[text.Length - 1] == '\f') map.Starts.Add(pos); }
                    } finally { RichTextPrinter.FormatRangeDone(editor); }
                } finally { if (fallbackImage != null) fallbackImage.Dispose(); }
            } return map;
        }
    }
    internal static class DocumentFeatureTools {
        public static string PageNumber(PageNumberSettings settings, int physicalPage) {
            // Returns null, meaning no number is printed, when numbering is off, the page is
            // before the start page, past an enabled stop page, or is page 1 without
            // showOnFirstPage.
            if (settings == null || !settings.enabled || physicalPage < settings.startPage || (settings.stopEnabled && physicalPage > settings.stopPage)) return null;
            if (physicalPage == 1 && !settings.showOnFirstPage) return null;
            // Shifts the count so the start page shows startNumber. With startPage 3 and
            // startNumber 1, physical page 5 becomes 1 + 5 - 3 = 3.
            int number = settings.startNumber + physicalPage - settings.startPage;
            return FormatNumber(settings.format, number);
        }
        public static string FormatNumber(string format, int value) {
            // Values below 1 are raised to 1, since Roman numerals and letters have no zero.
            value = Math.Max(1, value);
            if (format == "roman-upper") return ToRoman(value); if (format == "roman-lower") return ToRoman(value).ToLowerInvariant();
            // Letters cycle a to z and then repeat the letter. 27 gives (26 % 26) = 'a' repeated
            // 26 / 26 + 1 = 2 times, "aa"; 28 gives "bb".
            if (format == "letter-upper" || format == "letter-lower") { char c = (char)('a' + ((value - 1) % 26)); string text = new string(c, ((value - 1) / 26) + 1); return format == "letter-upper" ? text.ToUpperInvariant() : text; }
            // Any unrecognised format, including null, falls through to plain digits written with
            // the invariant culture.
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        public static string PageAnnouncement(PageNumberSettings settings, int physicalPage) {
            // Falls back to the physical page number whenever PageNumber yields null, so a page is
            // always announced.
            string number = PageNumber(settings, physicalPage); return L.T("Stranica ", "Stranica ", "Page ") + (number ?? physicalPage.ToString());
        }
        public static string ChapterLabel(ChapterInsertResult result) {
            // Prologue and epilogue ignore every numbering field.
            if (result.Kind == "prologue") return L.T("Prolog", "Prolog", "Prologue"); if (result.Kind == "epilogue") return L.T("Epilog", "Epilog", "Epilogue");
            // A custom label is used as typed, trimmed, and a null label becomes empty.
            if (result.Kind == "custom") return (result.CustomLabel ?? "").Trim();
            bool head = result.Kind == "head"; string label = head ? L.T("Glava", "Glava", "Part") : L.T("Poglavlje", "Poglavlje", "Chapter");
            // "words" spells the ordinal, passing head so parts get the feminine word forms. Any
            // other style writes digits, optionally followed by a period.
            string number = result.NumberStyle == "words" ? Ordinal(result.Number, head) : result.Number + (result.NumberHasPeriod ? "." : "");
            // "after" gives label then number, such as "Chapter 3". Otherwise the number leads and
            // is capitalised, and the label is lowercased, such as "Third chapter".
            return result.NumberPosition == "after" ? label + " " + number : Capitalize(number) + " " + label.ToLower(L.Culture);
        }
        /// <summary>
        /// Defaults to one header row and borders on every cell.
        /// </summary>
        public static string TableRtf(int rows, int columns, IList<IList<string>> cells, string font, float size) { return TableRtf(rows, columns, cells, font, size, 1, "all"); }
        public static string TableRtf(int rows, int columns, IList<IList<string>> cells, string font, float size, int headerRows, string borders) {
            // The 9000-twip table width is split evenly using integer division. For 7 columns each
            // cell is 1285 wide, so the right edge lands at 8995. The font name goes through Rtf
            // so braces and backslashes cannot break the font table.
            rows = Math.Max(1, rows); columns = Math.Max(1, columns); int cellWidth = 9000 / columns; StringBuilder rtf = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 "); rtf.Append(Rtf(font)); rtf.Append(";}}\\viewkind4\\uc1\n");
            for (int r = 0; r < rows; r++) {
                // A headerRows value of 0 or less means no header rows; values above rows make
                // every row a header.
                bool header = r < headerRows;
                // Header rows get \trhdr, bold text and the shading control below.
                rtf.Append("\\trowd\\trgaph108\\trleft0\\trftsWidth1\\trwWidth9000"); if (header) rtf.Append("\\trhdr");
                for (int c = 0; c < columns; c++) {
                    // "none" draws no borders. "outer" draws only the sides on the table's edge:
                    // top of row 0, left of column 0, bottom of the last row and right of the last
                    // column. Any other value borders every side of every cell.
                    rtf.Append("\\clvertalc"); if (borders != "none") { bool individual = borders != "outer"; if (individual || r == 0) rtf.Append("\\clbrdrt\\brdrs\\brdrw10"); if (individual || c == 0) rtf.Append("\\clbrdrl\\brdrs\\brdrw10"); if (individual || r == rows - 1) rtf.Append("\\clbrdrb\\brdrs\\brdrw10"); if (individual || c == columns - 1) rtf.Append("\\clbrdrr\\brdrs\\brdrw10"); }
                    // \cellx takes the cumulative right edge, so column c ends at (c + 1) *
                    // cellWidth.
                    if (header) rtf.Append("\\clcbpat229"); rtf.Append("\\cellx").Append((c + 1) * cellWidth);
                }
                for (int c = 0; c < columns; c++) {
                    // Missing rows, null rows and short rows become empty cells. Extra rows or
                    // columns in cells beyond rows and columns are ignored.
                    string value = r < cells.Count && cells[r] != null && c < cells[r].Count ? cells[r][c] : "";
                    // \fs is in half-points, hence size * 2, rounded. An 11-point size writes
                    // \fs22 and 10.5 writes \fs21.
                    rtf.Append("\\pard\\intbl\\ql\\sa60\\sb60\\f0\\fs").Append((int)Math.Round(size * 2)).Append(header ? "\\b" : "\\b0");
                    if (!string.IsNullOrEmpty(value)) rtf.Append(' ').Append(Rtf(value));
                    rtf.Append("\\cell");
                }
                rtf.Append("\\row\n");
            }
            return rtf.Append("\\pard}").ToString();
        }
        private static string Rtf(string value) { StringBuilder sb = new StringBuilder(); string text = value ?? ""; for (int i = 0; i < text.Length; i++) { char ch = text[i]; if (ch == '\\' || ch == '{' || ch == '}') sb.Append('\\').Append(ch); else if (ch <= 127) sb.Append(ch); else sb.Append("\\u").Append((short)ch).Append('?'); } return sb.ToString(); }
        /// <summary>
        /// English applies when L.Culture's two-letter language is "en". Every other culture uses
        /// the second word lists, where feminine picks between the two form sets.
        /// </summary>
        private static string Ordinal(int n, bool feminine) {
            if (L.Culture.TwoLetterISOLanguageName == "en") {
                string[] english = { "", "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth", "eleventh", "twelfth", "thirteenth", "fourteenth", "fifteenth", "sixteenth", "seventeenth", "eighteenth", "nineteenth", "twentieth" };
                if (n > 0 && n < english.Length) return english[n];
                // 21..99 join the tens word and the unit ordinal: 42 gives "forty-second" and 30
                // gives "thirtieth".
                if (n > 20 && n < 100) { string[] tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" }; string[] ordTens = { "", "", "twentieth", "thirtieth", "fortieth", "fiftieth", "sixtieth", "seventieth", "eightieth", "ninetieth" }; int unit = n % 10; return unit == 0 ? ordTens[n / 10] : tens[n / 10] + "-" + english[unit]; }
                // Past 100, and for 0 or negatives, the result is digits plus a suffix. Endings 11
                // to 13 take "th", so 112 gives "112th" and 103 gives "103rd".
                if (n == 100) return "one hundredth"; int last = n % 100, digit = n % 10; string suffix = last >= 11 && last <= 13 ? "th" : digit == 3 ? "rd" : digit == 2 ? "nd" : digit == 1 ? "st" : "th"; return n + suffix;
            }
            string[] cardinal = { "", "prvo", "drugo", "treće", "četvrto", "peto", "šesto", "sedmo", "osmo", "deveto", "deseto", "jedanaesto", "dvanaesto", "trinaesto", "četrnaesto", "petnaesto", "šesnaesto", "sedamnaesto", "osamnaesto", "devetnaesto", "dvadeseto" };
            string[] cardinalF = { "", "prva", "druga", "treća", "četvrta", "peta", "šesta", "sedma", "osma", "deveta", "deseta", "jedanaesta", "dvanaesta", "trinaesta", "četrnaesta", "petnaesta", "šesnaesta", "sedamnaesta", "osamnaesta", "devetnaesta", "dvadeseta" };
            string[] words = feminine ? cardinalF : cardinal; if (n > 0 && n < words.Length) return words[n];
            // 21..99 join the tens word and the unit ordinal with a space. Round tens add "a" or
            // "o" depending on feminine.
            if (n > 20 && n < 100) { string[] tens = { "", "", "dvadeset", "trideset", "četrdeset", "pedeset", "šezdeset", "sedamdeset", "osamdeset", "devedeset" }; int unit = n % 10; return unit == 0 ? tens[n / 10] + (feminine ? "a" : "o") : tens[n / 10] + " " + words[unit]; }
            // Numbers above 100, and 0 or negatives, fall back to digits followed by a period.
            if (n == 100) return feminine ? "stota" : "stoto"; return n + ".";
        }
        /// <summary>
        /// Uppercases only the first character, using L.Culture; null or empty input is returned
        /// unchanged.
        /// </summary>
        private static string Capitalize(string value) { return string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0], L.Culture) + value.Substring(1); }
        /// <summary>
        /// Greedy conversion over values that include the subtractive pairs: 1994 becomes M + CM +
        /// XC + IV. There is no upper limit, so 4000 gives MMMM, and input below 1 gives an empty
        /// string; FormatNumber clamps to 1 first.
        /// </summary>
        private static string ToRoman(int number) { int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 }; string[] symbols = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" }; StringBuilder sb = new StringBuilder(); for (int i = 0; i < values.Length; i++) while (number >= values[i]) { sb.Append(symbols[i]); number -= values[i]; } return sb.ToString(); }
    }
}
