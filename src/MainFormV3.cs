/*
 * Runs the launcher's borderless main window: a hero area fills the form, a 320-pixel sign-in
 * column is docked on its left, and a stack of page panels sits inside the hero below its nav
 * band, with at most one page shown at a time. The constructor creates a single LauncherApi and
 * hands it to the panels. It wires panel and runner events to the handlers here and starts the
 * online-count and calendar timers. The state and chat timers run only between OnSignedIn and
 * OnSignedOut. API failures pass through ErrorText for display and through Signal, which signs out
 * when the server says the session is gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Update.Properties;

namespace Update
{
    // The main window: the hero page with its nav, the sign-in column on the left, and every page
    // the nav or the account card opens. It owns the one LauncherApi every panel is bound to, the
    // polls (online count, state, chat unread, calendar) and the Play flow (GameRunner).
    internal sealed class MainFormV3 : Form
    {
        /// <summary>
        /// Every page gets the hero's client area minus this band, so in a 1280x720 hero a page
        /// gets the bounds (0, 62, 1280, 658).
        /// </summary>
        private const int TopBand = 62;   // HeroPanel's nav band; pages sit below it

        private readonly LauncherApi _api;
        private readonly HeroPanel _hero;
        private readonly SignInPanel _signIn;
        private readonly CharactersPanel _chars = new CharactersPanel();
        private readonly BattlePassPanel _bp = new BattlePassPanel();
        private readonly CalendarPanel _calendar = new CalendarPanel();
        private readonly PurchasesPanel _purchases = new PurchasesPanel();
        private readonly GuidesPanel _guides = new GuidesPanel();
        private readonly ChatPanel _chat = new ChatPanel();
        private readonly StorePage _store = new StorePage();
        private readonly RedeemPage _redeem = new RedeemPage();
        private readonly ShopAdminPanel _shopAdmin = new ShopAdminPanel();
        private readonly BattlePassAdminPanel _bpAdmin = new BattlePassAdminPanel();
        private readonly RedeemAdminEditor _redeemAdmin = new RedeemAdminEditor();
        private readonly RewardCpPanel _rewardCp = new RewardCpPanel();
        private readonly InvestigatePanel _investigate = new InvestigatePanel();
        /// <summary>
        /// The thirteen page panels, in the order the constructor adds them; PlacePages, ShowPage
        /// and WirePages all walk this list.
        /// </summary>
        private readonly List<Control> _pages = new List<Control>();
        private readonly GameRunner _runner;

        /// <summary>
        /// Intervals are in milliseconds: 30 s, 20 s, 15 s and 30 s. Windows Forms timers tick on
        /// the window's thread, so the tick handlers touch controls directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer _onlineTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        private readonly System.Windows.Forms.Timer _stateTimer = new System.Windows.Forms.Timer { Interval = 20000 };
        private readonly System.Windows.Forms.Timer _chatTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        private readonly System.Windows.Forms.Timer _calTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        /// <summary>
        /// Non-null only while a Google sign-in is awaiting; a second click cancels that sign-in
        /// instead of starting another.
        /// </summary>
        private CancellationTokenSource _google;
        /// <summary>
        /// The bounds saved before a maximise, so ToggleMaximise can put the window back.
        /// </summary>
        private Rectangle _restore;
        /// <summary>
        /// Set from the command line and consumed at most once, in OnShown.
        /// </summary>
        private bool _autostart;

        internal LauncherApi Api { get { return _api; } }

        public MainFormV3()
        {
            CRegistry.CreateKey();
            _api = new LauncherApi();
            // AdminGate gets the same LauncherApi instance that every panel is bound to.
            AdminGate.Api = _api;

            Text = "AlnoVio";
            // With no border there is no system caption, so HeroPanel's close, minimise, maximise
            // and drag events, wired in WireHero, move and size the window instead.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1280, 720);
            MinimumSize = new Size(1100, 680);
            // If the icon resource fails to load, the form keeps its default icon and start-up
            // continues.
            try { Icon = Resources.MainIcon64; } catch { }

            _hero = new HeroPanel { Dock = DockStyle.Fill };
            _signIn = new SignInPanel { Dock = DockStyle.Left, Width = 320 };
            // Windows Forms docks controls from the last added to the first, so the Left-docked
            // sign-in column takes its 320 pixels first and the Fill hero gets the remaining
            // width.
            Controls.Add(_hero);
            Controls.Add(_signIn);
            _runner = new GameRunner(_api, this);

            // Each page is parented to the hero, so its bounds are relative to the hero. Each page
            // starts hidden, and Home leaves all of them hidden.
            foreach (Control p in new Control[] { _chars, _bp, _calendar, _purchases, _guides, _chat, _store, _redeem,
                                                  _shopAdmin, _bpAdmin, _redeemAdmin, _rewardCp, _investigate })
            {
                p.Visible = false;
                _pages.Add(p);
                _hero.Controls.Add(p);
            }
            // Pages are re-placed on every hero resize, so they keep filling the area below the
            // band after a maximise or a manual resize.
            _hero.Resize += delegate { PlacePages(); };
            PlacePages();

            // The characters and battle pass panels are not bound here; this form feeds them data
            // through Show and Apply.
            _signIn.BindApi(_api);
            _calendar.Bind(_api);
            _purchases.Bind(_api);
            _guides.Bind(_api);
            _store.Bind(_api);
            _redeem.Bind(_api);
            _shopAdmin.Bind(_api);
            _bpAdmin.Bind(_api);
            _redeemAdmin.Bind(_api);
            _rewardCp.Bind(_api);
            _investigate.Bind(_api);
            _chat.Api = _api;

            _hero.HostSideBox(_signIn.AccountsBox);
            _hero.ResetOnline();
            _hero.SetStatus("", false);
            // WireHero subscribes to _runner's events, so the runner must already exist when it
            // runs.
            WireHero();
            WireSignIn();
            WirePages();
            // The language must be set before Retranslate, or the sign-in form would keep its
            // English placeholders. ShowSignedOut then leaves the signed-out view up until
            // RestoreSessionAsync decides otherwise.
            _signIn.SetLanguage(LauncherText.Current);
            _signIn.Retranslate();             // its form starts with English placeholders
            _signIn.PrefillFromMemory();
            _signIn.ShowSignedOut();

            // The state and chat ticks are wired here, but their timers start only in OnSignedIn.
            _onlineTimer.Tick += delegate { PollOnline(); };
            _stateTimer.Tick += delegate { PollState(); };
            _chatTimer.Tick += delegate { PollChat(); };
            // The calendar refreshes quietly, and only while it is on screen.
            _calTimer.Tick += delegate { if (_calendar.Visible) _calendar.RefreshQuiet(); };
            _onlineTimer.Start();
            _calTimer.Start();

            foreach (string a in Environment.GetCommandLineArgs())
                if (string.Equals(a, "-autostart", StringComparison.OrdinalIgnoreCase)) _autostart = true;
        }

        /// <summary>
        /// Runs after the window is first displayed. The version check is started before the
        /// session restore so the two run together; a failed version check is swallowed. _autostart
        /// is cleared before Play, so an autostart launch plays at most once.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            PollOnline();
            Task version = _runner.CheckVersionAsync();
            await RestoreSessionAsync();
            try { await version; } catch { }
            if (_autostart && _api.IsSignedIn) { _autostart = false; Play(); }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Timers are stopped and chat is deactivated before the close goes on, so no poll
            // starts during teardown.
            _onlineTimer.Stop(); _stateTimer.Stop(); _chatTimer.Stop(); _calTimer.Stop();
            _chat.Activate(false);
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Polls still in flight find the window gone and stop there.
            if (disposing) { _onlineTimer.Stop(); _stateTimer.Stop(); _chatTimer.Stop(); _calTimer.Stop(); _runner.Dispose(); }
            base.Dispose(disposing);
        }

        protected override void WndProc(ref Message m)
        {
            // These three messages from Program raise the window. Autostart then plays, and
            // show-donate opens the store page. They return without reaching base.WndProc.
            if (m.Msg == Program.WM_ALNOVIO_SHOW || m.Msg == Program.WM_ALNOVIO_AUTOSTART || m.Msg == Program.WM_ALNOVIO_SHOWDONATE)
            {
                int msg = m.Msg;
                BringUp();
                if (msg == Program.WM_ALNOVIO_AUTOSTART) Play();
                else if (msg == Program.WM_ALNOVIO_SHOWDONATE) Navigate("DONATE/PACKS");
                return;
            }
            base.WndProc(ref m);
        }

        private void BringUp()
        {
            // The window is restored from minimised before Show and Activate, so activation brings
            // up a visible window.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            BringToFront();
        }

        // ---------------------------------------------------------------- pages

        private void PlacePages()
        {
            // Math.Max keeps the page height at zero rather than negative when the hero is shorter
            // than the band.
            Rectangle r = new Rectangle(0, TopBand, _hero.ClientSize.Width, Math.Max(0, _hero.ClientSize.Height - TopBand));
            foreach (Control p in _pages) p.Bounds = r;
        }

        /// <summary>
        /// Hides every other page; a null page means the bare hero home view. Chat is deactivated
        /// whenever another page is chosen, so leaving chat by any route stops it. The nav
        /// highlight is passed in separately, so pages with no nav entry can light their parent
        /// entry.
        /// </summary>
        private void ShowPage(Control page, string nav)
        {
            foreach (Control p in _pages)
                if (p != page) p.Visible = false;
            if (page != _chat) _chat.Activate(false);
            if (page != null) { page.Visible = true; page.BringToFront(); }
            _hero.SetActiveNav(nav);
        }

        private void Home()
        {
            ShowPage(null, "START GAME");
        }

        // Every nav name HeroPanel raises (HeroPanel._nav).
        internal void Navigate(string name)
        {
            // Three names open a site, a URL or a folder through the shell rather than a page. Any
            // name not matched, START GAME included, goes Home.
            switch (name)
            {
                case "WEBSITE": Open(LauncherApi.SiteRoot()); break;
                case "SUPPORT": Open(StartProblems.SupportUrl()); break;
                case "SCREEN": Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Screenshots")); break;
                case "GUIDES": ShowPage(_guides, name); _guides.Reload(); break;
                case "CHAT": ShowPage(_chat, name); _chat.Activate(true); break;
                case "DAILY": ShowPage(_calendar, name); _calendar.Reload(); break;
                case "REDEEM": ShowPage(_redeem, name); _redeem.Reload(); break;
                case "BATTLE PASS": LoadBattlePass(true); break;
                case "DONATE/PACKS": ShowPage(_store, name); _store.Reload(); break;
                default: Home(); break;
            }
        }

        private static void Open(string target)
        {
            if (string.IsNullOrEmpty(target)) return;
            // Process.Start hands a URL or folder path to the shell; any failure to open it is
            // ignored.
            try { Process.Start(target); } catch { }
        }

        /// <summary>
        /// With show false, the battle pass data is reloaded in place without switching pages.
        /// Session errors go to Signal; any other failure leaves the current contents as they were.
        /// </summary>
        private async void LoadBattlePass(bool show)
        {
            if (show) ShowPage(_bp, "BATTLE PASS");
            try { _bp.Apply(await _api.LoadBattlePassAsync()); }
            catch (LauncherApi.ApiException ex) { Signal(ex); }
            catch { }
        }

        // Admin consoles open behind the admin code gate.
        private void OpenAdmin(Control console, string nav, Action load)
        {
            // If the gate refuses, the current page stays as it is. load runs only after the
            // console is visible.
            if (!AdminGate.Ensure(this)) return;
            ShowPage(console, nav);
            load();
        }

        // ---------------------------------------------------------------- wiring

        private void WireHero()
        {
            _hero.CloseClicked += delegate { Close(); };
            _hero.MinimiseClicked += delegate { WindowState = FormWindowState.Minimized; };
            _hero.MaximiseClicked += delegate { ToggleMaximise(); };
            _hero.DragRequested += delegate { DragWindow(); };
            _hero.NavClicked += delegate(object s, string name) { Navigate(name); };
            _hero.PlayClicked += delegate { Play(); };
            _hero.SettingsClicked += delegate
            {
                ShowPage(_chars, "START GAME");
                // Filled from the cached account state only, with no fetch; with no state yet, the
                // panel keeps whatever it showed before.
                if (_api.State != null) _chars.Show(_api.State.Characters, _api.State.Online);
            };
            _runner.Status += delegate(string text, bool busy) { _hero.SetStatus(text, busy); };
            _runner.Locked += delegate(bool locked) { _hero.SetPlayLocked(locked); };
            // When the game exits, the account state is refreshed, because play can change it.
            _runner.Exited += delegate { AfterRefresh(); };
        }

        private void WireSignIn()
        {
            _signIn.SignInRequested += async delegate(object s, SignInPanel.SignInRequest e)
            {
                // On success OnSignedIn clears the busy state; on failure the catch clears it.
                _signIn.SetBusy(true);
                try
                {
                    await _api.SignInAsync(e.User, e.Password, e.Remember);
                    // The token is saved only when the user asked to be remembered.
                    if (e.Remember) _api.SaveToken();
                    OnSignedIn();
                }
                catch (LauncherApi.ApiException ex) { _signIn.SetBusy(false); _signIn.ShowError(ErrorText(ex)); }
            };
            _signIn.GoogleClicked += delegate { GoogleSignIn(); };
            _signIn.SignOutRequested += async delegate
            {
                await _api.SignOutAsync();
                OnSignedOut();
            };
            _signIn.PurchasesRequested += delegate { ShowPage(_purchases, "START GAME"); _purchases.Reload(); };
            _signIn.RewardCpRequested += delegate { ShowPage(_rewardCp, "START GAME"); _rewardCp.Load(); };
            _signIn.InvestigateRequested += delegate { OpenAdmin(_investigate, "START GAME", _investigate.Load); };
            _signIn.StreamersRequested += delegate
            {
                // The investigate console loads first and then switches to its streamers view.
                OpenAdmin(_investigate, "START GAME", delegate { _investigate.Load(); _investigate.ShowStreamers(); });
            };
            // Navigating first makes chat visible and active before the conversation with the
            // partner opens.
            _signIn.DmRequested += delegate(object s, string partner) { Navigate("CHAT"); _chat.OpenDm(partner); };
            _signIn.LanguageChanged += delegate(object s, string code) { ChangeLanguage(code); };
        }

        /// <summary>
        /// Each page type must declare a CloseRequested event of a type that accepts an
        /// EventHandler, because the handler is attached through reflection.
        /// </summary>
        private void WirePages()
        {
            foreach (Control p in _pages)
            {
                // Each close delegate captures its own page.
                Control page = p;
                System.Reflection.EventInfo ev = page.GetType().GetEvent("CloseRequested");
                EventHandler close = delegate { page.Visible = false; Home(); };
                // Admin consoles close back to their parent page through Navigate, which also
                // reloads that page.
                if (page == _chat) close = delegate { _chat.Activate(false); _chat.Visible = false; Home(); };
                else if (page == _shopAdmin) close = delegate { Navigate("DONATE/PACKS"); };
                else if (page == _bpAdmin) close = delegate { Navigate("BATTLE PASS"); };
                else if (page == _redeemAdmin) close = delegate { Navigate("REDEEM"); };
                ev.AddEventHandler(page, close);
            }
            _chars.ResetRequested += async delegate(object s, string name)
            {
                _chars.SetBusy(true, name);
                string text; bool good = true;
                try { text = ResetText(await _api.ResetAsync(name)); }
                catch (LauncherApi.ApiException ex) { text = ErrorText(ex); good = false; }
                // Busy is cleared whether the reset succeeded or failed.
                _chars.SetBusy(false, null);
                // Show rebuilds the rows, so the result goes on the new row afterwards.
                if (_api.State != null)
                {
                    _chars.Show(_api.State.Characters, _api.State.Online);
                    _signIn.UpdateNumbers(_api.State);
                }
                _chars.ShowResult(name, text, good);
            };
            _bp.ClaimRequested += async delegate(object s, BattlePassPanel.ClaimArgs e)
            {
                try { await _api.ClaimRewardAsync(e.RewardId, e.Character); }
                catch (LauncherApi.ApiException ex) { Signal(ex); MessageBox.Show(this, ErrorText(ex), LauncherText.T("bp.title")); }
                // The battle pass is reloaded and the account refreshed whether or not the claim
                // succeeded.
                LoadBattlePass(false);
                AfterRefresh();
            };
            _bp.BuyPremiumRequested += async delegate
            {
                _bp.SetBuyBusy(true);
                try { await _api.BuyPremiumAsync(); if (_api.State != null) _signIn.UpdateNumbers(_api.State); }
                catch (LauncherApi.ApiException ex) { Signal(ex); MessageBox.Show(this, ErrorText(ex), LauncherText.T("bp.title")); }
                // Busy is cleared before the reload, so the button comes back even after an error.
                _bp.SetBuyBusy(false);
                LoadBattlePass(false);
            };
            _bp.AdminRequested += delegate { OpenAdmin(_bpAdmin, "BATTLE PASS", _bpAdmin.Load); };
            _store.AdminRequested += delegate { OpenAdmin(_shopAdmin, "DONATE/PACKS", _shopAdmin.Load); };
            _redeem.AdminRequested += delegate { OpenAdmin(_redeemAdmin, "REDEEM", _redeemAdmin.Open); };
            _store.Changed += delegate { AfterRefresh(); };
            _redeem.Changed += delegate { AfterRefresh(); };
            // A web-side unread notice triggers an immediate chat poll rather than waiting for the
            // next 15 s tick.
            _chat.WebUnread += delegate { PollChat(); };
        }

        private static string ResetText(LauncherApi.ResetResult r)
        {
            // For ResetNumber 3 and PointsGiven 50, the text is the translated chars.reset
            // followed by " #3 (+50)". A null result gives an empty string.
            return r == null ? "" : LauncherText.T("chars.reset") + " #" + r.ResetNumber + " (+" + r.PointsGiven + ")";
        }

        // The text of an API error: the server's message, or the code when it sent none.
        internal static string ErrorText(LauncherApi.ApiException ex)
        {
            // The offline code maps to localised text. Otherwise, for example, code bad_token with
            // an empty message shows "bad_token".
            if (ex.Code == "offline") return LauncherText.T("err.offline");
            return string.IsNullOrEmpty(ex.Message) ? ex.Code : ex.Message;
        }

        // An answer that says the session is gone signs out.
        private void Signal(LauncherApi.ApiException ex)
        {
            // Only these three codes end the session; any other error leaves the user signed in.
            if (ex.Code == "bad_token" || ex.Code == "no_token" || ex.Code == "device_mismatch")
            {
                OnSignedOut();
                _signIn.ShowError(ErrorText(ex));
            }
        }

        // ---------------------------------------------------------------- session

        private async Task RestoreSessionAsync()
        {
            // With no saved token, the window stays in the signed-out view set up by the
            // constructor.
            if (!_api.LoadToken()) return;
            try
            {
                await _api.RefreshStateAsync(false);
                OnSignedIn();
            }
            catch (LauncherApi.ApiException ex)
            {
                // If the API dropped the session, the UI signs out. Otherwise the error is shown,
                // OnSignedIn is not called, and the state and chat timers stay stopped.
                if (!_api.IsSignedIn) OnSignedOut();
                else _signIn.ShowError(ErrorText(ex));
            }
        }

        private async void GoogleSignIn()
        {
            // A click while a Google sign-in is pending cancels that sign-in; the finally block
            // then resets _google.
            if (_google != null) { _google.Cancel(); return; }
            _google = new CancellationTokenSource();
            _signIn.SetBusy(true);             // first: SetBusy(true) clears the message line
            _signIn.SetGoogleWaiting(true);    // shows the wait notice and keeps the button as cancel
            try
            {
                // BeginInvoke queues the browser launch on the window's thread and returns without
                // waiting for it.
                await _api.GoogleSignInAsync(url => BeginInvoke(new Action(delegate { Open(url); })), _google.Token);
                // The token is kept according to the sign-in panel's stay-signed-in choice.
                if (_signIn.StaySignedIn) _api.SaveToken();
                _signIn.SetGoogleWaiting(false);
                OnSignedIn();
            }
            catch (OperationCanceledException) { _signIn.SetGoogleWaiting(false); _signIn.ShowSignedOut(); }
            catch (LauncherApi.ApiException ex) { _signIn.SetGoogleWaiting(false); _signIn.ShowSignedOut(); _signIn.ShowError(ErrorText(ex)); }
            finally
            {
                _google = null;
                _signIn.SetBusy(false);
            }
        }

        private void OnSignedIn()
        {
            // When the state is still null, an empty AccountState stands in so the panels can be
            // filled.
            AccountState st = _api.State ?? new AccountState();
            _signIn.SetBusy(false);
            _signIn.ShowSignedIn(st);
            _hero.SetSignedIn(_api.Account, st);
            _chars.Show(st.Characters, st.Online);
            _calendar.SetCharacters(st.Characters.Select(c => c.Name).ToList());
            _chat.WebReload();
            // The timers start here, and an immediate chat poll means the unread badge does not
            // wait 15 s.
            _stateTimer.Start();
            _chatTimer.Start();
            PollChat();
        }

        private void OnSignedOut()
        {
            // The polling timers stop before the UI is reset.
            _stateTimer.Stop();
            _chatTimer.Stop();
            _signIn.ShowSignedOut();
            _hero.SetSignedIn(null, null);
            _hero.SetPlayLocked(false);
            _hero.SetChatUnread(0);
            // The DM badge is cleared here; the chat badge is zeroed just above.
            _signIn.SetDmUnread(0, null, null);    // the next account must not see this one's badge
            _bp.ClearCharPick();
            _runner.SignedOut();
            Home();
            _chat.SignedOut();
            _chat.WebReload();
        }

        private void ChangeLanguage(string code)
        {
            // An unknown code changes nothing. The same code is stored again but triggers no
            // retranslation.
            if (LauncherText.IndexOf(code) < 0) return;
            bool changed = code != LauncherText.Current;
            LauncherText.Current = code;
            if (!changed) return;
            _hero.Retranslate();
            _signIn.Retranslate();
            _chars.Retranslate();
            _bp.Retranslate();
            _calendar.Retranslate();
            _purchases.Retranslate();
            _chat.Retranslate();
            _store.Retranslate();
            _redeem.Retranslate();
            _chat.WebReload();
            // Of the data pages, only the ones currently visible are reloaded.
            if (_guides.Visible) _guides.Reload();
            if (_bp.Visible) LoadBattlePass(false);
            if (_calendar.Visible) _calendar.Reload();
            if (_store.Visible) _store.Reload();
        }

        // ---------------------------------------------------------------- polls

        private async void PollOnline()
        {
            int n = await _api.OnlineCountAsync();
            // The window may have been disposed while the count was awaited, so the result is
            // dropped in that case.
            if (!IsDisposed) _hero.SetOnline(n);
        }

        private bool _stateBusy;
        private async void PollState()
        {
            // _stateBusy stops a tick from starting a second refresh while one is still awaiting.
            if (_stateBusy || !_api.IsSignedIn) return;
            _stateBusy = true;
            try
            {
                // The state is applied only when RefreshStateAsync returns true.
                if (await _api.RefreshStateAsync(true) && !IsDisposed) ApplyState();
            }
            catch (LauncherApi.ApiException ex) { Signal(ex); }
            finally { _stateBusy = false; }
        }

        // A state refresh after something changed the account (a purchase, a claim, the game).
        private async void AfterRefresh()
        {
            // Unlike PollState, this refresh is not gated by _stateBusy, so it can run alongside a
            // timed poll.
            if (!_api.IsSignedIn) return;
            try { await _api.RefreshStateAsync(false); if (!IsDisposed) ApplyState(); }
            catch (LauncherApi.ApiException ex) { Signal(ex); }
        }

        private void ApplyState()
        {
            if (_api.State == null) return;
            _signIn.UpdateNumbers(_api.State);
            _hero.SetSignedIn(_api.Account, _api.State);
            // The characters rows are rebuilt only while that page is on screen.
            if (_chars.Visible) _chars.Show(_api.State.Characters, _api.State.Online);
        }

        private bool _chatBusy;
        private async void PollChat()
        {
            // _chatBusy plays the same role here that _stateBusy plays in PollState.
            if (_chatBusy || !_api.IsSignedIn) return;
            _chatBusy = true;
            try
            {
                ChatPing p = await _api.ChatPingAsync(_chat.Visible);
                if (!p.Ok || IsDisposed) return;
                _hero.SetChatUnread(p.UnreadTotal);
                string open = _chat.ActiveDmTarget;
                int n = 0;
                ChatPingDm newest = null;
                foreach (ChatPingDm d in p.Dms)
                {
                    // The DM already open is skipped, as are DMs with nothing unread. Example:
                    // with A open, A has 2 unread, B has 3 and C has 1, and C's last unread comes
                    // later than B's; then n = 4 and newest is C.
                    if (d.Account == open || d.Unread <= 0) continue;
                    n += d.Unread;
                    // Timestamps are compared as ordinal strings, so they must sort lexically in
                    // time order.
                    if (newest == null || string.CompareOrdinal(d.LastUnreadAt, newest.LastUnreadAt) > 0) newest = d;
                }
                _signIn.SetDmUnread(n, p.LastUnreadAt, newest == null ? null : newest.Account);
            }
            catch { }
            finally { _chatBusy = false; }
        }

        // ---------------------------------------------------------------- play

        internal void Play()
        {
            if (!_api.IsSignedIn) return;
            // A non-null return is the runner's reason for refusing to play, shown as a non-busy
            // status.
            string refused = _runner.Play();
            if (refused != null) _hero.SetStatus(refused, false);
        }

        // ---------------------------------------------------------------- window

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        private void DragWindow()
        {
            // A maximised window cannot be dragged.
            if (_hero.IsMaximised) return;
            try
            {
                ReleaseCapture();
                // Releasing capture and then posting a caption press makes Windows run its own
                // window-move loop, as if the title bar had been dragged.
                SendMessage(Handle, 0xA1 /* WM_NCLBUTTONDOWN */, (IntPtr)2 /* HTCAPTION */, IntPtr.Zero);
            }
            catch { }
        }

        private void ToggleMaximise()
        {
            // Maximise is done by hand: the bounds are set to the screen's working area, which
            // leaves the taskbar visible, and the state is tracked in HeroPanel.IsMaximised rather
            // than in WindowState.
            if (_hero.IsMaximised)
            {
                Bounds = _restore;
                _hero.IsMaximised = false;
            }
            else
            {
                _restore = Bounds;
                Bounds = Screen.FromControl(this).WorkingArea;
                _hero.IsMaximised = true;
            }
            _chat.ResetMax();
            _hero.Invalidate();
        }
    }
}
