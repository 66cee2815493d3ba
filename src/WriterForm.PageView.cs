/*
 * Runs a per-language self-check of the menu bar, then lays the document out as scaled A4 sheets
 * on a scrolling canvas, with the rich-text editor inside a panel that sits over the current page.
 * The check walks every menu item, collecting shortcuts in a set and all labels in one string, and
 * tests them against expected commands and accessibility states. LayoutDocumentPages computes a
 * page scale, paper size and stride that PositionPageEditor and the canvas scroll handler reuse.
 * All three share the arrangingPages flag, which stops their own zoom, size and scroll changes
 * from re-entering layout through event handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        internal string TestWritingMenu(string language)
        {
            WritingTests.Require(Text.Contains("Writepad"), "Writepad 3.4.1 window title is missing in " + language + ".");
            // The journal form is built with an empty entry list and disposed by the using block
            // whatever its check returns.
            using (var journal = new WritingJournalForm(new List<JournalEntry>())) WritingTests.Require(journal.TestAccessibility(), "Writing journal controls are not accessible or localized in " + language + ".");
            // Collects every assigned shortcut. HashSet.Add returns false on a repeat, which is
            // how duplicates across the whole menu tree are caught.
            var keys = new HashSet<Keys>();
            foreach (var item in PandocTests.MenuItems(menu.Items).OfType<ToolStripMenuItem>().Where(item => item.ShortcutKeys != Keys.None))
            {
                WritingTests.Require(keys.Add(item.ShortcutKeys), "Duplicate shortcut in " + language + ": " + item.ShortcutKeys);
                WritingTests.Require(!string.IsNullOrEmpty(item.AccessibleName), "Menu accessible name missing.");
                // KeysConverter gives the same display text the check expects after " - " in both
                // the visible label and the accessible name. A comma-joined form is rejected.
                var shortcut = new KeysConverter().ConvertToString(item.ShortcutKeys);
                WritingTests.Require(item.Text.Contains(" - " + shortcut) && item.AccessibleName.Contains(" - " + shortcut) && !item.Text.Contains(", " + shortcut), "Menu shortcut separator is not a hyphen in " + language + ": " + item.Text);
            }
            // Only F2 through F10 are gathered. F2 to F4 must name their command, F5 to F8 must
            // exist, and F10 must stay unassigned.
            var functionKeys = PandocTests.MenuItems(menu.Items).OfType<ToolStripMenuItem>().Where(x => x.ShortcutKeys >= Keys.F2 && x.ShortcutKeys <= Keys.F10).ToDictionary(x => x.ShortcutKeys, x => x.AccessibleName);
            WritingTests.Require(functionKeys.ContainsKey(Keys.F2) && functionKeys[Keys.F2].Contains(L.T("riječi, znakova i stranica", "reči, karaktera i stranica", "Word, character, and page")) &&
                functionKeys.ContainsKey(Keys.F3) && functionKeys[Keys.F3].Contains(L.T("retka", "reda", "line")) &&
                functionKeys.ContainsKey(Keys.F4) && functionKeys[Keys.F4].Contains(L.T("Cilj", "Cilj", "goal")) &&
                functionKeys.ContainsKey(Keys.F5) && functionKeys.ContainsKey(Keys.F6) && functionKeys.ContainsKey(Keys.F7) && functionKeys.ContainsKey(Keys.F8) &&
                !functionKeys.ContainsKey(Keys.F10), "F2-F9 command mapping is incorrect in " + language + ".");
            // Every listed combination must appear among the shortcuts gathered above. This list
            // is the required keyboard map; the loop only checks membership, so extra shortcuts
            // are allowed.
            foreach (Keys key in new[] { Keys.Control | Keys.N, Keys.Control | Keys.O, Keys.Control | Keys.Shift | Keys.T, Keys.Alt | Keys.Shift | Keys.T,
                Keys.Control | Keys.P, Keys.Control | Keys.Shift | Keys.I, Keys.Control | Keys.S, Keys.Control | Keys.Shift | Keys.S,
                Keys.Control | Keys.Shift | Keys.F, Keys.Control | Keys.M, Keys.Control | Keys.F5, Keys.Control | Keys.F,
                Keys.Control | Keys.Shift | Keys.F3, Keys.Control | Keys.H, Keys.Control | Keys.D1, Keys.Control | Keys.D2,
                Keys.Control | Keys.D3, Keys.Control | Keys.D4, Keys.Control | Keys.D5, Keys.Control | Keys.D6, Keys.Control | Keys.D7,
                Keys.Control | Keys.Shift | Keys.D1, Keys.Control | Keys.Shift | Keys.D2, Keys.Control | Keys.Shift | Keys.D3,
                Keys.Control | Keys.F1, Keys.Control | Keys.F2, Keys.Control | Keys.Shift | Keys.H, Keys.Shift | Keys.F12,
                Keys.Control | Keys.F6, Keys.Control | Keys.Shift | Keys.F4, Keys.Shift | Keys.F6, Keys.Control | Keys.Alt | Keys.M,
                Keys.Control | Keys.Shift | Keys.D, Keys.Control | Keys.Shift | Keys.M, Keys.Control | Keys.Shift | Keys.W, Keys.Shift | Keys.F2 })
                WritingTests.Require(keys.Contains(key), "Missing requested shortcut in " + language + ": " + key);
            WritingTests.Require(!keys.Contains(Keys.Control | Keys.Alt | Keys.D), "The old date-and-time shortcut remains in " + language + ".");
            // All menu texts are joined with newlines so the label checks below are plain
            // substring tests over the whole tree.
            var labels = string.Join("\n", PandocTests.MenuItems(menu.Items).Select(x => x.Text));
            // The first top-level item is taken as the menu that owns the accessibility submenu.
            // Its text is compared with the ampersand removed, so a mnemonic letter does not break
            // the match.
            var toolsMenu = menu.Items.OfType<ToolStripMenuItem>().First();
            var accessibilityMenu = toolsMenu.DropDownItems.OfType<ToolStripMenuItem>().FirstOrDefault(x => x.DropDownItems.Count > 0 && x.Text.Replace("&", "") == L.T("Pristupačnost", "Pristupačnost", "Accessibility"));
            WritingTests.Require(accessibilityMenu != null && accessibilityMenu.DropDownItems.OfType<ToolStripMenuItem>().Any(x => x.Text.Contains(L.T("Povećaj font", "Povećaj font", "Increase font"))) &&
                accessibilityMenu.DropDownItems.OfType<ToolStripMenuItem>().Any(x => x.Text.Contains(L.T("Smanji font", "Smanji font", "Decrease font"))) &&
                accessibilityMenu.DropDownItems.OfType<ToolStripMenuItem>().Any(x => x.Text.Contains(L.T("Vrati na zadanu veličinu", "Vrati na podrazumevanu veličinu", "Reset font size"))) &&
                accessibilityMenu.DropDownItems.Contains(darkModeItem) && accessibilityMenu.DropDownItems.Contains(dyslexiaModeItem) && darkModeItem.Enabled && dyslexiaModeItem.Enabled && darkModeItem.CheckOnClick && dyslexiaModeItem.CheckOnClick, "File > Accessibility is missing checkable, mouse-accessible display controls in " + language + ".");
            WritingTests.Require(!labels.Contains(L.T("Provjera pravopisa", "Provera pravopisa", "Spelling check")) && !labels.Contains(L.T("tipografskih", "tipografskih", "Typography check")) && !labels.Contains(L.T("Osobni rječnik", "Lični rečnik", "Personal dictionary")), "Removed proofreading menu options remain in " + language + ".");
            WritingTests.Require(labels.Contains(L.T("Broj riječi, znakova i stranica...", "Broj reči, karaktera i stranica...", "Word, character, and page counts...")) && labels.Contains(L.T("Izračun &kartice teksta", "Izračun &kartice teksta", "Text page unit &calculation")) && labels.Contains("1800") && labels.Contains("1500") && labels.Contains(L.T("Prikaz &retka", "Prikaz &reda", "&Show line")) && labels.Contains(L.T("&Postavke...", "&Podešavanja...", "&Preferences...")), "Counter or preferences menu commands are missing in " + language + ".");
            if (language == "en")
            {
                Form dialog = null;
                try
                {
                    // The discarded out values are not needed. The finally block disposes the
                    // dialog even when the check fails.
                    dialog = ApplicationSettingsDialog.Create(false, out _, out _);
                    WritingTests.Require(dialog.Text == "Preferences" && labels.Contains("Preferences") && !labels.Contains("Settings..."), "English preferences labels were not renamed consistently.");
                }
                finally { dialog?.Dispose(); }
            }
            WritingTests.Require(labels.Contains(L.T("&Datum i vrijeme", "&Datum i vreme", "&Date and time")) && labels.Contains(L.T("Prijelom riječi", "Prelamanje reči", "Word wrap")) && labels.Contains(L.T("Najavi novi redak", "Najavi novi red", "Announce new line")) && labels.Contains(L.T("Dnevnik pisanja...", "Dnevnik pisanja...", "Writing journal...")) && wordWrapItem.CheckOnClick && wordWrapItem.Checked, "Writepad review, journal, word-wrap, or layout command is missing in " + language + ".");
            WritingTests.Require(labels.Contains(L.T("&Ispis", "&Štampaj", "&Print")) && labels.Contains(L.T("Dodaj dokument", "Dodaj dokument", "Add document")) && labels.Contains(L.T("&Tipkovni prečaci", "&Prečice na tastaturi", "&Keyboard shortcuts")) && !labels.Contains("PDF...") && !labels.Contains("HTML...") && !labels.ToLowerInvariant().Contains("notebook") && !labels.ToLowerInvariant().Contains("bilježnic") && !labels.ToLowerInvariant().Contains("beležnic"), "Writepad 3.4.1 document review, export, or keyboard-shortcut command is missing in " + language + ".");
            WritingTests.Require(!labels.Contains("WriterBook") && !labels.Contains(L.T("Odabrani način sprema se u ovu bilježnicu.", "Izabrani način čuva se u ovoj beležnici.", "The selected mode is saved in this notebook.")), "Legacy product text remains in the menus in " + language + ".");
            var topLevelItems = menu.Items.OfType<ToolStripMenuItem>().ToList();
            // A top-level item's accessible name must equal its text minus mnemonic ampersands,
            // with no description. For example, "&Edit" must have the accessible name "Edit".
            WritingTests.Require(topLevelItems.All(item => !item.Text.Contains("(") && item.AccessibleName == item.Text.Replace("&", "") && string.IsNullOrEmpty(item.AccessibleDescription)), "Top-level menus contain access letters or redundant menu wording in " + language + ".");
            // Submenus are items with a parent and at least one child. Each must report the
            // HasPopup state from its accessibility object rather than carry the word in its name.
            var submenus = PandocTests.MenuItems(menu.Items).OfType<ToolStripMenuItem>()
                .Where(item => item.OwnerItem != null && item.DropDownItems.Count > 0).ToList();
            WritingTests.Require(submenus.Count > 0 && submenus.All(item => !item.AccessibleName.Contains(L.T("podizbornik", "podmeni", "submenu")) &&
                string.IsNullOrEmpty(item.AccessibleDescription) && (item.AccessibilityObject.State & AccessibleStates.HasPopup) != 0), "Submenus do not expose the native has-popup accessibility state in " + language + ".");
            if (language == "hr") WritingTests.Require(labels.Contains("pisaćeg stroja") && labels.Contains("brajičnog stroja") && !labels.Contains("pisaće mašine") && !labels.Contains("brajične mašine"), "Croatian typing-sound command names were not updated.");
            WritingTests.Require(card1800Item.Checked && !card1500Item.Checked, "Default 1800-character calculation is not checked in " + language + ".");
            // Switching to 1500 checks that the two calculation items act as radio choices and
            // that meta.cardCharacters follows. The 1500 setting stays in place afterwards.
            SetCardCalculation(1500);
            WritingTests.Require(!card1800Item.Checked && card1500Item.Checked && meta.cardCharacters == 1500, "Text-page-unit calculation checkmarks are not exclusive in " + language + ".");
            // Clears the modified flag that the calculation switch may have set, so the self-check
            // does not leave the document marked as changed.
            modified = false;
            return "PASS: Accessible, unique keyboard shortcuts in " + language + ".\n";
        }

        /// <summary>
        /// Read once from a desktop Graphics and cached; 0 means not yet read. Values below 96 are
        /// raised to 96, so a 72 DPI reading is used as 96.
        /// </summary>
        private int ScreenDpi
        {
            get
            {
                if (screenDpi == 0)
                    using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                        screenDpi = Math.Max(96, (int)Math.Round(graphics.DpiX));
                return screenDpi;
            }
        }

        private void InitializePageView()
        {
            // Runs only once. Later calls return because the host panel already exists.
            if (pageEditorHost != null) return;
            pageEditorHost = new Panel { TabStop = false, BackColor = editor.BackColor };
            // The editor is moved off the canvas into a host panel. Positioning the panel and
            // offsetting the editor inside it makes the panel a window onto one page.
            canvas.Controls.Remove(editor);
            pageEditorHost.Controls.Add(editor);
            canvas.Controls.Add(pageEditorHost);
            canvas.PaperPage = null;
            canvas.Paint += PaintDocumentPages;
            canvas.Scroll += (_, _) =>
            {
                canvas.Invalidate();
                if (!arrangingPages && pageStride > 0)
                {
                    // Picks the page whose band holds a point one third down the viewport, less
                    // the 24-pixel top gap. For example, scrolled 2400 px with height 900 and
                    // stride 927: (2400 + 300 − 24) / 927 + 1 = 3. The result is clamped to 1
                    // through the page count, or 1 when there are no pages.
                    var page = Math.Max(1, Math.Min(Math.Max(1, pageMap.Count), (-canvas.AutoScrollPosition.Y + canvas.ClientSize.Height / 3 - 24) / pageStride + 1));
                    var text = L.T("Stranica ", "Stranica ", "Page ") + page + L.T(" od ", " od ", " of ") + pageMap.Count;
                    // The status text is announced only when it changes, so scrolling within one
                    // page stays silent.
                    if (pageStatus.Text != text) { pageStatus.Text = pageStatus.AccessibleName = text; status.Announce(text); }
                }
            };
            canvas.MouseDown += SelectDocumentPage;
            // Skipped while layout or loading is in progress. BeginInvoke queues repositioning to
            // run after the editor's scroll handling returns.
            editor.VScroll += (_, _) => { if (!arrangingPages && !loading) BeginInvoke(new MethodInvoker(PositionPageEditor)); };
            editor.KeyUp += (_, _) => { if (!loading) PositionPageEditor(); };
            // The cached page images and the renderer are owned here and freed with the form.
            Disposed += (_, _) => { foreach (var image in pageImages.Values) image.Dispose(); pageRenderer?.Dispose(); };
        }

        private void InvalidateDocumentPages()
        {
            // Cached page images depend on the current geometry, so every layout change must drop
            // them. Resetting visibleEditingPage to −1 forces the next PositionPageEditor call to
            // scroll.
            foreach (var image in pageImages.Values) image.Dispose();
            pageImages.Clear();
            pageRenderer?.Dispose();
            pageRenderer = null;
            visibleEditingPage = -1;
            canvas.Invalidate();
        }

        private void LayoutDocumentPages()
        {
            // Exits while another arrangement is running, because the zoom and scroll changes
            // below raise events that would call back in. Also exits before the canvas has width.
            if (arrangingPages || canvas.ClientSize.Width < 1) return;
            arrangingPages = true;
            try
            {
                // Any margin other than 2.5 is replaced with the A4 margins, and the cached pages
                // are discarded because their layout no longer matches.
                if (meta != null && (meta.marginTop != 2.5 || meta.marginBottom != 2.5 || meta.marginLeft != 2.5 || meta.marginRight != 2.5))
                {
                    WriterFormatting.ApplyA4Margins(meta);
                    InvalidateDocumentPages();
                }
                InitializePageView();
                ClearPageMarkers();
                if (!settings.wordWrap)
                {
                    canvas.AutoScrollMinSize = Size.Empty;
                    canvas.AutoScrollPosition = Point.Empty;
                    pageEditorHost.Dock = DockStyle.Fill;
                    editor.Dock = DockStyle.Fill;
                    pageEditorHost.BackColor = editor.BackColor;
                    editor.UseScreenLayout();
                    // Clears the right margin, then toggles WordWrap off and on so the control
                    // re-applies wrapping to the full width.
                    if (editor.RightMargin != 0 || !editor.WordWrap)
                    {
                        editor.RightMargin = 0;
                        editor.WordWrap = false;
                        editor.WordWrap = true;
                    }
                    editor.ScrollBars = RichTextBoxScrollBars.Vertical;
                    if (Math.Abs(editor.ZoomFactor - EffectiveAccessibilityZoom()) > 0.001f) editor.ZoomFactor = EffectiveAccessibilityZoom();
                    // The side inset is a tenth of the canvas width, kept between a quarter inch
                    // and one inch of screen DPI. At 96 DPI and 800 px wide: min(96, 80) = 80,
                    // max(24, 80) = 80.
                    int dpi = ScreenDpi, inset = Math.Max(dpi / 4, Math.Min(dpi, canvas.ClientSize.Width / 10));
                    editor.SetPageMargins(new Padding(inset, dpi / 6, inset, dpi / 6));
                    visibleEditingPage = -1;
                    canvas.Invalidate();
                    return;
                }
                float customZoom = EffectiveAccessibilityZoom();
                int scrollBarWidth = SystemInformation.VerticalScrollBarWidth;
                // Adds the scroll bar width back when it is visible, then subtracts it always.
                // This gives the width without a scroll bar in both states, so the fit does not
                // jump when the bar appears.
                int viewportWidth = canvas.ClientSize.Width + (canvas.VerticalScroll.Visible ? scrollBarWidth : 0) -
                    scrollBarWidth;
                // 794 px is the A4 width at 96 DPI. The fit is the share of that width that fits
                // after 64 px of gutter, kept between 0.1 and 1. At 96 DPI with a 700 px viewport:
                // (700 − 64) / 794 ≈ 0.801.
                float accessibilityFit = Math.Min(1, Math.Max(0.1f, (viewportWidth - 64) / (794f * ScreenDpi / 96)));
                float factor = Math.Max(.1f, accessibilityFit * customZoom);
                if (Math.Abs(editor.ZoomFactor - factor) > .001f) editor.ZoomFactor = factor;
                // Read back from the editor after the zoom is set, then divided by the user zoom,
                // so the paper scales only with the fit and DPI. With zoom 1.5 the editor gets
                // 1.2, and pageScale returns to ≈ 0.801, giving paper of 636 × 899 px and a stride
                // of 927.
                pageScale = editor.ZoomFactor / customZoom * ScreenDpi / 96;
                paperWidth = (int)Math.Round(793.92 * pageScale);
                paperHeight = (int)Math.Round(1122.24 * pageScale);
                pageStride = paperHeight + 28;
                // Centres the sheet, leaving 20 px for the scroll bar, and never places it closer
                // than 24 px to the left edge.
                pageLeft = Math.Max(24, (canvas.ClientSize.Width - paperWidth - 20) / 2);
                pageEditorHost.Dock = DockStyle.None;
                editor.Dock = DockStyle.None;
                // Word wrap is always on here because the no-wrap case returned above, so this
                // yields no editor scroll bars.
                editor.ScrollBars = settings.wordWrap ? RichTextBoxScrollBars.None : RichTextBoxScrollBars.Horizontal;
                int editorWidth = (int)Math.Round(PageLayout.Content(meta).Width * .96 * pageScale);
                if (editor.RightMargin != 0) editor.RightMargin = 0;
                editor.WordWrap = true;
                editor.UsePageLayout(editor.DisplayLineWidthTwips(PageLayout.LineWidthTwips(meta, customZoom)));
                editor.SetPageMargins(Padding.Empty);
                // The editor is made at least three sheets tall so the page shown through the host
                // is laid out below the negative offset set in PositionPageEditor.
                editor.Size = new Size(editorWidth, Math.Max(3000, paperHeight * 3));
                // The 24 px top gap and the 28 px gap in the stride must match the offsets used in
                // PositionPageEditor and the scroll handler.
                canvas.AutoScrollMinSize = new Size(paperWidth + 48, pageStride * pageMap.Count + 24);
            }
            finally { arrangingPages = false; }
            // Called after the flag is cleared, because PositionPageEditor returns immediately
            // while arrangingPages is set.
            PositionPageEditor();
            canvas.Invalidate();
        }

        private void PositionPageEditor()
        {
            // Applies only to the paged view, and only once the editor has a handle and loading
            // has finished.
            if (!settings.wordWrap || IsDisposed || Disposing || arrangingPages || pageEditorHost == null || loading || !editor.IsHandleCreated) return;
            arrangingPages = true;
            try
            {
                int page = pageMap.PageAt(editor.SelectionStart);
                int pagePosition = pageMap.PositionForPage(page);
                // The Y position of the page's first character is how far the editor is shifted up
                // inside the host, so that page's text starts at the host's top.
                int pageScrollY = editor.GetPositionFromCharIndex(Math.Max(0, pagePosition)).Y;
                int pageTextHeight = PageTextHeight(page);
                var scroll = canvas.AutoScrollPosition;
                var content = PageLayout.Content(meta);
                // The same 0.96 factor scales the content width in LayoutDocumentPages and the
                // horizontal target below. Changing it in one place misaligns the editor with the
                // painted sheet.
                const double geometryCompensation = 0.96;
                pageEditorHost.SetBounds(
                    pageLeft + (int)Math.Round(content.Left * geometryCompensation * pageScale) + scroll.X,
                    24 + (page - 1) * pageStride + (int)Math.Round(content.Top * geometryCompensation * pageScale) + scroll.Y,
                    editor.Width, Math.Max(editor.Font.Height + 2, pageTextHeight));
                pageEditorHost.BackColor = editor.BackColor;
                editor.Location = new Point(0, -pageScrollY);
                pageEditorHost.BringToFront();
                var caret = editor.GetPositionFromCharIndex(editor.SelectionStart);
                // The caret's Y position on the canvas, used to decide whether it is still
                // comfortably visible.
                int visibleY = pageEditorHost.Top + caret.Y - pageScrollY;
                int caretX = pageEditorHost.Left + caret.X;
                int targetX = -scroll.X;
                int marginPixels = editor.Font.Height * 2;
                // Scrolls sideways only when the caret comes within two line heights of either
                // edge, and then centres it horizontally.
                if (caretX < marginPixels || caretX > canvas.ClientSize.Width - marginPixels)
                    targetX = Math.Max(0, pageLeft + (int)Math.Round(content.Left * 0.96 * pageScale) + caret.X - canvas.ClientSize.Width / 2);
                // Scrolls only on a page change, when the caret is within 8 px of the top or 32 px
                // of the bottom, or when a horizontal move is needed. This lets typing inside the
                // view leave the scroll position alone.
                if (visibleEditingPage != page || visibleY < 8 || visibleY > canvas.ClientSize.Height - 32 || targetX != -scroll.X)
                {
                    visibleEditingPage = page;
                    int lineY = caret.Y - pageScrollY;
                    // Brings the caret line to the middle of the viewport, but never above the top
                    // of the page's content area.
                    int targetY = 24 + (page - 1) * pageStride + Math.Max(0,
                        (int)(content.Top * geometryCompensation * pageScale) + lineY - canvas.ClientSize.Height / 2);
                    canvas.AutoScrollPosition = new Point(targetX, targetY);
                    canvas.Invalidate();
                }
            }
            finally { arrangingPages = false; }
        }
    }
}
