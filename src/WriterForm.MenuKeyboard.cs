/*
 * Builds and reports chapter headings, drives keyboard access to the menu bar, and wires Pandoc
 * Markdown commands and per-document extension settings into the rich-text editor. A low-level
 * keyboard hook watches Alt plus a letter while this form or one of its children is in the
 * foreground, then opens the matching top menu on the UI thread. From there, the drop-down key
 * handlers and a shared cursor of activeTopMenu and activeDropDownIndex move the selection,
 * wrapping around and skipping separators and disabled items. Pandoc commands either change the
 * writing style or replace the editor text through a minimal prefix/suffix diff, and the
 * extensions dialog rewrites the document's meta only when Save is pressed.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Data;
using System.IO.Compression;
using System.Globalization;
using System.Text;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using WeCantSpell.Hunspell;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace WriterApp {
	internal sealed partial class WriterForm : AccessibleForm {
        /// <summary>
        /// Rebuilds the editor from scratch with a prologue heading and a custom heading, then
        /// reads their stored and displayed formatting back as key=value lines. The epilogue label
        /// is only computed, never inserted, so HeadingCount reflects just the two inserted
        /// headings. The loading flag stays set while the text is rebuilt and is cleared before the
        /// selection is made and EditorSelectionChanged runs on the prologue heading.
        /// </summary>
        public string BuildChapterFeatureReport() {
            loading = true;
            editor.Clear();
            meta = new DocumentMeta();
            editor.ZoomFactor = 1F;
            ChapterInsertResult result =
                new ChapterInsertResult { Kind = "prologue", Font = "Arial", Size = 18, Alignment = "center" };
            string prologueLabel = DocumentFeatureTools.ChapterLabel(result);
            var heading = InsertHeadingParagraph(1, prologueLabel, result.Font, result.Size,
                1.5F, result.Alignment);
            string epilogueLabel = DocumentFeatureTools.ChapterLabel(new ChapterInsertResult { Kind = "epilogue" });
            ChapterInsertResult custom = new ChapterInsertResult {
                Kind = "custom", CustomLabel = "Međupoglavlje", Font = "Arial",
                Size = 16, Alignment = "right"
            };
            string customLabel = DocumentFeatureTools.ChapterLabel(custom);
            var customHeading = InsertHeadingParagraph(1, customLabel, custom.Font, custom.Size,
                1, custom.Alignment);
            // The previous text and length are recorded after both insertions, so the baseline
            // matches the finished document.
            previousText = editor.Text;
            previousLength = editor.TextLength;
            loading = false;
            editor.Select(heading.start, heading.length);
            // RichTextBox returns a null SelectionFont when the selection spans more than one
            // font, which the report writes as "mixed".
            Font font = editor.SelectionFont;
            EditorSelectionChanged(null, EventArgs.Empty);
            var builder = new StringBuilder();
            builder.AppendLine("PrologueLabel=" + prologueLabel);
            builder.AppendLine("EpilogueLabel=" + epilogueLabel);
            builder.AppendLine("CustomLabel=" + customLabel);
            builder.AppendLine("HeadingCount=" + meta.headings.Count);
            builder.AppendLine("PrologueLevel=" + heading.level);
            builder.AppendLine("PrologueFont=" + heading.font);
            builder.AppendLine("PrologueSize="
                + heading.size.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("PrologueAlignment=" + heading.alignment);
            builder.AppendLine("PrologueLineSpacing="
                + heading.lineSpacing.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("PrologueSemantic=" + editor.AccessibleDescription);
            builder.AppendLine("WriterHeadingBold=" + (font != null && font.Bold));
            builder.AppendLine("WriterHeadingSize="
                + (font == null ? "mixed" : font.Size.ToString(CultureInfo.InvariantCulture)));
            // This is a plain substring test on the selected RTF for the bold control word.
            builder.AppendLine("WriterHeadingRtfHasBold=" + editor.SelectedRtf.Contains("\\b"));
            builder.AppendLine("CustomLevel=" + customHeading.level);
            builder.AppendLine("CustomAlignment=" + customHeading.alignment);
            return builder.ToString();
        }

        /// <summary>
        /// Writes one line per menu item and recurses into its drop-down, indenting two spaces per
        /// level; level 0 gets four fewer spaces than level 2. Top-level entries are tagged "Menu="
        /// and the rest "Item=". Children that are not menu items, such as separators, are skipped
        /// together with anything beneath them.
        /// </summary>
        static void AppendMenuReport(StringBuilder report, ToolStripMenuItem item, int level) {
            bool hasPopup = (item.AccessibilityObject.State & AccessibleStates.HasPopup) != 0;
            report.AppendLine(new string(' ', level * 2) + (level == 0 ? "Menu=" : "Item=") + item.Text
                + ";AccessibleName=" + item.AccessibleName + ";HasPopup=" + hasPopup
                + ";Shortcut=" + item.ShortcutKeys + ";CheckOnClick=" + item.CheckOnClick
                + ";Checked=" + item.Checked);
            foreach (ToolStripItem child in item.DropDownItems) {
                var menuItem = child as ToolStripMenuItem;
                if (menuItem != null) AppendMenuReport(report, menuItem, level + 1);
            }
        }

        bool UsingWebEditor => false;
        /// <summary>
        /// Dialogs and the Escape key in menus call this to send focus back to the rich-text
        /// editor.
        /// </summary>
        void FocusWritingArea() {
            editor.Focus();
        }

        void RefreshWebEditorFromModel() {
        }

        void LoadSemanticHtml(string html) {
        }

        void ScheduleWebRefreshFromModel() {
        }

        void SetWebLayout() {
        }

        void SetWebReadOnly() {
        }

        void SetWebSpacedWriting() {
        }

        void SetWebSelectionFromModel() {
        }

        /// <summary>
        /// Only "copy" has an effect here; any other command string is ignored.
        /// </summary>
        void ExecuteWebEditCommand(string command) {
            if (command == "copy") CopySelectionToClipboard();
        }

        /// <summary>
        /// The hook is installed only once. The delegate is kept in a field so that it stays alive
        /// while unmanaged code holds the callback.
        /// </summary>
        void InstallMenuKeyboardHook() {
            if (menuKeyboardHook != IntPtr.Zero) return;
            menuKeyboardProc = MenuKeyboardHook;
            // A thread id of 0 makes this a desktop-wide low-level hook, which is why the callback
            // first checks that this form is in the foreground.
            menuKeyboardHook = SetWindowsHookEx(WhKeyboardLl, menuKeyboardProc, GetModuleHandle(null), 0);
        }

        /// <summary>
        /// Also clears the Alt flag, so a later install does not start as if Alt were already held.
        /// </summary>
        void RemoveMenuKeyboardHook() {
            if (menuKeyboardHook != IntPtr.Zero) { UnhookWindowsHookEx(menuKeyboardHook); menuKeyboardHook = IntPtr.Zero; }
            menuKeyboardProc = null; menuAltDown = false;
        }

        /// <summary>
        /// Tracks whether Alt (Menu or LMenu) is down and swallows a plain letter
        /// pressed while it is held. The letter is then turned into a menu mnemonic on the UI
        /// thread. Negative codes, other foreground windows, and a disposed form or one without a
        /// handle are always passed on unchanged.
        /// </summary>
        IntPtr MenuKeyboardHook(int code, IntPtr wParam, IntPtr lParam) {
            var foreground = GetForegroundWindow();
            if (code < 0 || IsDisposed || !IsHandleCreated || (foreground != Handle && !IsChild(Handle, foreground)))
                return CallNextHookEx(menuKeyboardHook, code, wParam, lParam);
            int message = wParam.ToInt32();
            // The first field of the low-level keyboard data is the virtual-key code.
            int key = Marshal.ReadInt32(lParam);
            if ((message == WmKeyDown || message == WmSysKeyDown) && (key == (int)Keys.Menu || key == (int)Keys.LMenu)) {
                menuAltDown = true; return CallNextHookEx(menuKeyboardHook, code, wParam, lParam);
            }
            if (menuAltDown && (message == WmKeyDown || message == WmSysKeyDown)) {
                // Tab ends the Alt sequence and is passed through untouched.
                if (key == (int)Keys.Tab) { menuAltDown = false; return CallNextHookEx(menuKeyboardHook, code, wParam, lParam); }
                // Clears a stale flag when the async state shows Alt is no longer held, for
                // example because its key-up was never seen.
                if ((GetAsyncKeyState(Keys.Menu) & 0x8000) == 0) {
                    menuAltDown = false; return CallNextHookEx(menuKeyboardHook, code, wParam, lParam);
                }
                bool shift = (GetAsyncKeyState(Keys.ShiftKey) & 0x8000) != 0;
                bool control = (GetAsyncKeyState(Keys.ControlKey) & 0x8000) != 0;
                if (IsMenuMnemonic(key, shift, control)) {
                    // This yields the key code as a character; key code 70 gives 'F'.
                    char mnemonic = (char)key;
                    BeginInvoke((MethodInvoker)delegate { ActivateMenuMnemonic(mnemonic); });
                    // A non-zero return stops the key from reaching the focused window. The menu
                    // is opened later through BeginInvoke, outside the hook callback.
                    return new IntPtr(1);
                }
            }
            if ((message == WmKeyUp || message == WmSysKeyUp) && (key == (int)Keys.Menu || key == (int)Keys.LMenu)) {
                menuAltDown = false; return CallNextHookEx(menuKeyboardHook, code, wParam, lParam);
            }
            return CallNextHookEx(menuKeyboardHook, code, wParam, lParam);
        }

        /// <summary>
        /// Only unmodified letters count, so Alt+Shift+F or Ctrl+Alt+F pass through to other
        /// handlers.
        /// </summary>
        internal static bool IsMenuMnemonic(int virtualKey, bool shift, bool control) {
            return virtualKey >= 'A' && virtualKey <= 'Z' && !shift && !control;
        }

        /// <summary>
        /// Used when no top menu matches a mnemonic; it puts focus on the first menu item without
        /// opening it.
        /// </summary>
        void ActivateMenuBar() {
            if (menu.Items.Count == 0) return;
            menu.Focus();
            menu.Items[0].Select();
        }

        /// <summary>
        /// Collects the available top-level items whose character after the first '&amp;' matches
        /// the mnemonic, ignoring case. With several matches, pressing the mnemonic again cycles
        /// through them: with three matches and the second selected, the third opens; with the
        /// third selected, it wraps to the first. When none is selected, the first match opens.
        /// </summary>
        void ActivateMenuMnemonic(char mnemonic) {
            var matches = new List<ToolStripMenuItem>();
            foreach (ToolStripItem item in menu.Items) {
                var top = item as ToolStripMenuItem;
                if (top == null || !top.Available) continue;
                int index = top.Text.IndexOf('&');
                if (index >= 0 && index + 1 < top.Text.Length &&
                    char.ToUpperInvariant(top.Text[index + 1]) == char.ToUpperInvariant(mnemonic)) matches.Add(top);
            }
            if (matches.Count == 0) { ActivateMenuBar(); return; }
            ToolStripMenuItem selected = matches[0];
            if (matches.Count > 1) {
                for (int i = 0; i < matches.Count; i++)
                    if (matches[i].Selected) { selected = matches[(i + 1) % matches.Count]; break; }
            }
            menu.Focus();
            selected.Select();
            OpenMenuDropDown(selected);
        }

        /// <summary>
        /// Hides any other open top menu, opens this one and points the cursor at its first
        /// selectable entry. Each handler is detached before it is attached, so reopening the same
        /// menu never adds a second one.
        /// </summary>
        void OpenMenuDropDown(ToolStripMenuItem item) {
            if (activeTopMenu != null && activeTopMenu != item) activeTopMenu.HideDropDown();
            item.ShowDropDown();
            activeTopMenu = item;
            activeDropDownIndex = FirstSelectable(item.DropDownItems, 0, 1);
            item.DropDown.KeyDown -= MenuDropDownKeyDown; item.DropDown.KeyDown += MenuDropDownKeyDown;
            item.DropDown.PreviewKeyDown -= MenuDropDownPreviewKeyDown; item.DropDown.PreviewKeyDown += MenuDropDownPreviewKeyDown;
            item.DropDown.Closed -= MenuDropDownClosed;
            item.DropDown.Closed += MenuDropDownClosed;
            item.DropDown.Focus();
            SelectActiveDropDownItem();
        }

        /// <summary>
        /// State is reset only when the closed drop-down belongs to the menu that is currently
        /// active, so closing an older menu does not wipe out a newer one.
        /// </summary>
        void MenuDropDownClosed(object sender, ToolStripDropDownClosedEventArgs e) {
            var dropDown = sender as ToolStripDropDown;
            if (activeTopMenu != null && dropDown == activeTopMenu.DropDown) {
                activeTopMenu = null; activeDropDownIndex = -1;
            }
        }

        /// <summary>
        /// Marking these keys as input keys delivers them to KeyDown instead of letting the
        /// drop-down consume them first, but only while HandleMenuNavigationKey owns them.
        /// </summary>
        void MenuDropDownPreviewKeyDown(object sender, PreviewKeyDownEventArgs e) {
            if (activeTopMenu != null && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Left ||
                e.KeyCode == Keys.Right || e.KeyCode == Keys.Home || e.KeyCode == Keys.End ||
                e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)) e.IsInputKey = true;
        }

        void MenuDropDownKeyDown(object sender, KeyEventArgs e) {
            if (HandleMenuNavigationKey(e.KeyCode)) {
                e.Handled = true; e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Returns true for every key it owns, even when nothing moves, so the key is suppressed.
        /// Selection and clicks run through BeginInvoke, after the key event has finished.
        /// </summary>
        bool HandleMenuNavigationKey(Keys key) {
            if (activeTopMenu == null) return false;
            if (key == Keys.Down || key == Keys.Up || key == Keys.Home || key == Keys.End) {
                // Down and Home search forward, while Up and End search backward. Home starts at 0
                // and End at the last index. Up and Down start one step from the current index;
                // with five items, Down from index 4 asks for 5, which FirstSelectable wraps to 0.
                int direction = key == Keys.Up || key == Keys.End ? -1 : 1;
                int start = key == Keys.Home ? 0 : key == Keys.End ? activeTopMenu.DropDownItems.Count - 1
                    : activeDropDownIndex + direction;
                int next = FirstSelectable(activeTopMenu.DropDownItems, start, direction);
                if (next >= 0) {
                    activeDropDownIndex = next;
                    BeginInvoke((MethodInvoker)SelectActiveDropDownItem);
                }
                return true;
            }
            if (key == Keys.Left || key == Keys.Right) {
                int current = menu.Items.IndexOf(activeTopMenu);
                int direction = key == Keys.Left ? -1 : 1;
                // Steps around the top menu with wraparound; with four items, Left from index 0
                // gives (0 - 1 + 4) % 4 = 3. The last step returns to the current item, so a lone
                // enabled menu reopens itself.
                for (int step = 1; step <= menu.Items.Count; step++) {
                    int index = (current + direction * step + menu.Items.Count) % menu.Items.Count;
                    var next = menu.Items[index] as ToolStripMenuItem;
                    if (next != null && next.Enabled && next.Visible) {
                        BeginInvoke((MethodInvoker)delegate { OpenMenuDropDown(next); });
                        break;
                    }
                }
                return true;
            }
            if (key == Keys.Enter) {
                if (activeDropDownIndex >= 0 && activeDropDownIndex < activeTopMenu.DropDownItems.Count) {
                    var selected = activeTopMenu.DropDownItems[activeDropDownIndex];
                    // The cursor is cleared before the click, so an action that opens a dialog
                    // does not find a stale menu state.
                    BeginInvoke((MethodInvoker)delegate { activeTopMenu = null; activeDropDownIndex = -1; selected.PerformClick(); });
                }
                return true;
            }
            if (key == Keys.Escape) {
                // The menu is captured first because the deferred hide runs after activeTopMenu
                // has already been set to null.
                var closing = activeTopMenu;
                activeTopMenu = null; activeDropDownIndex = -1;
                BeginInvoke((MethodInvoker)delegate { closing.HideDropDown(); FocusWritingArea(); });
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the first entry, searching from start in the given direction, that
        /// is not a separator and is available and enabled. It returns -1 for an empty list or when
        /// no entry qualifies. An out-of-range start is clamped to the nearest end and the search
        /// wraps, visiting each entry at most once. For example, with items [A, separator, disabled
        /// C, D], start 1 and direction 1 returns 3.
        /// </summary>
        static int FirstSelectable(ToolStripItemCollection items, int start, int direction) {
            if (items.Count == 0) return -1;
            int index = start < 0 ? items.Count - 1 : start >= items.Count ? 0 : start;
            for (int attempts = 0; attempts < items.Count; attempts++) {
                if (index < 0) index = items.Count - 1;
                if (index >= items.Count) index = 0;
                var candidate = items[index];
                if (!(candidate is ToolStripSeparator) && candidate.Available && candidate.Enabled) return index;
                index += direction;
            }
            return -1;
        }

        /// <summary>
        /// Runs deferred, so the cursor is checked again because it may have been cleared or moved
        /// since the call was queued.
        /// </summary>
        void SelectActiveDropDownItem() {
            if (activeTopMenu == null || activeDropDownIndex < 0 ||
                activeDropDownIndex >= activeTopMenu.DropDownItems.Count) return;
            activeTopMenu.DropDown.Focus();
            activeTopMenu.DropDownItems[activeDropDownIndex].Select();
        }

        /// <summary>
        /// Uses the saved document's folder. An unsaved document falls back to
        /// markdownImportDirectory, or to the user's Personal folder when that is null.
        /// </summary>
        string PandocBaseDirectory {
            get { return string.IsNullOrEmpty(currentPath)
                ? markdownImportDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                : Path.GetDirectoryName(currentPath); }
        }

        /// <summary>
        /// Clears the tracking collections first, so rebuilding the menu does not leave stale items
        /// in them. Groups follow the order in which categories first appear in
        /// PandocWriting.Commands.
        /// </summary>
        void BuildPandocMenu(ToolStripMenuItem writing) {
            inlineStyleItems.Clear(); pandocOnlyMenuItems.Clear();
            writing.DropDownItems.Add(Item(L.T("Pravila i sve naredbe Pandoc Markdowna...",
                "Pravila i sve naredbe Pandoc Markdowna...", "Pandoc Markdown rules and all commands..."),
                delegate { ShowPandocGuide(); }, Keys.Control | Keys.Alt | Keys.M));
            writing.DropDownItems.Add(PandocOnlyItem(L.T("Pandoc proširenja...", "Pandoc proširenja...", "Pandoc extensions..."),
                delegate { ShowPandocExtensions(); }));
            writing.DropDownItems.Add(PandocOnlyItem(L.T("Provjeri Pandoc sintaksu...", "Proveri Pandoc sintaksu...", "Check Pandoc syntax..."),
                delegate { CheckPandocSyntax(); }));
            writing.DropDownItems.Add(PandocOnlyItem(L.T("Izvezi putem Pandoca...", "Izvezi putem Pandoca...", "Export with Pandoc..."),
                delegate { ChoosePandocExport(); }));
            writing.DropDownItems.Add(new ToolStripSeparator());
            foreach (var grouped in PandocWriting.Commands.GroupBy(x => x.Category)) {
                var group = Item(grouped.Key, null, Keys.None);
                foreach (PandocCommand commandValue in grouped) {
                    // Each click delegate captures its own copy of the command.
                    PandocCommand command = commandValue;
                    Keys shortcut = Keys.None;
                    if (command.id == "bold") shortcut = Keys.Control | Keys.B;
                    else if (command.id == "italic") shortcut = Keys.Control | Keys.I;
                    else if (command.id == "underline") shortcut = Keys.Control | Keys.U;
                    else if (System.Text.RegularExpressions.Regex.IsMatch(command.id ?? "", "^heading[1-6]$"))
                        shortcut = Keys.Control | (Keys)('0' + int.Parse(command.id.Substring(7)));
                    else if (command.id == "body") shortcut = Keys.Control | Keys.D7;
                    var item = Item(command.Name, delegate { InsertPandocCommand(command); }, shortcut);
                    // The bold, italic and underline items are indexed by font style so that other
                    // code can reach them by style.
                    if (command.id == "bold") inlineStyleItems[FontStyle.Bold] = item;
                    else if (command.id == "italic") inlineStyleItems[FontStyle.Italic] = item;
                    else if (command.id == "underline") inlineStyleItems[FontStyle.Underline] = item;
                    item.Tag = command.id; item.ToolTipText = command.Rule;
                    item.AccessibleDescription = command.Rule;
                    if (!PandocWriting.SupportsPlainWriting(command)) pandocOnlyMenuItems.Add(item);
                    group.DropDownItems.Add(item);
                }
                // A whole category is also marked Pandoc-only when none of its commands supports
                // plain writing.
                if (grouped.All(command => !PandocWriting.SupportsPlainWriting(command)))
                    pandocOnlyMenuItems.Add(group);
                writing.DropDownItems.Add(group);
            }
        }

        ToolStripMenuItem PandocOnlyItem(string label, EventHandler click) {
            var item = Item(label, click, Keys.None);
            pandocOnlyMenuItems.Add(item);
            return item;
        }

        void ShowPandocGuide() {
            using (var guide = new PandocGuideForm(meta.markdown)) {
                if (guide.ShowDialog(this) == DialogResult.OK) InsertPandocCommand(guide.SelectedCommand);
            }
            FocusWritingArea();
        }

        /// <summary>
        /// Style commands (underline, headings, body, bold and italic) change formatting instead of
        /// text. A heading level comes from the id suffix, and ToggleInlineStyle gets true for
        /// bold. When markdown is off, only commands that support plain writing run. All other
        /// commands let PandocWriting.Insert compute the whole new text and selection.
        /// </summary>
        void InsertPandocCommand(PandocCommand command) {
            if (command == null || editor.ReadOnly) return;
            if (!meta.markdown && !PandocWriting.SupportsPlainWriting(command)) return;
            if (command.id == "underline") { ToggleInlineStyle(FontStyle.Underline); return; }
            if (command.kind == "heading" || command.kind == "body" || command.kind == "bold" || command.kind == "italic") {
                if (command.kind == "heading") SetWritingStyle(int.Parse(command.id.Substring(7)));
                else if (command.kind == "body") SetWritingStyle(0);
                else ToggleInlineStyle(command.kind == "bold");
                return;
            }
            PandocEdit edit = PandocWriting.Insert(command, editor.Text, editor.SelectionStart, editor.SelectionLength);
            if (edit.Text != editor.Text) {
                // A command's extension is switched on only when the edit actually changed the
                // text.
                if (!string.IsNullOrEmpty(command.extension))
                    PandocEngine.SetExtension(meta, command.extension, true);
                string oldText = editor.Text;
                // Only the differing middle is replaced, leaving text and formatting outside it
                // intact. For "abc" becoming "a**b**c", the prefix is 1 and the suffix is 1, so
                // "b" at position 1 is replaced with "**b**". The suffix bound stops it from
                // overlapping the prefix: for "aa" becoming "aaa", the prefix is 2 and the suffix
                // is 0, so a single "a" is inserted at position 2.
                int prefix = 0;
                while (prefix < oldText.Length && prefix < edit.Text.Length &&
                    oldText[prefix] == edit.Text[prefix]) prefix++;
                int suffix = 0;
                while (suffix < oldText.Length - prefix && suffix < edit.Text.Length - prefix &&
                    oldText[oldText.Length - suffix - 1] == edit.Text[edit.Text.Length - suffix - 1]) suffix++;
                editor.Select(prefix, oldText.Length - prefix - suffix);
                editor.SelectedText = edit.Text.Substring(prefix,
                    edit.Text.Length - prefix - suffix);
                modified = true; parsedMarkdown = null; UpdateTitle(); UpdateStatus();
            }
            // The requested selection is clamped to the editor's current length, so an offset
            // beyond the end cannot be selected.
            editor.Select(Math.Min(edit.SelectionStart, editor.TextLength),
                Math.Min(edit.SelectionLength,
                    Math.Max(0, editor.TextLength - edit.SelectionStart)));
            FocusWritingArea();
            editor.ScrollToCaret();
            // Because ?? binds more loosely than +, the extension note is added only when the edit
            // gives no message of its own.
            AnnounceFromEditor(edit.Message ?? command.Name +
                (string.IsNullOrEmpty(command.extension) ? "" : L.T(". Uključeno proširenje ",
                    ". Uključeno proširenje ", ". Enabled extension ") + command.extension));
        }

        /// <summary>
        /// Builds a modal list of every extension with its current state for this document, sorted
        /// by name. Cancel leaves meta untouched. Save replaces meta.pandocExtensions with an empty
        /// list, then applies each checkbox through SetExtension, so the stored settings are
        /// rebuilt entirely from the dialog.
        /// </summary>
        void ShowPandocExtensions() {
            using (var dialog = new AccessibleForm {
                Text = L.T("Pandoc proširenja", "Pandoc proširenja", "Pandoc extensions"),
                Width = 680, Height = 650, MinimumSize = new Size(500, 430),
                StartPosition = FormStartPosition.CenterParent, Font = AccessibilityVisuals.InterfaceFont
            }) {
                var note = new Label {
                    Dock = DockStyle.Top, Height = 78, Padding = new Padding(10),
                    Text = L.T("Razmaknica uključuje ili isključuje proširenje. Postavke se pamte za dokument. Nazivi odgovaraju Pandocovim opcijama; promjene mogu promijeniti tumačenje postojećeg teksta.",
                               "Razmaknica uključuje ili isključuje proširenje. Podešavanja se pamte za dokument. Promene mogu promeniti tumačenje postojećeg teksta.",
                               "Space toggles an extension. Settings are remembered for the document. Names match Pandoc options; changes can alter how existing text is interpreted.")
                };
                var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true,
                    IntegralHeight = false, AccessibleName = dialog.Text,
                    HorizontalScrollbar = true };
                Dictionary<string, bool> values = PandocEngine.Extensions(meta);
                foreach (KeyValuePair<string, bool> item in values.OrderBy(x => x.Key))
                    list.Items.Add(item.Key, item.Value);
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50,
                    FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
                var cancel = new Button { Text = L.T("Odustani", "Otkaži", "Cancel"),
                    DialogResult = DialogResult.Cancel, AutoSize = true };
                var save = new Button { Text = L.T("Spremi", "Sačuvaj", "Save"),
                    DialogResult = DialogResult.OK, AutoSize = true };
                var defaults = new Button { Text = L.T("Pandoc zadano", "Pandoc podrazumevano", "Pandoc defaults"), AutoSize = true };
                // Only resets the checkboxes to the states derived from a fresh DocumentMeta;
                // nothing is stored until Save is pressed.
                defaults.Click += delegate {
                    Dictionary<string, bool> defaultValues = PandocEngine.Extensions(new DocumentMeta());
                    for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, defaultValues[(string)list.Items[i]]);
                };
                // With right-to-left flow, Cancel, added first, sits at the far right.
                foreach (var child in new[] { cancel, save, defaults }) {
                    child.AccessibleName = child.Text; buttons.Controls.Add(child);
                }
                // The filling list is added first so it takes the space left after the top note
                // and the bottom buttons are docked. Enter maps to Save and Escape to Cancel.
                dialog.Controls.Add(list); dialog.Controls.Add(note); dialog.Controls.Add(buttons);
                dialog.AcceptButton = save; dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) == DialogResult.OK) {
                    meta.pandocExtensions = new List<string>();
                    for (int i = 0; i < list.Items.Count; i++) {
                        PandocEngine.SetExtension(meta, (string)list.Items[i], list.GetItemChecked(i));
                    }
                    modified = true; parsedMarkdown = null; UpdateTitle(); UpdateStatus();
                }
            }
            FocusWritingArea();
        }
	}
}
