/*
 * Draws the classic launcher window and handles its input. Every button, toggle and the volume
 * track is a Hot spot in one list: OnPaint draws the spots over the progress bars and settings
 * frame, and the mouse handlers hit-test the same list to track hover and press, run a spot's
 * click on release, or drag the window. The settings fields are edited in memory and reach
 * CRegistry only through the Save spot. OnShown restores the saved session and awaits the version
 * check before an autostart runs Play. Messages from a second launcher instance bring this window
 * forward and may start a game or open the donate page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Update.Properties;

namespace Update
{
    // The classic window (--classic): one borderless frame drawn from the Resources images. START
    // runs the same Play flow as MainFormV3 (GameRunner) on the session the main launcher saved;
    // this window has no sign-in. The right-hand column opens the site's pages and the settings
    // frame, whose values go to the game client's own key through CRegistry. Every part sits at
    // fixed coordinates, not at its image's size.
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The index into this array, not the text, is stored as "Resolution"; the default index 1
        /// means "1024x768".
        /// </summary>
        private static readonly string[] Resolutions = { "800x600", "1024x768", "1280x1024", "1920x1080" };
        // Pages behind the links and the donate message. Their addresses are not in the code, so
        // they hang off the site root.
        private const string ForumPage = "forum/", FacebookPage = "facebook/", DiscordPage = "discord/", DonatePage = "donate/";

        /// <summary>
        /// Origin for In and Label, so settings coordinates are relative: In(30, 60, 32, 32) lands
        /// at (330, 240).
        /// </summary>
        private static readonly Rectangle SettingsBox = new Rectangle(300, 180, 400, 300);
        /// <summary>
        /// The status line is drawn 24 pixels above this bar, and each bar's percentage is drawn 8
        /// pixels to its right.
        /// </summary>
        private static readonly Rectangle CountBar = new Rectangle(40, 612, 700, 16);
        private static readonly Rectangle DownloadBar = new Rectangle(40, 640, 700, 16);
        /// <summary>
        /// Lies at (500, 251) and is 160 pixels wide; SetVolume maps a mouse x across this width to
        /// 0..100.
        /// </summary>
        private static readonly Rectangle VolumeBar = new Rectangle(SettingsBox.X + 200, SettingsBox.Y + 71, 160, 10);

        // A clickable spot: its place, its image for (hover, pressed), and what a click does.
        private sealed class Hot
        {
            public Rectangle R;
            /// <summary>
            /// Gets (hover, pressed) and may return null to draw nothing, as the volume spot does.
            /// </summary>
            public Func<bool, bool, Image> Img;
            /// <summary>
            /// May be null, as for the volume spot, whose input is handled in the mouse handlers.
            /// </summary>
            public Action Click;
            /// <summary>
            /// Settings spots are drawn and hit only while the settings frame is open.
            /// </summary>
            public bool InSettings;
        }

        private readonly LauncherApi _api = new LauncherApi();
        /// <summary>
        /// Given this form as owner; its Status and Locked events write the status line.
        /// </summary>
        private readonly GameRunner _runner;
        private readonly List<Hot> _hots = new List<Hot>();
        private readonly Font _font = CustomFont.GetFont(10f);
        private readonly Font _small = CustomFont.GetFont(8.5f);
        private readonly Font _title = CustomFont.GetFont(12f, FontStyle.Bold);
        private readonly Image _backBar = Resources.BackProcessBar, _countBar = Resources.ProcessBarCount, _downloadBar = Resources.ProcessBarDownload;
        private readonly Image _backVolume = Resources.BackVolumeMusic, _volumeFill = Resources.ColorVolumeMusic, _settingFrame = Resources.SettingFrame;
        /// <summary>
        /// _down is the spot pressed by the left button until release; _volumeHot tells the volume
        /// track apart from the other spots.
        /// </summary>
        private Hot _hover, _down, _volumeHot;
        private Point _dragFrom;
        /// <summary>
        /// _autostart comes from a -autostart argument and is used once in OnShown.
        /// </summary>
        private bool _dragging, _settingsOpen, _autostart;
        private string _status = "";
        /// <summary>
        /// Fractions from 0 to 1; they stay 0 until OnShown sets both to 1.
        /// </summary>
        private float _count, _download;

        // Settings as shown in the frame; LoadSettings and SaveSettings move them to and from CRegistry.
        private bool _music, _sound, _window, _deep;
        private int _resolution, _volume;

        public MainForm()
        {
            // Makes sure the key exists before LoadSettings reads from it.
            CRegistry.CreateKey();
            Text = "AlnoVio";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 700);
            DoubleBuffered = true;
            BackgroundImage = Resources.MainFrame;
            BackgroundImageLayout = ImageLayout.Stretch;
            try { Icon = Resources.MainIcon64; } catch { }

            _runner = new GameRunner(_api, this);
            _runner.Status += delegate(string text, bool busy) { SetStatus(text); };
            // An unlock sets the status line to empty text.
            _runner.Locked += delegate(bool locked) { SetStatus(locked ? LauncherText.T("start.onegame") : ""); };

            // Close raises OnFormClosing, which disposes the runner.
            Add(new Rectangle(958, 10, 32, 32), Skin(Resources.Button_Close_n, Resources.Button_Close_h, null), Close);
            Add(new Rectangle(922, 10, 32, 32), Skin(Resources.Button_Min_n, Resources.Button_Min_h, null), delegate { WindowState = FormWindowState.Minimized; });
            Add(new Rectangle(830, 610, 140, 48), Skin(Resources.btn_start_n, Resources.btn_start_h, Resources.btn_start_c), Play);
            Add(Link(0), Skin(Resources.RightListButtonWeb_n, Resources.RightListButtonWeb_h, null), delegate { Open(SitePage("")); });
            Add(Link(1), Skin(Resources.RightListButtonForum_n, Resources.RightListButtonForum_h, null), delegate { Open(SitePage(ForumPage)); });
            Add(Link(2), Skin(Resources.RightListButtonFaceBook_n, Resources.RightListButtonFaceBook_h, null), delegate { Open(SitePage(FacebookPage)); });
            Add(Link(3), Skin(Resources.RightListButtonDC_n, Resources.RightListButtonDC_h, null), delegate { Open(SitePage(DiscordPage)); });
            Add(Link(4), Skin(Resources.RightListButtonSetting_n, Resources.RightListButtonSetting_h, null), delegate
            {
                // Opening shows the saved values, so changes left unsaved are dropped.
                _settingsOpen = !_settingsOpen;
                // Reloading here drops edits from a frame that was closed without Save.
                if (_settingsOpen) LoadSettings();
                Invalidate();
            });

            Add(In(30, 60, 32, 32), Pick(() => _music, Resources.SettingMusicChecked, Resources.SettingMusicUnCheck), () => _music = !_music, true);
            Add(In(30, 104, 32, 32), Pick(() => _sound, Resources.SettingSoundChecked, Resources.SettingSoundUnCheck), () => _sound = !_sound, true);
            Image cn = Resources.btn_checkbox_n, ch = Resources.btn_checkbox_h, un = Resources.btn_uncheckbox_n, uh = Resources.btn_uncheckbox_h;
            // Each state has its own normal and hover image; the pressed flag is not used.
            Add(In(30, 148, 32, 32), (hv, dn) => _window ? (hv ? ch : cn) : (hv ? uh : un), () => _window = !_window, true);
            Add(In(200, 148, 32, 32), Pick(() => _deep, Resources.SettingCheckDeep, Resources.SettingUnCheckDeep), () => _deep = !_deep, true);
            Image rc = Resources.SettingRadioCustomCheck, ru = Resources.SettingRadioCustomUnCheck;
            for (int i = 0; i < Resolutions.Length; i++)
            {
                // A copy per pass: a lambda capturing i itself would see the shared loop variable,
                // which ends at 4.
                int k = i;
                Add(In(30 + i * 90, 200, 20, 20), (hv, dn) => _resolution == k ? rc : ru, () => _resolution = k, true);
            }
            // Inflated 6 pixels up and down, so the 10-pixel track is 22 pixels tall to grab.
            _volumeHot = Add(Rectangle.Inflate(VolumeBar, 0, 6), (hv, dn) => null, null, true);
            Add(In(140, 244, 120, 40), Skin(Resources.ButtonSave_n, Resources.ButtonSave_h, null), delegate
            {
                // Writes the fields to CRegistry and closes the frame.
                SaveSettings();
                _settingsOpen = false;
                SetStatus(LauncherText.T("classic.saved"));
            }, true);

            LoadSettings();
            // The first element is the program path, which cannot equal "-autostart".
            foreach (string a in Environment.GetCommandLineArgs())
                if (string.Equals(a, "-autostart", StringComparison.OrdinalIgnoreCase)) _autostart = true;
        }

        /// <summary>
        /// The right-hand column steps 50 pixels: Link(2) starts at (860, 220).
        /// </summary>
        private static Rectangle Link(int i) { return new Rectangle(860, 120 + i * 50, 120, 40); }
        private static Rectangle In(int x, int y, int w, int h) { return new Rectangle(SettingsBox.X + x, SettingsBox.Y + y, w, h); }

        private Hot Add(Rectangle r, Func<bool, bool, Image> img, Action click, bool inSettings = false)
        {
            var h = new Hot { R = r, Img = img, Click = click, InSettings = inSettings };
            _hots.Add(h);
            return h;
        }

        // Normal, hover and pressed images; a missing one falls back to the normal image.
        private static Func<bool, bool, Image> Skin(Image n, Image h, Image c)
        {
            // Pressed wins over hover only when a pressed image exists; the close button, with
            // none, shows its hover image while pressed.
            return (hv, dn) => dn && c != null ? c : hv && h != null ? h : n;
        }

        private static Func<bool, bool, Image> Pick(Func<bool> on, Image yes, Image no)
        {
            // The image depends only on the state read through on; hover and press do not change
            // it.
            return (hv, dn) => on() ? yes : no;
        }

        // ---------------------------------------------------------------- settings

        // A DWORD, or def when the value is absent (GetValueInt cannot tell absent from 0).
        private static int Value(string name, int def)
        {
            // An empty string is taken as absent: with no "Resolution" value, Value("Resolution",
            // 1) gives 1.
            return CRegistry.GetValueString(name) == "" ? def : CRegistry.GetValueInt(name);
        }

        private void LoadSettings()
        {
            _music = Value("MusicOn", 1) != 0;
            _sound = Value("SoundOn", 1) != 0;
            _window = Value("WindowMode", 0) != 0;
            _deep = Value("ColorDepth", 1) != 0;
            // Clamps stored values so a bad index cannot go past Resolutions: 7 becomes 3 and -2
            // becomes 0.
            _resolution = Math.Max(0, Math.Min(Resolutions.Length - 1, Value("Resolution", 1)));
            _volume = Math.Max(0, Math.Min(100, Value("MusicVolume", 80)));
        }

        private void SaveSettings()
        {
            CRegistry.CreateKey();
            CRegistry.Update("MusicOn", _music ? 1 : 0);
            CRegistry.Update("SoundOn", _sound ? 1 : 0);
            CRegistry.Update("WindowMode", _window ? 1 : 0);
            CRegistry.Update("ColorDepth", _deep ? 1 : 0);
            CRegistry.Update("Resolution", _resolution);
            CRegistry.Update("MusicVolume", _volume);
        }

        private void SetVolume(int x)
        {
            // Integer arithmetic: x = 580 gives (80 * 100) / 160 = 50; x left of the track gives 0
            // and x past its end gives 100.
            _volume = Math.Max(0, Math.Min(100, (x - VolumeBar.X) * 100 / VolumeBar.Width));
            Invalidate();
        }

        // ---------------------------------------------------------------- session and play

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Started before the session load so both calls are in flight together; it is awaited
            // afterwards.
            Task version = _runner.CheckVersionAsync();
            // Only ApiException is caught here; its text goes to the status line.
            if (_api.LoadToken())
            {
                try { await _api.RefreshStateAsync(false); }
                catch (LauncherApi.ApiException ex) { SetStatus(MainFormV3.ErrorText(ex)); }
            }
            // A failed version check is ignored here, so the runner keeps its last LauncherLatest.
            try { await version; } catch { }
            // Nothing is downloaded in this window; both bars are set to full.
            _count = _download = 1f;
            // Keeps an error or a new-version notice set earlier instead of the ready text.
            if (_status == "") SetStatus(LauncherText.T("classic.ready"));
            else Invalidate();
            // Runs after the session load, so Play sees the restored sign-in.
            if (_autostart) { _autostart = false; Play(); }
        }

        private void Play()
        {
            if (!_api.IsSignedIn)
            {
                SetStatus(LauncherText.T("classic.signin"));
                return;
            }
            // Null means the game started; the runner has already posted its running text through
            // Status.
            string refused = _runner.Play();
            if (refused != null) SetStatus(refused);
        }

        private void SetStatus(string text)
        {
            // Null becomes empty text so DrawString and the empty-text test in OnShown both work.
            _status = text ?? "";
            Invalidate();
        }

        private static string SitePage(string page)
        {
            // An empty page gives the site root itself.
            return LauncherApi.SiteRoot() + page;
        }

        private static void Open(string url)
        {
            // A failure to open the page is ignored.
            try { Process.Start(url); } catch { }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == Program.WM_ALNOVIO_SHOW || m.Msg == Program.WM_ALNOVIO_AUTOSTART || m.Msg == Program.WM_ALNOVIO_SHOWDONATE)
            {
                int msg = m.Msg;
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Show();
                Activate();
                BringToFront();
                if (msg == Program.WM_ALNOVIO_AUTOSTART) Play();
                else if (msg == Program.WM_ALNOVIO_SHOWDONATE) Open(SitePage(DonatePage));
                // Returning here keeps the base window procedure from handling these messages.
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stops the runner's polling and Discord presence; the runner ignores game exits
            // reported after this.
            _runner.Dispose();
            base.OnFormClosing(e);
        }

        // ---------------------------------------------------------------- drawing

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            // Bars first, then the settings frame, then the spots, so spots are drawn over the
            // frame.
            Bar(g, CountBar, _countBar, _count);
            Bar(g, DownloadBar, _downloadBar, _download);
            g.DrawString(_status, _font, Brushes.Gainsboro, CountBar.X, CountBar.Y - 24);
            // A fraction of 1 prints "100%"; the cast truncates, so 0.999 prints "99%".
            g.DrawString((int)(_count * 100) + "%", _small, Brushes.Gainsboro, CountBar.Right + 8, CountBar.Y);
            g.DrawString((int)(_download * 100) + "%", _small, Brushes.Gainsboro, DownloadBar.Right + 8, DownloadBar.Y);
            if (_settingsOpen)
            {
                g.DrawImage(_settingFrame, SettingsBox);
                Label(g, _title, LauncherText.T("classic.settings"), 20, 16);
                Label(g, _font, LauncherText.T("classic.music"), 70, 66);
                Label(g, _font, LauncherText.T("classic.volume") + " " + _volume + "%", 200, 50);
                Label(g, _font, LauncherText.T("classic.sound"), 70, 110);
                Label(g, _font, LauncherText.T("classic.window"), 70, 154);
                Label(g, _font, LauncherText.T("classic.depth"), 240, 154);
                for (int i = 0; i < Resolutions.Length; i++) Label(g, _small, Resolutions[i], 54 + i * 90, 202);
                // The volume bar uses its own track image instead of the progress track.
                Bar(g, VolumeBar, _volumeFill, _volume / 100f, _backVolume);
            }
            foreach (Hot h in _hots)
            {
                if (h.InSettings && !_settingsOpen) continue;
                // The pressed image shows only while the pointer is still over the pressed spot;
                // moving off shows the normal one.
                Image img = h.Img(h == _hover, h == _down && h == _hover);
                if (img != null) g.DrawImage(img, h.R);
            }
        }

        private void Label(Graphics g, Font f, string s, int x, int y)
        {
            g.DrawString(s, f, Brushes.Gainsboro, SettingsBox.X + x, SettingsBox.Y + y);
        }

        // The track, then the fill laid over the whole track and shown only over the fraction done.
        private void Bar(Graphics g, Rectangle r, Image fill, float done, Image back = null)
        {
            g.DrawImage(back ?? _backBar, r);
            // Clamped to 0..1: a 700-pixel bar at 0.5 fills 350 pixels, and at 0 nothing is
            // filled.
            int w = (int)(r.Width * Math.Max(0f, Math.Min(1f, done)));
            if (w <= 0) return;
            // The fill is stretched over the whole track and clipped, so its image is cut off
            // rather than squeezed.
            g.SetClip(new Rectangle(r.X, r.Y, w, r.Height));
            g.DrawImage(fill, r);
            g.ResetClip();
        }

        // ---------------------------------------------------------------- mouse

        private Hot HitTest(Point p)
        {
            // The settings frame lies over the main frame, so its spots are tried first.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Hot h in _hots)
                {
                    // Pass 0 tries settings spots, only while the frame is open; pass 1 tries the
                    // main spots.
                    if (h.InSettings == (pass == 0) && (!h.InSettings || _settingsOpen) && h.R.Contains(p)) return h;
                }
            }
            return null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            _down = HitTest(e.Location);
            // A press on the track sets the volume at once, before any move.
            if (_down == _volumeHot && _down != null) SetVolume(e.X);
            // Anywhere else than a button moves the window.
            _dragging = _down == null && !(_settingsOpen && SettingsBox.Contains(e.Location));
            _dragFrom = e.Location;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                // Moves by the offset from the press point; because the window follows the cursor,
                // e stays near _dragFrom.
                Location = new Point(Left + e.X - _dragFrom.X, Top + e.Y - _dragFrom.Y);
                return;
            }
            // The volume follows the cursor while the button is held, even off the track;
            // SetVolume clamps the value.
            if (_down != null && _down == _volumeHot) SetVolume(e.X);
            Hot h = HitTest(e.Location);
            // Redraws only when the hovered spot changes.
            if (h == _hover) return;
            _hover = h;
            Cursor = h != null ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Hot h = _down;
            _down = null;
            _dragging = false;
            // The click runs only when released inside the pressed spot, so releasing elsewhere
            // cancels it; a click may close the form, hence the IsDisposed test.
            if (h != null && h.Click != null && h.R.Contains(e.Location)) h.Click();
            if (!IsDisposed) Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover image once the pointer leaves the window.
            _hover = null;
            Invalidate();
        }
    }
}
