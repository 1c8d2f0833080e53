/*
 * Hosts the course site in a WebView2 browser that hides the window from screen capture and keeps
 * browsing on a fixed set of HTTPS hosts. The constructor builds the browser and a hidden cover
 * panel. On Load it starts the browser, then subscribes to RecorderGuard and starts it, so muting
 * can only happen once CoreWebView2 exists. A 1.5-second timer and OnHandleCreated both call
 * Protect on the window handle. Navigations and new-window requests go through IsAllowed, and
 * refused ones go to OpenOutside.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calletor
{
    public class Form1 : Form
    {
        private const string Home = "https://joincalletor.com/?app=win";

        // Allowed hosts: the site and the services it loads.
        // Everything else opens in the default browser.
        private static readonly string[] Allowed =
        {
            "joincalletor.com",
            "supabase.co",
            "vdocipher.com",
            "jsdelivr.net",
            "telegram.org",
            "t.me"
        };

        private IContainer components;

        private readonly WebView2 web = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Color.FromArgb(3, 4, 7)
        };
        /// <summary>
        /// This is a WinForms timer, so Protect runs on the UI thread every 1500 ms and reapplies
        /// the capture exclusion for as long as the form lives.
        /// </summary>
        private readonly System.Windows.Forms.Timer guard = new System.Windows.Forms.Timer { Interval = 1500 };

        // Anti-screen-recording: if a known capture app is open, sound is
        // muted and a cover is drawn over the course. This is the fallback for
        // when the display-affinity flag is ignored.
        private readonly RecorderGuard rec = new RecorderGuard();
        /// <summary>
        /// Fills the whole client area when a recorder is reported; it stays hidden until then.
        /// </summary>
        private readonly Panel cover = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(5, 5, 9),
            Visible = false
        };
        private readonly Label coverText = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.FromArgb(232, 235, 245),
            Font = new Font("Segoe UI", 15f)
        };

        // WDA_EXCLUDEFROMCAPTURE makes this window invisible to screen-capture/recording
        // software (OBS, Zoom, Teams, Snipping Tool…). WDA_MONITOR is the fallback
        // for older Windows builds that don't support the newer flag.
        private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
        private const uint WDA_MONITOR = 0x1;
        [DllImport("user32.dll")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, uint affinity);

        public Form1()
        {
            InitializeComponent();
            Text = "Cerebra by IXLETRA";
            BackColor = Color.FromArgb(3, 4, 7);
            MinimumSize = new Size(900, 600);
            Size = new Size(1360, 860);
            StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Controls.Add(web);
            BuildCover();
            // StartAsync is awaited before the guard starts, so the first OnRecorder call can
            // already find CoreWebView2 to mute.
            Load += async (_, __) => { await StartAsync(); rec.Changed += OnRecorder; rec.Start(); if (Installer.IsInstalledCopy) Updater.CheckAsync(this); };
            guard.Tick += (_, __) => Protect();
            guard.Start();
        }

        /// <summary>
        /// The cover is added after the web view and brought to front, so when it is shown it sits
        /// over the browser rather than under it.
        /// </summary>
        private void BuildCover()
        {
            cover.Controls.Add(coverText);
            Controls.Add(cover);
            cover.BringToFront();
        }

        /// <summary>
        /// Receives a display name from RecorderGuard, or null when nothing is running. Null
        /// unmutes, clears the message and hides the cover; any name mutes and shows it. Mute
        /// errors are swallowed so the cover still appears.
        /// </summary>
        private void OnRecorder(string name)
        {
            bool detected = name != null;
            try { if (web.CoreWebView2 != null) web.CoreWebView2.IsMuted = detected; } catch { }
            coverText.Text = detected
                ? $"🔒  {name} is open.\n\nTo protect the course, sound and video are paused while a screen or audio\nrecording app is running. Close {name} to continue watching."
                : "";
            cover.Visible = detected;
            if (detected) cover.BringToFront();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The affinity call needs a window handle, so it is applied as soon as one exists
            // instead of waiting for the first timer tick.
            Protect();
        }

        private void Protect()
        {
            // The newer flag returns false on Windows builds that lack it, and in that case the
            // older monitor-only affinity is set instead.
            if (!SetWindowDisplayAffinity(Handle, WDA_EXCLUDEFROMCAPTURE))
                SetWindowDisplayAffinity(Handle, WDA_MONITOR);
        }

        /// <summary>
        /// Browser data lives under LocalApplicationData\Calletor\WebView2. Uninstall deletes that
        /// folder, but upgrades leave it, so logins survive upgrades.
        /// </summary>
        private async Task StartAsync()
        {
            string dataDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Calletor", "WebView2");
            try
            {
                // Passing dataDir gives the browser its own profile folder; a missing WebView2
                // runtime throws here and is caught below.
                var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                if (MessageBox.Show("Cerebra by IXLETRA needs the free Microsoft Edge WebView2 engine.\n\nOpen the Microsoft download page now?",
                    "Cerebra by IXLETRA", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    OpenOutside("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Close();
                return;
            }

            var cw = web.CoreWebView2;
            var s = cw.Settings;
            s.AreDevToolsEnabled = false;                 // no inspector: DOM extraction not possible
            s.AreDefaultContextMenusEnabled = false;      // no save-as / view-source
            s.IsStatusBarEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;   // no F5/ctrl+u shortcuts
            s.IsPasswordAutosaveEnabled = true;
            s.UserAgent += " CalletorApp/1.5 (Windows; Cerebra by IXLETRA)";

            // Navigation lock: the course window cannot leave these hosts.
            cw.NavigationStarting += (_, e) =>
            {
                // Refused URIs are cancelled and handed to OpenOutside, which ignores any scheme
                // other than https, http or mailto.
                if (!IsAllowed(e.Uri))
                {
                    e.Cancel = true;
                    OpenOutside(e.Uri);
                }
            };
            // No popups / new windows: external links go to the default browser.
            cw.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                // Only joincalletor.com links reuse this window; other hosts, even allowed ones,
                // go to the default browser.
                if (IsAllowed(e.Uri) && e.Uri.Contains("joincalletor.com"))
                    cw.Navigate(e.Uri);
                else
                    OpenOutside(e.Uri);
            };

            // Navigated only after both handlers are attached, so the first load passes the same
            // checks.
            cw.Navigate(Home);
        }

        private static bool IsAllowed(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return false;
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return true;
            if (u.Scheme != "https") return false;
            foreach (var h in Allowed)
                if (u.Host == h || u.Host.EndsWith("." + h)) return true;
            return false;
        }

        private static void OpenOutside(string uri)
        {
            if (Uri.TryCreate(uri, UriKind.Absolute, out var u) &&
                (u.Scheme == "https" || u.Scheme == "http" || u.Scheme == "mailto"))
            {
                // UseShellExecute lets the shell open the URI with its default handler; launch
                // errors are ignored.
                try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
                catch { }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            Text = "Form1";
        }
    }
}
