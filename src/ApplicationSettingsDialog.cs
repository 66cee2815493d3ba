/*
 * Builds and runs the Preferences dialog. It has options to list the app among editors for text
 * and Word files, buttons that ask Windows to make it the default app, and the default font for
 * new documents. Create builds the base form and hands its key controls back through out
 * parameters. Show enlarges that form, moves OK and Cancel down, adds the font controls and wires
 * the default-app buttons before showing it. The choices come back as one
 * ApplicationSettingsResult, or null when the user cancels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WriterApp
{
    sealed class ApplicationSettingsResult
    {
        public bool UseForTextFiles;
        public bool UseForDocxFiles;
        /// <summary>
        /// Set to true only when the user closed the dialog with one of the two default-app
        /// buttons.
        /// </summary>
        public bool OpenDefaultApps;
        /// <summary>
        /// Either ".txt" or ".docx" when OpenDefaultApps is true, otherwise null.
        /// </summary>
        public string DefaultExtension;
        public string FontName;
        public float FontSize;
    }

    static class ApplicationSettingsDialog
    {
        /// <summary>
        /// The returned form is not disposed here, so the caller owns it and must dispose it, as
        /// Show does with using. The buttons get no click handlers here, so their behaviour comes
        /// from whoever wires them.
        /// </summary>
        internal static Form Create(bool useForTextFiles, bool useForDocxFiles, out CheckBox useText, out CheckBox useDocx, out Button setTextDefault, out Button setDocxDefault)
        {
            Form form = DialogLayout.Form(L.T("Postavke", "Podešavanja", "Preferences"), 650, 400);
            string textLabel = L.T("Prikaži Writepad među uređivačima tekstualnih datoteka (.txt i .md)", "Prikaži Writepad među uređivačima tekstualnih datoteka (.txt i .md)", "Show Writepad among editors for text files (.txt and .md)");
            CheckBox useTextControl = new CheckBox { Left = 20, Top = 24, Width = 590, Height = 34, Text = textLabel, Checked = useForTextFiles, AccessibleName = textLabel, AccessibleDescription = L.T("Uključuje ili isključuje Writepad na popisu aplikacija za otvaranje tekstualnih datoteka.", "Uključuje ili isključuje Writepad na spisku aplikacija za otvaranje tekstualnih datoteka.", "Adds or removes Writepad from the apps that can open text files.") };
            string docxLabel = L.T("Prikaži Writepad među uređivačima dokumenata Word (.docx)", "Prikaži Writepad među uređivačima dokumenata Word (.docx)", "Show Writepad among editors for Word documents (.docx)");
            CheckBox docx = new CheckBox { Left = 20, Top = 64, Width = 590, Height = 34, Text = docxLabel, Checked = useForDocxFiles, AccessibleName = docxLabel, AccessibleDescription = L.T("Registrira Writepad kao dostupni uređivač DOCX datoteka, ali ne mijenja zadani program bez vaše potvrde u Windowsu.", "Registruje Writepad kao dostupni uređivač DOCX datoteka, ali ne menja podrazumevani program bez vaše potvrde u Windowsu.", "Registers Writepad as an available DOCX editor but does not change the default app without your confirmation in Windows.") };
            string setTextDefaultLabel = L.T("Postavi Writepad kao zadani program za .txt...", "Postavi Writepad kao podrazumevani program za .txt...", "Set Writepad as the default app for .txt...");
            Button textDefault = new Button { Left = 20, Top = 112, Width = 360, Height = 34, Text = setTextDefaultLabel, AccessibleName = setTextDefaultLabel, AccessibleDescription = L.T("Otvara Windowsove postavke zadanih aplikacija, gdje potvrđujete Writepad za nastavak .txt.", "Otvara Windows podešavanja podrazumevanih aplikacija, gde potvrđujete Writepad za nastavak .txt.", "Opens Windows Default Apps settings, where you confirm Writepad for the .txt extension.") };
            string setDocxDefaultLabel = L.T("Postavi Writepad kao zadani uređivač za .docx...", "Postavi Writepad kao podrazumevani uređivač za .docx...", "Set Writepad as the default editor for .docx...");
            Button docxDefault = new Button { Left = 20, Top = 154, Width = 420, Height = 34, Text = setDocxDefaultLabel, AccessibleName = setDocxDefaultLabel, AccessibleDescription = L.T("Otvara Windowsove postavke zadanih aplikacija, gdje vi potvrđujete Writepad za nastavak .docx.", "Otvara Windows podešavanja podrazumevanih aplikacija, gde vi potvrđujete Writepad za nastavak .docx.", "Opens Windows Default Apps settings, where you confirm Writepad for the .docx extension.") };
            Label description = new Label { Left = 20, Top = 202, Width = 590, Height = 56, Text = L.T("Otvaranje DOCX datoteke u Writepadu nikada ga samo po sebi ne postavlja kao zadani program. Windows zahtijeva vašu potvrdu.", "Otvaranje DOCX datoteke u Writepadu ga nikada samo po sebi ne postavlja kao podrazumevani program. Windows zahteva vašu potvrdu.", "Opening a DOCX file in Writepad never makes it the default app by itself. Windows requires your confirmation."), AccessibleName = L.T("Objašnjenje postavljanja zadanog programa", "Objašnjenje postavljanja podrazumevanog programa", "Default app explanation") };
            Button ok = DialogLayout.Button(L.T("Spremi", "Sačuvaj", "Save"), 385, 285, DialogResult.OK);
            Button cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 505, 285, DialogResult.Cancel);
            form.Controls.AddRange(new Control[] { useTextControl, docx, textDefault, docxDefault, description, ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            form.Shown += delegate { useTextControl.Focus(); };
            useText = useTextControl;
            useDocx = docx;
            setTextDefault = textDefault;
            setDocxDefault = docxDefault;
            return form;
        }

        /// <summary>
        /// Shorter overload with the Word-file option unchecked. Its setDefault receives the .txt
        /// default button, and the .docx controls are dropped into locals.
        /// </summary>
        internal static Form Create(bool useForTextFiles, out CheckBox useText, out Button setDefault)
        {
            CheckBox useDocx;
            Button setDocxDefault;
            return Create(useForTextFiles, false, out useText, out useDocx, out setDefault, out setDocxDefault);
        }

        public static ApplicationSettingsResult Show(IWin32Window owner, bool useForTextFiles, bool useForDocxFiles, string fontName, float fontSize)
        {
            CheckBox useText, useDocx;
            Button setTextDefault, setDocxDefault;
            using (Form form = Create(useForTextFiles, useForDocxFiles, out useText, out useDocx, out setTextDefault, out setDocxDefault))
            {
                // Grows the form by 135 pixels and moves only OK and Cancel by that amount, from
                // Top 285 to 420. The two default-app buttons stay put, which leaves room for the
                // font section between 295 and 360.
                form.Height += 135;
                foreach (Control control in form.Controls)
                    if (control is Button && control != setTextDefault && control != setDocxDefault) control.Top += 135;

                ComboBox font = new ComboBox { Left = 20, Top = 320, Width = 350, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = L.T("Vrsta slova", "Vrsta slova", "Font family") };
                // Lists every font family installed on the machine.
                foreach (FontFamily family in FontFamily.Families) font.Items.Add(family.Name);
                // If fontName is not in the list, SelectedIndex stays -1 and Arial is tried. If
                // Arial is also missing, nothing is selected and FontName comes back null.
                font.SelectedItem = fontName;
                if (font.SelectedIndex < 0) font.SelectedItem = "Arial";
                // The size is clamped into the 6 to 96 range before it is assigned, because
                // NumericUpDown rejects values outside it; for example, 120 becomes 96. One
                // decimal place allows sizes such as 10.5.
                NumericUpDown size = new NumericUpDown { Left = 400, Top = 320, Width = 120, Minimum = 6, Maximum = 96, DecimalPlaces = 1, Value = (decimal)Math.Max(6f, Math.Min(96f, fontSize)), AccessibleName = L.T("Veličina slova", "Veličina slova", "Font size") };
                // The labels reuse the controls' AccessibleName text, so what is shown matches
                // what a screen reader announces.
                form.Controls.Add(DialogLayout.Label(font.AccessibleName, 20, 295, 350));
                form.Controls.Add(DialogLayout.Label(size.AccessibleName, 400, 295, 150));
                form.Controls.Add(font);
                form.Controls.Add(size);
                form.Controls.Add(DialogLayout.Label(L.T("Zadani font za nove dokumente. Postavke prikaza nalaze se u Datoteka > Pristupačnost.", "Podrazumevani font za nove dokumente. Postavke prikaza su u Datoteka > Pristupačnost.", "Default font for new documents. Display settings are under File > Accessibility."), 20, 360, 570));
                // These locals are captured by the button handlers below and read only after
                // ShowDialog returns.
                bool openDefaultApps = false;
                string defaultExtension = null;
                // Pressing a default-app button also ticks the matching "show among editors" box.
                // It records which extension was requested and closes the dialog as OK, so the
                // other settings are saved together with the request.
                setTextDefault.Click += delegate {
                    useText.Checked = true;
                    openDefaultApps = true; defaultExtension = ".txt"; form.DialogResult = DialogResult.OK; form.Close();
                };
                setDocxDefault.Click += delegate {
                    useDocx.Checked = true;
                    openDefaultApps = true; defaultExtension = ".docx"; form.DialogResult = DialogResult.OK; form.Close();
                };
                // Returns null on Cancel or on closing the window. Otherwise every field is read
                // from the controls after the dialog closes.
                return form.ShowDialog(owner) == DialogResult.OK ? new ApplicationSettingsResult {
                    UseForTextFiles = useText.Checked, UseForDocxFiles = useDocx.Checked, OpenDefaultApps = openDefaultApps, DefaultExtension = defaultExtension, FontName = (string)font.SelectedItem, FontSize = (float)size.Value
                } : null;
            }
        }
    }
}
