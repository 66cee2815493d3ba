/*
 * Base for plain-text writing windows that save to .txt files. A derived class supplies
 * WindowName, builds its menus with Item, TopMenu and AddFileSaveAndClose, then calls FinishLayout
 * to dock the controls and apply colours. Typing sets a modified flag shown as "*" in the title.
 * Save clears it, and closing asks to save first. Announce passes status messages both to the
 * status strip and to UI Automation for screen readers.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Automation;

namespace WriterApp
{
    internal abstract class PlainWritingForm : AccessibleForm
    {
        protected readonly AppSettings settings;
        protected readonly MenuStrip menu = new MenuStrip();
        protected readonly TextBox editor = new TextBox();
        private readonly AccessibleStatusStrip status = new AccessibleStatusStrip();
        private readonly ToolStripStatusLabel statusLabel = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly string untitledName;
        private string savedPath;
        protected bool modified;
        internal string LastAnnouncement { get; private set; }
        protected abstract string WindowName { get; }

        protected PlainWritingForm(AppSettings settings, string untitledName)
        {
            this.settings = settings;
            this.untitledName = untitledName;
            Width = 1000; Height = 720; MinimumSize = new Size(600, 420);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // AcceptsTab is false, so Tab moves focus out of the editor. MaxLength 0 removes the
            // TextBox length limit.
            editor.Multiline = true; editor.AcceptsReturn = true; editor.AcceptsTab = false;
            editor.ScrollBars = ScrollBars.Vertical; editor.WordWrap = true; editor.MaxLength = 0;
            editor.Dock = DockStyle.Fill;
            editor.HideSelection = false;
            // The font falls back to Arial if the configured one fails, and is never smaller than
            // 12 points.
            editor.Font = SafeFont(settings.defaultFont, Math.Max(12f, settings.defaultSize));
            // Any text change marks the window modified, including text set from code. The title
            // is rebuilt only on the first change.
            editor.TextChanged += (sender, e) => { if (!modified) { modified = true; UpdateTitle(); } };
            status.Dock = DockStyle.Bottom; status.Items.Add(statusLabel); menu.Dock = DockStyle.Top;
            MainMenuStrip = menu;
            FormClosing += OnClosingWindow;
            Shown += (sender, e) => editor.Focus();
        }

        /// <summary>
        /// Must run after the menus are built, since it colours the items already present. The
        /// editor is added first so the docked bars take their edges before the Fill editor takes
        /// the remaining space.
        /// </summary>
        protected void FinishLayout(Control bottomPanel)
        {
            Controls.Add(editor);
            if (bottomPanel != null) Controls.Add(bottomPanel);
            Controls.Add(status);
            Controls.Add(menu);
            // In high contrast the custom colours are skipped, leaving system colours in effect.
            if (!SystemInformation.HighContrast)
            {
                WritepadColorTable colors = new WritepadColorTable(settings.darkMode, settings.dyslexiaMode);
                menu.Renderer = new ToolStripProfessionalRenderer(colors);
                foreach (ToolStripMenuItem item in menu.Items)
                    ApplyMenuColors(item, AccessibilityVisuals.Background, AccessibilityVisuals.TextColor);
            }
            UpdateTitle();
        }

        /// <summary>
        /// Recurses through every nested dropdown, colouring separators and other items too.
        /// </summary>
        private static void ApplyMenuColors(ToolStripMenuItem item, Color back, Color fore)
        {
            item.BackColor = back; item.ForeColor = fore;
            foreach (ToolStripItem child in item.DropDownItems)
            {
                child.BackColor = back; child.ForeColor = fore;
                ToolStripMenuItem submenu = child as ToolStripMenuItem;
                if (submenu != null) ApplyMenuColors(submenu, back, fore);
            }
        }

        private static Font SafeFont(string name, float size)
        {
            try { return new Font(name, size); }
            catch { return new Font("Arial", size); }
        }

        /// <summary>
        /// Uses untitledName until the first successful save. The editor's accessible name repeats
        /// the file name with a localized suffix.
        /// </summary>
        protected void UpdateTitle()
        {
            string name = savedPath == null ? untitledName : Path.GetFileName(savedPath);
            Text = (modified ? "*" : "") + name + " - " + WindowName + " - Writepad 3.4.1";
            editor.AccessibleName = name + L.T(", područje za pisanje", ", oblast za pisanje", ", writing area");
        }
        /// <summary>
        /// The shortcut appears only in the label text. The keys themselves are handled in
        /// ProcessCmdKey. For example, "&amp;Save file" with "Ctrl+S" becomes "&amp;Save file -
        /// Ctrl+S", and its accessible name drops the "&amp;".
        /// </summary>
        protected ToolStripMenuItem Item(string text, EventHandler click, string shortcut)
        {
            string visible = string.IsNullOrEmpty(shortcut) ? text : text + " - " + shortcut;
            ToolStripMenuItem item = new AccessibleMenuItem(visible);
            if (click != null) item.Click += click;
            item.AccessibleName = visible.Replace("&", "");
            return item;
        }
        protected ToolStripMenuItem TopMenu(string text) { ToolStripMenuItem i = new AccessibleMenuItem(text); i.AccessibleName = text.Replace("&", ""); i.AccessibleDescription = ""; return i; }
        protected ToolStripMenuItem AddFileSaveAndClose(ToolStripMenuItem file, string closeText) { file.DropDownItems.Add(Item(L.T("&Spremi datoteku", "&Sačuvaj datoteku", "&Save file"), delegate { Save(); }, "Ctrl+S"));
            file.DropDownItems.Add(new ToolStripSeparator()); ToolStripMenuItem close = Item(closeText, delegate { Close(); }, "Ctrl+W"); file.DropDownItems.Add(close); return close; }
        /// <summary>
        /// Unlike ShowStatus, this also records LastAnnouncement and speaks the message through the
        /// status strip and a UI Automation notification. Any failure of the notification is
        /// ignored.
        /// </summary>
        internal void Announce(string message) { LastAnnouncement = message; statusLabel.Text = message; statusLabel.AccessibleName = message; status.Announce(message);
            try { ScreenReader.Notify(AccessibilityObject, message, false); } catch { } }
        protected void ShowStatus(string message) { statusLabel.Text = message; statusLabel.AccessibleName = message; }
        /// <summary>
        /// Ctrl+S and Ctrl+W are caught here, before the editor gets them.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        { if (keyData == (Keys.Control | Keys.S)) { Save(); return true; }
            if (keyData == (Keys.Control | Keys.W)) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData); }
        /// <summary>
        /// Asks for a path only when none is known yet. Returns false if the dialog is cancelled or
        /// the write fails, leaving savedPath and the modified flag unchanged.
        /// </summary>
        internal bool Save()
        { string path = savedPath;
          if (path == null)
          { using (SaveFileDialog dialog = new SaveFileDialog())
            { dialog.Title = L.T("Spremi datoteku", "Sačuvaj datoteku", "Save file");
              dialog.Filter = L.T("Tekstualni dokument (*.txt)|*.txt", "Tekstualni dokument (*.txt)|*.txt", "Text document (*.txt)|*.txt");
              dialog.DefaultExt = "txt"; dialog.AddExtension = true; dialog.OverwritePrompt = true;
              dialog.FileName = untitledName + ".txt";
              if (dialog.ShowDialog(this) != DialogResult.OK) { editor.Focus(); return false; }
              path = dialog.FileName; } }
          // Any other extension has .txt appended, so "notes.md" becomes "notes.md.txt".
          if (!string.Equals(Path.GetExtension(path), ".txt", StringComparison.OrdinalIgnoreCase)) path += ".txt";
          try { File.WriteAllText(path, editor.Text, Encoding.UTF8); }
          catch (Exception ex) { AccessibleDialog.Alert(this, L.T("Spremanje nije uspjelo", "Čuvanje nije uspelo", "Save failed"), ex.Message); editor.Focus(); return false; }
          savedPath = path; modified = false; UpdateTitle(); editor.Focus(); Announce(L.T("Spremljeno: ", "Sačuvano: ", "Saved: ") + Path.GetFileName(path)); return true; }
        /// <summary>
        /// Setting the path renames the title but leaves the modified flag as it is.
        /// </summary>
        internal string SavedPath { get { return savedPath; } set { savedPath = value; UpdateTitle(); } }
        /// <summary>
        /// An unmodified or empty editor closes without asking. Cancel, or Yes followed by a failed
        /// save, keeps the window open.
        /// </summary>
        private void OnClosingWindow(object sender, FormClosingEventArgs e){ if(!modified || editor.TextLength == 0) return; DialogResult r = AccessibleDialog.Ask(this, WindowName, L.T("Spremiti promjene prije zatvaranja?", "Sačuvati izmene pre zatvaranja?", "Save changes before closing?"), MessageBoxButtons.YesNoCancel); if(r == DialogResult.Cancel || (r == DialogResult.Yes && !Save())) { e.Cancel=true; editor.Focus(); } }
    }
}
