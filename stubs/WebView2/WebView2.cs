// Stand-in for the WebView2 renderer (Microsoft.Web.WebView2), used where the Edge runtime cannot
// run (Mono). It renders no page: the control draws the current address and whether it is muted.
// Navigate raises NavigationStarting and keeps the address unless a handler cancels it.
// Settings for a run:
//   WEBVIEW2_STUB_NO_RUNTIME=1        CreateAsync fails as on a machine without the runtime.
//   WEBVIEW2_STUB_NAVIGATE="url ..."   after the first navigation, the page goes to each URL.
//   WEBVIEW2_STUB_NEW_WINDOW="url ..." after the first navigation, the page asks for a new window
//                                      for each URL.
// Navigations, new-window requests and mute changes are written to the file named by STUB_LOG,
// or to standard error.
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (Environment.GetEnvironmentVariable("WEBVIEW2_STUB_NO_RUNTIME") == "1")
                return Task.FromException<CoreWebView2Environment>(
                    new WebView2RuntimeNotFoundException("WebView2 runtime not found"));
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux) WebView2Stub";
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Control view;
        private bool muted, scripted;

        internal CoreWebView2(Control view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool IsMuted
        {
            get => muted;
            set { muted = value; Log("muted " + value); view.Invalidate(); }
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            Log((e.Cancel ? "cancelled " : "navigated ") + uri);
            if (!e.Cancel) { Source = uri; view.Invalidate(); }
            if (scripted) return;
            scripted = true;
            foreach (var u in Urls("WEBVIEW2_STUB_NAVIGATE")) Navigate(u);
            foreach (var u in Urls("WEBVIEW2_STUB_NEW_WINDOW"))
            {
                var w = new CoreWebView2NewWindowRequestedEventArgs(u);
                NewWindowRequested?.Invoke(this, w);
                Log("new window " + u + (w.Handled ? " handled" : " opened"));
            }
        }

        private static string[] Urls(string setting) =>
            (Environment.GetEnvironmentVariable(setting) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        internal static void Log(string line)
        {
            string file = Environment.GetEnvironmentVariable("STUB_LOG");
            if (string.IsNullOrEmpty(file)) Console.Error.WriteLine("webview2: " + line);
            else File.AppendAllText(file, "webview2: " + line + Environment.NewLine);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = CoreWebView2 == null ? "(no browser)" : CoreWebView2.Source + (CoreWebView2.IsMuted ? "  [muted]" : "");
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
