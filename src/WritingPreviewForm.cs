/*
 * The HTML preview window that Review > HTML preview (Shift+F6) opens over the main window. The
 * prepared page is written to a temporary file, so the injected base resolves relative images as
 * file addresses, and is loaded read-only in a PreviewWebView. Pandoc's warnings, when there are
 * any, are listed above the page. Shift+F6 and Escape close the window, so the caller returns to
 * the editor; Ctrl+plus, Ctrl+minus and Ctrl+0 zoom the page. PreviewComplete turns true once the
 * page has loaded.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WriterApp
{
    /// <summary>
    /// A preview window the self-test can wait for and close.
    /// </summary>
    internal interface IPreviewWindow
    {
        /// <summary>
        /// True once the page has loaded in the browser.
        /// </summary>
        bool PreviewComplete { get; }

        void ClosePreview();
    }

    /// <summary>
    /// A window that shows the document as an HTML view.
    /// </summary>
    internal class PreviewForm : AccessibleForm
    {
    }

    internal sealed class WritingPreviewForm : PreviewForm, IPreviewWindow
    {
        readonly PreviewWebView browser = new PreviewWebView { Dock = DockStyle.Fill };
        readonly string page = Path.Combine(Path.GetTempPath(), "Writepad", "preview-" + Guid.NewGuid().ToString("N") + ".html");

        public bool PreviewComplete { get; private set; }

        public WritingPreviewForm(string html, string warnings)
        {
            Text = L.T("HTML pregled", "HTML pregled", "HTML preview");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            Size = new Size(900, 700);
            browser.AccessibleName = L.T("Pregled dokumenta", "Pregled dokumenta", "Document preview");
            browser.PreviewShortcut = PreviewKey;
            browser.NavigationCompleted += (sender, e) => PreviewComplete = e.IsSuccess;
            // The browser is added first, so the warnings box docks above it and the browser comes
            // first in the tab order.
            Controls.Add(browser);
            if (!string.IsNullOrWhiteSpace(warnings))
                Controls.Add(new TextBox { Dock = DockStyle.Top, Height = 110, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    Text = warnings.Trim().Replace("\r\n", "\n").Replace("\n", "\r\n"),
                    AccessibleName = L.T("Upozorenja Pandoca", "Upozorenja Pandoca", "Pandoc warnings") });
            Directory.CreateDirectory(Path.GetDirectoryName(page));
            File.WriteAllText(page, html, new UTF8Encoding(false));
            Shown += LoadPage;
            FormClosed += delegate { File.Delete(page); };
        }

        /// <summary>
        /// Starts the browser with its data kept in the settings folder and opens the page. A
        /// missing browser runtime is reported and closes the preview.
        /// </summary>
        async void LoadPage(object sender, EventArgs e)
        {
            try
            {
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppSettings.Folder, "WebView2"));
                await browser.EnsureCoreWebView2Async(environment);
                browser.CoreWebView2.Navigate(new Uri(page).AbsoluteUri);
                browser.Focus();
            }
            catch (Exception ex)
            {
                AccessibleDialog.Alert(this, Text, ex.Message);
                Close();
            }
        }

        /// <summary>
        /// The browser's shortcut check: Shift+F6 and Escape close the preview, and the zoom keys
        /// change the page size between 25% and 500%.
        /// </summary>
        bool PreviewKey(Keys key)
        {
            if (key == (Keys.Shift | Keys.F6) || key == Keys.Escape) ClosePreview();
            else if (key == (Keys.Control | Keys.Oemplus) || key == (Keys.Control | Keys.Add)) browser.ZoomFactor = Math.Min(5, browser.ZoomFactor + 0.25);
            else if (key == (Keys.Control | Keys.OemMinus) || key == (Keys.Control | Keys.Subtract)) browser.ZoomFactor = Math.Max(0.25, browser.ZoomFactor - 0.25);
            else if (key == (Keys.Control | Keys.D0) || key == (Keys.Control | Keys.NumPad0)) browser.ZoomFactor = 1;
            else return false;
            return true;
        }

        /// <summary>
        /// Keys pressed anywhere in the window, the warnings box included, go through the
        /// browser's shortcut check first.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            return browser.DispatchBrowserKey(keyData) || base.ProcessCmdKey(ref msg, keyData);
        }

        public void ClosePreview()
        {
            Close();
        }
    }
}
