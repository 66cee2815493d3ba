/*
 * Lets the writer choose a kind of writing goal and a target number, and returns them. KindItems
 * builds the list of goal kinds. Its index order, words, characters without spaces, characters
 * with spaces, then text pages, is the Kind stored in the result. OK runs validation first and
 * closes the dialog only for a valid number, so a non-null result always holds a target between 1
 * and 100000000.
 */
using System;
using System.Windows.Forms;

namespace WriterApp
{
    /// <summary>
    /// Kind is the selected index, 0 to 3, in KindItems order, and Value is the target count.
    /// </summary>
    sealed class WritingGoalResult { public int Kind; public int Value; }

    static class WritingGoalDialog
    {
        /// <summary>
        /// The page label shows the page size. Any cardCharacters other than 1500 is shown as 1800.
        /// </summary>
        internal static object[] KindItems(int cardCharacters)
        {
            return new object[] { L.T("Broj riječi", "Broj reči", "Word count"), L.T("Broj znakova bez praznina", "Broj karaktera bez praznina", "Characters excluding spaces"), L.T("Broj znakova s prazninama", "Broj karaktera s prazninama", "Characters including spaces"), L.T("Broj kartica teksta", "Broj kartica teksta", "Text page units") + " (" + (cardCharacters == 1500 ? 1500 : 1800) + L.T(" znakova s prazninama", " karaktera s prazninama", " characters including spaces") + ")" };
        }

        public static WritingGoalResult Show(IWin32Window owner, int initialKind, int cardCharacters)
        {
            using (Form form = DialogLayout.Form(L.T("Cilj pisanja", "Cilj pisanja", "Writing goal"), 560, 280))
            {
                string kindLabel = L.T("Vrsta cilja:", "Vrsta cilja:", "Goal type:");
                form.Controls.Add(DialogLayout.Label(kindLabel, 15, 18, 510));
                ComboBox kinds = new ComboBox { Left = 15, Top = 45, Width = 510, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = kindLabel };
                kinds.Items.AddRange(KindItems(cardCharacters));

                string valueLabel = L.T("Upišite ciljni broj:", "Upišite ciljni broj:", "Enter the target number:");
                form.Controls.Add(DialogLayout.Label(valueLabel, 15, 88, 510));
                TextBox value = new TextBox { Left = 15, Top = 116, Width = 230, Text = "", AccessibleName = valueLabel };
                // Typing is limited to digits, while control keys such as Backspace still work.
                // Pasted text is not filtered here but is checked by TryParse on OK.
                value.KeyPress += delegate(object sender, KeyPressEventArgs e) {
                    if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
                };
                // Clamps the stored kind into the four list entries; for example, 7 becomes 3 and
                // -2 becomes 0.
                kinds.SelectedIndex = Math.Max(0, Math.Min(3, initialKind));

                // DialogResult.None keeps a click, or Enter through AcceptButton, from closing the
                // form before the handler has checked the number.
                Button ok = DialogLayout.Button(L.T("Spremi cilj", "Sačuvaj cilj", "Save goal"), 295, 180, DialogResult.None);
                Button cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 415, 180, DialogResult.Cancel);
                WritingGoalResult result = null;
                ok.Click += delegate {
                    int n;
                    // Surrounding spaces are ignored, so " 250 " gives 250. An empty field, 0, or
                    // anything above 100000000 shows an alert and returns focus to the field, and
                    // the dialog stays open.
                    if (!Int32.TryParse(value.Text.Trim(), out n) || n < 1 || n > 100000000) {
                        AccessibleDialog.Alert(form, L.T("Neispravan ciljni broj", "Neispravan ciljni broj", "Invalid target number"), L.T("Upišite cijeli broj veći od nule.", "Upišite ceo broj veći od nule.", "Enter a whole number greater than zero."));
                        value.Focus(); value.SelectAll(); return;
                    }
                    result = new WritingGoalResult { Kind = kinds.SelectedIndex, Value = n };
                    // Setting DialogResult on a modal form closes it, which is what ends
                    // ShowDialog after a valid entry.
                    form.DialogResult = DialogResult.OK;
                };
                form.Controls.AddRange(new Control[] { kinds, value, ok, cancel });
                form.AcceptButton = ok; form.CancelButton = cancel;
                form.Shown += delegate { kinds.Focus(); };
                // The result is null if the dialog was cancelled.
                return form.ShowDialog(owner) == DialogResult.OK ? result : null;
            }
        }
    }
}
