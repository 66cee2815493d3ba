/*
 * Asks whether to export as Word or PDF and returns the short code "docx" or "pdf", or null when
 * the user cancels. Word is preselected, so pressing Enter at once exports to Word.
 */
using System.Windows.Forms;

namespace WriterApp
{
    static class ExportFormatDialog
    {
        public static string Show(IWin32Window owner)
        {
            using (Form form = DialogLayout.Form(L.T("Izvezi u Word ili PDF", "Izvezi u Word ili PDF", "Export to Word or PDF"), 520, 235))
            {
                string choiceLabel = L.T("Odaberite format izvoza:", "Izaberite format izvoza:", "Choose the export format:");
                form.Controls.Add(DialogLayout.Label(choiceLabel, 15, 18, 470));
                ComboBox formats = new ComboBox { Left = 15, Top = 48, Width = 470, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = choiceLabel };
                formats.Items.Add(L.T("Microsoft Word (.docx)", "Microsoft Word (.docx)", "Microsoft Word (.docx)"));
                formats.Items.Add("PDF (.pdf)");
                formats.SelectedIndex = 0;

                Button ok = DialogLayout.Button(L.T("U redu", "U redu", "OK"), 260, 120, DialogResult.OK);
                Button cancel = DialogLayout.Button(L.T("Odustani", "Otkaži", "Cancel"), 380, 120, DialogResult.Cancel);
                form.Controls.AddRange(new Control[] { formats, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                form.Shown += delegate { formats.Focus(); };
                // Only index 1 maps to "pdf"; every other index gives "docx".
                return form.ShowDialog(owner) == DialogResult.OK ? (formats.SelectedIndex == 1 ? "pdf" : "docx") : null;
            }
        }
    }
}
