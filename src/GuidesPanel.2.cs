/*
 * Shows help pages in a panel with a title bar and a close button, loading them in an embedded web
 * view that is created lazily on the first Reload. Reload builds the page address from the current
 * UI language and a changing query value. ReloadWeb then creates the web view, initializes its
 * runtime once against a per-user data folder, and navigates; failures there fall back to the
 * system browser. DoLayout keeps the close button at the top right and the web view below the
 * 48-pixel header whenever the panel resizes. Closing is only signalled to the host through
 * CloseRequested.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Update
{
    internal sealed class GuidesPanel : Panel
    {
        private readonly Label _title = new Label();
        private readonly FlatButton _close = new FlatButton();
        private Control _web; // created on demand
        private LauncherApi _api;
        /// <summary>
        /// Set only after the runtime environment and the request-header hook are in place, so a
        /// failed initialization is retried on the next Reload and the header handler is not
        /// attached again on later reloads.
        /// </summary>
        private bool _inited;
        public event EventHandler CloseRequested;
        private const string BaseUrl = "https://alnovio.com/help/";

        public GuidesPanel()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(18, 21, 27);
            _title.Text = "GUIDES";
            _title.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            _title.ForeColor = Color.FromArgb(245, 197, 66);
            _title.AutoSize = true;
            _title.Location = new Point(20, 14);
            Controls.Add(_title);
            _close.Text = "\u2715";
            _close.Font = new Font("Segoe UI", 11f);
            _close.Normal = Color.FromArgb(44, 51, 63);
            _close.Hover = Color.FromArgb(248, 81, 73);
            _close.ForeColor = Color.White;
            _close.Size = new Size(34, 28);
            // Raises CloseRequested only when a handler is subscribed; the panel itself does not
            // hide or dispose anything.
            _close.Click += (s, e) => { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            Controls.Add(_close);
            Resize += (s, e) => DoLayout();
        }

        public void Bind(LauncherApi api)
        {
            _api = api;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            DoLayout();
        }

        private void DoLayout()
        {
            // Right-aligns the close button 12 pixels from the edge; with Width 800 and the
            // button's 34-pixel width it lands at x = 754.
            _close.Location = new Point(Width - _close.Width - 12, 12);
            if (_web != null)
            {
                // Math.Max clamps the height, so a panel 30 pixels tall gives the web view a
                // height of 0 instead of a negative value.
                _web.Bounds = new Rectangle(0, 48, Width, Math.Max(0, Height - 48));
            }
        }

        public void Reload()
        {
            string lang = "en";
            // Keeps "en" if the current-language lookup throws.
            try { lang = LauncherText.CurrentIso; } catch { }
            // Include a cache buster
            string url = BaseUrl + "?lang=" + Uri.EscapeDataString(lang) + "&_=" + Environment.TickCount;
            // The tick count differs between calls, so each reload asks for a distinct address,
            // for example ending in "&_=123456", and a cached copy is not reused.
            try { ReloadWeb(url); }
            catch { OpenInBrowser(url); }
        }

        private static void OpenInBrowser(string url)
        {
            // Launch errors are swallowed, so if this fallback also fails nothing is shown.
            try { System.Diagnostics.Process.Start(url); } catch { }
        }

        /// <summary>Creates the WebView2 on first use and adds the X-Device header to its requests; opens the given URL.</summary>
        private async void ReloadWeb(string url)
        {
            try
            {
                if (_web == null)
                {
                    var wv = new WebView2();
                    wv.DefaultBackgroundColor = Color.FromArgb(18, 21, 27);
                    _web = wv;
                    Controls.Add(wv);
                    // Laying out right after adding the control gives it its bounds immediately
                    // rather than at the next resize.
                    DoLayout();
                }
                var web = (WebView2)(object)_web;
                if (!_inited)
                {
                    // The payment window uses this same per-user folder, so both web views share
                    // one browser profile.
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoVio", "WebView2");
                    try { Directory.CreateDirectory(dir); } catch { }
                    var env = await CoreWebView2Environment.CreateAsync(null, dir);
                    await web.EnsureCoreWebView2Async(env);
                    // The device id is read once here and captured by the handler, so every later
                    // request sends this same value.
                    string dev = LauncherApi.DeviceId();
                    // Only https requests to alnovio.com get the header. The filter covers every
                    // resource type, not just pages.
                    web.CoreWebView2.AddWebResourceRequestedFilter("https://alnovio.com/*", CoreWebView2WebResourceContext.All);
                    web.CoreWebView2.WebResourceRequested += (s, e) =>
                    {
                        try { e.Request.Headers.SetHeader("X-Device", dev); } catch { }
                    };
                    _inited = true;
                }
                // Runs on every Reload; only the first call pays the initialization cost.
                web.CoreWebView2.Navigate(url);
            }
            catch { OpenInBrowser(url); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The web view exists only if a reload has happened, hence the null check.
                if (_web != null) { try { _web.Dispose(); } catch { } }
            }
            base.Dispose(disposing);
        }
    }
}
