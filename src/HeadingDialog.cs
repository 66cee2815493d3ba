/*
 * Asks for the text and alignment of a heading at a given level and returns them, with the font,
 * size and line spacing the heading will use. The dialog holds the text to one line and maps the
 * alignment between the stored words "left", "right" and "center" and list positions. It returns
 * null when the user cancels or leaves the text blank.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace WriterApp
{
    sealed class HeadingResult
    {
        /// <summary>
        /// Alignment holds one of "left", "right" or "center".
        /// </summary>
        public string Text; public string Font; public string Alignment; public float Size; public float LineSpacing;
    }

    static class HeadingDialog
    {
        public static HeadingResult Show(IWin32Window owner, int level, string font, float size, float lineSpacing, string alignment, string initialText)
        {
            using (Form form = DialogLayout.Form(L.T("Dodaj naslov ", "Dodaj naslov ", "Add heading ") + level, 560, 300))
            {
                string headingLabel = L.T("Naslov ", "Naslov ", "Heading ") + level;
                form.Controls.Add(DialogLayout.Label(headingLabel + ":", 15, 15, 500));
                // Line breaks in the starting text become spaces, because a heading is kept on a
                // single line.
                TextBox text = new TextBox { Left = 15, Top = 42, Width = 510, Height = 58, Multiline = true, Text = (initialText ?? "").Replace("\r", " ").Replace("\n", " "), AccessibleName = headingLabel };
                string alignmentLabel = L.T("Poravnanje naslova:", "Poravnanje naslova:", "Heading alignment:");
                form.Controls.Add(DialogLayout.Label(alignmentLabel, 15, 118, 245));
                ComboBox align = new ComboBox { Left = 15, Top = 143, Width = 245, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = alignmentLabel };
                align.Items.Add(L.T("Lijevo", "Levo", "Left"));
                align.Items.Add(L.T("Desno", "Desno", "Right"));
                align.Items.Add(L.T("Sredina", "Sredina", "Center"));
                // Any alignment other than "right" or "center", including null, selects Left.
                align.SelectedIndex = alignment == "right" ? 1 : alignment == "center" ? 2 : 0;

                Button ok = DialogLayout.Button(L.T("Dodaj naslov", "Dodaj naslov", "Add heading"), 280, 195, DialogResult.OK);
                Button cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 400, 195, DialogResult.Cancel);
                // Adding the two labels before these controls places them first in the form's
                // child order.
                form.Controls.AddRange(new Control[] { text, align, ok, cancel });
                form.AcceptButton = ok; form.CancelButton = cancel;
                form.Shown += delegate { text.Focus(); if (text.TextLength > 0) text.SelectAll(); };
                // Whitespace-only text counts as no heading, so it returns null just as Cancel
                // does.
                if (form.ShowDialog(owner) != DialogResult.OK || string.IsNullOrWhiteSpace(text.Text)) return null;
                // Runs of line breaks, for example pasted "A\r\n\r\nB", collapse to a single space
                // to give "A B". The size comes from the level, and the list index is mapped back
                // to the stored alignment word.
                return new HeadingResult {
                    Text = Regex.Replace(text.Text, @"[\r\n]+", " ").Trim(),
                    Font = "Arial",
                    Size = WriterFormatting.HeadingSize(level),
                    LineSpacing = 1.5f,
                    Alignment = align.SelectedIndex == 1 ? "right" : align.SelectedIndex == 2 ? "center" : "left"
                };
            }
        }
    }
}
