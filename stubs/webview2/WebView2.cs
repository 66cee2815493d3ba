/*
 * Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms, replacing the
 * Microsoft.Web.WebView2 package off Windows). It renders nothing: a page it is sent to is read as
 * HTML and its text is shown in a read-only text box, headings and paragraphs on their own lines
 * and table cells separated by tabs. NavigationCompleted is raised afterwards, as the browser does
 * once a page has loaded. ZoomFactor scales the text. Only the members the program uses are here.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        double zoom = 1;

        public WebView2()
        {
            Controls.Add(page);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public double ZoomFactor
        {
            get { return zoom; }
            set { zoom = value; page.Font = new Font(Font.FontFamily, (float)(Font.Size * value), Font.Style); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        /// <summary>Shows the page text, then reports the load on a later message as the browser does.</summary>
        internal void Load(string html, bool success)
        {
            page.Text = success ? PageText(html) : "";
            BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success))));
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            page.Focus();
        }

        static string PageText(string html)
        {
            html = Regex.Replace(html, @"<(head|script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"\s+", " ");
            html = Regex.Replace(html, @" ?</t[dh]\s*> ?", "\t", RegexOptions.IgnoreCase);
            html = Regex.Replace(html, @"<br\b[^>]*>|</?(p|div|h[1-6]|li|tr|table|caption|pre|blockquote|section|ul|ol|hr|figure|figcaption)\b[^>]*>", "\n", RegexOptions.IgnoreCase);
            string text = WebUtility.HtmlDecode(Regex.Replace(html, @"<[^>]*>", ""));
            return string.Join("\r\n", text.Split('\n').Select(line => line.Trim(' ', '\t')).Where(line => line.Length > 0));
        }
    }
}
