/*
 * Builds the main writing window, a white or tinted paper page on a darker desk, with a toolbar, a
 * menu, clickable status labels, themes and menu helpers. The constructor loads settings and
 * applies an optional language override. It then builds the menus and toolbar, places the editor
 * inside a scrolling paper canvas, and wires the editor and form events. After that it creates a
 * blank document and opens any existing path it was given. ApplyWritepadTheme recolours the form,
 * editor and every strip from the dark and dyslexia flags, and it uses system colours when Windows
 * high contrast is on. Settings and language must be set before the first L.T call, since every
 * label is produced from them.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace WriterApp
{
    internal sealed partial class WriterForm : AccessibleForm
    {
        /// <summary>
        /// Loaded once in the constructor; the theme code and the toolbar toggles read the dark and
        /// dyslexia flags from this one instance.
        /// </summary>
        private readonly AppSettings settings;

        internal WriterForm(string initialPath, string languageOverride)
        {
            settings = AppSettings.Load();
            // Only the three known codes replace the stored language. Any other value, including
            // null or an empty string, keeps what the settings file holds.
            if (languageOverride == "hr" || languageOverride == "sr" || languageOverride == "en") settings.language = languageOverride;
            // This must run before any L.T call below, so that every caption and accessible name
            // is produced in the chosen language.
            L.Set(settings.Language);
            AccessibilityVisuals.Configure(settings.darkMode, settings.dyslexiaMode);
            CloudService.UseServerFromEnvironment();
            Text = "Writepad 3.4.1";
            Width = 1100;
            Height = 780;
            MinimumSize = new Size(650, 450);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            Font = AccessibilityVisuals.InterfaceFont;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            BuildMenus();
            BuildEditorContextMenu();
            BuildWritingToolbar();
            editor.AcceptsTab = true;
            editor.DetectUrls = true;
            editor.EnableAutoDragDrop = true;
            editor.HideSelection = false;
            // The size comes straight from the settings; SafeFont only changes the face when the
            // stored font cannot be built.
            editor.Font = SafeFont(settings.defaultFont, settings.defaultSize, FontStyle.Regular);
            editor.DocumentAccessibleName = L.T("Novi dokument, područje za pisanje",
                "Novi dokument, oblast za pisanje", "New document, writing area");
            // The document name is copied into AccessibleName so that screen readers announce it
            // when the writing area gets focus. The description is cleared so that only the name
            // is read.
            editor.AccessibleName = editor.DocumentAccessibleName;
            editor.AccessibleDescription = "";
            editor.AccessibleRole = AccessibleRole.Text;
            editor.BorderStyle = BorderStyle.FixedSingle;
            ApplyEditorWordWrap();
            canvas.Dock = DockStyle.Fill;
            canvas.AutoScroll = true;
            canvas.TabStop = false;
            canvas.AccessibleName = L.T("Papir za pisanje", "Papir za pisanje", "Writing paper");
            // The canvas keeps a reference to the editor as its page and also hosts it as a child
            // control, so LayoutEditor can place the page inside the scrolling area.
            canvas.PaperPage = editor;
            canvas.Controls.Add(editor);
            // The fill-docked canvas is added before the strips. WinForms docks later-added
            // controls first, so the menu and toolbar take the top edge and the canvas fills what
            // remains.
            Controls.Add(canvas);
            Controls.Add(writingToolbar);
            Controls.Add(menu);

            progress.Visible = false;
            progress.AccessibleName = L.T("Napredak prema cilju pisanja", "Napredak prema cilju pisanja", "Writing goal progress");
            countLabel.IsLink = true;
            countLabel.ToolTipText = L.T("Kliknite za sve brojače.", "Kliknite za sve brojače.", "Click for all counts.");
            // The count, page and goal labels act as links, so a mouse click opens the same
            // dialogs as their menu commands.
            countLabel.Click += (s, e) => ShowTextCounts();
            pageStatus.IsLink = true;
            pageStatus.ToolTipText = L.T("Kliknite za odlazak na stranicu.", "Kliknite za odlazak na stranicu.", "Click to go to a page.");
            pageStatus.Click += (s, e) => GoToPage();
            targetLabel.IsLink = true;
            targetLabel.ToolTipText = L.T("Kliknite za cilj pisanja.", "Kliknite za cilj pisanja.", "Click to set a writing goal.");
            targetLabel.Click += (s, e) => SetWritingGoal();
            status.Items.Add(countLabel);
            status.Items.Add(targetLabel);
            status.Items.Add(progress);
            status.Dock = DockStyle.Bottom;
            status.AccessibleName = L.T("Informacije o dokumentu", "Informacije o dokumentu", "Document information");
            Controls.Add(status);
            BuildAudioPanel();
            Controls.Add(audioPanel);
            InitializeDocumentSwitcher();
            ApplyWritepadTheme();
            // The tick stops the timer first, so each Start produces exactly one refresh of the
            // page map, status and web view. The IsDisposed check skips that work if the form has
            // already closed.
            documentRefreshTimer.Tick += (s, e) => { documentRefreshTimer.Stop(); if (!IsDisposed) { RefreshPageMap(); UpdateStatus(); ScheduleWebRefreshFromModel(); } };
            annotationTimer.Tick += AnnotationTimerTick;

            MainMenuStrip = menu;
            editor.TextChanged += EditorTextChanged;
            editor.KeyDown += EditorKeyDown;
            editor.KeyUp += EditorKeyUp;
            editor.KeyPress += EditorKeyPress;
            editor.SelectionChanged += EditorSelectionChanged;
            editor.MouseDown += EditorMouseDown;
            canvas.Resize += (s, e) => LayoutEditor();
            // UpdateStatus is skipped while meta is still null, because Resize can fire during
            // construction before NewDocument has run.
            Resize += (s, e) => { LayoutEditor(); if (meta != null) UpdateStatus(); };
            FormClosing += OnClosing;
            // Layout is repeated once the window has its real size, then the menu keyboard hook is
            // installed and focus is placed in the text.
            Shown += (s, e) => { LayoutEditor(); InstallMenuKeyboardHook(); FocusWritingArea(); };
            // A blank document is always created first, so the window has a document even when
            // initialPath is empty or names a file that does not exist.
            NewDocument(false);
            if (!string.IsNullOrWhiteSpace(initialPath) && File.Exists(initialPath)) OpenDocument(initialPath);
            UpdateStatus();
            InitializeWritingTools();
        }

        /// <summary>
        /// If building the requested font throws, an Arial font of the same size and style is
        /// returned instead. The editor therefore always gets a font even when the stored face name
        /// is unusable.
        /// </summary>
        private static Font SafeFont(string name, float size, FontStyle style)
        {
            try
            {
                return new Font(name, size, style);
            }
            catch
            {
                return new Font("Arial", size, style);
            }
        }

        private void BuildWritingToolbar()
        {
            // Clearing first means a second call rebuilds the toolbar instead of adding duplicate
            // buttons.
            writingToolbar.Items.Clear();
            writingToolbar.AccessibleName = L.T("Alati za pisanje", "Alati za pisanje", "Writing tools");
            var smaller = new ToolStripButton(L.T("A−  Smanji font", "A−  Smanji font", "A−  Decrease font"));
            var larger = new ToolStripButton(L.T("A+  Povećaj font", "A+  Povećaj font", "A+  Increase font"));
            smaller.DisplayStyle = larger.DisplayStyle = ToolStripItemDisplayStyle.Text;
            // After resizing, focus goes back to the editor, so a keyboard user can keep typing
            // without tabbing back from the toolbar.
            smaller.Click += (s, e) => { ChangeAccessibleFont(-1); FocusWritingArea(); };
            larger.Click += (s, e) => { ChangeAccessibleFont(1); FocusWritingArea(); };
            writingToolbar.Items.Add(smaller);
            writingToolbar.Items.Add(larger);
            // The two mode buttons are kept in fields so that other code can update their state,
            // for example UpdateAccessibilityMenuChecks.
            darkModeButton = new ToolStripButton(L.T("Tamni način", "Tamni režim", "Dark mode")) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            dyslexiaModeButton = new ToolStripButton(L.T("Prikaz za disleksiju", "Prikaz za disleksiju", "Dyslexia-friendly display")) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            darkModeButton.Click += (s, e) => ToggleDarkMode();
            dyslexiaModeButton.Click += (s, e) => ToggleDyslexiaMode();
            writingToolbar.Items.Add(darkModeButton);
            writingToolbar.Items.Add(dyslexiaModeButton);
            // Margins and padding are set only after every button exists, so all four get the same
            // spacing.
            foreach (ToolStripItem item in writingToolbar.Items)
            {
                item.Margin = new Padding(3);
                item.Padding = new Padding(8, 2, 8, 2);
            }
        }

        private void ApplyFramedStrips(ProfessionalColorTable colors, Color frame, Color checkedBack)
        {
            writingToolbar.Renderer = new WritepadToolStripRenderer(colors, frame, checkedBack);
            // Each strip gets its own renderer instance built from the same colours.
            status.Renderer = new WritepadToolStripRenderer(colors, frame, checkedBack);
            foreach (ToolStripStatusLabel label in new[] { pageStatus, countLabel, targetLabel })
            {
                label.Margin = new Padding(4, 3, 4, 3);
                label.Padding = new Padding(6, 1, 6, 1);
            }
        }

        private void ApplyWritepadTheme()
        {
            // Configure runs again because the dark or dyslexia flag may have changed since the
            // constructor.
            AccessibilityVisuals.Configure(settings.darkMode, settings.dyslexiaMode);
            AccessibilityVisuals.Apply(this);
            // In high contrast, system colours replace the custom palette and the method returns
            // early. Apply runs a second time so that child controls pick up the reset colours.
            if (SystemInformation.HighContrast)
            {
                BackColor = SystemColors.Control;
                ForeColor = SystemColors.ControlText;
                canvas.BackColor = SystemColors.AppWorkspace;
                editor.BackColor = SystemColors.Window;
                editor.ForeColor = SystemColors.WindowText;
                editor.BorderStyle = BorderStyle.FixedSingle;
                AccessibilityVisuals.Apply(this);
                ApplyFramedStrips(new ProfessionalColorTable(), SystemColors.ControlText, SystemColors.Highlight);
                ApplyDyslexiaPresentation();
                UpdateAccessibilityMenuChecks();
                return;
            }

            // The dark flag is tested first and overrides dyslexia. For example, with both on the
            // paper is (18, 18, 18), not the cream (255, 253, 235).
            Color text = settings.darkMode ? Color.White : Color.FromArgb(20, 24, 28);
            Color paper = settings.darkMode ? Color.FromArgb(18, 18, 18) : settings.dyslexiaMode ? Color.FromArgb(255, 253, 235) : Color.White;
            Color desk = settings.darkMode ? Color.FromArgb(10, 10, 10) : settings.dyslexiaMode ? Color.FromArgb(235, 241, 246) : Color.FromArgb(225, 232, 238);
            Color chrome = settings.darkMode ? Color.FromArgb(24, 24, 24) : settings.dyslexiaMode ? Color.FromArgb(255, 253, 235) : Color.FromArgb(242, 246, 250);
            Color chromeText = text;
            BackColor = desk;
            ForeColor = text;
            canvas.BackColor = desk;
            editor.BackColor = paper;
            editor.ForeColor = text;
            // The border is removed only in the custom palette; the high-contrast branch keeps
            // FixedSingle so the page edge stays visible against system colours.
            editor.BorderStyle = BorderStyle.None;
            menu.BackColor = chrome;
            menu.ForeColor = chromeText;
            menu.Renderer = new ToolStripProfessionalRenderer(new WritepadColorTable(settings.darkMode, settings.dyslexiaMode));
            var colors = new WritepadColorTable(settings.darkMode, settings.dyslexiaMode);
            writingToolbar.BackColor = chrome;
            writingToolbar.ForeColor = chromeText;
            ApplyFramedStrips(colors, colors.FrameColor, colors.CheckedColor);
            foreach (ToolStripItem item in writingToolbar.Items)
            {
                item.BackColor = chrome;
                item.ForeColor = chromeText;
            }
            foreach (ToolStripMenuItem item in menu.Items)
                ApplyMenuTheme(item, chrome, chromeText);
            status.BackColor = chrome;
            status.ForeColor = chromeText;
            // All link colour states are set to the text colour, so the clickable labels do not
            // change to the default link colours and stay readable on the chrome.
            foreach (ToolStripStatusLabel label in new[] { countLabel, targetLabel, pageStatus })
                label.ForeColor = label.LinkColor = label.ActiveLinkColor = label.VisitedLinkColor = chromeText;
            audioPanel.BackColor = paper;
            audioPanel.ForeColor = text;
            audioLabel.ForeColor = text;
            ApplyDyslexiaPresentation();
            UpdateAccessibilityMenuChecks();
        }

        /// <summary>
        /// Recurses through nested dropdowns. Non-menu children such as separators are recoloured
        /// but not descended into.
        /// </summary>
        private static void ApplyMenuTheme(ToolStripMenuItem item, Color back, Color fore)
        {
            item.BackColor = back;
            item.ForeColor = fore;
            foreach (ToolStripItem child in item.DropDownItems)
            {
                child.BackColor = back;
                child.ForeColor = fore;
                var menuChild = child as ToolStripMenuItem;
                if (menuChild != null) ApplyMenuTheme(menuChild, back, fore);
            }
        }

        /// <summary>
        /// The shortcut is written into the caption after " - " and ShowShortcutKeys is turned off,
        /// so it is not shown twice. The accessible name drops the '&amp;' mnemonic marker. For
        /// example, "&amp;Save" with Control+S gives the caption "&amp;Save - Ctrl+S" and the name
        /// "Save - Ctrl+S".
        /// </summary>
        private ToolStripMenuItem Item(string text, EventHandler click = null, Keys shortcut = Keys.None)
        {
            string shortcutText = shortcut == Keys.None ? "" : new KeysConverter().ConvertToString(shortcut);
            ToolStripMenuItem item = MenuItem(text + (shortcut == Keys.None ? "" : " - " + shortcutText));
            if (click != null) item.Click += click;
            item.AccessibleName = text.Replace("&", "") + (shortcut == Keys.None ? "" : " - " + shortcutText);
            if (shortcut != Keys.None)
            {
                item.ShortcutKeys = shortcut;
                item.ShowShortcutKeys = false;
            }
            return item;
        }

        private ToolStripMenuItem MenuItem(string text)
        {
            // Every menu item is created through this helper, so all of them share
            // AccessibleMenuItem's behaviour.
            return new AccessibleMenuItem(text);
        }

        /// <summary>
        /// Strips the '&amp;' marker for the spoken name and clears the description, so a screen
        /// reader announces only the submenu title.
        /// </summary>
        private void MarkSubmenu(ToolStripMenuItem item)
        {
            item.AccessibleName = item.Text.Replace("&", "");
            item.AccessibleDescription = "";
        }

        private void MarkTopMenu(ToolStripMenuItem item)
        {
            // Uses the same naming rule as MarkSubmenu, applied to top-level menu headers.
            item.AccessibleName = item.Text.Replace("&", "");
            item.AccessibleDescription = "";
        }
    }
}
