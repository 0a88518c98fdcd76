/*
 * Hosts a web page in a window centered on its parent, with an embedded web view filling it. When
 * the form loads, InitAsync starts the web runtime with the same per-user data folder as the
 * guides panel and navigates to the address given to the constructor. OnNav checks every completed
 * navigation and closes the window once the page is back on the site's own host. If the runtime
 * cannot start, the address opens in the system browser and the window closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Update
{
    internal sealed class PayPalWindow : Form
    {
        private readonly string _url;
        private readonly WebView2 _web = new WebView2();

        public PayPalWindow(string url)
        {
            _url = url;
            Text = "AlnoVio — PayPal";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(500, 720);
            MinimumSize = new Size(420, 560);
            BackColor = Color.White;
            ShowIcon = false;
            _web.Dock = DockStyle.Fill;
            Controls.Add(_web);
            // InitAsync runs on Load, after the window exists, and handles its own exceptions.
            Load += async (s, e) => await InitAsync();
        }

        private async Task InitAsync()
        {
            try
            {
                // Per-user WebView2 cache folder
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoVio", "WebView2");
                try { Directory.CreateDirectory(dir); } catch { }
                var env = await CoreWebView2Environment.CreateAsync(null, dir);
                await _web.EnsureCoreWebView2Async(env);
                // Close when navigation comes back to alnovio.com
                _web.CoreWebView2.NavigationCompleted += OnNav;
                _web.CoreWebView2.Navigate(_url);
            }
            catch
            {
                // Fallback: open in the browser and close the window
                try { System.Diagnostics.Process.Start(_url); } catch { }
                Close();
            }
        }

        /// <summary>
        /// Reads the page's current address rather than the navigation result, so the window closes
        /// once the host matches whether or not the navigation succeeded.
        /// </summary>
        private void OnNav(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                Uri u;
                if (Uri.TryCreate(_web.CoreWebView2.Source ?? "", UriKind.Absolute, out u))
                {
                    // Lowercasing lets mixed-case hosts match. Only the bare and www hosts count,
                    // not other subdomains.
                    var h = u.Host.ToLowerInvariant();
                    if (h == "alnovio.com" || h == "www.alnovio.com")
                    {
                        // PayPal redirected back — close the window
                        Close();
                    }
                }
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _web.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
