/*
 * Supplies dialogs and helpers for an accessible editor. MarkedTextForm shows a caller-built list
 * of marked passages one per line and returns the entry under the caret when Enter is pressed.
 * AccessibilityOptionsForm shows checkable options whose state lives only behind read and write
 * delegates. ParagraphProbe asks a RichTextBox for its text object model and turns the active
 * paragraph's spacing into a LineSpacingInfo that can be spoken or shown in braille. PageFurniture
 * stores header and footer text as canonical tokens and translates them to and from localized
 * bracket words; for each page it resolves the tokens, merges the page number into the chosen slot
 * and draws the three slots on a sheet whose width sets the scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WriterApp
{
    /// <summary>Pregled oblikovanog, komentiranog i revidiranog teksta.</summary>
    internal sealed class MarkedTextForm : AccessibleForm
    {
        /// <summary>
        /// entries holds one line per item in the same order as items, so the caret's line number
        /// is also the index of the chosen entry.
        /// </summary>
        readonly TextBox entries;
        readonly List<MarkedTextEntry> items;

        /// <summary>
        /// Chosen stays null unless Enter was pressed on a line that maps to an entry, and in that
        /// case DialogResult is OK.
        /// </summary>
        internal MarkedTextEntry Chosen { get; private set; }

        public MarkedTextForm(List<MarkedTextEntry> list)
        {
            items = list;
            Text = L.T("Oblikovani tekst", "Oblikovani tekst", "Formatted text");
            Width = 900;
            Height = 600;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;

            Label intro = new Label();
            intro.Dock = DockStyle.Top;
            intro.Height = 48;
            intro.Text = L.T("Podebljani, ukošeni i podcrtani tekst te tekst s komentarom ili revizijom, redom kako se pojavljuje u dokumentu. Enter prelazi na tekst u dokumentu, Escape zatvara prozor.",
                             "Podebljani, iskošeni i podvučeni tekst i tekst sa komentarom ili revizijom, redom kako se pojavljuje u dokumentu. Enter prelazi na tekst u dokumentu, Escape zatvara prozor.",
                             "Bold, italic and underlined text and text with a comment or revision, in document order. Enter goes to the text in the document, Escape closes the window.");

            // Svaka stavka je svoj redak.
            string content = items.Count == 0
                ? L.T("U dokumentu nema podebljanog, ukošenog ni podcrtanog teksta, komentara ni revizija.",
                      "U dokumentu nema podebljanog, iskošenog ni podvučenog teksta, komentara ni revizija.",
                      "The document has no bold, italic or underlined text, comments or revisions.")
                : string.Join(Environment.NewLine, items.Select(e => e.line));

            entries = new TextBox();
            entries.Dock = DockStyle.Fill;
            entries.Multiline = true;
            entries.ReadOnly = true;
            // Wrapping would split one entry over several visual lines and shift the line-to-entry
            // mapping used when Enter is pressed.
            entries.WordWrap = false;
            entries.ScrollBars = ScrollBars.Both;
            entries.Text = content;
            entries.AccessibleName = Text + ", " + items.Count + L.T(" stavki", " stavki", " entries");
            entries.HideSelection = false;
            Controls.Add(entries);
            Controls.Add(intro);
            // Focus and caret start at the first entry, so reading begins at the top of the list.
            Shown += delegate { entries.Focus(); entries.Select(0, 0); };
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            // With no items the box holds only the "nothing found" message, so Enter falls through
            // to the default handling.
            if (keyData == Keys.Enter && items.Count > 0)
            {
                // Enter is consumed even when the caret's line has no entry, for example a
                // trailing line, and then the dialog stays open.
                int line = entries.GetLineFromCharIndex(entries.SelectionStart);
                if (line >= 0 && line < items.Count)
                {
                    Chosen = items[line];
                    DialogResult = DialogResult.OK;
                    Close();
                }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        internal string ContentForTest { get { return entries.Text; } }

        /// <summary>
        /// GetFirstCharIndexFromLine and GetLineFromCharIndex query the native control, so the
        /// handle is forced to exist first; reading Handle creates it if CreateControl did not.
        /// </summary>
        internal void ChooseLineForTest(int line)
        {
            if (!entries.IsHandleCreated)
                entries.CreateControl();
            var _ = entries.Handle;
            entries.Select(entries.GetFirstCharIndexFromLine(line), 0);
            Message message = new Message();
            ProcessCmdKey(ref message, Keys.Enter);
        }
    }

    /// <summary>
    /// One option in the accessibility list. ToString supplies the shown name, and read and write
    /// reach the real setting, so the list keeps no state of its own.
    /// </summary>
    internal sealed class AccessibilityOption
    {
        public string name;
        public Func<bool> read;
        public Action<bool> write;
        public override string ToString() { return name; }
    }

    /// <summary>Pomoćni prozor za opcije pristupačnosti. Enter i razmaknica mijenjaju odabranu opciju.</summary>
    internal sealed class AccessibilityOptionsForm : AccessibleForm
    {
        readonly CheckedListBox options;
        readonly List<AccessibilityOption> items;
        /// <summary>
        /// refreshing is true only while RefreshChecks is syncing the boxes, so the ItemCheck
        /// events that the sync raises are not written back.
        /// </summary>
        bool refreshing;

        public AccessibilityOptionsForm(List<AccessibilityOption> list)
        {
            items = list;
            Text = L.T("Pristupačnost", "Pristupačnost", "Accessibility");
            Width = 700;
            Height = 600;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;

            Label intro = new Label();
            intro.Dock = DockStyle.Top;
            intro.Height = 48;
            intro.Text = L.T("Enter ili razmaknica uključuje i isključuje odabranu opciju. Escape zatvara prozor.",
                             "Enter ili razmaknica uključuje i isključuje izabranu opciju. Escape zatvara prozor.",
                             "Enter or Space turns the chosen option on or off. Escape closes the window.");

            options = new CheckedListBox();
            options.Dock = DockStyle.Fill;
            options.IntegralHeight = false;
            options.AccessibleName = L.T("Opcije pristupačnosti", "Opcije pristupačnosti", "Accessibility options");
            // The initial check state of each box comes from that option's read.
            foreach (AccessibilityOption option in items)
                options.Items.Add(option, option.read());
            options.ItemCheck += OptionChecked;
            Controls.Add(options);
            Controls.Add(intro);
            Shown += delegate
            {
                options.Focus();
                if (options.Items.Count > 0 && options.SelectedIndex < 0)
                    options.SelectedIndex = 0;
            };
        }

        /// <summary>
        /// ItemCheck fires before the box changes, so NewValue is what goes to write. The resync is
        /// queued with BeginInvoke so that it runs after the list has applied the new state; it can
        /// then overwrite that state with whatever read reports, for example when write refuses a
        /// change or one option alters another.
        /// </summary>
        void OptionChecked(object sender, ItemCheckEventArgs e)
        {
            if (refreshing) return;
            items[e.Index].write(e.NewValue == CheckState.Checked);
            if (IsHandleCreated)
                BeginInvoke(new MethodInvoker(RefreshChecks));
        }

        /// <summary>
        /// Compares every box with its read value and sets only those that differ. The finally
        /// block clears refreshing even if a read throws, so later user changes still reach write.
        /// </summary>
        void RefreshChecks()
        {
            if (IsDisposed)
                return;
            refreshing = true;
            try
            {
                for (int i = 0; i < items.Count; i++)
                {
                    bool value = items[i].read();
                    if (options.GetItemChecked(i) != value)
                        options.SetItemChecked(i, value);
                }
            }
            finally
            {
                refreshing = false;
            }
        }

        /// <summary>
        /// SelectedIndex is -1 when nothing is selected, and that case is ignored. SetItemChecked
        /// raises ItemCheck, so Enter goes through the same write path as Space, which the
        /// CheckedListBox handles itself.
        /// </summary>
        void Toggle(int index)
        {
            if (index >= 0 && index < items.Count)
                options.SetItemChecked(index, !options.GetItemChecked(index));
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
                return true;
            }
            if (keyData == Keys.Enter)
            {
                Toggle(options.SelectedIndex);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        internal int OptionCountForTest { get { return items.Count; } }

        internal bool CheckedForTest(int index)
        {
            return options.GetItemChecked(index);
        }

        /// <summary>
        /// RefreshChecks is called directly because the call queued with BeginInvoke runs only once
        /// the message loop processes it.
        /// </summary>
        internal void PressForTest(int index, Keys key)
        {
            options.SelectedIndex = index;
            Message message = new Message();
            ProcessCmdKey(ref message, key);
            RefreshChecks();
        }
    }

    /// <summary>Stvarne postavke reda teksta za aktivni odlomak, bez izmjene dokumenta.</summary>
    internal struct LineSpacingInfo
    {
        /// <summary>
        /// Under rule 5, Value is a multiple of single spacing; under rules 3 and 4, Value is in
        /// points. ParagraphProbe rounds Before and After to one decimal and keeps them at zero or
        /// above.
        /// </summary>
        public int Rule;      // 5 višestruko (Value), 3 najmanje, 4 točno
        public float Value;
        public float Before;
        public float After;

        internal string Key
        {
            // Before and After are left out, so paragraphs with the same rule and value share a
            // key; for example, rule 5 with value 1.5 gives "5:1.5", and value 1 gives "5:1".
            get { return Rule + ":" + Value.ToString("0.##", CultureInfo.InvariantCulture); }
        }

        internal string Spoken
        {
            // Spoken uses L.Culture, so a decimal comma may appear, while Braille always uses the
            // invariant culture with a point. The default format "0.0#" keeps one decimal for
            // whole multiples: 2 gives "Line spacing 2.0" and 1.15 gives "Line spacing 1.15".
            get
            {
                switch (Rule)
                {
                    case 4: return L.T("Prored točno ", "Prored tačno ", "Line spacing exactly ") + Value.ToString("0.#", L.Culture) + L.T(" točaka", " tačaka", " points");
                    case 3: return L.T("Prored najmanje ", "Prored najmanje ", "Line spacing at least ") + Value.ToString("0.#", L.Culture) + L.T(" točaka", " tačaka", " points");
                    default: return L.T("Prored ", "Prored ", "Line spacing ") + Value.ToString("0.0#", L.Culture);
                }
            }
        }

        internal string Braille
        {
            get
            {
                switch (Rule)
                {
                    case 4: return "ls exactly " + Value.ToString("0.#", CultureInfo.InvariantCulture) + "pt";
                    case 3: return "ls at least " + Value.ToString("0.#", CultureInfo.InvariantCulture) + "pt";
                    default: return "ls " + Value.ToString("0.0#", CultureInfo.InvariantCulture);
                }
            }
        }
    }

    /// <summary>Čita stvarne brojeve oblikovanja odlomka iz RichEdit kontrole kroz njezino OLE sučelje.</summary>
    internal static class ParagraphProbe
    {
        /// <summary>
        /// EM_GETOLEINTERFACE makes a rich edit control return its OLE interface pointer through
        /// lParam.
        /// </summary>
        private const int EmGetOleInterface = 0x043C; // 1084

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, out IntPtr lParam);

        /// <summary>
        /// Makes a late-bound call through reflection, so text object model members are reached by
        /// name over COM dispatch without interop type definitions.
        /// </summary>
        private static object Get(object target, string name, System.Reflection.BindingFlags flags, params object[] arguments)
        {
            return target.GetType().InvokeMember(name, flags, null, target, arguments, CultureInfo.InvariantCulture);
        }

        internal static bool TryRead(RichTextBox box, int position, out LineSpacingInfo info)
        {
            // info starts as single spacing and keeps that value on every false return, because it
            // is replaced only just before success.
            info = new LineSpacingInfo {Rule = 5, Value = 1f};
            if (box == null || !box.IsHandleCreated) return false;
            // Clamping keeps the range inside the text; for example, position 500 in a
            // 120-character box becomes 120 and -3 becomes 0.
            position = Math.Max(0, Math.Min(position, box.TextLength));
            IntPtr oleObject = IntPtr.Zero;
            object range = null, paragraph = null;
            try
            {
                SendMessage(box.Handle, EmGetOleInterface, IntPtr.Zero, out oleObject);
                if (oleObject == IntPtr.Zero) return false;
                object document = Marshal.GetObjectForIUnknown(oleObject);
                // An empty range at position is enough to reach the paragraph that contains it.
                range = Get(document, "Range", System.Reflection.BindingFlags.InvokeMethod, position, position);
                paragraph = Get(range, "Para", System.Reflection.BindingFlags.GetProperty);
                int rule = Convert.ToInt32(Get(paragraph, "LineSpacingRule", System.Reflection.BindingFlags.GetProperty));
                float value = Convert.ToSingle(Get(paragraph, "LineSpacing", System.Reflection.BindingFlags.GetProperty), CultureInfo.InvariantCulture);
                float before = Convert.ToSingle(Get(paragraph, "SpaceBefore", System.Reflection.BindingFlags.GetProperty), CultureInfo.InvariantCulture);
                float after = Convert.ToSingle(Get(paragraph, "SpaceAfter", System.Reflection.BindingFlags.GetProperty), CultureInfo.InvariantCulture);
                // Rules 0, 1 and 2 become rule 5 with the matching multiple, so later code only
                // sees rules 3, 4 and 5; any other unknown rule keeps its value as a multiple. For
                // example, rule 1 becomes rule 5 with value 1.5, which is spoken as "Line spacing
                // 1.5".
                if (rule == 0) { rule = 5; value = 1f; }                 // jednostruko
                else if (rule == 1) { rule = 5; value = 1.5f; }          // 1,5 retka
                else if (rule == 2) { rule = 5; value = 2f; }            // dvostruko
                else if (rule != 3 && rule != 4) rule = 5;              // višestruko, multiple
                // A NaN or non-positive value falls back to single spacing, so the spoken and
                // braille text never show such a value.
                if (float.IsNaN(value) || value <= 0f) { rule = 5; value = 1f; }
                info = new LineSpacingInfo {
                    Rule = rule,
                    Value = (float)Math.Round(value, 2),
                    Before = (float)Math.Round(Math.Max(0f, before), 1),
                    After = (float)Math.Round(Math.Max(0f, after), 1)
                };
                return true;
            }
            catch { return false; }
            finally
            {
                // The paragraph and range wrappers are released, and the pointer obtained from
                // SendMessage gets its Release, whether or not the reading succeeded.
                if (paragraph != null && Marshal.IsComObject(paragraph)) Marshal.ReleaseComObject(paragraph);
                if (range != null && Marshal.IsComObject(range)) Marshal.ReleaseComObject(range);
                if (oleObject != IntPtr.Zero) Marshal.Release(oleObject);
            }
        }
    }

    /// <summary>Podnožje i zaglavlje ispisa, pregleda i PDF izlaza.</summary>
    internal static class PageFurniture
    {
        // Polja datuma, stranice i metapodataka prikazuju se lokaliziranim riječima
        // i vraćaju se u kanonski oblik.
        internal static string[] LocalFields
        {
            // The order matches Fields: page number, page count, date, title, author. FieldNames
            // uses the same order for the names shown to the user.
            get { return new[] { L.T("[stranica]", "[stranica]", "[page]"), L.T("[broj stranica]", "[broj stranica]", "[pages]"),
                                 L.T("[datum]", "[datum]", "[date]"), L.T("[naslov]", "[naslov]", "[title]"), L.T("[autor]", "[autor]", "[author]") }; }
        }
        internal static string[] FieldNames
        {
            get { return new[] { L.T("Broj stranice", "Broj stranice", "Page number"), L.T("Ukupan broj stranica", "Ukupan broj stranica", "Number of pages"),
                                 L.T("Datum", "Datum", "Date"), L.T("Naslov dokumenta", "Naslov dokumenta", "Document title"), L.T("Autor", "Autor", "Author") }; }
        }

        // Kanonski oblik polja i riječi koje mu odgovaraju, npr. "[stranica]" prema "{PAGE}".
        internal static readonly string[] Fields = { "{PAGE}", "{PAGES}", "{DATE}", "{TITLE}", "{AUTHOR}" };
        /// <summary>
        /// Each row lists every bracket word accepted for the Fields entry at the same index, in
        /// Croatian and English, so Canonical works in whatever language is current.
        /// </summary>
        private static readonly string[][] FieldWords = {
            new[]{"[stranica]", "[page]"}, new[]{"[broj stranica]", "[pages]"}, new[]{"[datum]", "[date]"},
            new[]{"[naslov]", "[title]"}, new[]{"[autor]", "[author]"}
        };

        /// <summary>
        /// Turns stored tokens into words of the current language for editing; null becomes an
        /// empty string.
        /// </summary>
        internal static string Localize(string text)
        {
            text = text ?? "";
            string[] words = LocalFields;
            for (int i = 0; i < Fields.Length; i++)
                text = text.Replace(Fields[i], words[i]);
            return text;
        }
        /// <summary>
        /// Normalizes line breaks to \n, trims the text and replaces bracket words with tokens,
        /// ignoring case. For example, "Page [Page] of [pages]" becomes "Page {PAGE} of {PAGES}";
        /// "[page]" cannot match inside "[pages]" because its closing bracket must come right after
        /// "page".
        /// </summary>
        internal static string Canonical(string text)
        {
            text = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
            for (int i = 0; i < Fields.Length; i++)
                foreach (string word in FieldWords[i])
                    text = System.Text.RegularExpressions.Regex.Replace(text,
                        System.Text.RegularExpressions.Regex.Escape(word), Fields[i],
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return text;
        }

        /// <summary>
        /// Title is used for {TITLE} when the document has no project title. Author fills {AUTHOR}
        /// and starts as the current user's name.
        /// </summary>
        internal static string Title = "";
        internal static string Author = Environment.UserName;

        /// <summary>Zamjenjuje polja u tekstu zaglavlja ili podnožja stvarnim vrijednostima.</summary>
        internal static string Resolve(string text, DocumentMeta meta, int page, int total)
        {
            // Text without a brace has no tokens, so it is only trimmed, and null gives "".
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0)
                return (text ?? "").Trim();
            // The page text comes from the page-number settings when PageNumber returns one;
            // otherwise it is the plain decimal number.
            string pageText = DocumentFeatureTools.PageNumber(meta.pageNumbers, page) ?? page.ToString(CultureInfo.InvariantCulture);
            string title = string.IsNullOrWhiteSpace(meta.projectTitle) ? Title ?? "" : meta.projectTitle;
            // The date is the current short date in L.Culture, read on each call. For example,
            // "{PAGE} / {PAGES}" on page 3 of 10, with PageNumber returning null, gives "3 / 10".
            return text.Replace("{PAGE}", pageText)
                       .Replace("{PAGES}", total.ToString(CultureInfo.InvariantCulture))
                       .Replace("{DATE}", DateTime.Now.ToString("d", L.Culture))
                       .Replace("{TITLE}", title ?? "")
                       .Replace("{AUTHOR}", Author ?? "")
                       .Trim();
        }

        /// <summary>Broj stranice u odabranom obliku.</summary>
        internal static string NumberText(DocumentMeta meta, int page, int total)
        {
            // null means no page number is added. The pattern "page" gives "Page 3", "page-of"
            // gives "Page 3 of 10", and any other pattern gives the bare number.
            string number = DocumentFeatureTools.PageNumber(meta.pageNumbers, page);
            if (number == null) return null;
            if (meta.pageNumbers.pattern == "page")
                return L.T("Stranica ", "Stranica ", "Page ") + number;
            if (meta.pageNumbers.pattern == "page-of")
                return L.T("Stranica ", "Stranica ", "Page ") + number + L.T(" od ", " od ", " of ") + total.ToString(CultureInfo.InvariantCulture);
            return number;
        }

        /// <summary>
        /// Maps "left" to 0, "right" to 2 and anything else, including null, to the centre slot 1,
        /// matching the alignment order used in DrawRow.
        /// </summary>
        internal static int Slot(string horizontal)
        {
            return horizontal == "left" ? 0 : (horizontal == "right" ? 2 : 1);
        }

        /// <summary>Razrješena zaglavlja ili podnožja, s ugrađenim brojem stranice.</summary>
        internal static string[] Texts(DocumentMeta meta, bool header, int page, int total)
        {
            // Normalize runs first. Variant receives header and page, and each of its slots is
            // resolved for this page.
            HeaderFooterSettings hf = meta.headerFooter ?? new HeaderFooterSettings();
            hf.Normalize();
            return hf.Variant(header, page).Slots.Select(s => Resolve(s, meta, page, total)).ToArray();
        }

        /// <summary>Zaglavlja ili podnožja s brojem stranice u odabranom polju.</summary>
        internal static string[] Merged(DocumentMeta meta, bool header, int page, int total)
        {
            string[] slots = Texts(meta, header, page, total);
            string numberText = NumberText(meta, page, total);
            // The number joins the header only when vertical is "top", and the footer otherwise.
            // For example, a number at the bottom right on page 3 of 10, with "Draft" in the right
            // footer slot, gives "Draft  Page 3 of 10", with two spaces between them.
            if (numberText != null && ((meta.pageNumbers.vertical == "top") == header))
            {
                int slot = Slot(meta.pageNumbers.horizontal);
                slots[slot] = slots[slot].Length == 0 ? numberText : slots[slot] + "  " + numberText;
            }
            return slots;
        }

        /// <summary>
        /// Returns false for a null meta. It returns true when page numbers are enabled or either
        /// side has content according to Has.
        /// </summary>
        internal static bool HasAny(DocumentMeta meta)
        {
            return meta != null && ((meta.pageNumbers != null && meta.pageNumbers.enabled)
                || (meta.headerFooter != null && (meta.headerFooter.Has(true) || meta.headerFooter.Has(false))));
        }

        internal static void Draw(Graphics graphics, RectangleF sheet, DocumentMeta meta, int page, int total, Color ink)
        {
            if (!HasAny(meta)) return;
            HeaderFooterSettings headerFooter = meta.headerFooter ?? new HeaderFooterSettings();
            headerFooter.Normalize();
            // Sizes scale with the sheet width divided by 827, so one layout serves any sheet
            // rectangle. Margins are divided by 2.54 and multiplied by 100 before scaling: a
            // margin of 2.54 on a sheet 827 wide gives an inset of 100.
            float unit = sheet.Width / 827f;
            float left = sheet.Left + meta.marginLeft / 2.54f * 100 * unit;
            float right = sheet.Right - meta.marginRight / 2.54f * 100 * unit;
            using (Font font = new Font("Arial", 13.9f * unit, GraphicsUnit.World))
            using (SolidBrush brush = new SolidBrush(ink))
            {
                float lineHeight = font.GetHeight(graphics);
                string[] footer = Merged(meta, false, page, total);
                // The header starts headerDistance below the top. The footer is lifted by its full
                // line count so that its last line ends footerDistance above the bottom; a
                // two-line footer moves up by two line heights.
                DrawRow(graphics, font, brush, Merged(meta, true, page, total), left, right, sheet.Top + headerFooter.headerDistance / 2.54f * 100 * unit);
                DrawRow(graphics, font, brush, footer, left, right, sheet.Bottom - headerFooter.footerDistance / 2.54f * 100 * unit - lineHeight * LineCount(footer));
            }
        }

        /// <summary>
        /// Returns the line count of the tallest slot. An empty slot counts as one line, so a row
        /// is never zero lines high.
        /// </summary>
        private static int LineCount(string[] slots)
        {
            return Math.Max(1, slots.Max(s => string.IsNullOrEmpty(s) ? 1 : s.Split('\n').Length));
        }

        /// <summary>
        /// Expects at least three slots: left, centre and right. All of them share one full-width
        /// rectangle and differ only in alignment. NoWrap with ellipsis trimming cuts long text
        /// instead of wrapping it. The height has 0.3 of a line of slack so the last line is not
        /// clipped, and the width stays at least 1 when the margins overlap.
        /// </summary>
        private static void DrawRow(Graphics graphics, Font font, Brush brush, string[] slots, float left, float right, float top)
        {
            StringAlignment[] alignments = { StringAlignment.Near, StringAlignment.Center, StringAlignment.Far };
            for (int i = 0; i < 3; i++)
            {
                if (string.IsNullOrEmpty(slots[i])) continue;
                using (StringFormat format = new StringFormat())
                {
                    format.Alignment = alignments[i];
                    format.Trimming = StringTrimming.EllipsisCharacter;
                    format.FormatFlags = StringFormatFlags.NoWrap;
                    graphics.DrawString(slots[i], font, brush,
                        new RectangleF(left, top, Math.Max(1, right - left), font.GetHeight(graphics) * (LineCount(slots) + 0.3f)), format);
                }
            }
        }
    }
}
