/*
 * File > Print through the stand-in printer (stubs/printer: CUPS with a PDF queue): the pages that
 * reach the printer are the document's, two pages for a two-page text, and as many as the status
 * bar counts for a long plain text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using WriterApp;
using Xunit;

namespace Writer.Tests
{
    public class PrintTests
    {
        static string Run(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start)) { string output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return output; }
        }

        /// <summary>
        /// Prints what prepare leaves in a window opened on path (none: a new document); returns
        /// pdfinfo's account of the PDF that reached the printer.
        /// </summary>
        static string Print(string path, Action<WriterForm> prepare, out string pdf)
        {
            string spool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF"), info = "", found = null;
            Directory.CreateDirectory(spool);
            DateTime before = DateTime.Now.AddSeconds(-1);
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window(path);
                prepare(form);
                Ui.Click(form, dialog => dialog.AcceptButton.PerformClick(), "File", "Print");
            });
            // The printer writes its PDF while the job runs; pdfinfo reads it only once it is whole.
            Assert.True(Ui.Until(() => (found = Directory.GetFiles(spool, "*.pdf").FirstOrDefault(p => File.GetLastWriteTime(p) > before)) != null
                && (info = Run("pdfinfo", "\"" + found + "\"")).Contains("Pages:"), 60000), "No PDF reached the printer.");
            pdf = found;
            return info;
        }

        [Fact]
        public void PrintSendsBothPagesOfATwoPageDocumentToThePrinter()
        {
            string pdf;
            string info = Print(null, form => Ui.Editor(form).Text = "First page of the printed test.\fSecond page of the printed test.", out pdf);
            Assert.Contains("Pages:           2", info);
            string[] pages = Run("pdftotext", "-layout \"" + pdf + "\" -").Split('\f');
            Assert.Contains("First page of the printed test.", pages[0]);
            Assert.Contains("Second page of the printed test.", pages[1]);
            File.Delete(pdf);
        }

        [Fact]
        public void PrintGivesALongPlainTextThePagesTheStatusBarCounts()
        {
            string pdf, status = null, path = Path.Combine(Path.GetTempPath(), "writepad-long-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, string.Join("\n", Enumerable.Range(1, 91).Select(n => "Paragraph " + n + ", a short line of text.")));
            string info = Print(path, form => status = Ui.Field<ToolStripItem>(form, "pageStatus").Text, out pdf);
            File.Delete(path);
            File.Delete(pdf);
            Assert.Equal("Page 1 of 3", status);
            Assert.Contains("Pages:           3", info);
        }
    }
}
