/*
 * Opens a large multiline editor for body text, with an optional spaced-writing mode. In that mode
 * each typed character goes through SpacedWritingInput instead of the TextBox's own handling. The
 * dialog returns the text, or null when it is cancelled or blank.
 */
using System;
using System.Windows.Forms;

namespace WriterApp
{
    static class SpacedWritingInput
    {
        /// <summary>
        /// Returns true when it has inserted the character itself, so the caller must mark the key
        /// as handled to avoid a second copy.
        /// </summary>
        public static bool Insert(TextBoxBase box, char value)
        {
            // Control characters such as Backspace and Enter return false and keep their normal
            // TextBox behaviour.
            if (box == null || char.IsControl(value)) return false;
            // A typed space becomes two spaces, replacing any selection.
            if (value == ' ') { box.SelectedText = "  "; return true; }

            string insert = value.ToString();
            bool punctuation = char.IsPunctuation(value) || char.IsSymbol(value) || char.IsLowSurrogate(value);
            int position = box.SelectionStart;
            // A letter or digit typed right after a non-space character gets a space in front. For
            // example, "ab" with the caret at 2 plus 'c' gives "ab c". Punctuation and symbols
            // attach directly.
            if (!punctuation && position > 0 && !char.IsWhiteSpace(box.Text[position - 1])) insert = " " + insert;
            box.SelectedText = insert;
            return true;
        }
    }

    static class BodyTextDialog
    {
        public static string Show(IWin32Window owner, string initialText, bool spacedWriting)
        {
            using (Form form = DialogLayout.Form(L.T("Dodaj tekst", "Dodaj tekst", "Add text"), 720, 520))
            {
                string textLabel = L.T("Tekst dokumenta:", "Tekst dokumenta:", "Document text:");
                Label label = DialogLayout.Label(textLabel, 15, 15, 655);
                // AcceptsReturn lets Enter start new lines instead of pressing the Add text
                // button. With AcceptsTab off, Tab moves focus, as the field's description tells
                // the user.
                TextBox text = new TextBox { Left = 15, Top = 42, Width = 655, Height = 365, Multiline = true, AcceptsReturn = true, AcceptsTab = false, WordWrap = true, ScrollBars = ScrollBars.Vertical, Text = initialText ?? "", AccessibleName = textLabel, AccessibleDescription = L.T("Višeredno polje za običan tekst. Tab prelazi na gumb Dodaj tekst, koji umeće sadržaj u dokument i zatvara ovo polje.", "Višeredno polje za običan tekst. Tab prelazi na dugme Dodaj tekst, koje umeće sadržaj u dokument i zatvara ovo polje.", "Multiline field for body text. Tab moves to the Add text button, which inserts the contents into the document and closes this field.") };
                if (spacedWriting)
                {
                    text.KeyPress += delegate(object sender, KeyPressEventArgs e) {
                        if (SpacedWritingInput.Insert(text, e.KeyChar)) e.Handled = true;
                    };
                }
                Button ok = DialogLayout.Button(L.T("Dodaj tekst", "Dodaj tekst", "Add text"), 440, 420, DialogResult.OK);
                Button cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 560, 420, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { label, text, ok, cancel });
                form.AcceptButton = ok; form.CancelButton = cancel;
                // The caret goes to the start with nothing selected, so existing text is not
                // overwritten by the first keystroke.
                form.Shown += delegate { text.Focus(); text.Select(0, 0); };
                return form.ShowDialog(owner) == DialogResult.OK && !string.IsNullOrWhiteSpace(text.Text) ? text.Text : null;
            }
        }
    }
}
