// Stand-in for Microsoft.Web.WebView2 (Edge's WebView2 runtime is a Windows-only renderer), compiled in place of the
// NuGet package when the launcher is not built on Windows. Only the members PortalForm uses. Navigate fetches the page
// over HTTP and shows its text; no JavaScript runs, so ExecuteScriptAsync answers "null" as WebView2 does for a script with no result.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        private readonly Label page = new Label { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = System.Drawing.Color.White };
        public WebView2() { Controls.Add(page); }
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// Read-only here, whereas in WebView2 setting Source starts a navigation.
        /// </summary>
        public Uri Source { get; private set; }
        /// <summary>
        /// Only stored here; unlike WebView2, setting it scales nothing shown.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0;

        public Task EnsureCoreWebView2Async()
        {
            // Throws when CreationProperties is unset, whereas WebView2 then uses default creation
            // settings.
            Directory.CreateDirectory(CreationProperties.UserDataFolder);
            CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void ShowPage(Uri source, string html)
        {
            Source = source;
            page.Text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<(script|style)[^>]*>.*?</\\1>|<[^>]+>", "\n", RegexOptions.Singleline | RegexOptions.IgnoreCase), "\\s*\\n\\s*", "\r\n")).Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) { IsSuccess = isSuccess; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 view;
        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public async void Navigate(string uri)
        {
            Uri source = new Uri(uri);
            string html;
            bool success;
            try
            {
                using (HttpClient http = new HttpClient())
                using (HttpResponseMessage response = await http.GetAsync(source))
                {
                    source = response.RequestMessage.RequestUri;
                    success = response.IsSuccessStatusCode;
                    html = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception error)
            {
                success = false;
                html = error.Message;
            }
            view.ShowPage(source, html);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            return Task.FromResult("null");
        }
    }
}
