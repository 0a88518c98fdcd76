/*
 * Shows a monthly login-reward calendar: a day grid on the left, and on the right the selected
 * day's rewards, a double-reward notice, a character picker and a claim button. Reload and
 * RefreshQuiet fetch a CalMonth through LauncherApi and marshal the reply back to the UI thread
 * with BeginInvoke. ApplyMonth then pushes that month into the grid and SelectDay, and SelectDay
 * drives the right column and the claim button's text and enabled state. The displayed year and
 * month, the selected date, the last month data, its signature and the busy flag are shared by all
 * these paths. Bind must run before any loading does anything, and SetCharacters fills the
 * delivery list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    // Monthly login calendar. The admin editor is a separate CalendarAdminEditor overlay,
    // opened only for admin accounts.
    internal sealed class CalendarPanel : Panel
    {
        /// <summary>
        /// Palette for the panel's controls and for the custom painting of the double-reward box.
        /// </summary>
        internal static readonly Color Bg = Color.FromArgb(18, 21, 27);
        internal static readonly Color PanelBg = Color.FromArgb(26, 30, 38);
        internal static readonly Color Panel2 = Color.FromArgb(34, 40, 51);
        internal static readonly Color Edge = Color.FromArgb(44, 51, 63);
        internal static readonly Color Ink = Color.FromArgb(230, 235, 242);
        internal static readonly Color Muted = Color.FromArgb(139, 147, 160);
        internal static readonly Color Gold = Color.FromArgb(245, 197, 66);
        internal static readonly Color Good = Color.FromArgb(63, 185, 80);
        internal static readonly Color Bad = Color.FromArgb(248, 81, 73);
        internal static readonly Color Accent = Color.FromArgb(75, 108, 183);

        /// <summary>
        /// Null until Bind is called; Reload, RefreshQuiet and DoClaim return at once while it is
        /// null.
        /// </summary>
        private LauncherApi _api;
        /// <summary>
        /// Last applied month data, null until the first successful Reload; RefreshQuiet and
        /// OpenAdmin do nothing while it is null.
        /// </summary>
        private CalMonth _month;
        /// <summary>
        /// Move keeps the month in the range 1 to 12, and a successful Reload replaces both values
        /// with the year and month the server returned.
        /// </summary>
        private int _vy, _vm;             // displayed month
        /// <summary>
        /// Kept across reloads when the new month still contains this date; otherwise ApplyMonth
        /// picks another day.
        /// </summary>
        private string _sel = "";         // selected day (YYYY-MM-DD)
        private readonly List<string> _chars = new List<string>();
        /// <summary>
        /// True while a claim request is in flight; it blocks a second claim and quiet polls, and
        /// keeps the claim button disabled in SelectDay.
        /// </summary>
        private bool _busy;

        // The x2 box is measured and drawn with TextRenderer (MeasureText + WordBreak) so that
        // layout and painting agree on the text height.
        private int _x2Need, _x2Mine;
        /// <summary>
        /// Copied from the selected day by SelectDay, so that layout and PaintX2Box can work
        /// without looking the day up again.
        /// </summary>
        private bool _x2Doubled;
        /// <summary>
        /// Compared in RefreshQuiet with the signature of a freshly fetched month to decide whether
        /// anything needs redrawing.
        /// </summary>
        private string _sig;              // last applied month signature

        /// <summary>
        /// The same flags are passed to MeasureText and DrawText, so measured and painted heights
        /// match.
        /// </summary>
        private const TextFormatFlags X2Wrap = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

        private readonly Label _title = new Label();
        private readonly FlatButton _prev = new FlatButton();
        private readonly FlatButton _next = new FlatButton();
        private readonly Label _mon = new Label();
        private readonly Label _vip = new Label();
        private readonly FlatButton _adminBtn = new FlatButton();
        private readonly FlatButton _close = new FlatButton();

        private readonly CalGrid _grid = new CalGrid();

        private readonly Label _dayHdr = new Label();
        private readonly Label _dayNote = new Label();
        private readonly Panel _x2Box = new Panel();
        private readonly CalTiles _tiles = new CalTiles();
        private readonly Label _lDeliver = new Label();
        private readonly ComboBox _deliver = new ComboBox();
        private readonly FlatButton _claim = new FlatButton();
        private readonly Label _status = new Label();

        /// <summary>
        /// Full-panel admin overlay; when it saves, the month is reloaded so edits show in the
        /// grid.
        /// </summary>
        private readonly CalendarAdminEditor _adm = new CalendarAdminEditor();

        public event EventHandler CloseRequested;

        /// <summary>
        /// Builds and styles every child control, but loads nothing; the panel starts on the
        /// current local month and stays empty until Bind and Reload.
        /// </summary>
        public CalendarPanel()
        {
            DoubleBuffered = true;
            BackColor = Bg;

            _title.Text = LauncherText.T("cal.title");
            _title.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            _title.ForeColor = Gold;
            _title.AutoSize = true;
            _title.Location = new Point(24, 16);
            Controls.Add(_title);

            StyleNav(_prev, "◀");
            // The arrow buttons step the displayed month by one and reload it.
            _prev.Click += delegate { Move(-1); };
            StyleNav(_next, "▶");
            _next.Click += delegate { Move(1); };
            Controls.Add(_prev);
            Controls.Add(_next);

            _mon.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            _mon.ForeColor = Ink;
            _mon.AutoSize = false;
            _mon.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(_mon);

            _vip.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            _vip.ForeColor = Color.FromArgb(34, 34, 34);
            _vip.BackColor = Gold;
            _vip.AutoSize = false;
            _vip.TextAlign = ContentAlignment.MiddleCenter;
            _vip.Text = "VIP 0";
            _vip.Visible = false;
            Controls.Add(_vip);

            _adminBtn.Text = "Admin";
            _adminBtn.Normal = Color.FromArgb(58, 33, 64);
            _adminBtn.Hover = Color.FromArgb(90, 49, 98);
            _adminBtn.ForeColor = Color.FromArgb(240, 192, 255);
            _adminBtn.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _adminBtn.Size = new Size(72, 28);
            _adminBtn.Visible = false;
            _adminBtn.Click += delegate { OpenAdmin(); };
            Controls.Add(_adminBtn);

            _close.Text = "✕";
            _close.Font = new Font("Segoe UI", 11F);
            _close.Normal = Edge;
            _close.Hover = Bad;
            _close.ForeColor = Ink;
            _close.Size = new Size(34, 28);
            // Closing is left to whoever handles CloseRequested; the panel only raises the event.
            _close.Click += delegate { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            Controls.Add(_close);

            // Clicks on a grid day go through SelectDay, the same path ApplyMonth uses for the
            // initial selection.
            _grid.DaySelected += delegate(string d) { SelectDay(d); };
            Controls.Add(_grid);

            _dayHdr.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            _dayHdr.ForeColor = Ink;
            _dayHdr.AutoSize = false;
            _dayHdr.Text = LauncherText.T("cal.pickday");
            Controls.Add(_dayHdr);

            _dayNote.Font = new Font("Segoe UI", 8.5F);
            _dayNote.ForeColor = Gold;
            _dayNote.AutoSize = false;
            Controls.Add(_dayNote);

            // Hidden until the selected day has a DoubleVip requirement; its content is painted by
            // PaintX2Box rather than by child controls.
            _x2Box.Visible = false;
            _x2Box.BackColor = Color.FromArgb(36, 30, 16);
            _x2Box.Paint += PaintX2Box;
            Controls.Add(_x2Box);
            Controls.Add(_tiles);

            _lDeliver.Text = LauncherText.T("cal.deliverto");
            _lDeliver.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            _lDeliver.ForeColor = Muted;
            _lDeliver.AutoSize = true;
            Controls.Add(_lDeliver);

            _deliver.DropDownStyle = ComboBoxStyle.DropDownList;
            _deliver.BackColor = Panel2;
            _deliver.ForeColor = Ink;
            _deliver.Font = new Font("Segoe UI", 9F);
            Controls.Add(_deliver);

            _claim.Text = LauncherText.T("cal.claim");
            _claim.Normal = Gold;
            _claim.Hover = Color.FromArgb(255, 216, 102);
            _claim.Disabled = Color.FromArgb(58, 63, 42);
            _claim.ForeColor = Color.FromArgb(34, 28, 0);
            _claim.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            _claim.Size = new Size(220, 40);
            // Starts disabled; only SelectDay enables it, for today's unclaimed reward.
            _claim.Enabled = false;
            _claim.Click += delegate { DoClaim(); };
            Controls.Add(_claim);

            _status.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            _status.ForeColor = Muted;
            _status.AutoSize = false;
            Controls.Add(_status);

            _adm.Visible = false;
            _adm.CloseRequested += delegate { CloseAdmin(); };
            _adm.Saved += delegate { Reload(); };
            Controls.Add(_adm);

            // Initial month, later replaced by the server's year and month on the first successful
            // load.
            DateTime now = DateTime.Now;
            _vy = now.Year; _vm = now.Month;
            Resize += delegate { DoLayout(); };
        }

        /// <summary>
        /// Must be called before Reload; the same api is handed to the admin overlay.
        /// </summary>
        public void Bind(LauncherApi api)
        {
            _api = api;
            _adm.Bind(api);
        }

        /// <summary>
        /// A null list gives an empty picker. The first name is preselected; with no names there is
        /// no selection, and DoClaim then sends an empty name.
        /// </summary>
        public void SetCharacters(List<string> names)
        {
            _chars.Clear();
            if (names != null) _chars.AddRange(names);
            _deliver.BeginUpdate();
            _deliver.Items.Clear();
            foreach (string c in _chars) _deliver.Items.Add(c);
            if (_deliver.Items.Count > 0) _deliver.SelectedIndex = 0;
            _deliver.EndUpdate();
        }

        private void StyleNav(FlatButton b, string t)
        {
            b.Text = t;
            b.Normal = Panel2; b.Hover = Accent;
            b.ForeColor = Ink;
            b.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            b.Size = new Size(34, 30);
        }

        /// <summary>
        /// Wraps across year ends: from month 1 with delta -1 the month becomes 0, then 12, and the
        /// year drops by one; from 12 with +1 it becomes 1 of the next year.
        /// </summary>
        private void Move(int delta)
        {
            _vm += delta;
            while (_vm < 1) { _vm += 12; _vy--; }
            while (_vm > 12) { _vm -= 12; _vy++; }
            Reload();
        }

        // ---------- loading ----------
        public void Reload()
        {
            // Shows a loading status and disables claiming until the reply has been applied.
            if (_api == null) return;
            SetStatus(LauncherText.T("purch.loading"), Muted);
            _claim.Enabled = false;
            // Captures the requested month so a late reply can be checked against what is shown by
            // then.
            int y = _vy, m = _vm;
            // The continuation hands its work to the UI thread with BeginInvoke; the catch
            // swallows the exception BeginInvoke throws once the control is gone.
            _api.CalendarGetAsync(y, m).ContinueWith(delegate(Task<CalMonth> t)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // A reply for a month the user has already moved away from is dropped.
                        if (y != _vy || m != _vm) return;
                        // On failure the previous month stays on screen and the claim button stays
                        // disabled.
                        if (t.IsFaulted) { SetStatus(LauncherText.T("err.offline"), Bad); return; }
                        _month = t.Result;
                        // The server's year and month win over the requested ones, so the label
                        // follows what was actually returned.
                        _vy = _month.Year; _vm = _month.Month;
                        ApplyMonth();
                        SetStatus("", Muted);
                    }));
                }
                catch { /* window gone */ }
            });
        }

        // Silent poll: reapplies the displayed month only when its signature has changed.
        public void RefreshQuiet()
        {
            // Skipped while a claim is pending or before the first full load, so it never races
            // DoClaim or stands in for Reload.
            if (_api == null || _busy || _month == null) return;
            int y = _vy, m = _vm;
            _api.CalendarGetAsync(y, m).ContinueWith(delegate(Task<CalMonth> t)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // Drops the reply on failure, null data, a pending claim, a hidden panel,
                        // or a month the user has moved away from.
                        if (t.IsFaulted || t.Result == null || _busy || !Visible || y != _vy || m != _vm) return;
                        string sig = LauncherApi.Signature(t.Result);
                        // An unchanged signature means nothing visible changed, so selection,
                        // status and layout are left alone.
                        if (sig == _sig) return;
                        _sig = sig;
                        _month = t.Result;
                        ApplyMonth();
                    }));
                }
                catch { /* window gone */ }
            });
        }

        /// <summary>
        /// Applies the month to the header, VIP badge, admin button and grid, then reselects a day.
        /// The selection is the current one if it exists in this month, else today if present, else
        /// the first listed day, else empty. After moving to another month, the old date is not
        /// found, so today or the first day is selected instead.
        /// </summary>
        private void ApplyMonth()
        {
            // Records what is now displayed, so the next quiet poll compares against it.
            _sig = LauncherApi.Signature(_month);
            _mon.Text = MonthName(_vm) + " " + _vy;
            SetVipBadge(_month.VipLevel);
            // The Admin button shows only when the server flags the account as admin, and DoLayout
            // places it only when visible.
            _adminBtn.Visible = _month.IsAdmin;

            string sel = _sel;
            if (string.IsNullOrEmpty(sel) || _month.Find(sel) == null)
                sel = _month.Find(_month.Today) != null ? _month.Today
                      : (_month.Days.Count > 0 ? _month.Days[0].Date : "");
            _grid.SetMonth(_month, sel);
            SelectDay(sel);
            DoLayout();
        }

        /// <summary>
        /// Re-reads localized strings; with a month loaded, ApplyMonth rebuilds the month label,
        /// day header and claim text, otherwise only the defaults are reset.
        /// </summary>
        public void Retranslate()
        {
            _title.Text = LauncherText.T("cal.title");
            _lDeliver.Text = LauncherText.T("cal.deliverto");
            if (_month != null) ApplyMonth();
            else
            {
                _dayHdr.Text = LauncherText.T("cal.pickday");
                _claim.Text = LauncherText.T("cal.claim");
            }
            _grid.Invalidate();
        }

        /// <summary>
        /// Fills the right column for one date and decides the claim button's text and state; an
        /// unknown date or missing month clears the column instead.
        /// </summary>
        private void SelectDay(string date)
        {
            _sel = date;
            _grid.SetSelected(date);
            CalDay d = _month != null ? _month.Find(date) : null;
            if (d == null)
            {
                _x2Box.Visible = false;
                _dayHdr.Text = LauncherText.T("cal.pickday");
                _dayNote.Text = "";
                _tiles.SetRewards(null);
                _claim.Enabled = false;
                return;
            }

            // The header adds a today marker only when the date equals the server's Today string.
            _dayHdr.Text = PrettyDate(date) + (date == _month.Today ? "  ·  " + LauncherText.T("cal.today") : "");
            _dayNote.Text = d.Special ? "★ " + LauncherText.T("cal.special") : "";
            _x2Need = d.DoubleVip;
            _x2Mine = _month.VipLevel;
            _x2Doubled = d.Doubled;
            // The double-reward box appears only for days with a required VIP level above zero;
            // Invalidate repaints it with the new values.
            _x2Box.Visible = d.DoubleVip > 0;
            _x2Box.Invalidate();
            _tiles.SetRewards(d.Rewards);

            bool isToday = date == _month.Today;
            // Claiming needs rewards, the date being today, and the server's TodayClaimable flag
            // all at once.
            bool canClaim = d.Rewards.Count > 0 && isToday && _month.TodayClaimable;
            // Checked in order: no rewards, then already claimed, then claimable, otherwise
            // only-today; a claimed today therefore shows the claimed text, not the claim button.
            if (d.Rewards.Count == 0)
            {
                _claim.Text = LauncherText.T("cal.noreward");
                _claim.Enabled = false;
            }
            else if (d.Claimed)
            {
                _claim.Text = "✓ " + LauncherText.T("cal.claimed");
                _claim.Enabled = false;
            }
            else if (canClaim)
            {
                _claim.Text = LauncherText.T("cal.claim");
                // Stays disabled while a claim is still in flight.
                _claim.Enabled = !_busy;
            }
            else
            {
                _claim.Text = LauncherText.T("cal.onlytoday");
                _claim.Enabled = false;
            }
            // Relaid out because the double-reward box's visibility and height change the rest of
            // the column.
            DoLayout();
        }

        /// <summary>
        /// Sends a claim for the chosen character. The request carries no date; the button is
        /// enabled only when today is selected.
        /// </summary>
        private void DoClaim()
        {
            if (_api == null || _busy) return;
            // Set before the request and cleared in the callback, so repeated clicks cannot send a
            // second claim.
            _busy = true;
            _claim.Enabled = false;
            SetStatus("…", Muted);
            // No selected character gives an empty delivery name.
            string deliver = _deliver.SelectedItem != null ? _deliver.SelectedItem.ToString() : "";
            _api.CalendarClaimAsync(deliver).ContinueWith(delegate(Task<CalClaimResult> t)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // Cleared before anything else, because RefreshQuiet below returns at once
                        // while busy is set.
                        _busy = false;
                        if (t.IsFaulted)
                        {
                            // The server's error code picks the message; any other failure falls
                            // back to the offline text.
                            string code = FaultCode(t);
                            SetStatus(code == "already" ? LauncherText.T("cal.already")
                                : code == "no_rewards" ? LauncherText.T("cal.noreward")
                                : LauncherText.T("err.offline"), Bad);
                            // Reload after a failure too, so the claimed state and button reflect
                            // the server; quietly, as Reload would overwrite this message.
                            RefreshQuiet();
                            return;
                        }
                        // Adds the doubled-reward note only when the result reports the reward was
                        // doubled.
                        SetStatus(LauncherText.T("cal.claimok") +
                            (t.Result != null && t.Result.Doubled ? "  " + LauncherText.T("cal.x2", t.Result.DoubleVip) : ""), Good);
                        // A quiet refresh picks up the claimed state without replacing the success
                        // message.
                        RefreshQuiet();
                    }));
                }
                catch { }
            });
        }

        // ---------- admin ----------
        private void OpenAdmin()
        {
            // Opens only for months the server marked as admin, matching the Admin button's
            // visibility.
            if (_month == null || !_month.IsAdmin) return;
            // With no selection the editor opens on today's date.
            string sel = string.IsNullOrEmpty(_sel) ? _month.Today : _sel;
            // The overlay covers the whole panel; DoLayout keeps it full size on later resizes.
            _adm.Bounds = new Rectangle(0, 0, Width, Height);
            _adm.Visible = true;
            _adm.BringToFront();
            _adm.Open(sel);
        }

        private void CloseAdmin() { _adm.Visible = false; }

        // ---------- layout ----------
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            DoLayout();
        }

        /// <summary>
        /// Places the header right to left from the close button, fixes the navigation row, then
        /// splits the body into the grid and a right column. The column width is Width / 3 clamped
        /// to 260–340: at 900 px it is 300 and the grid gets 900 − 72 − 300 = 528; at 1200 px it
        /// caps at 340.
        /// </summary>
        private void DoLayout()
        {
            _close.Location = new Point(Width - _close.Width - 14, 14);
            int rightEdge = _close.Left - 8;
            // Each visible header control moves the remaining right edge further left, so the
            // badge sits beside the Admin button when both show.
            if (_adminBtn.Visible) { _adminBtn.Location = new Point(rightEdge - _adminBtn.Width, 15); rightEdge = _adminBtn.Left - 8; }
            if (_vip.Visible)
            {
                // The badge sizes to its image; the text-pill fallback is at least 60 px wide.
                int w = _vip.Image != null ? _vip.Image.Width
                    : Math.Max(60, TextRenderer.MeasureText(_vip.Text, _vip.Font).Width + 18);
                _vip.Bounds = new Rectangle(rightEdge - w, 10, w, 36);
            }

            // The navigation row uses fixed positions: prev at 24, the month label from 64 to 284,
            // next at 288.
            int nav = 52;
            _prev.Location = new Point(24, nav);
            _mon.Bounds = new Rectangle(64, nav, 220, 30);
            _next.Location = new Point(288, nav);

            int top = 92, pad = 24;
            int rightW = Math.Min(340, Math.Max(260, Width / 3));
            _grid.Bounds = new Rectangle(pad, top,
                Math.Max(220, Width - pad * 3 - rightW), Math.Max(200, Height - top - pad));

            int rx = _grid.Right + pad;
            _dayHdr.Bounds = new Rectangle(rx, top, rightW, 24);
            _dayNote.Bounds = new Rectangle(rx, top + 24, rightW, 18);
            // Below the 24 px day header and 18 px note, plus a 6 px gap.
            int y = top + 48;
            if (_x2Box.Visible)
            {
                int h = X2BoxHeight(rightW);
                _x2Box.Bounds = new Rectangle(rx, y, rightW, h);
                y += h + 8;
            }
            // Reserves 150 px for the controls below (12 + 18 + 34 + 46 + 40) and never shrinks
            // the tiles under 60 px.
            int tilesH = Math.Max(60, Height - y - pad - 150);
            _tiles.Bounds = new Rectangle(rx, y, rightW, tilesH);
            int by = _tiles.Bottom + 12;
            _lDeliver.Location = new Point(rx, by); by += 18;
            _deliver.Bounds = new Rectangle(rx, by, rightW, 24); by += 34;
            _claim.Bounds = new Rectangle(rx, by, rightW, 40); by += 46;
            _status.Bounds = new Rectangle(rx, by, rightW, 40);

            // Keeps an open admin overlay covering the panel after a resize.
            if (_adm.Visible) _adm.Bounds = new Rectangle(0, 0, Width, Height);
        }

        private void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }

        /// <summary>
        /// A level of zero or less hides the badge. Otherwise the 36 px image is used when VipBadge
        /// returns one, and a gold text pill is shown when it does not.
        /// </summary>
        private void SetVipBadge(int level)
        {
            if (level <= 0) { _vip.Visible = false; return; }
            _vip.Image = VipBadge.Get(level, 36);
            if (_vip.Image != null) { _vip.Text = ""; _vip.BackColor = Color.Transparent; }
            else
            {
                _vip.Text = "VIP " + level;
                _vip.BackColor = Color.FromArgb(234, 180, 48);
                _vip.ForeColor = Color.FromArgb(34, 28, 0);
            }
            _vip.Visible = true;
            // Relaid out because the badge width depends on the image or the measured text.
            DoLayout();
        }

        /// <summary>
        /// Created once and shared, since measuring and painting run often.
        /// </summary>
        private static readonly Font X2Bold = new Font("Segoe UI", 8.5F, FontStyle.Bold);
        private static readonly Font X2Norm = new Font("Segoe UI", 8.5F);

        // Shared geometry for the x2 box, used by both layout and drawing.
        private int X2TextX()
        {
            // With a 40 px wide badge the text starts at 10 + 40 + 6 + 42 = 98; with no badge at
            // 52.
            Image badge = VipBadge.Get(_x2Need, 40);
            int x = 10;
            if (badge != null) x += badge.Width + 6;
            return x + 42;   // room for the "x2" glyph after the badge
        }

        /// <summary>
        /// Chooses the line for the user's own level: the doubled wording when the day was doubled,
        /// otherwise the plain one.
        /// </summary>
        private string X2Mine()
        {
            return _x2Doubled
                ? LauncherText.T("cal.x2you", _x2Mine)
                : LauncherText.T("cal.x2mine", _x2Mine);
        }

        /// <summary>
        /// Text width is what remains right of the text column minus 8, never below 40; heights are
        /// measured with unbounded height so wrapped lines are counted.
        /// </summary>
        private void X2Measure(int boxW, out int textW, out int h1, out int h2)
        {
            textW = Math.Max(40, boxW - X2TextX() - 8);
            h1 = TextRenderer.MeasureText(LauncherText.T("cal.x2need", _x2Need), X2Bold,
                new Size(textW, int.MaxValue), X2Wrap).Height;
            h2 = TextRenderer.MeasureText(X2Mine(), X2Norm,
                new Size(textW, int.MaxValue), X2Wrap).Height;
        }

        private int X2BoxHeight(int boxW)
        {
            int w, h1, h2;
            X2Measure(boxW, out w, out h1, out h2);
            // Padding of 8 top and bottom plus a 3 px gap: lines of 15 and 30 px give 8 + 15 + 3 +
            // 30 + 8 = 64, and the box is never shorter than 50.
            return Math.Max(50, 8 + h1 + 3 + h2 + 8);
        }

        /// <summary>
        /// Paints the border, badge, a large x2 glyph and two wrapped text lines, using the same
        /// measurements as X2BoxHeight so the text fits the box.
        /// </summary>
        private void PaintX2Box(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle b = _x2Box.ClientRectangle;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The border is gold when the day was doubled, a darker gold otherwise.
            using (Pen p = new Pen(_x2Doubled ? Gold : Color.FromArgb(138, 112, 48), 1.5F))
                g.DrawRectangle(p, 1, 1, b.Width - 3, b.Height - 3);

            Image badge = VipBadge.Get(_x2Need, 40);
            int x = 10;
            // The badge is centered vertically on the assumption that it is 40 px tall, the size
            // requested.
            if (badge != null) { g.DrawImage(badge, x, (b.Height - 40) / 2); x += badge.Width + 6; }

            using (Font f = new Font("Segoe UI", 16F, FontStyle.Bold))
                TextRenderer.DrawText(g, "x2", f, new Rectangle(x, 0, 40, b.Height), Gold,
                    TextFormatFlags.VerticalCenter);

            // The text column is taken from X2TextX, not from the running x, so it matches the
            // position used when measuring.
            x = X2TextX();
            int textW, h1, h2;
            X2Measure(b.Width, out textW, out h1, out h2);
            // The two lines are centered vertically as a block, but never start less than 8 px
            // from the top.
            int top = Math.Max(8, (b.Height - (h1 + 3 + h2)) / 2);

            TextRenderer.DrawText(g, LauncherText.T("cal.x2need", _x2Need), X2Bold,
                new Rectangle(x, top, textW, h1), Gold, X2Wrap);
            TextRenderer.DrawText(g, X2Mine(), X2Norm,
                new Rectangle(x, top + h1 + 3, textW, h2),
                _x2Doubled ? Good : Color.FromArgb(200, 200, 200), X2Wrap);
        }

        /// <summary>
        /// Month names come from one comma-separated localized string; a month outside the list
        /// falls back to its number.
        /// </summary>
        private static string MonthName(int m)
        {
            string[] names = LauncherText.T("cal.months").Split(',');
            return (m >= 1 && m <= names.Length) ? names[m - 1] : m.ToString();
        }

        /// <summary>
        /// Formats as day number and month name; a string that fails to parse is returned
        /// unchanged.
        /// </summary>
        private static string PrettyDate(string iso)
        {
            DateTime d;
            return DateTime.TryParse(iso, out d) ? d.Day + " " + MonthName(d.Month) : iso;
        }

        /// <summary>
        /// Unwraps the task's exception with GetBaseException; anything that is not an ApiException
        /// yields an empty code, which DoClaim shows as the offline message.
        /// </summary>
        private static string FaultCode(Task t)
        {
            try
            {
                LauncherApi.ApiException ex = t.Exception != null ? t.Exception.GetBaseException() as LauncherApi.ApiException : null;
                return ex != null ? ex.Code : "";
            }
            catch { return ""; }
        }

    }
}
