/*
 * Shows a battle-pass snapshot as a header (season, points, premium purchase), a character picker
 * and a horizontally scrolling two-row track of reward tiles. Apply stores the snapshot, fills the
 * header and picker, then calls BuildTracks, which rebuilds every tile and the progress strip
 * inside the scroll area and records which tiles are claimable for a shared pulse timer.
 * Retranslate reloads all text and re-applies the stored snapshot, so it has to run after the
 * language changes. The panel neither claims nor buys anything itself: close, admin, buy and claim
 * clicks are raised as events for the host to handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Update
{
    // Battle-pass page. Each reward is a clickable tile.
    internal sealed class BattlePassPanel : Panel
    {
        /// <summary>
        /// Palette shared by the header controls, the buy button and the separators painted in
        /// OnPaint.
        /// </summary>
        private static readonly Color Dark   = Color.FromArgb(25, 27, 36);
        private static readonly Color Card   = Color.FromArgb(35, 38, 49);
        private static readonly Color Ink    = Color.White;
        private static readonly Color InkSoft= Color.FromArgb(160, 160, 174);
        private static readonly Color Line   = Color.FromArgb(44, 47, 60);
        private static readonly Color Accent = Color.FromArgb(224, 52, 63);
        private static readonly Color Gold   = Color.FromArgb(224, 168, 46);
        private static readonly Color Good   = Color.FromArgb(63, 195, 96);

        private readonly Label _title   = new Label();
        private readonly Label _season  = new Label();
        private readonly FlatButton _close = new FlatButton();
        private readonly Label _pointsValue = new Label();
        private readonly Label _pointsLabel = new Label();
        private readonly Label _trackLabel  = new Label();
        private readonly FlatButton _buyPremium = new FlatButton();
        private readonly Label _buyInfo    = new Label();
        private readonly FlatButton _admin = new FlatButton();
        private readonly Label _charLabel  = new Label();
        private readonly ComboBox _charBox = new ComboBox();
        private readonly Panel _scroll      = new Panel();
        private readonly Label _soon       = new Label();
        private readonly Label _legend = new Label();
        /// <summary>
        /// Kept so that Retranslate can re-apply the last snapshot with new strings.
        /// </summary>
        private BattlePassData _data;
        /// <summary>
        /// Created lazily by EnsureAnim and reused across rebuilds; it runs only while the panel is
        /// visible and at least one tile is claimable.
        /// </summary>
        private Timer _anim;
        /// <summary>
        /// Tiles whose reward was claimable when the track was built; BuildTracks clears and
        /// refills it, and each timer tick repaints these tiles.
        /// </summary>
        private readonly List<BpTile> _claimables = new List<BpTile>();

        public event EventHandler CloseRequested;
        public event EventHandler BuyPremiumRequested;
        public event EventHandler AdminRequested;
        public event EventHandler<ClaimArgs> ClaimRequested;

        /// <summary>
        /// Payload of ClaimRequested: the reward's Id and the picker's text at click time.
        /// </summary>
        public sealed class ClaimArgs : EventArgs
        {
            public int RewardId;
            public string Character;
        }

        /// <summary>
        /// Only styles and left-side positions are fixed here; OnResize places everything that
        /// depends on width, and Retranslate fills in the text.
        /// </summary>
        public BattlePassPanel()
        {
            DoubleBuffered = true;
            BackColor = Dark;

            _title.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            _title.ForeColor = Ink; _title.AutoSize = true; _title.Location = new Point(24, 16);
            Controls.Add(_title);

            _season.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _season.ForeColor = Accent; _season.AutoSize = true; _season.Location = new Point(26, 44);
            Controls.Add(_season);

            _close.Text = "✕"; _close.Font = new Font("Segoe UI", 11f);
            _close.Normal = Line; _close.Hover = Accent; _close.ForeColor = Ink;
            // The handler is copied to a local before the null check so that an unsubscribe
            // between the check and the call cannot null it; every event in this class is raised
            // this way.
            _close.Click += delegate { var h = CloseRequested; if (h != null) h(this, EventArgs.Empty); };
            Controls.Add(_close);

            // Admin-only entry point – only visible when the snapshot marks the
            // user as admin.
            _admin.Text = "⚙ Edit"; _admin.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _admin.Normal = Line; _admin.Hover = Gold; _admin.ForeColor = Gold;
            _admin.Visible = false;
            _admin.Click += delegate { var h = AdminRequested; if (h != null) h(this, EventArgs.Empty); };
            Controls.Add(_admin);

            _pointsLabel.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            _pointsLabel.ForeColor = InkSoft; _pointsLabel.AutoSize = true; _pointsLabel.Location = new Point(26, 74);
            Controls.Add(_pointsLabel);

            _pointsValue.Font = new Font("Segoe UI", 22f, FontStyle.Bold);
            _pointsValue.ForeColor = Accent; _pointsValue.AutoSize = true; _pointsValue.Location = new Point(24, 86);
            Controls.Add(_pointsValue);

            _trackLabel.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _trackLabel.AutoSize = true; _trackLabel.Location = new Point(120, 96);
            Controls.Add(_trackLabel);

            _buyPremium.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _buyPremium.Normal = Gold; _buyPremium.Hover = Color.FromArgb(240, 188, 64); _buyPremium.ForeColor = Color.FromArgb(27, 27, 31);
            _buyPremium.Click += delegate { var h = BuyPremiumRequested; if (h != null) h(this, EventArgs.Empty); };
            Controls.Add(_buyPremium);

            _buyInfo.Font = new Font("Segoe UI", 7.5f);
            _buyInfo.ForeColor = InkSoft; _buyInfo.AutoSize = false; _buyInfo.TextAlign = ContentAlignment.TopRight;
            _buyInfo.Visible = false;
            Controls.Add(_buyInfo);

            _charLabel.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            _charLabel.ForeColor = InkSoft; _charLabel.AutoSize = true;
            Controls.Add(_charLabel);
            _charBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _charBox.Font = new Font("Segoe UI", 9f);
            Controls.Add(_charBox);

            _scroll.AutoScroll = true;
            _scroll.BackColor = Dark;
            Controls.Add(_scroll);

            _soon.Font = new Font("Segoe UI", 9.5f);
            _soon.ForeColor = InkSoft; _soon.AutoSize = false;
            _soon.TextAlign = ContentAlignment.MiddleCenter; _soon.Visible = false;
            Controls.Add(_soon);

            // info note, wrapped to the panel width.
            _legend.Font = new Font("Segoe UI", 7.5f);
            _legend.ForeColor = InkSoft; _legend.AutoSize = false;
            Controls.Add(_legend);

            Retranslate();
        }

        /// <summary>
        /// Turns a yyyy-MM-dd string into dd.MM.yyyy; any other input, including null, is returned
        /// unchanged.
        /// </summary>
        private static string FmtDate(string iso)
        {
            DateTime d;
            if (!DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d)) return iso;
            return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Measures the legend by wrapping its text to w = Width - 48 (at least 120), then gives
        /// the scroll area what remains below y=172. For example, with Height 600 and legendH 40,
        /// the scroll area gets 600-172-40-18 = 370 pixels, and never less than 60.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _close.Bounds = new Rectangle(Width - 54, 16, 32, 30);
            _admin.Bounds = new Rectangle(Width - 54 - 70, 18, 64, 26);
            _buyPremium.Bounds = new Rectangle(Width - 210, 78, 184, 34);
            _buyInfo.Bounds = new Rectangle(Width - 26 - 340, 114, 340, 32);
            _charLabel.Location = new Point(26, 138);
            LayoutCharPicker();
            int w = Math.Max(120, Width - 48);
            int legendH = TextRenderer.MeasureText(_legend.Text ?? "", _legend.Font,
                new Size(w, 0), TextFormatFlags.WordBreak).Height + 8;
            _legend.Bounds = new Rectangle(24, Height - legendH - 8, w, legendH);
            _scroll.Bounds = new Rectangle(16, 172, Width - 32, Math.Max(60, Height - 172 - legendH - 18));
            _soon.Bounds = new Rectangle(0, 40, _scroll.ClientSize.Width, 40);
        }

        // sits right behind its caption so the picker reads as belonging to it
        private void LayoutCharPicker()
        {
            // The picker starts 14 pixels after the caption's preferred width but never left of
            // x=140. For example, a caption at 26 that is 80 wide gives 120, which is clamped to
            // 140.
            int x = _charLabel.Location.X + _charLabel.PreferredWidth + 14;
            if (x < 140) x = 140;
            _charBox.Bounds = new Rectangle(x, 134, 220, 26);
        }

        public void Retranslate()
        {
            _title.Text = LauncherText.T("bp.title");
            _pointsLabel.Text = LauncherText.T("card.points");
            _charLabel.Text = LauncherText.T("bp.deliver");
            _soon.Text = LauncherText.T("bp.rewards.soon");
            _legend.Text = LauncherText.T("bp.legend");
            // The caption text has changed, so the picker moves with it; Apply then re-renders the
            // snapshot using the new strings.
            LayoutCharPicker();
            if (_data != null) Apply(_data);
        }

        // --- data -----------------------------------------------------------

        public void Apply(BattlePassData d)
        {
            // The snapshot is stored even when it is null. A null Apply leaves the visible
            // controls as they are, but Retranslate then has nothing to re-apply.
            _data = d;
            if (d == null) return;

            _admin.Visible = d.IsAdmin;

            _season.Text = LauncherText.T("bp.season", d.SeasonId);
            if (!string.IsNullOrEmpty(d.StartAt) && !string.IsNullOrEmpty(d.EndAt))
            {
                // The dates appear only when both ends are present; a negative DaysLeft is shown
                // as 0.
                _season.Text += "   ·   " + LauncherText.T("bp.dates", FmtDate(d.StartAt), FmtDate(d.EndAt), Math.Max(0, d.DaysLeft));
            }

            // N0 with the invariant culture groups thousands with commas, so 12345 shows as
            // 12,345.
            _pointsValue.Text = d.Points.ToString("N0", CultureInfo.InvariantCulture);
            if (d.Premium)
            {
                _trackLabel.Text = LauncherText.T("card.premium");
                _trackLabel.ForeColor = Gold;
                _buyPremium.Visible = false;
                _buyInfo.Visible = false;
            }
            else
            {
                _trackLabel.Text = LauncherText.T("card.free");
                _trackLabel.ForeColor = InkSoft;
                _buyPremium.Visible = true;
                _buyPremium.Text = LauncherText.T("bp.buy");
                // A negative PremiumPrice drops the price line and leaves only the hint.
                _buyInfo.Text = (d.PremiumPrice >= 0
                    ? LauncherText.T("bp.price", d.PremiumPrice.ToString("N0", CultureInfo.InvariantCulture)) + "\n"
                    : "")
                    + LauncherText.T("bp.buy.hint");
                _buyInfo.Visible = true;
            }

            // Keep any in-progress character selection across a re-render.
            // Only drop a selection that's no longer a character on this account.
            string prev = _charBox.SelectedIndex >= 0 ? _charBox.Text : null;
            _charBox.Items.Clear();
            foreach (string c in d.Characters) _charBox.Items.Add(c);
            // If the previous name is no longer in the list, the selection is cleared, so a claim
            // cannot name a character that is missing from the picker.
            if (prev != null && _charBox.Items.Contains(prev)) _charBox.SelectedItem = prev;
            else _charBox.SelectedIndex = -1;

            // BuildTracks sets _soon from the reward list, so the NoSeason branch has to follow it
            // to force the notice on and to override the season text and buy controls.
            BuildTracks(d);

            if (d.NoSeason)
            {
                _soon.Text = LauncherText.T("bp.soon");
                _soon.Visible = true;
                _season.Text = LauncherText.T("bp.soon");
                _buyPremium.Visible = false;
                _buyInfo.Visible = false;
            }
            Invalidate();
        }

        /// <summary>
        /// With no selection, the next claim click asks for a character again instead of raising
        /// ClaimRequested.
        /// </summary>
        public void ClearCharPick()
        {
            _charBox.SelectedIndex = -1;
        }

        /// <summary>The last applied snapshot, or null.</summary>
        public BattlePassData Data { get { return _data; } }

        /// <summary>
        /// Only the enabled state and label change; whether the button is visible is still decided
        /// by Apply.
        /// </summary>
        public void SetBuyBusy(bool busy)
        {
            _buyPremium.Enabled = !busy;
            _buyPremium.Text = busy ? "…" : LauncherText.T("bp.buy");
        }

        /// <summary>
        /// Each distinct Need value becomes one column with at most one free tile above and one
        /// premium tile below. Columns are step pixels apart starting at x=92, so three levels put
        /// tiles at 92, 210 and 328 and leave x at 446, which sizes the strip and the scroll
        /// extent.
        /// </summary>
        private void BuildTracks(BattlePassData d)
        {
            var old = new Control[_scroll.Controls.Count];
            _scroll.Controls.CopyTo(old, 0);
            _scroll.Controls.Clear();
            // Controls.Clear does not dispose the removed controls, so they are copied out first
            // and then disposed explicitly.
            foreach (Control c in old) c.Dispose();
            _claimables.Clear();
            // With no rewards, only the notice shows; no banners or strip are added.
            if (d.Rewards == null || d.Rewards.Count == 0) { _soon.Visible = true; return; }
            _soon.Visible = false;

            // All levels, in order.
            var levels = new List<int>();
            // Distinct Need values sorted ascending; rewards of both rows at the same level share
            // one column.
            foreach (BpReward r in d.Rewards) if (!levels.Contains(r.Need)) levels.Add(r.Need);
            levels.Sort();

            // Rows stack as free tiles at y=6, the strip at 6+122+4 = 132 and premium tiles at
            // 132+48+4 = 184.
            const int tileW = 106, tileH = 122, lineW = 48, gap = 4;
            const int step  = 118;  // on-screen pitch between two tiles

            // rewards grouped by level, per track
            int topY = 6, lineY = topY + tileH + gap, botY = lineY + lineW + gap;
            const int bannerW = 74;
            const int bannerX = 6;
            _scroll.Controls.Add(new BpBanner("bp-free.png") { Bounds = new Rectangle(bannerX, topY, bannerW, tileH) });
            _scroll.Controls.Add(new BpBanner("bp-premium.png") { Bounds = new Rectangle(bannerX, botY, bannerW, tileH) });
            int x = 92;

            var tileXs = new List<int>();
            foreach (int need in levels)
            {
                BpReward free = null, prem = null;
                // Row "premium" goes to the bottom row and any other value, including null, to the
                // top; if several rewards share a level and row, the last one wins.
                foreach (BpReward r in d.Rewards) if (r.Need == need) { if (r.Row == "premium") prem = r; else free = r; }

                if (free != null)
                {
                    var t = MakeTile(free, new Rectangle(x, topY, tileW, tileH));
                    _scroll.Controls.Add(t); if (free.CanClaim) _claimables.Add(t);
                }
                if (prem != null)
                {
                    var t = MakeTile(prem, new Rectangle(x, botY, tileW, tileH));
                    _scroll.Controls.Add(t); if (prem.CanClaim) _claimables.Add(t);
                }
                // Column centres, such as 92 + 53 = 145 for the first column, are handed to
                // BpStrip together with the levels.
                tileXs.Add(x + tileW / 2);
                x += step;
            }

            // Because levels is sorted, its last entry is the highest Need.
            int lastLevel = levels.Count > 0 ? levels[levels.Count - 1] : 0;
            var strip = new BpStrip(levels, tileXs, d.Points, lastLevel)
            {
                Bounds = new Rectangle(0, lineY, x + 24, lineW)
            };
            _scroll.Controls.Add(strip);
            strip.AnimateIn();

            // The scroll extent covers every column plus 24 pixels, and the premium row plus 8.
            _scroll.AutoScrollMinSize = new Size(x + 24, botY + tileH + 8);
            // The claimable list has just changed, so the pulse is started or stopped to match.
            EnsureAnim();
        }

        // Shared pulse for claimable tiles
        private void EnsureAnim()
        {
            if (_anim == null)
            {
                _anim = new Timer { Interval = 40 };
                _anim.Tick += delegate
                {
                    // Swings smoothly between 0 and 1 with a period of about 2π·260 ≈ 1634 ms. It
                    // is a static value that every tile reads.
                    BpTile.Pulse = (Math.Sin(Environment.TickCount / 260.0) + 1.0) / 2.0;
                    foreach (var t in _claimables)
                    {
                        // Disposed tiles are skipped and any exception is swallowed, so one tile
                        // cannot stop the timer.
                        try { if (!t.IsDisposed) t.Invalidate(); }
                        catch { }
                    }
                };
            }
            if (Visible && _claimables.Count > 0) _anim.Start(); else _anim.Stop();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // There is nothing to toggle until EnsureAnim has created the timer.
            if (_anim != null)
            {
                if (Visible && _claimables.Count > 0) _anim.Start(); else _anim.Stop();
            }
        }

        private BpTile MakeTile(BpReward r, Rectangle bounds)
        {
            var t = new BpTile(r) { Bounds = bounds };
            t.Clicked += delegate(BpReward reward)
            {
                // A claim needs a claimable reward and a picked character; without a character,
                // the user is told to pick one and no event is raised.
                if (!reward.CanClaim) return;
                if (_charBox.SelectedIndex < 0)
                {
                    MessageBox.Show(LauncherText.T("bp.pickchar"), LauncherText.T("bp.title"),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                var h = ClaimRequested;
                if (h != null) h(this, new ClaimArgs { RewardId = reward.Id, Character = _charBox.Text });
            };
            return t;
        }

        /// <summary>
        /// Two fixed separators; their y values have to move together with the constants in
        /// OnResize and LayoutCharPicker.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var pen = new Pen(Line))
            {
                g.DrawLine(pen, 24, 122, Width - 24, 122);    // header / track area separator
                g.DrawLine(pen, 24, 166, Width - 24, 166);    // picker / track separator
            }
        }
    }
}
