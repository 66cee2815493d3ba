/*
 * Shows small modal prompts that ask for one line or block of text, or for a whole number, and
 * return the value to the caller. Each method builds its own form through DialogLayout, shows it
 * modally over the owner and disposes it when the method returns. Cancelling is reported as null
 * for text and -1 for numbers.
 */
using System;
using System.Windows.Forms;

namespace WriterApp
{
    static class Prompt
    {
        public static string Text(IWin32Window owner, string title, string label, string initial, bool multiline)
        {
            using (Form form = DialogLayout.Form(title, 520, multiline ? 310 : 190))
            {
                Label prompt = DialogLayout.Label(label, 15, 15, 475);
                // A null initial value becomes an empty string. The same label text doubles as the
                // screen-reader name of the field.
                TextBox input = new TextBox { Left = 15, Top = 42, Width = 475, Height = multiline ? 165 : 25, Multiline = multiline, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None, Text = initial ?? "", AccessibleName = label };
                Button ok = DialogLayout.Button(L.T("U redu", "U redu", "OK"), 260, multiline ? 220 : 90, DialogResult.OK);
                Button cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 380, multiline ? 220 : 90, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { prompt, input, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Focusing and selecting everything once the form is visible means the first
                // keystroke replaces the suggested text.
                form.Shown += (s, e) => { input.Focus(); input.SelectAll(); };
                // Null means cancelled, while an empty string means OK was pressed on an empty
                // field, so callers can tell the two apart.
                return form.ShowDialog(owner) == DialogResult.OK ? input.Text : null;
            }
        }

        public static int Number(IWin32Window owner, string title, string label, int initial, int min, int max)
        {
            using (Form form = DialogLayout.Form(title, 480, 190))
            {
                Label prompt = DialogLayout.Label(label, 15, 15, 430);
                // NumericUpDown rejects a Value outside Minimum..Maximum, so the initial value is
                // clamped first; for example, initial 0 with range 1..10 starts at 1.
                NumericUpDown input = new NumericUpDown { Left = 15, Top = 42, Width = 180, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, initial)), AccessibleName = label };
                Button ok = DialogLayout.Button(L.T("U redu", "U redu", "OK"), 220, 90, DialogResult.OK);
                Button cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 340, 90, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { prompt, input, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog(owner) == DialogResult.OK ? (int)input.Value : -1;
            }
        }
    }
}
