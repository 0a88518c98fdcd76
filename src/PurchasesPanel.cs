/*
 * Shows the user's purchase history in a scrollable list of self-painted rows, each giving an
 * item, its amount, a colored status pill, a reason and a meta line. Reload clears the old rows
 * and shows a loading label. It then calls MyPurchasesAsync on the API and passes the result back
 * to the UI thread through BeginInvoke into Fill, which adds one Row per purchase. Bind must be
 * called before Reload, or the loading text stays up and no request is made. Relayout runs on
 * every resize and positions the close button, the body, the rows and the centered message label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    /// <summary>“Мои покупки” — история покупок и статус зачисления по каждой.</summary>
    internal sealed class PurchasesPanel : Panel
    {
        /// <summary>
        /// Raised by the close button; the panel does not hide itself, so the owner must react.
        /// </summary>
        public event EventHandler CloseRequested;

        private readonly Panel _body = new Panel();
        private readonly Label _title = new Label();
        private readonly Label _empty = new Label();
        private readonly FlatButton _close = new FlatButton();
        /// <summary>
        /// Null until Bind is called; Reload then stops after showing the loading text.
        /// </summary>
        private LauncherApi _api;

        /// <summary>
        /// Static, so the nested Row class can paint with the same palette.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(20, 22, 28), Bar = Color.FromArgb(18, 20, 26),
            Row1 = Color.FromArgb(25, 27, 36), Line = Color.FromArgb(42, 47, 59), Ink = Color.FromArgb(243, 233, 210),
            Soft = Color.FromArgb(154, 163, 180), Faint = Color.FromArgb(107, 114, 128),
            Ok = Color.FromArgb(63, 195, 96), Warn = Color.FromArgb(240, 180, 41), Err = Color.FromArgb(224, 52, 63);

        public PurchasesPanel()
        {
            DoubleBuffered = true;
            BackColor = Bg;
            _title.Font = new Font("Segoe UI", 13, FontStyle.Bold); _title.ForeColor = Ink; _title.AutoSize = true;
            _title.Location = new Point(20, 16);
            Controls.Add(_title);

            _close.Text = "✕"; _close.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            _close.Normal = Color.FromArgb(36, 41, 51); _close.Hover = Color.FromArgb(58, 64, 78); _close.ForeColor = Ink;
            _close.Size = new Size(34, 28);
            _close.Click += delegate { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            Controls.Add(_close);

            // AutoScroll lets the body scroll once the stacked rows exceed its height.
            _body.AutoScroll = true; _body.BackColor = Bg;
            _empty.Font = new Font("Segoe UI", 10); _empty.ForeColor = Soft; _empty.AutoSize = true; _empty.Visible = false;
            // The message label belongs to the panel rather than to _body, so clearing the rows
            // never removes it.
            Controls.Add(_empty);
            Controls.Add(_body);

            Resize += delegate { Relayout(); };
        }

        /// <summary>
        /// Reloads only when visible, so the loading, empty and row texts are rebuilt in the new
        /// language.
        /// </summary>
        public void Retranslate() { _title.Text = LauncherText.T("card.purchases"); if (Visible) Reload(); }
        public void Bind(LauncherApi api) { _api = api; }

        private void Relayout()
        {
            _close.Location = new Point(Width - _close.Width - 16, 14);
            // The body starts at y=54, just below the 50-pixel header bar drawn in OnPaint, with
            // 12-pixel side margins.
            _body.Bounds = new Rectangle(12, 54, Width - 24, Height - 66);
            LayoutRows();
            _empty.Location = new Point((Width - _empty.Width) / 2, Height / 2 - 10);
        }

        public void Reload()
        {
            _title.Text = LauncherText.T("card.purchases");
            _empty.Text = LauncherText.T("purch.loading"); _empty.Visible = true;
            // The controls are copied first because Clear only detaches them, and disposing while
            // enumerating _body.Controls would change the collection during the loop.
            var old = new List<Control>(); foreach (Control c in _body.Controls) old.Add(c);
            _body.Controls.Clear(); foreach (var c in old) c.Dispose();
            Relayout();
            if (_api == null) return;
            // The continuation may run off the UI thread, so it touches no controls directly.
            _api.MyPurchasesAsync().ContinueWith(delegate(Task<List<ShopPurchase>> t)
            {
                if (IsDisposed) return;
                // If the task faulted, reading Result throws, list stays null and Fill shows the
                // "none" message.
                List<ShopPurchase> list = null; try { list = t.Result; } catch { }
                // BeginInvoke can throw if the handle is gone or was never created; the result is
                // then dropped.
                try { BeginInvoke((Action)(() => Fill(list))); } catch { }
            });
        }

        private void Fill(List<ShopPurchase> list)
        {
            if (IsDisposed) return;
            _body.Controls.Clear();
            if (list == null || list.Count == 0)
            { _empty.Text = LauncherText.T("purch.none"); _empty.Visible = true;
              // The label is re-centered because its auto-sized width changed with the new text.
              _empty.Location = new Point((Width - _empty.Width) / 2, Height / 2 - 10); return; }
            _empty.Visible = false;
            foreach (var p in list) _body.Controls.Add(new Row(p));
            LayoutRows();
        }

        private void LayoutRows()
        {
            // Rows are 58 pixels tall on a 60-pixel stride, leaving a 2-pixel gap, so the third
            // row starts at y=120.
            int w = _body.ClientSize.Width - 4, y = 0;
            foreach (Control c in _body.Controls) { c.Bounds = new Rectangle(0, y, w, 58); y += 60; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // The header band and its divider line at y=50 sit behind the title and close button.
            using (SolidBrush b = new SolidBrush(Bar)) g.FillRectangle(b, 0, 0, Width, 50);
            using (Pen p = new Pen(Line)) g.DrawLine(p, 0, 50, Width, 50);
        }

        /// <summary>Строка покупки: товар, сумма USD, статус (OK/WARN/прочее — ошибка) и причина.</summary>
        private sealed class Row : Panel
        {
            private readonly ShopPurchase _p;

            public Row(ShopPurchase p)
            {
                _p = p;
                DoubleBuffered = true;
                BackColor = Row1;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(Row1)) g.FillRectangle(b, 0, 0, Width, Height);
                using (Pen p = new Pen(Line)) g.DrawLine(p, 10, Height - 1, Width - 10, Height - 1);
                string name = _p.Name;
                // The amount is added only when it is positive and is formatted with the invariant
                // culture, so 4.5 becomes "4.5 USD" and 10 becomes "10 USD".
                if (_p.Amount > 0) name += "   " + _p.Amount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " USD";
                using (Font f1 = new Font("Segoe UI", 10, FontStyle.Bold))
                {
                    // The width is reduced by 120 to leave room for the status pill on the right.
                    TextRenderer.DrawText(g, name, f1, new Rectangle(12, 7, Width - 120, 18), Ink,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.Left);
                }
                // Any status other than OK or WARN, including an unknown one, is drawn in the
                // error color.
                Color sc = _p.Status == "OK" ? Ok : (_p.Status == "WARN" ? Warn : Err);
                string st = _p.Status;
                using (Font f2 = new Font("Segoe UI", 8, FontStyle.Bold))
                {
                    Size ts = TextRenderer.MeasureText(g, st, f2);
                    // The pill is 14 pixels wider than the text, and its right edge always lands
                    // at Width - 12: (Width - ts - 26) + (ts + 14).
                    Rectangle pill = new Rectangle(Width - ts.Width - 26, 8, ts.Width + 14, 17);
                    // An alpha of 38 gives a faint tint of the status color behind the text.
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(38, sc))) using (GraphicsPath gp = Rounded(pill, 8))
                        g.FillPath(b, gp);
                    TextRenderer.DrawText(g, st, f2, pill, sc, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                if (!string.IsNullOrEmpty(_p.Reason))
                {
                    using (Font f3 = new Font("Segoe UI", 8.5f))
                        TextRenderer.DrawText(g, _p.Reason, f3, new Rectangle(12, 27, Width - 24, 16), Soft,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.Left);
                }
                List<string> meta = new List<string>();
                if (!string.IsNullOrEmpty(_p.Char)) meta.Add(_p.Char);
                // The transaction id is cut to 14 characters and the date to 16, and the parts are
                // joined with dots; an empty list draws an empty line.
                if (!string.IsNullOrEmpty(_p.Txn)) meta.Add("#" + (_p.Txn.Length > 14 ? _p.Txn.Substring(0, 14) : _p.Txn));
                if (!string.IsNullOrEmpty(_p.Date)) meta.Add(_p.Date.Length > 16 ? _p.Date.Substring(0, 16) : _p.Date);
                using (Font f4 = new Font("Segoe UI", 8))
                    TextRenderer.DrawText(g, string.Join("  ·  ", meta.ToArray()), f4, new Rectangle(12, 42, Width - 24, 14), Faint,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.Left);
            }

            /// <summary>
            /// rad is the arc's bounding-box size, so each corner has a radius of rad/2; 8 gives a
            /// 4-pixel radius on the 17-pixel pill.
            /// </summary>
            private static GraphicsPath Rounded(Rectangle r, int rad)
            {
                GraphicsPath gp = new GraphicsPath();
                gp.AddArc(r.X, r.Y, rad, rad, 180, 90);
                gp.AddArc(r.Right - rad, r.Y, rad, rad, 270, 90);
                gp.AddArc(r.Right - rad, r.Bottom - rad, rad, rad, 0, 90);
                gp.AddArc(r.X, r.Bottom - rad, rad, rad, 90, 90);
                gp.CloseFigure();
                return gp;
            }
        }
    }
}
