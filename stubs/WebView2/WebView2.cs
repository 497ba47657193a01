// A stand-in for the WebView2 browser runtime (Edge, Windows only), for builds elsewhere. It has only
// what FullScreenWebApp calls: it fetches the page over HTTP and shows the page's text, with no engine.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Finishes on a pool thread, so the caller's code after the await runs later, from its
        /// message loop, as with the real runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            return Task.Run(() => new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private Uri source;

        public object CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public double ZoomFactor { get; set; } = 1;
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Setting it starts the navigation; NavigationCompleted follows once the page is fetched.
        /// </summary>
        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                Navigate(value);
            }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            await Task.Run(() => CoreWebView2 = new CoreWebView2());
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }

        private async void Navigate(Uri uri)
        {
            bool isSuccess;
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    Text = Regex.Replace(await client.DownloadStringTaskAsync(uri), "<[^>]*>", "");
                }
                isSuccess = true;
            }
            catch (WebException ex)
            {
                Text = ex.Message;
                isSuccess = false;
            }
            Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(isSuccess));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
            base.OnPaint(e);
        }
    }
}
