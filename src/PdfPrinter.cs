/*
 * Prints a rich text box to a PDF file through the Windows Microsoft Print to PDF printer on A4
 * paper. Save copies the caller's content into a scratch WordTextBox, appends comment and footnote
 * sections to that copy and prints it. CreateDocument builds the PrintDocument, whose BeginPrint,
 * PrintPage and EndPrint handlers share page counters through captured locals. Pagination is left
 * to PageLayout and PageMap, and page furniture is drawn by PageFurniture.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace WriterApp
{
    internal static class PdfPrinter
    {
        public static void Save(RichTextBox box, string path, DocumentMeta meta)
        {
            // The copy leaves the caller's box untouched while notes are appended. Setting Rtf
            // after the handlers are wired works because the text is only read at BeginPrint.
            using (RichTextBox copy = new WordTextBox())
            using (PrintDocument document = CreateDocument(copy, meta))
            {
                copy.Rtf = box.Rtf;
                if (meta.comments.Count > 0 || meta.footnotes.Count > 0)
                {
                    // Collapses the selection to the end so each font set next applies to the
                    // appended text. Section titles are 2 points above the box font, e.g. 12 gives
                    // 14 pt bold.
                    copy.Select(copy.TextLength, 0);
                    using (Font regular = new Font(box.Font.FontFamily, box.Font.Size, FontStyle.Regular))
                        copy.SelectionFont = regular;
                    copy.AppendText(Environment.NewLine + Environment.NewLine);
                    if (meta.comments.Count > 0)
                    {
                        using (Font title = new Font(box.Font.FontFamily, box.Font.Size + 2, FontStyle.Bold))
                            copy.SelectionFont = title;
                        copy.AppendText(L.T("Komentari", "Komentari", "Comments") + Environment.NewLine);
                        copy.SelectionFont = box.Font;
                        foreach (NoteInfo comment in meta.comments)
                            copy.AppendText("[" + comment.id + "] " + DocumentFormats.CommentBodyForPrint(comment) + Environment.NewLine);
                    }
                    if (meta.footnotes.Count > 0)
                    {
                        using (Font title = new Font(box.Font.FontFamily, box.Font.Size + 2, FontStyle.Bold))
                            copy.SelectionFont = title;
                        copy.AppendText(Environment.NewLine + L.T("Fusnote", "Fusnote", "Footnotes") + Environment.NewLine);
                        copy.SelectionFont = box.Font;
                        foreach (NoteInfo note in meta.footnotes)
                            copy.AppendText(note.id + ". " + note.text + Environment.NewLine);
                    }
                }
                document.PrinterSettings.PrinterName = "Microsoft Print to PDF";
                // IsValid is false when no printer with this name is installed, so the export
                // fails with a localized message before anything prints.
                if (!document.PrinterSettings.IsValid)
                    throw new InvalidOperationException(L.T("Windowsov pisač Microsoft Print to PDF nije dostupan.", "Windows štampač Microsoft Print to PDF nije dostupan.", "The Microsoft Print to PDF printer is unavailable."));
                document.PrinterSettings.PrintToFile = true;
                document.PrinterSettings.PrintFileName = path;
                // StandardPrintController prints without the default status dialog. Print runs the
                // page events synchronously before the using blocks dispose the copy.
                document.PrintController = new StandardPrintController();
                document.Print();
            }
        }

        public static PrintDocument CreateDocument(RichTextBox box, DocumentMeta meta)
        {
            WriterFormatting.ApplyA4Margins(meta);
            PrintDocument document = new PrintDocument();
            // first (the next character index to print), physicalPage and totalPages are captured
            // by the handlers and reset in BeginPrint, so the document can be printed more than
            // once.
            int first = 0;
            int physicalPage = 0;
            int totalPages = 1;
            string text = null;
            document.DefaultPageSettings.PaperSize =
                new PaperSize("A4", (int)Math.Round(8.27 * 100), (int)Math.Round(11.69 * 100));
            // Margins are in hundredths of an inch: 2.5 cm gives 2.5 / 2.54 * 100 = 98.4,
            // truncated to 98. A4 likewise becomes 827 × 1169.
            document.DefaultPageSettings.Margins = new Margins(
                (int)(meta.marginLeft / 2.54 * 100), (int)(meta.marginRight / 2.54 * 100),
                (int)(meta.marginTop / 2.54 * 100), (int)(meta.marginBottom / 2.54 * 100));
            document.BeginPrint += delegate
            {
                first = 0;
                physicalPage = 0;
                text = box.Text;
                // A full page count is only needed when page furniture exists or the text ends in
                // a form feed. Otherwise 1 spares the PageMap pass.
                totalPages = PageFurniture.HasAny(meta) || text.EndsWith("\f", StringComparison.Ordinal)
                    ? PageMap.Create(box, meta).Count
                    : 1;
            };
            document.PrintPage += delegate(object sender, PrintPageEventArgs e)
            {
                int requestedFirst = document.PrinterSettings.PrintRange == PrintRange.SomePages
                    ? Math.Max(1, document.PrinterSettings.FromPage) : 1;
                int requestedLast = document.PrinterSettings.PrintRange == PrintRange.SomePages
                    ? document.PrinterSettings.ToPage : Int32.MaxValue;
                int length = box.TextLength;
                // For a SomePages range, earlier pages are advanced through PageLayout.Next with
                // its flag set and counted but get no furniture. For example, FromPage 3 skips two
                // pages, then physicalPage becomes 3.
                while (physicalPage + 1 < requestedFirst && first < length)
                {
                    first = PageLayout.Next(box, text, meta, e.Graphics, first, true, 1, 1);
                    physicalPage += 1;
                }
                physicalPage += 1;
                if (first < length)
                    first = PageLayout.Next(box, text, meta, e.Graphics, first, false, 1, 1);
                PageFurniture.Draw(e.Graphics, e.PageBounds, meta, physicalPage, totalPages, Color.Black);
                // Pages continue while text remains, or while a trailing form feed still owes
                // pages up to totalPages, but never past ToPage.
                e.HasMorePages = (first < length
                    || (first == length && text.EndsWith("\f", StringComparison.Ordinal) && physicalPage < totalPages)) && physicalPage < requestedLast;
            };
            // Releases the layout cache the control keeps between EM_FORMATRANGE calls.
            document.EndPrint += delegate { RichTextPrinter.FormatRangeDone(box); };
            return document;
        }
    }
}
