/*
 * Shows the help guides inside the launcher as a panel with a title, a close button and an
 * embedded browser view that fills the area below a 48-pixel header. The close button only raises
 * CloseRequested, so hiding the panel is up to the handler. Reload builds the page address from
 * the current language and passes it to ReloadWeb. ReloadWeb creates and sets up the web view
 * once, only navigates on later calls, and opens the system browser on any failure.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Update
{
    /// Guides shown inside the launcher window, not a separate popup.
    internal sealed class GuidesPanel : Panel
    {
        private readonly Label _title = new Label();
        private readonly FlatButton _close = new FlatButton();
        /// <summary>
        /// Stays null until the first Reload, which is why DoLayout and Dispose check it.
        /// </summary>
        private Control _web;          // WebView2 created on first load
        private LauncherApi _api;
        /// <summary>
        /// Set only after the engine, its data folder and the header hook are all ready, so a setup
        /// that throws is attempted again on the next Reload.
        /// </summary>
        private bool _inited;
        private const string BaseUrl = "https://alnovio.com/help/";

        public event EventHandler CloseRequested;

        public GuidesPanel()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(18, 21, 27);

            _title.Text = "GUIDES";
            _title.Font = new Font("Segoe UI", 13, FontStyle.Bold);
            _title.ForeColor = Color.FromArgb(245, 197, 66);
            _title.AutoSize = true;
            _title.Location = new Point(20, 14);
            Controls.Add(_title);

            _close.Text = "\u2715";
            _close.Font = new Font("Segoe UI", 11);
            _close.Normal = Color.FromArgb(44, 51, 63);
            _close.Hover = Color.FromArgb(248, 81, 73);
            _close.ForeColor = Color.White;
            _close.Size = new Size(34, 28);
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot cause a null call.
            _close.Click += delegate { EventHandler h = CloseRequested; if (h != null) { h(this, EventArgs.Empty); } };
            Controls.Add(_close);

            Resize += delegate { DoLayout(); };
        }

        public void Bind(LauncherApi api) { _api = api; }

        protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

        /// <summary>
        /// Pins the close button to the top-right corner and gives the web view everything under
        /// the header. Its height is clamped at 0 when the panel is shorter than 48 pixels.
        /// </summary>
        private void DoLayout()
        {
            _close.Location = new Point(Width - _close.Width - 12, 12);
            if (_web != null)
            {
                _web.Bounds = new Rectangle(0, 48, Width, Math.Max(0, Height - 48));
            }
        }

        // Loads the help page in the current language below the title bar;
        // falls back to the system browser if the embedded view fails.
        public void Reload()
        {
            string lang = "en";
            // Falls back to en if reading the current language throws.
            try { lang = LauncherText.CurrentIso; } catch { }
            // The tick-count parameter changes between calls, so each reload requests a distinct
            // address.
            // The help page sits at the root of the site the API is on (LauncherApi.BaseUrl).
            string url = LauncherApi.SiteRoot() + "help/?lang=" + Uri.EscapeDataString(lang) + "&_=" + System.Environment.TickCount;
            try { ReloadWeb(url); } catch { OpenInBrowser(url); }
        }

        private static void OpenInBrowser(string url)
        {
            try { System.Diagnostics.Process.Start(url); } catch { }
        }

        // WebView2 created on first use and added below the title bar.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private async void ReloadWeb(string url)
        {
            try
            {
                // Created and laid out on the first call, so no browser control exists before the
                // guides are first opened.
                if (_web == null)
                {
                    WebView2 w = new WebView2();
                    w.DefaultBackgroundColor = Color.FromArgb(18, 21, 27);
                    _web = w;
                    Controls.Add(_web);
                    DoLayout();
                }
                WebView2 web = (WebView2)_web;
                if (!_inited)
                {
                    string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "AlnoVio", "WebView2");
                    // If creating the folder fails, CreateAsync is still tried, and any failure
                    // there lands in the outer catch.
                    try { System.IO.Directory.CreateDirectory(dir); } catch { }
                    CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dir, null);
                    await web.EnsureCoreWebView2Async(env);
                    // Read once here; the handler below reuses this value for every later request.
                    string dev = LauncherApi.DeviceId();
                    // Tag site requests with the per-install device id, since
                    // it is not in the URL.
                    web.CoreWebView2.AddWebResourceRequestedFilter("https://alnovio.com/*", CoreWebView2WebResourceContext.All);
                    web.CoreWebView2.WebResourceRequested += delegate(object sender, CoreWebView2WebResourceRequestedEventArgs e)
                    {
                        try { e.Request.Headers.SetHeader("X-Device", dev); } catch { }
                    };
                    _inited = true;
                }
                web.Visible = true;
                web.CoreWebView2.Navigate(url);
            }
            // A view without an engine stays hidden (under Mono its paint calls user32).
            catch { if (_web != null) _web.Visible = false; OpenInBrowser(url); }
        }

        /// <summary>
        /// Disposes the web view only if it was created, and swallows errors so base disposal still
        /// runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) { if (_web != null) { try { _web.Dispose(); } catch { } } }
            base.Dispose(disposing);
        }
    }
}
