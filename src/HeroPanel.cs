/*
 * Draws the launcher's main screen as one owner-drawn panel: a scaled background picture, a top
 * bar of clickable text links and window buttons, a headline, and a bottom card whose child
 * controls show the online count, status, progress, PLAY, settings, an optional radio, a skin
 * picker and a pulsing QR image. The constructor builds the child controls first and then applies
 * the current skin, which overrides the PLAY colours set while building. Each paint records the
 * link and window-button rectangles that the mouse handlers hit-test, so hover and clicks only
 * register after a first paint. Callers push state in through the Set methods, and the panel
 * reports clicks back through its events rather than acting on them itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Update.Properties;

namespace Update
{
    /// <summary>
    /// Main-screen style: a full-bleed hero illustration with the top nav
    /// and the title drawn straight onto it, and one framed card at the
    /// bottom holding the online counter, status line and PLAY.
    /// </summary>
    internal sealed class HeroPanel : Panel
    {
        /// <summary>
        /// Fixed palette: Accent marks hovered and active links and the unread pill, Green marks
        /// the first link when idle, and Card fills the bottom panel and the volume slider
        /// background.
        /// </summary>
        private static readonly Color Ink = Color.White;
        private static readonly Color InkDim = Color.FromArgb(194, 198, 212);
        private static readonly Color Accent = Color.FromArgb(224, 52, 63);
        private static readonly Color Green = Color.FromArgb(63, 195, 96);
        private static readonly Color Card = Color.FromArgb(242, 243, 246);
        /// <summary>
        /// Shared by every paint of the top bar; both measuring and drawing use it, so the recorded
        /// link rectangles match the drawn text.
        /// </summary>
        private static readonly Font NavFont = new Font("Segoe UI", 10F, FontStyle.Bold);

        /// <summary>
        /// Background picture owned by this panel; ApplySkin disposes the previous one when it
        /// replaces it. Null makes DrawArtwork paint a gradient instead.
        /// </summary>
        private Image _hero;
        /// <summary>
        /// Link captions; OnMouseDown raises NavClicked with the caption itself, and SetActiveNav
        /// and the CHAT pill match on these exact strings.
        /// </summary>
        private readonly string[] _nav =
        {
            "START GAME", "WEBSITE", "GUIDES", "SUPPORT", "SCREEN", "CHAT", "DAILY", "REDEEM", "BATTLE PASS", "DONATE/PACKS"
        };
        /// <summary>
        /// One rectangle per caption, in the same order as _nav, rewritten on every paint and read
        /// by the mouse handlers.
        /// </summary>
        private readonly Rectangle[] _navRect;
        /// <summary>
        /// Index of the link under the mouse, or -1 for none.
        /// </summary>
        private int _navHot = -1;
        private int _navActive;   // index into _nav; unknown names fall back to the first entry
        private int _chatUnread;  // shown as a red pill on the CHAT nav entry; 0 hides it
        /// <summary>
        /// Window button rectangles, laid out from the right edge on each paint.
        /// </summary>
        private Rectangle _rClose, _rMin, _rMax;
        private bool _closeHot, _minHot, _maxHot;
        /// <summary>
        /// Top y of the link row; the unread pill sits 4 px above it.
        /// </summary>
        private const int NavY = 34;
        /// <summary>
        /// Signed-in account name; empty or null selects the signed-out tagline.
        /// </summary>
        private string _account;
        /// <summary>
        /// -2 means not known yet and shows an ellipsis, any other negative value means offline,
        /// and zero or more is a real count; Retranslate and DrawCard both branch on it.
        /// </summary>
        private int _onlineCount = -2;

        /// <summary>Flips the one nav entry that corresponds to the active tab
        /// to the accent colour.</summary>
        public void SetActiveNav(string name)
        {
            int next = 0;
            for (int i = 0; i < _nav.Length; i++)
                if (_nav[i] == name) { next = i; break; }
            // Repaints only when the chosen index actually changes, so calling this again with the
            // same name costs nothing.
            if (next != _navActive) { _navActive = next; Invalidate(); }
        }

        /// <summary>
        /// DrawTopBar reads this to choose between the one-square and two-square glyph; setting it
        /// does not repaint, so the glyph changes on the next paint.
        /// </summary>
        public bool IsMaximised { get; set; }
        /// <summary>
        /// Raised by OnMouseDown; the panel itself never closes, resizes or moves the window.
        /// </summary>
        public event EventHandler CloseClicked, MinimiseClicked, MaximiseClicked, DragRequested;
        /// <summary>
        /// Carries the clicked caption from _nav as its argument.
        /// </summary>
        public event EventHandler<string> NavClicked;
        public event EventHandler PlayClicked, SettingsClicked;

        /// <summary>
        /// Child controls placed by LayoutCard over the painted card; the panel's own painting is
        /// drawn underneath them.
        /// </summary>
        private readonly Label _status = new Label();
        private readonly Label _online = new Label();
        private readonly FlatButton _start = new FlatButton();
        private readonly Label _oneGame = new Label();
        private readonly FlatButton _gear = new FlatButton();
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly PictureBox _qr = new PictureBox();
        private readonly Timer _qrPulse = new Timer();
        private readonly FlatButton _radio = new FlatButton();
        private readonly TrackBar _volume = new TrackBar();
        private readonly Label _radioLbl = new Label();
        private readonly ComboBox _skinBox = new ComboBox();

        /// <summary>
        /// Skin currently applied, as last set by ApplySkin.
        /// </summary>
        public LauncherSkin Skin { get { return _skin; } }

        public HeroPanel()
        {
            // Owner drawing with double buffering; ResizeRedraw repaints the whole panel on every
            // resize, since the picture is scaled to the full size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Same length as _nav so both arrays share indices.
            _navRect = new Rectangle[_nav.Length];

            BuildCard();
            LoadHero();
        }

        /// <summary>
        /// Skins offered in the picker, in the same order as its items, so a selected index maps
        /// straight to a skin.
        /// </summary>
        private List<LauncherSkin> _skins;
        /// <summary>
        /// Set only when radio.txt supplied a URL; LayoutCard places the radio controls only then.
        /// </summary>
        private bool _hasRadio;
        /// <summary>
        /// True while a stream is playing; ToggleRadio flips it and sets the button glyph to match.
        /// </summary>
        private bool _radioOn;
        private object _player;          // WPF MediaPlayer (null until used)
        private string _radioUrl;

        private LauncherSkin _skin;

        private void LoadHero()
        {
            // Applies the stored current skin; ApplySkin then passes it to LauncherSkin.Remember
            // as it does on every call.
            _skin = LauncherSkin.Current();
            ApplySkin(_skin);
        }

        /// <summary>
        /// Re-skins the live page: the hero art and the accent the PLAY button
        /// / radio / gear highlights use. Safe to call repeatedly (the picker).
        /// </summary>
        public void ApplySkin(LauncherSkin skin)
        {
            // A null skin leaves the current picture and colours untouched.
            if (skin == null) return;
            _skin = skin;
            // Keeps the old picture until the new one is loaded, so it can be disposed afterwards.
            Image old = _hero;
            _hero = LauncherSkin.LoadImage(skin.HeroPath);
            if (_hero == null)
            {
                // No custom art for this folder: fall back to the built-in
                // page image rather than drawing a blank card.
                try { _hero = new Bitmap(Properties.Resources.MainFrame); }
                catch { _hero = null; }
            }
            // The reference check keeps the picture from being disposed when old and new are the
            // same object.
            if (old != null && !ReferenceEquals(old, _hero))
                try { old.Dispose(); } catch { }
            // The PLAY colours follow the skin accent. The constructor defaults set in BuildCard
            // run before LoadHero, so the skin accent replaces them.
            _start.Normal = skin.Accent;
            // Hover is the accent lightened by a quarter toward white.
            _start.Hover = ControlPaint.Light(skin.Accent, 0.25f);
            _radio.Hover = skin.Accent;
            _gear.Hover = skin.Accent;
            LauncherSkin.Remember(skin);
            Invalidate();
        }

        private void BuildCard()
        {
            _online.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            _online.ForeColor = Color.FromArgb(27, 27, 31);
            _online.AutoSize = true;
            Controls.Add(_online);

            _status.Font = new Font("Segoe UI", 9F);
            _status.ForeColor = Color.FromArgb(90, 90, 102);
            _status.AutoSize = true;
            Controls.Add(_status);

            // PLAY starts hidden; SetSignedIn shows it once a non-empty account name is set.
            _start.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
            _start.Normal = Accent;
            _start.Hover = Color.FromArgb(240, 69, 80);
            _start.ForeColor = Color.White;
            // Copies the handler to a local before the null check, so an unsubscribe between the
            // check and the call cannot produce a null call.
            _start.Click += delegate { var h = PlayClicked; if (h != null) h(this, EventArgs.Empty); };
            _start.Visible = false;
            Controls.Add(_start);

            // Starts hidden; SetPlayLocked and SetSignedIn show it only while PLAY is both locked
            // and shown.
            _oneGame.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            _oneGame.ForeColor = Color.FromArgb(138, 138, 150);
            _oneGame.TextAlign = ContentAlignment.MiddleCenter;
            _oneGame.Visible = false;
            Controls.Add(_oneGame);

            // Radio and skin picker are built before the LayoutCard call at the end, which reads
            // _hasRadio and the picker's visibility.
            BuildRadio();
            BuildSkinPicker();

            _gear.Text = "\u2699";
            _gear.Font = new Font("Segoe UI", 13F);
            _gear.Normal = Color.FromArgb(27, 27, 31);
            _gear.Hover = Accent;
            _gear.ForeColor = Color.White;
            _gear.Click += delegate { var h = SettingsClicked; if (h != null) h(this, EventArgs.Empty); };
            _gear.Visible = false;
            Controls.Add(_gear);

            // The 0 to 100 range matches the clamp in SetProgress.
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Minimum = 0;
            _bar.Maximum = 100;
            _bar.Value = 0;
            Controls.Add(_bar);

            _qr.SizeMode = PictureBoxSizeMode.Zoom;
            _qr.BackColor = Color.White;
            _qr.Cursor = Cursors.Hand;
            try
            {
                // The QR image comes from an embedded resource; a missing resource or a read
                // failure leaves _qrPlain null and the QR box hidden.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Update.qr_mini_apk.png"))
                    if (s != null) _qrPlain = Image.FromStream(s);
            }
            catch { }
            if (_qrPlain != null)
            {
                // The small view shows a copy carrying a magnifier badge; the enlarged view shows
                // the plain image.
                _qrBadged = MakeMagnifierBadge(_qrPlain);
                _qr.Image = _qrBadged;
            }
            _qr.Visible = _qrPlain != null;
            new ToolTip().SetToolTip(_qr, "Click to enlarge · scan to get the AlnoVio mobile app");
            // Each click toggles between small and enlarged and lays out again, since the two
            // sizes use different bounds.
            _qr.Click += delegate { _qrBig = !_qrBig; _qr.Image = _qrBig ? _qrPlain : _qrBadged; LayoutCard(); };
            Controls.Add(_qr);

            // Every 40 ms the phase grows by 0.16 rad, so one pulse takes about 2π/0.16 ≈ 39
            // ticks, roughly 1.6 s.
            _qrPulse.Interval = 40;
            _qrPulse.Tick += delegate
            {
                // Pulses only the small, visible QR once LayoutCard has set a base rectangle; the
                // enlarged one stays still.
                if (!_qr.Visible || _qrBig || _qrBase.Width == 0) return;
                _qrPhase += 0.16;
                // grow runs from 0 to 8 px. X and Y move back by grow while width and height grow
                // by the same amount, so the right and bottom edges stay put and the box swells
                // toward the top-left; at sin = 1 a 96×116 box becomes 104×124.
                int grow = (int)(Math.Sin(_qrPhase) * 4 + 4);
                _qr.Bounds = new Rectangle(_qrBase.X - grow, _qrBase.Y - grow,
                                           _qrBase.Width + grow, _qrBase.Height + grow);
            };
            _qrPulse.Start();
            // Stops the timer once the panel's window handle is destroyed, so ticks no longer
            // resize the QR box.
            HandleDestroyed += delegate { _qrPulse.Stop(); };

            // First layout uses whatever size the panel has at construction; OnResize lays out
            // again later.
            LayoutCard();
        }

        private void BuildRadio()
        {
            // Station comes from Launcher\radio.txt: the first line starting
            // with "http" is used; comment lines start with '#'.
            try
            {
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Launcher\\radio.txt");
                if (System.IO.File.Exists(path))
                    foreach (string raw in System.IO.File.ReadAllLines(path))
                    {
                        // Blank lines and '#' lines are skipped, and any other line not starting
                        // with "http" in any case is skipped as well while the search continues.
                        string u = raw.Trim();
                        if (u.Length == 0 || u.StartsWith("#")) continue;
                        if (u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) { _radioUrl = u; break; }
                    }
            }
            catch { }
            // A missing file, a read failure or no matching line all end here with no radio
            // controls created or added.
            if (string.IsNullOrEmpty(_radioUrl)) return;
            _hasRadio = true;

            _radio.Text = "\u25B6";
            _radio.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            _radio.Normal = Color.FromArgb(27, 27, 31);
            _radio.Hover = Accent;
            _radio.ForeColor = Color.White;
            _radio.Click += delegate { ToggleRadio(); };
            Controls.Add(_radio);

            _volume.Minimum = 0; _volume.Maximum = 100;
            _volume.TickStyle = TickStyle.None;
            _volume.BackColor = Card;
            // Stored volume is clamped to 0..100 and 0 becomes 35, so a stored 250 shows 100 and a
            // stored -5 or 0 shows 35.
            _volume.Value = Math.Max(0, Math.Min(100, CRegistry.GetValueInt("RadioVolume")));
            if (_volume.Value == 0) _volume.Value = 35;
            // Subscribed after the initial value is set, so loading does not write back to the
            // registry; later moves save and apply the volume at once.
            _volume.ValueChanged += delegate { CRegistry.Update("RadioVolume", _volume.Value); ApplyVolume(); };
            Controls.Add(_volume);

            _radioLbl.Font = new Font("Segoe UI", 8F);
            _radioLbl.ForeColor = Color.FromArgb(138, 138, 148);
            _radioLbl.AutoSize = true;
            _radioLbl.Text = "RADIO";
            Controls.Add(_radioLbl);
        }

        private void BuildSkinPicker()
        {
            // DropDownList only allows picking a listed name, not typing one.
            _skinBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _skinBox.Font = new Font("Segoe UI", 8.5F);
            Controls.Add(_skinBox);

            _skins = LauncherSkin.All();
            // With fewer than two skins the picker is hidden; it is still added to Controls, and
            // LayoutCard skips it while it is hidden.
            if (_skins.Count < 2)
            {
                // Nothing to choose between — don't burn space on it.
                _skinBox.Visible = false;
                return;
            }
            foreach (LauncherSkin k in _skins)
                _skinBox.Items.Add(k.Name);
            int sel = 0;
            // Preselects the entry whose Folder equals the current skin's Folder, or the first
            // entry if none does.
            LauncherSkin cur = LauncherSkin.Current();
            for (int i = 0; i < _skins.Count; i++)
                if (_skins[i].Folder == cur.Folder) { sel = i; break; }
            _skinBox.SelectedIndex = sel;
            // Subscribed after SelectedIndex is set, so the initial selection does not re-apply
            // the skin; later picks call ApplySkin, which re-skins the live page.
            _skinBox.SelectedIndexChanged += delegate
            {
                int i = _skinBox.SelectedIndex;
                // The bounds check also covers -1, which a ComboBox reports when nothing is
                // selected.
                if (i >= 0 && i < _skins.Count) ApplySkin(_skins[i]);
            };
        }

        private void ApplyVolume()
        {
            // Maps the 0..100 slider onto the player's 0.0..1.0 volume, e.g. 35 becomes 0.35; does
            // nothing until ToggleRadio has created a player.
            try { var mp = _player as System.Windows.Media.MediaPlayer; if (mp != null) mp.Volume = _volume.Value / 100.0; }
            catch { }
        }

        private void ToggleRadio()
        {
            // Playback goes through the WPF MediaPlayer, which opens the
            // remote stream directly.
            try
            {
                // Stopping keeps the player object for reuse.
                if (_radioOn)
                {
                    var mp = _player as System.Windows.Media.MediaPlayer;
                    if (mp != null) mp.Stop();
                    _radioOn = false;
                    _radio.Text = "\u25B6";
                    return;
                }
                // Created on the first start only; each later start reopens the URL on the same
                // player.
                if (_player == null) _player = new System.Windows.Media.MediaPlayer();
                var p = (System.Windows.Media.MediaPlayer)_player;
                p.Open(new Uri(_radioUrl));
                p.Volume = _volume.Value / 100.0;
                p.Play();
                // Flag and glyph change only after Play returns; any exception in the block resets
                // both to the stopped state.
                _radioOn = true;
                _radio.Text = "\u25A0";   // stop
            }
            catch { _radioOn = false; _radio.Text = "\u25B6"; }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Every child position is measured from CardRect, which depends on the current size,
            // so each resize re-places them all.
            LayoutCard();
        }

        /// <summary>
        /// Example: a 1000×700 panel gives a card at (34, 528) sized 932×120, leaving 52 px of
        /// picture below it.
        /// </summary>
        private Rectangle CardRect
        {
            // White panel at the bottom; the page background shows as a thin
            // margin around it.
            get { return new Rectangle(34, Height - 172, Width - 68, 120); }
        }

        /// <summary>
        /// Magnifier badge drawn onto a COPY of the apk QR (the source .png
        /// carries no such artwork), bottom-right.
        /// </summary>
        private static Image MakeMagnifierBadge(Image src)
        {
            // Draws into a new 32-bit ARGB bitmap the same size as src, so src itself is not
            // altered and the badge can be translucent.
            var bmp = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.DrawImage(src, 0, 0, src.Width, src.Height);
                // All badge geometry comes from the width. For a 200 px image: d = 40, pad = 4,
                // badge at (156, 156); glass radius 9 centred at (172, 172), handle from (178,
                // 178) to (184, 184), pen 2.2 px.
                int s = src.Width;
                int d = (int)(s * 0.20);                  // badge diameter
                int pad = (int)(s * 0.02);
                int bx = s - d - pad, by = s - d - pad;
                // The shadow is the same circle offset 3 px down-right at low alpha, drawn first
                // so the badge covers most of it.
                using (var sh = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
                    g.FillEllipse(sh, bx + 3, by + 3, d, d);
                using (var b = new SolidBrush(Color.FromArgb(235, 22, 130, 60)))
                    g.FillEllipse(b, bx, by, d, d);
                float t = Math.Max(2f, s * 0.011f);
                int gr = (int)(d * 0.24);   // glass radius
                int cx = bx + (int)(d * 0.42), cy = by + (int)(d * 0.42);
                using (var p = new Pen(Color.White, t))
                {
                    p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawEllipse(p, cx - gr, cy - gr, gr * 2, gr * 2);
                    g.DrawLine(p, cx + (int)(gr * 0.75), cy + (int)(gr * 0.75),
                                  bx + (int)(d * 0.72), by + (int)(d * 0.72));
                }
            }
            return bmp;
        }

        /// <summary>
        /// Indexed by platform code directly, so slot 0 stays empty; each bitmap is built once and
        /// shared by all callers, who must not dispose it.
        /// </summary>
        private static readonly Image[] _devIcons = new Image[4];

        /// <summary>
        /// Device icon for a platform code (1 PC, 2 Android, 3 iOS); any other code gives null.
        /// Drawn once at 32 px and cached, because callers draw it while painting list cells.
        /// </summary>
        internal static Image DevIcon(int platform)
        {
            // Codes outside 1..3 return null without touching the cache.
            if (platform < 1 || platform > 3) return null;
            if (_devIcons[platform] != null) return _devIcons[platform];
            // 32×32 transparent canvas; the shapes below use fixed pixel coordinates in that
            // space.
            var bmp = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                if (platform == 1)
                {
                    // PC: a monitor on a stand.
                    using (var b = new SolidBrush(Color.FromArgb(120, 170, 235)))
                    {
                        g.FillRectangle(b, 2, 4, 28, 19);
                        g.FillRectangle(b, 13, 23, 6, 4);
                        g.FillRectangle(b, 8, 27, 16, 3);
                    }
                    using (var b = new SolidBrush(Color.FromArgb(30, 40, 60))) g.FillRectangle(b, 5, 7, 22, 13);
                }
                else if (platform == 2)
                {
                    // Android: the green robot, head with antennae and eyes over a body.
                    using (var b = new SolidBrush(Color.FromArgb(61, 220, 132)))
                    using (var p = new Pen(Color.FromArgb(61, 220, 132), 2f))
                    {
                        // The upper half of an ellipse (start 180°, sweep 180°) forms the head.
                        g.FillPie(b, 6, 5, 20, 18, 180, 180);
                        g.DrawLine(p, 10, 6, 8, 2);
                        g.DrawLine(p, 22, 6, 24, 2);
                        g.FillRectangle(b, 6, 16, 20, 12);
                        g.FillRectangle(b, 1, 16, 4, 9);
                        g.FillRectangle(b, 27, 16, 4, 9);
                    }
                    g.FillEllipse(Brushes.White, 11, 9, 3, 3);
                    g.FillEllipse(Brushes.White, 18, 9, 3, 3);
                }
                else
                {
                    // iOS: a phone outline with its screen and home button.
                    using (var b = new SolidBrush(Color.FromArgb(210, 214, 222))) g.FillRectangle(b, 8, 1, 16, 30);
                    using (var b = new SolidBrush(Color.FromArgb(30, 34, 44))) g.FillRectangle(b, 10, 4, 12, 21);
                    using (var b = new SolidBrush(Color.FromArgb(90, 96, 110))) g.FillEllipse(b, 14, 26, 4, 4);
                }
            }
            _devIcons[platform] = bmp;
            return bmp;
        }

        private void LayoutCard()
        {
            Rectangle c = CardRect;
            // All card contents are offsets from CardRect. PLAY is 180 px wide and ends 70 px
            // before the card's right edge, the gear fills the last 62 px, and the bar is 300 px
            // narrower than the card to leave room for both.
            _online.Location = new Point(c.Left + 36, c.Top + 16);
            _status.Location = new Point(c.Left + 20, c.Top + 42);
            _bar.Bounds = new Rectangle(c.Left + 20, c.Top + 66, c.Width - 300, 8);
            _gear.Bounds = new Rectangle(c.Right - 62, c.Top + 34, 44, 44);
            _start.Bounds = new Rectangle(c.Right - 250, c.Top + 34, 180, 44);
            _oneGame.Bounds = new Rectangle(c.Right - 280, c.Top + 80, 240, 16);

            // Radio controls sit on the card's bottom row, only when radio.txt gave a URL.
            if (_hasRadio)
            {
                _radioLbl.Location = new Point(c.Left + 22, c.Top + 82);
                _radio.Bounds = new Rectangle(c.Left + 62, c.Top + 78, 30, 22);
                _volume.Bounds = new Rectangle(c.Left + 98, c.Top + 76, 120, 26);
            }
            // The picker drops from 84 to 97 px below the card top while the one-game notice
            // occupies the row under PLAY.
            if (_skinBox.Visible)
                _skinBox.Bounds = new Rectangle(c.Right - 250, c.Top + (_oneGame.Visible ? 97 : 84), 180, 22);
            // QR code floats just above the panel's right side. Big mode
            // enlarges it and shifts it right, kept inside the window.
            int qs = _qrBig ? 192 : 96, fh = _qrBig ? 232 : 116;
            // Example for a 1000×700 panel (card right 966, top 528): small mode gives a 96×116
            // box at (864, 402); big mode gives 192×232 at (794, 286), and since 794 + 192 = 986
            // stays within 1000 - 6, no clamp applies.
            int fx = c.Right - qs - 6;
            int fy = c.Top - fh - 10;
            if (_qrBig)
            {
                fx = c.Right - qs + 20;
                if (fx + qs > Width - 6) fx = Width - qs - 6;
            }
            // Both modes keep at least 6 px from the left and top edges.
            if (fx < 6) fx = 6;
            if (fy < 6) fy = 6;
            // _qrBase is the rest position the pulse timer grows from; setting Bounds here also
            // cancels any pulse offset.
            _qrBase = new Rectangle(fx, fy, qs, fh);
            _qr.Bounds = _qrBase;
            // Keeps the QR above other child controls that may overlap it.
            _qr.BringToFront();
            // The side box is also positioned from CardRect, so it is re-placed in the same pass.
            LayoutSideBox();
        }

        /// <summary>
        /// Hosts the side box INSIDE the hero panel instead of floating over
        /// the art. It sits just above the card's top edge, re-laid out
        /// whenever it is shown or resized.
        /// </summary>
        public void HostSideBox(Control box)
        {
            // A null box leaves any earlier box in place.
            if (box == null) return;
            _sideBox = box;
            Controls.Add(box);
            // keep visibility changes routed through LayoutSideBox.
            box.VisibleChanged += delegate { if (box.Visible) { LayoutSideBox(); box.BringToFront(); } };
            // Size changes re-place the box because its top depends on its own height.
            box.SizeChanged += delegate { LayoutSideBox(); };
        }

        private Control _sideBox;

        private void LayoutSideBox()
        {
            // Does nothing until HostSideBox has been called, which lets LayoutCard call this
            // unconditionally.
            if (_sideBox == null) return;
            Rectangle c = CardRect;
            int lift = 12, left = 180;
            int desired = c.Top - lift;
            // The box bottom sits lift px above the card top, but its top never goes above 180.
            // For example, with card top 500 and a box 100 high, desired - Height = 388.
            int y = Math.Max(left, desired - _sideBox.Height);
            // The left edge sits 6 px inside the card's left edge.
            _sideBox.Location = new Point(c.Left + 6, y);
        }
        /// <summary>
        /// Plain and badged QR images; both stay null when the resource could not be read.
        /// </summary>
        private Image _qrPlain, _qrBadged;
        private bool _qrBig;
        private Rectangle _qrBase;
        private double _qrPhase;

        public void SetChatUnread(int n)
        {
            // Negative counts are treated as zero, which hides the pill.
            if (n < 0) n = 0;
            if (n == _chatUnread) return;
            _chatUnread = n;
            Invalidate();
        }

        public void SetStatus(string text, bool busy)
        {
            // Null text shows as empty.
            _status.Text = text == null ? "" : text;
            // The bar's visibility doubles as the busy flag that SetPlayLocked and Retranslate
            // read back.
            _bar.Visible = busy;
            // PLAY is enabled only when idle and not locked.
            _start.Enabled = !busy && !_locked;
            _start.Text = busy ? LauncherText.T("play.working") : LauncherText.T("play.start");
        }

        /// <summary>
        /// Enabling still respects the one-game lock.
        /// </summary>
        public void SetStartEnabled(bool on) { _start.Enabled = on && !_locked; }

        // One-game lockout: the account is signed in elsewhere, so PLAY stays
        // locked until they sign out.
        private bool _locked;
        public void SetPlayLocked(bool locked)
        {
            // Repeated calls with the same value do nothing.
            if (locked == _locked) return;
            _locked = locked;
            // Unlocking re-enables PLAY only if no busy state is showing.
            _start.Enabled = !locked && !_bar.Visible;
            _oneGame.Text = LauncherText.T("start.onegame");
            // The notice shows only while locked and PLAY is visible, which SetSignedIn ties to
            // being signed in.
            _oneGame.Visible = locked && _start.Visible;
            // Layout runs again because the skin picker's row depends on the notice's visibility.
            LayoutCard();
            Invalidate();
        }
        public void SetProgress(int percent)
        {
            // Clamped because ProgressBar.Value throws outside Minimum..Maximum; e.g. 130 shows
            // 100.
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            _bar.Value = percent;
        }

        public void SetOnline(int count)
        {
            _onlineCount = count;
            // Any negative count reads as offline; the count is stored so Retranslate can rebuild
            // the text.
            _online.Text = LauncherText.T("status.online") + ": " + (count < 0 ? LauncherText.T("status.offline") : count.ToString());
            Invalidate();
        }

        public void ResetOnline()
        {
            // -2 marks the count as unknown, so DrawCard shows a grey dot and Retranslate keeps
            // the ellipsis.
            _onlineCount = -2;
            _online.Text = LauncherText.T("status.online") + ": …";
            Invalidate();
        }

        /// <summary>Re-reads every visible label against the active language.</summary>
        public void Retranslate()
        {
            // Rebuilds the online text from the stored count rather than from the label.
            if (_onlineCount == -2) ResetOnline();
            else SetOnline(_onlineCount);
            // The caption follows the busy state held in the bar's visibility.
            _start.Text = _bar.Visible ? LauncherText.T("play.working") : LauncherText.T("play.start");
            _oneGame.Text = LauncherText.T("start.onegame");
            Invalidate();
        }

        /// <param name="account">null or empty while signed out; otherwise
        /// shows PLAY and the settings button.</param>
        public void SetSignedIn(string account, AccountState state)
        {
            _account = account;
            // Any non-empty name counts as signed in.
            bool in2 = !string.IsNullOrEmpty(account);
            _start.Visible = in2;
            _gear.Visible = in2;
            // The lock notice appears only while both locked and signed in.
            _oneGame.Visible = _locked && in2;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            // Call order sets the stacking: picture first, then the top bar band and text, the
            // headline, and the card last; child controls paint above all of it.
            DrawArtwork(g);
            DrawTopBar(g);
            DrawHeadline(g);
            DrawCard(g);
        }

        private void DrawArtwork(Graphics g)
        {
            if (_hero == null)
            {
                // Procedural gradient fallback when no artwork is available.
                using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                    ClientRectangle, Color.FromArgb(22, 26, 43), Color.FromArgb(48, 20, 26), 35f))
                    g.FillRectangle(br, ClientRectangle);
                return;
            }
            // Scales to cover: the larger factor fills both dimensions and crops the excess. A
            // 1920×1080 picture in a 1000×700 panel gives s ≈ 0.648 and is drawn 1244×700 at x =
            // -122, cutting 122 px from each side; vertical overflow is cut from the bottom only,
            // since y stays 0.
            float sx = (float)Width / _hero.Width;
            float sy = (float)Height / _hero.Height;
            float s = Math.Max(sx, sy);
            int dw = (int)(_hero.Width * s), dh = (int)(_hero.Height * s);
            int dx = (Width - dw) / 2;
            g.DrawImage(_hero, new Rectangle(dx, 0, dw, dh));

            // Solid band behind the top bar (62 px), then a short
            // translucent fade so the artwork isn't hard-cut.
            using (var br = new SolidBrush(Color.FromArgb(255, 16, 17, 23)))
                g.FillRectangle(br, 0, 0, Width, 62);
            // A 90° gradient over the 46 px under the band runs from opaque at y 62 to fully
            // transparent at y 108.
            using (var br = new System.Drawing.Drawing2D.LinearGradientBrush(
                new Rectangle(0, 62, Width, 46), Color.FromArgb(255, 16, 17, 23),
                Color.FromArgb(0, 16, 17, 23), 90f))
                g.FillRectangle(br, 0, 62, Width, 46);
        }

        private void DrawTopBar(Graphics g)
        {
            // Window buttons are placed from the current width on every paint, and the mouse
            // handlers hit-test these rectangles.
            _rMin = new Rectangle(Width - 98, 10, 28, 24);
            _rMax = new Rectangle(Width - 66, 10, 28, 24);
            _rClose = new Rectangle(Width - 34, 10, 28, 24);

            int x = 22;
            for (int i = 0; i < _nav.Length; i++)
            {
                // Measured with the same Graphics and font used for drawing, so the hit rectangles
                // match the text; the height gets 4 px of slack.
                Size sz = TextRenderer.MeasureText(g, _nav[i], NavFont);
                _navRect[i] = new Rectangle(x, NavY, sz.Width, sz.Height + 4);
                // Priority: hovered or active links take the accent; otherwise the first link is
                // green and the rest use Ink.
                Color fg = i == _navHot ? Accent : (i == _navActive ? Accent : (i == 0 ? Green : Ink));
                TextRenderer.DrawText(g, _nav[i], NavFont, _navRect[i], fg, TextFormatFlags.VerticalCenter);
                if (_nav[i] == "CHAT" && _chatUnread > 0)
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // More than 99 shows as "99+".
                    string num = _chatUnread > 99 ? "99+" : _chatUnread.ToString();
                    var nf = new Font("Segoe UI", 7.5F, FontStyle.Bold);
                    // The pill is at least 16 px wide, and wider text gets 8 px of padding. A pill
                    // wider than 16 px is drawn as two end circles joined by a rectangle running
                    // between their centres, giving rounded ends.
                    int w = Math.Max(16, TextRenderer.MeasureText(num, nf).Width + 8);
                    var pill = new Rectangle(x + sz.Width + 2, NavY - 4, w, 16);
                    using (var br = new SolidBrush(Accent))
                        g.FillEllipse(br, pill.X, pill.Y, 16, 16);
                    if (w > 16)
                        using (var br = new SolidBrush(Accent))
                            g.FillRectangle(br, pill.X + 8, pill.Y, w - 16, 16);
                    if (w > 16)
                        using (var br = new SolidBrush(Accent))
                            g.FillEllipse(br, pill.Right - 16, pill.Y, 16, 16);
                    TextRenderer.DrawText(g, num, nf, pill, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    nf.Dispose();
                    // The pill's width is added to x, so the following links shift right to make
                    // room.
                    x += w + 4;
                }
                // 18 px gap between links.
                x += sz.Width + 18;
            }

            using (var pen = new Pen(_maxHot ? Accent : Ink, 1.4f))
            {
                // Maximised shows two overlapping squares; otherwise a single square.
                if (IsMaximised)
                {
                    g.DrawRectangle(pen, new Rectangle(_rMax.Left + 8, _rMax.Top + 9, 9, 8));
                    g.DrawRectangle(pen, new Rectangle(_rMax.Left + 11, _rMax.Top + 6, 9, 8));
                }
                else
                    g.DrawRectangle(pen, _rMax.Left + 8, _rMax.Top + 7, 12, 10);
            }
            using (var pen = new Pen(_minHot ? Accent : Ink, 1.4f))
                g.DrawLine(pen, _rMin.Left + 7, _rMin.Top + 12, _rMin.Right - 7, _rMin.Top + 12);
            using (var pen = new Pen(_closeHot ? Accent : Ink, 1.4f))
            {
                g.DrawLine(pen, _rClose.Left + 8, _rClose.Top + 7, _rClose.Right - 8, _rClose.Bottom - 7);
                g.DrawLine(pen, _rClose.Right - 8, _rClose.Top + 7, _rClose.Left + 8, _rClose.Bottom - 7);
            }
        }

        private void DrawHeadline(Graphics g)
        {
            // One clean bold line with room above the card.
            Color ink = (_skin != null && _skin.DarkText) ? Color.FromArgb(27, 27, 31) : Ink;
            using (var big = new Font("Segoe UI", 27F, FontStyle.Bold))
                TextRenderer.DrawText(g, _skin != null ? _skin.Title : "ALNOVIO ONLINE",
                    big, new Point(20, 100), ink);

            using (var small = new Font("Segoe UI", 9.5F))
            {
                string line = string.IsNullOrEmpty(_account)
                    ? LauncherText.T("hero.tagline.out")
                    : LauncherText.T("hero.tagline.in", _account);
                Color dim = (_skin != null && _skin.DarkText) ? Color.FromArgb(68, 68, 80) : InkDim;
                TextRenderer.DrawText(g, line, small, new Rectangle(22, 150, 400, 44),
                    dim, TextFormatFlags.WordBreak);
            }
        }

        private void DrawCard(Graphics g)
        {
            Rectangle c = CardRect;
            using (var br = new SolidBrush(Card)) g.FillRectangle(br, c);
            using (var p = new Pen(Color.FromArgb(222, 222, 230))) g.DrawRectangle(p, c);
            // online dot
            using (var br = new SolidBrush(_onlineCount >= 0 ? Green : Color.FromArgb(154, 154, 164)))
                g.FillEllipse(br, c.Left + 20, c.Top + 23, 10, 10);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The first containing rectangle wins.
            int nav = -1;
            for (int i = 0; i < _navRect.Length; i++)
                if (_navRect[i].Contains(e.Location)) { nav = i; break; }
            bool cl = _rClose.Contains(e.Location), mn = _rMin.Contains(e.Location), mx = _rMax.Contains(e.Location);
            // Repaints and changes the cursor only when some hover state changed, not on every
            // mouse move.
            if (nav != _navHot || cl != _closeHot || mn != _minHot || mx != _maxHot)
            {
                _navHot = nav; _closeHot = cl; _minHot = mn; _maxHot = mx;
                Cursor = (nav >= 0 || cl || mn || mx) ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clearing hover on leave keeps a link from staying highlighted after the mouse exits.
            _navHot = -1; _closeHot = _minHot = _maxHot = false;
            Cursor = Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button acts.
            if (e.Button != MouseButtons.Left) return;
            // Checked in the order close, maximise, minimise, then links; the first hit raises its
            // event and returns.
            if (_rClose.Contains(e.Location)) { var h = CloseClicked; if (h != null) h(this, EventArgs.Empty); return; }
            if (_rMax.Contains(e.Location)) { var h = MaximiseClicked; if (h != null) h(this, EventArgs.Empty); return; }
            if (_rMin.Contains(e.Location)) { var h = MinimiseClicked; if (h != null) h(this, EventArgs.Empty); return; }
            for (int i = 0; i < _navRect.Length; i++)
                if (_navRect[i].Contains(e.Location))
                {
                    var h = NavClicked;
                    if (h != null) h(this, _nav[i]);
                    return;
                }
            // Any other left press above the card asks the host to drag the window; presses on or
            // below the card top do nothing here.
            if (e.Y < CardRect.Top)
            {
                var h = DragRequested;
                if (h != null) h(this, EventArgs.Empty);
            }
        }
    }
}
