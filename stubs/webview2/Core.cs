/*
 * Stand-in for the WebView2 core objects (Microsoft.Web.WebView2.Core, replacing the
 * Microsoft.Web.WebView2 package off Windows): the environment, the browser object that navigates
 * to a local file, and the arguments of the navigation-completed event. Only the members the
 * program uses are here.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        readonly WinForms.WebView2 view;

        internal CoreWebView2(WinForms.WebView2 view)
        {
            this.view = view;
        }

        /// <summary>Loads a file: address; any other address or a missing file fails to load.</summary>
        public void Navigate(string uri)
        {
            Uri address = new Uri(uri);
            bool found = address.IsFile && File.Exists(address.LocalPath);
            view.Load(found ? File.ReadAllText(address.LocalPath) : "", found);
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }
}
