/*
 * Turns a document's HTML into a preview page. It replaces any base element with one pointing at
 * the document's folder and inserts a Content-Security-Policy that blocks scripts, frames, objects
 * and form submission. It then adds a style sheet for wrapping, colours and fonts. PreviewWebView
 * lets the host claim keystrokes before the browser control handles them.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace WriterApp
{
    internal static class HtmlPreviewDocument
    {
        internal static string Prepare(string html, string folder, string language, bool wordWrap)
        {
            // Uses the default colours and fonts, with neither dark nor dyslexia mode.
            return Prepare(html, folder, language, wordWrap, false, false);
        }

        internal static string Prepare(string html, string folder, string language, bool wordWrap, bool darkMode, bool dyslexiaMode)
        {
            // Any base element in the document is removed so that only the injected one decides
            // how relative URLs resolve.
            html = Regex.Replace(html, @"<base\b[^>]*>", "", RegexOptions.IgnoreCase);
            html = HtmlCodeForm.RestoreDocumentLanguage(html, language);
            string baseUri = new Uri(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).AbsoluteUri;
            string head = "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; script-src 'none'; " +
                "style-src 'unsafe-inline'; img-src file: data: https: http:; font-src file: data:; object-src 'none'; " +
                "frame-src 'none'; form-action 'none'; base-uri file:\"><base href=\"" + WebUtility.HtmlEncode(baseUri) + "\">";
            // The policy goes right after the opening head tag, ahead of the document's own head
            // content. Without a head tag, nothing is inserted.
            html = Regex.Replace(html, @"<head\b[^>]*>", m => m.Value + head, RegexOptions.IgnoreCase);

            string wrap = wordWrap
                ? "body{max-width:72rem!important;overflow-wrap:anywhere}pre{white-space:pre-wrap}"
                : "body{max-width:none!important;overflow-wrap:normal!important;word-break:normal!important;white-space:nowrap!important}pre{white-space:pre!important}";
            // Dark mode takes priority over dyslexia mode. The default uses the CSS system colours
            // Canvas, CanvasText and LinkText.
            string background = darkMode ? "#121212" : dyslexiaMode ? "#fffdeb" : "Canvas";
            string foreground = darkMode ? "#ffffff" : dyslexiaMode ? "#111820" : "CanvasText";
            string link = darkMode ? "#8bd7ff" : dyslexiaMode ? "#005a9c" : "LinkText";
            string bodyFont = dyslexiaMode ? "14pt/1.5 Verdana,sans-serif" : "12pt/1.5 Arial,sans-serif";
            string headingFont = dyslexiaMode ? "Verdana,sans-serif" : "Arial,sans-serif";
            string style = "<style>html{background:" + background + "!important;color:" + foreground + "!important}" +
                "body{box-sizing:border-box!important;width:auto!important;min-height:0!important;margin:0 auto!important;" +
                "padding:1.5rem!important;background:" + background + "!important;color:" + foreground + "!important;font:" + bodyFont + "}" +
                wrap +
                "h1{font-size:18pt}h2{font-size:16pt}h3{font-size:14pt}h4{font-size:13pt}h5{font-size:12pt}h6{font-size:11pt}" +
                "h1,h2,h3,h4,h5,h6{font-family:" + headingFont + ";line-height:1.5;break-after:avoid;text-align:left}" +
                "img,svg{max-width:100%;height:auto}table{border-collapse:collapse;max-width:100%}" +
                "th,td{border:2px solid currentColor;padding:.5em .75em}caption{font-weight:bold;text-align:left}" +
                "blockquote{border-left:.3em solid;padding-left:1em;margin-left:0}.underline{text-decoration:underline}" +
                ".smallcaps{font-variant:small-caps}a{color:" + link + "}a:focus,:focus-visible{outline:3px solid #ffbf47;outline-offset:3px}" +
                "math{font-size:1.15em}@media print{body{max-width:none!important;padding:0!important}}</style>";
            // The style sheet goes just before the closing head tag, after the document's own head
            // styles, and its !important rules override them.
            return Regex.Replace(html, @"</head\s*>", style + "</head>", RegexOptions.IgnoreCase);
        }
    }

    internal sealed class PreviewWebView : WebView2
    {
        /// <summary>
        /// Returns true to claim a key, which then never reaches the browser control.
        /// </summary>
        internal Func<Keys, bool> PreviewShortcut;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (PreviewShortcut != null && PreviewShortcut(e.KeyData))
            {
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Runs a key through the same shortcut check and reports whether it was claimed.
        /// </summary>
        internal bool DispatchBrowserKey(Keys key)
        {
            var args = new KeyEventArgs(key);
            OnKeyDown(args);
            return args.Handled;
        }
    }

    internal sealed class PreviewHeading
    {
        public int level;
        public string text = "";
    }
}
