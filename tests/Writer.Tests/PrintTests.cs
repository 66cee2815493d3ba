/*
 * File > Print through the stand-in printer (stubs/printer: CUPS with a PDF queue): the pages that
 * reach the printer are the document's, two pages for a two-page text.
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

        [Fact]
        public void PrintSendsBothPagesOfATwoPageDocumentToThePrinter()
        {
            string spool = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
            Directory.CreateDirectory(spool);
            DateTime before = DateTime.Now.AddSeconds(-1);
            Ui.Run(folder =>
            {
                WriterForm form = Ui.Window();
                RichTextBox editor = Ui.Field<RichTextBox>(form, "editor");
                editor.Text = "First page of the printed test.\fSecond page of the printed test.";
                Ui.Click(form, dialog => dialog.AcceptButton.PerformClick(), "File", "Print");
            });
            string pdf = null, info = "";
            // The printer writes its PDF while the job runs; pdfinfo reads it only once it is whole.
            Assert.True(Ui.Until(() => (pdf = Directory.GetFiles(spool, "*.pdf").FirstOrDefault(p => File.GetLastWriteTime(p) > before)) != null
                && (info = Run("pdfinfo", "\"" + pdf + "\"")).Contains("Pages:"), 60000), "No PDF reached the printer.");
            Assert.Contains("Pages:           2", info);
            string[] pages = Run("pdftotext", "-layout \"" + pdf + "\" -").Split('\f');
            Assert.Contains("First page of the printed test.", pages[0]);
            Assert.Contains("Second page of the printed test.", pages[1]);
            File.Delete(pdf);
        }
    }
}
