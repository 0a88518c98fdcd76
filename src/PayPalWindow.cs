/*
 * Runs a checkout page in its own window, with an embedded browser view filling it. Setup starts
 * only when the form loads: InitAsync prepares the engine with the same per-user data folder the
 * guides panel uses, attaches OnNav and then opens the given address. If setup throws, the address
 * opens in the system browser and the window closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace Update
{
    // In-app PayPal checkout window (WebView2). Falls back to the system browser
    // if the embedded view cannot start. Closing it (or finishing the payment)
    // returns to the store.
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

            Load += async delegate { await InitAsync(); };
        }

        private async System.Threading.Tasks.Task InitAsync()
        {
            try
            {
                string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "AlnoVio", "WebView2");
                try { System.IO.Directory.CreateDirectory(dir); } catch { }
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, dir, null);
                await _web.EnsureCoreWebView2Async(env);
                // OnNav is attached before the first Navigate, so the completion of the very first
                // page is seen as well.
                _web.CoreWebView2.NavigationCompleted += OnNav;
                _web.CoreWebView2.Navigate(_url);
            }
            catch
            {
                try { System.Diagnostics.Process.Start(_url); } catch { }
                Close();
            }
        }

        // Once the buyer is back on our own site, close this window.
        private void OnNav(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                // Source is the address now shown; an empty or non-absolute address leaves the
                // window open.
                string u = _web.CoreWebView2.Source ?? "";
                Uri me;
                if (Uri.TryCreate(u, UriKind.Absolute, out me))
                {
                    // The host is matched case-insensitively, and only the bare and www forms
                    // count; any other host, including other subdomains, keeps the window open.
                    string host = me.Host.ToLowerInvariant();
                    if (host == "alnovio.com" || host == "www.alnovio.com")
                    {
                        Close();
                    }
                }
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            // The view is created with the form, so it is always disposed here, and errors are
            // swallowed so base disposal still runs.
            if (disposing) { try { _web.Dispose(); } catch { } }
            base.Dispose(disposing);
        }
    }
}
