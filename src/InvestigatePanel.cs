/*
 * Implements a Windows Forms admin panel whose controls are all built and positioned in code. Six
 * views share the area below a row of tab buttons, and ShowView shows exactly one of them. The
 * Account view has its own inner pages switched by ShowPage. Every server action calls a
 * LauncherApi task and continues it with ContinueWith. The continuation marshals back to the UI
 * thread through BeginInvoke, and a failed task only turns into a status text built by Fault. The
 * loaded account name in _acc is the state all account actions share. Bind must run before Load,
 * because with no API every action returns at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    // The admin panel: find any account (by character, account, IP or HWID),
    // show everything about it and change its credits, ban state, password
    // and VIP; edit, ban or unban its characters; investigate an IP; see who
    // is online; answer support tickets; approve streamers; and keep the
    // permanent IP / HWID / e-mail bans.
    internal sealed class InvestigatePanel : Panel
    {
        /// <summary>
        /// The palette every Style helper draws from: Accent marks bans, errors and the active tab,
        /// Good marks success and online, Gold marks values and main buttons, and InkSoft marks
        /// secondary text.
        /// </summary>
        private static readonly Color Dark = Color.FromArgb(25, 27, 36);
        private static readonly Color Card = Color.FromArgb(35, 38, 49);
        private static readonly Color Field = Color.FromArgb(48, 53, 69);
        private static readonly Color Ink = Color.White;
        private static readonly Color InkSoft = Color.FromArgb(160, 160, 174);
        private static readonly Color Line = Color.FromArgb(44, 47, 60);
        private static readonly Color Accent = Color.FromArgb(224, 52, 63);
        private static readonly Color Gold = Color.FromArgb(224, 168, 46);
        private static readonly Color GoldHot = Color.FromArgb(242, 192, 80);
        private static readonly Color Good = Color.FromArgb(76, 194, 106);
        private static readonly Color Head = Color.FromArgb(46, 116, 181);
        /// <summary>
        /// CUR and CURNAME are parallel arrays over the same five currencies: CUR holds the codes
        /// sent to InvCreditAsync and CURNAME the names shown. Their order must match the five
        /// overview rows and the vals arrays built from Credits in ApplyAccount and DoCredit, or a
        /// button would change a different currency from the one it shows.
        /// </summary>
        private static readonly string[] CUR = { "WC", "WP", "WG", "RD", "AT" };
        private static readonly string[] CURNAME = { "WCoinC", "WCoinP", "Goblin Points", "Ruud", "Coin ATM" };

        // class codes with their names; a null row is a separator in the picker
        private sealed class ClassItem
        {
            /// <summary>
            /// Code is the class number written into the editor's numeric field; the separator rows
            /// use Code -1, which OnClassPicked treats as "not a class".
            /// </summary>
            public int Code; public string Text;
            public override string ToString() { return Text; }
        }
        /// <summary>
        /// Each row is {int code, string name}, and a null row becomes a separator item in the
        /// class picker. ClassName scans this same table and returns the first match, so every code
        /// must appear once.
        /// </summary>
        private static readonly object[][] ClassList = {
            new object[] {0,"Dark Wizard"},  new object[] {1,"Soul Master"},   new object[] {2,"Grand Master"},   null,
            new object[] {16,"Dark Knight"}, new object[] {17,"Blade Knight"},  new object[] {18,"Blade Master"}, null,
            new object[] {32,"Fairy Elf"},   new object[] {33,"Muse Elf"},      new object[] {34,"High Elf"},     null,
            new object[] {48,"Magic Gladiator"}, new object[] {50,"Duel Master"}, null,
            new object[] {64,"Dark Lord"},   new object[] {66,"Lord Emperor"},  null,
            new object[] {80,"Summoner"},    new object[] {81,"Bloody Summoner"}, new object[] {82,"Dimension Master"}, null,
            new object[] {96,"Rage Fighter"},    new object[] {98,"Fist Master"}, null,
            new object[] {112,"Grow Lancer  (S16)"}, new object[] {113,"Mirage Lancer  (S16)"}, new object[] {114,"Shining Lancer  (S16)"}, null,
            new object[] {128,"Rune Wizard  (S16)"}, new object[] {129,"Rune Spell Master  (S16)"}, new object[] {130,"Grand Rune Master  (S16)"}, null,
            new object[] {144,"Slayer  (S16)"}, new object[] {145,"Royal Slayer  (S16)"}, new object[] {146,"Master Slayer  (S16)"}
        };
        /// <summary>
        /// The names of the comma-separated positions in a character-edit log's Before/After
        /// strings, in the same order. FillCharEdit compares the two strings position by position,
        /// so position 1 is labelled "Level", position 7 "Str", and so on.
        /// </summary>
        private static readonly string[] CharEditFields = { "Class", "Level", "Resets", "MR", "Zen", "Free pts", "PK", "Str", "Agi", "Vit", "Ene", "Cmd", "ML", "M.pts" };
        /// <summary>
        /// Indexed by _pbKind.SelectedIndex (0 = IP, 1 = HWID, 2 = e-mail), so its order must stay
        /// the same as the items added to _pbKind and the kind numbers passed to PbPrefill.
        /// </summary>
        private static readonly string[] PB_KINDS = { "ip", "hwid", "email" };

        /// <summary>
        /// The name of the loaded account, or "" when none is loaded; only ApplyAccount sets a name
        /// and Load clears it. Each action copies it before its async call, and several callbacks
        /// compare that copy with _acc so that a result for an account no longer shown is dropped.
        /// </summary>
        private string _acc = "";
        /// <summary>
        /// Set by Bind; while it is null every search, action and timer refresh returns without
        /// doing anything.
        /// </summary>
        private LauncherApi _api;
        /// <summary>
        /// The key of the visible account page ("overview", "chars", "access", "logs" or "char");
        /// ApplyAccount reads it to leave the character editor when a new account arrives.
        /// </summary>
        private string _page = "overview";
        /// <summary>
        /// The last full account data received; ApplyAccount and RefreshLogs replace it.
        /// </summary>
        private InvAccount _accData;
        private readonly Label _title = new Label();
        private readonly FlatButton _close = new FlatButton();
        private readonly FlatButton _tabAcc = new FlatButton();
        private readonly FlatButton _tabIp = new FlatButton();
        private readonly FlatButton _tabOn = new FlatButton();
        private readonly FlatButton _tabTk = new FlatButton();
        private readonly FlatButton _tabSt = new FlatButton();

        // ---- Streamers: the channels players sent in. ----
        // The staff approve / refuse / remove each one and write the reason
        // the player sees.
        private readonly Panel _stView = new Panel();
        private readonly FlatButton _stRefresh = new FlatButton();
        private readonly FlatButton _stApprove = new FlatButton();
        private readonly FlatButton _stRefuse = new FlatButton();
        private readonly FlatButton _stRemove = new FlatButton();
        private readonly FlatButton _stOpen = new FlatButton();
        private readonly Label _stInfo = new Label();
        private readonly Label _stHead = new Label();
        private readonly Label _stStatus = new Label();
        private readonly Label _stNoteL = new Label();
        private readonly TextBox _stNote = new TextBox();
        private ListView _lvSt;
        /// <summary>
        /// Rows in the same order as the _lvSt items, so a list index picks its row directly;
        /// StList replaces it on every reload.
        /// </summary>
        private List<StreamerAdminRow> _stData = new List<StreamerAdminRow>();
        /// <summary>
        /// The streamer row shown on the right. After each reload StList looks it up again by Id,
        /// so it never points at a row from an older list.
        /// </summary>
        private StreamerAdminRow _stCur;
        /// <summary>
        /// The waiting count shown in the streamers tab badge; StPing and StList both set it.
        /// </summary>
        private int _stWaiting;

        // footer note: where the admin check comes from and where the logs go
        private readonly Label _infoFoot = new Label();

        // overview controls (built in code)
        private readonly Label _ovHead = new Label();
        private readonly Label _hCredits = new Label();
        /// <summary>
        /// The five-slot arrays are filled in BuildOverview; slot i is currency i of CUR and
        /// CURNAME.
        /// </summary>
        private readonly Label[] _curName = new Label[5];
        private readonly Label[] _curVal = new Label[5];
        private readonly TextBox[] _curAmt = new TextBox[5];
        private readonly FlatButton[] _curAdd = new FlatButton[5];
        private readonly FlatButton[] _curSub = new FlatButton[5];
        private readonly Label _lReason = new Label();
        private readonly TextBox _reason = new TextBox();
        private readonly Label _credStatus = new Label();
        private readonly Label _hAdmin = new Label();
        private readonly Label _banStatus = new Label();
        private readonly FlatButton _banAcc = new FlatButton();
        private readonly FlatButton _unbanAcc = new FlatButton();
        private readonly Label _lNewPass = new Label();
        private readonly TextBox _newPass = new TextBox();
        private readonly FlatButton _setPass = new FlatButton();
        private readonly Label _lAaName = new Label();
        private readonly TextBox _aaName = new TextBox();
        private readonly FlatButton _aaIssue = new FlatButton();
        private readonly FlatButton _aaCancel = new FlatButton();
        private readonly TextBox _aaPass = new TextBox();
        private readonly Label _aaInfo = new Label();
        private readonly Label _adminStatus = new Label();
        private readonly Label _vipNow = new Label();
        private readonly Label _lVip = new Label();
        private readonly TextBox _vipLevel = new TextBox();
        private readonly FlatButton _vipSet = new FlatButton();
        /// <summary>
        /// Id of the newest one-time password if it is still unused (status 0), otherwise 0;
        /// DoAaCancel sends it, and it also decides whether the Cancel button is enabled.
        /// </summary>
        private int _aaOpenId;

        // characters tab
        private readonly Label _hChars = new Label();
        private readonly FlatButton _btnEditChar = new FlatButton();
        private readonly FlatButton _btnBanChar = new FlatButton();
        private readonly FlatButton _btnUnbanChar = new FlatButton();
        private readonly Label _charsHint = new Label();

        // access tab
        private readonly Label _hIps = new Label();
        private readonly Label _hHwids = new Label();
        private readonly Label _hSessions = new Label();
        private readonly Label _hAlts = new Label();
        /// <summary>
        /// Created by MakeLv inside the Build methods, so they are null until those have run;
        /// ClearAll and AttachBanMenu check for null.
        /// </summary>
        private ListView _lvChars, _lvIps, _lvHwids, _lvSessions, _lvAlts;

        // logs tab (sub-lists shown one at a time)
        private readonly FlatButton _logCred = new FlatButton();
        private readonly FlatButton _logBan = new FlatButton();
        private readonly FlatButton _logPass = new FlatButton();
        private readonly FlatButton _logChar = new FlatButton();
        /// <summary>
        /// Which log list ShowLog last made visible: "cred", "ban", "pass" or "char".
        /// </summary>
        private string _logShown = "cred";
        private ListView _lvCredLog, _lvBan, _lvPassChg, _lvCharEdit;

        // character editor page (opened from the name in the characters tab)
        private readonly Panel _pgChar = new Panel();
        private readonly Label _ceTitle = new Label();
        private readonly FlatButton _ceBack = new FlatButton();
        private readonly Label _ceCommonHead = new Label();
        private readonly Label _ceStatsHead = new Label();
        private readonly Label _ceMasterHead = new Label();
        /// <summary>
        /// Slots 0-14 hold the labels of the fifteen numeric fields in LayoutCharEditor order, and
        /// slot 15 holds the label of the class dropdown.
        /// </summary>
        private readonly Label[] _ceLbl = new Label[20];
        private readonly TextBox _ceClass = new TextBox();
        private readonly TextBox _ceLevel = new TextBox();
        private readonly TextBox _ceResets = new TextBox();
        private readonly TextBox _ceGres = new TextBox();
        private readonly TextBox _ceMoney = new TextBox();
        private readonly TextBox _ceLvlUp = new TextBox();
        private readonly TextBox _cePk = new TextBox();
        private readonly TextBox _ceStr = new TextBox();
        private readonly TextBox _ceAgi = new TextBox();
        private readonly TextBox _ceVit = new TextBox();
        private readonly TextBox _ceEne = new TextBox();
        private readonly TextBox _ceCmd = new TextBox();
        private readonly TextBox _ceMlvl = new TextBox();
        private readonly TextBox _ceMexp = new TextBox();
        private readonly TextBox _ceMpoint = new TextBox();
        private readonly FlatButton _ceSave = new FlatButton();
        private readonly FlatButton _ceBan = new FlatButton();
        private readonly FlatButton _ceUnban = new FlatButton();
        private readonly Label _ceStatus = new Label();
        private readonly ComboBox _ceClassPick = new ComboBox();
        /// <summary>
        /// The character open in the editor. DoCharSave writes the edited values back into this
        /// same object before sending it.
        /// </summary>
        private InvCharEdit _editChar;
        /// <summary>
        /// True while SelectClass changes the dropdown from code, so that OnClassPicked does not
        /// treat those changes as a pick by the admin.
        /// </summary>
        private bool _ceClassFill;

        // by-IP tab
        private readonly Panel _ipView = new Panel();
        private readonly Label _lIp = new Label();
        private readonly TextBox _ipq = new TextBox();
        private readonly FlatButton _ipSearch = new FlatButton();
        private readonly Label _verdict = new Label();
        private readonly Label _hIpAcc = new Label();
        private readonly Label _hIpHw = new Label();
        private ListView _lvIpAcc, _lvIpHw;

        // ---- Permanent bans (IP / HWID / e-mail) ----
        private readonly FlatButton _tabBan = new FlatButton();
        private readonly Panel _banView = new Panel();
        private readonly Label _pbHead = new Label();
        private readonly Label _pbHelp = new Label();
        private readonly Label _pbLKind = new Label();
        private readonly Label _pbLValue = new Label();
        private readonly Label _pbLNote = new Label();
        private readonly Label _pbLAcc = new Label();
        private readonly ComboBox _pbKind = new ComboBox();
        private readonly TextBox _pbValue = new TextBox();
        private readonly TextBox _pbNote = new TextBox();
        private readonly TextBox _pbAcc = new TextBox();
        private readonly FlatButton _pbAdd = new FlatButton();
        private readonly Label _pbStatus = new Label();
        private readonly Label _pbListHead = new Label();
        private readonly CheckBox _pbShowAll = new CheckBox();
        private readonly FlatButton _pbRefresh = new FlatButton();
        private readonly FlatButton _pbRemove = new FlatButton();
        private ListView _lvPerm;
        /// <summary>
        /// Rows in the same order as the _lvPerm items, so PbSelected can map a list index straight
        /// to its ban.
        /// </summary>
        private List<InvPermBan> _pbData = new List<InvPermBan>();
        private readonly FlatButton _banMail = new FlatButton();

        // online tab
        private readonly Panel _onView = new Panel();
        private readonly Label _onCount = new Label();
        private readonly FlatButton _onRefresh = new FlatButton();
        private ListView _lvOnline;
        /// <summary>
        /// Rows in the same order as the _lvOnline items; DrawOnlineCell and OpenOnline both index
        /// into it and check the bounds first.
        /// </summary>
        private List<InvOnline> _onData = new List<InvOnline>();
        /// <summary>
        /// Polls the online list every 20 s. ShowView starts it only while the Online view is shown
        /// and stops it otherwise.
        /// </summary>
        private readonly System.Windows.Forms.Timer _onTimer = new System.Windows.Forms.Timer { Interval = 20000 };
        /// <summary>
        /// Re-reads the loaded account every 8 s. It runs from construction on, and RefreshLive
        /// itself returns when no account is loaded or the panel is hidden.
        /// </summary>
        private readonly System.Windows.Forms.Timer _liveTimer = new System.Windows.Forms.Timer { Interval = 8000 };

        // tickets (support, from the site and the app)
        private readonly Panel _tkView = new Panel();
        private readonly ComboBox _tkShow = new ComboBox();
        private readonly FlatButton _tkRefresh = new FlatButton();
        private readonly Label _tkInfo = new Label();
        private readonly Label _tkHead = new Label();
        private readonly Label _tkStatus = new Label();
        private readonly RichTextBox _tkThread = new RichTextBox();
        private readonly FlowLayoutPanel _tkFiles = new FlowLayoutPanel();
        private readonly TextBox _tkReply = new TextBox();
        private readonly FlatButton _tkSend = new FlatButton();
        private readonly FlatButton _tkSendClose = new FlatButton();
        private readonly FlatButton _tkToggle = new FlatButton();
        private ListView _lvTk;
        /// <summary>
        /// Tickets in the same order as the _lvTk items; TkOpenSelected maps a list index to a
        /// ticket Id through it.
        /// </summary>
        private List<InvTicket> _tkData = new List<InvTicket>();
        /// <summary>
        /// The ticket open on the right; reply and close/reopen act on its Id.
        /// </summary>
        private InvTicket _tkCur;
        /// <summary>
        /// The tab badge count of tickets with an unread player message; TkPing and TkList both set
        /// it.
        /// </summary>
        private int _tkUnread;
        /// <summary>
        /// Every 30 s it refreshes both tab badges while the panel is visible; Load starts it.
        /// </summary>
        private readonly System.Windows.Forms.Timer _tkTimer = new System.Windows.Forms.Timer { Interval = 30000 };

        // accounts + characters
        private readonly Panel _accView = new Panel();
        private readonly TextBox _q = new TextBox();
        private readonly FlatButton _search = new FlatButton();
        private readonly TextBox _newAcc = new TextBox();
        private readonly TextBox _newAccPass = new TextBox();
        private readonly FlatButton _newCreate = new FlatButton();
        private readonly Label _newLbl = new Label();
        private readonly ListBox _matches = new ListBox();
        /// <summary>
        /// Parallel to the _matches items, so the selected index of the list box is an index into
        /// this list.
        /// </summary>
        private List<InvMatch> _matchData = new List<InvMatch>();
        private readonly Label _accHint = new Label();
        private readonly Panel _nav = new Panel();
        private readonly FlatButton _navOverview = new FlatButton();
        private readonly FlatButton _navChars = new FlatButton();
        private readonly FlatButton _navAccess = new FlatButton();
        private readonly FlatButton _navLogs = new FlatButton();
        private readonly Panel _body = new Panel();
        private readonly Panel _pgOverview = new Panel();
        private readonly Panel _pgChars = new Panel();
        private readonly Panel _pgAccess = new Panel();
        private readonly Panel _pgLogs = new Panel();

        /// <summary>
        /// Raised by the ✕ button; the panel does not hide or remove itself, so the owner must
        /// handle this event.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Builds every control once. BuildBanView must run after BuildAccView and BuildIpView: it
        /// puts _banMail on the overview page and attaches the right-click menus to list views
        /// those methods create, and AttachBanMenu silently skips a list that is still null.
        /// </summary>
        public InvestigatePanel()
        {
            AdminText.AttachSwitch(this);
            DoubleBuffered = true;
            BackColor = Dark;
            AutoScroll = false;

            _title.Text = AdminText.T("PelvaFen CP — accounts and investigation", "PelvaFen CP — акаунти и разследване");
            _title.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            _title.ForeColor = Ink;
            _title.AutoSize = true;
            _title.Location = new Point(24, 16);
            Controls.Add(_title);
            AdminText.Tip(_title, "Find any account (by character, account, IP or HWID): credits, ban, password, VIP, its characters, where it logged in from, and the logs of what admins did.", "Намира всеки акаунт (по герой, акаунт, IP или HWID): кредити, бан, парола, VIP, героите му, откъде е влизал и дневниците какво са правили админите.");

            _close.Text = "✕";
            _close.Font = new Font("Segoe UI", 11f);
            _close.Normal = Line;
            _close.Hover = Accent;
            _close.ForeColor = Ink;
            _close.Size = new Size(34, 28);
            // The close button only raises the event.
            _close.Click += (s, e) => { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            Controls.Add(_close);

            StyleTab(_tabAcc, true); _tabAcc.Text = AdminText.B("Account", "Акаунт"); _tabAcc.Click += (s, e) => ShowView(0);
            StyleTab(_tabIp, false); _tabIp.Text = AdminText.B("By IP", "По IP"); _tabIp.Click += (s, e) => ShowView(1);
            StyleTab(_tabOn, false); _tabOn.Text = AdminText.B("Online", "Онлайн"); _tabOn.Click += (s, e) => ShowView(2);
            // TkTabText writes the label together with the unread badge, so the tab never shows a
            // bare label once a count is known.
            StyleTab(_tabTk, false); TkTabText(); _tabTk.Click += (s, e) => ShowView(3);
            AdminText.Tip(_tabTk, "Support tickets from the site and the app. The number = tickets with a player message nobody has read yet.", "Тикетите от поддръжката (сайт и приложение). Числото = тикети със съобщение от играч, което още никой не е прочел.");
            StyleTab(_tabSt, false); StTabText(); _tabSt.Click += (s, e) => ShowView(4);
            AdminText.Tip(_tabSt, "Streamers who sent their Twitch / YouTube channel from alnovio.example/streamers. The number = waiting for approval.", "Стриймърите, изпратили канала си (Twitch / YouTube) от alnovio.example/streamers. Числото = чакат одобрение.");
            Controls.Add(_tabAcc);
            Controls.Add(_tabIp);
            Controls.Add(_tabOn);
            Controls.Add(_tabTk);
            Controls.Add(_tabSt);

            BuildAccView();
            BuildIpView();
            BuildOnlineView();
            BuildTicketsView();
            Controls.Add(_tkView);
            _tkView.Visible = false;
            BuildStreamersView();
            BuildBanView();
            Controls.Add(_stView);
            _stView.Visible = false;
            // Both badge queries are cheap, and they run only while the panel is on screen.
            _tkTimer.Tick += (s, e) => { if (Visible) { TkPing(); StPing(); } };
            Controls.Add(_accView);
            Controls.Add(_ipView);
            Controls.Add(_onView);
            _ipView.Visible = false;
            _onView.Visible = false;
            // Extra guard: a tick that fires after a switch to another view does nothing.
            _onTimer.Tick += (s, e) => { if (_onView.Visible && Visible) DoOnline(); };
            _liveTimer.Tick += (s, e) => RefreshLive();
            // It is started before Bind; RefreshLive returns while _api is null, so early ticks
            // are harmless.
            _liveTimer.Start();

            _infoFoot.ForeColor = InkSoft;
            _infoFoot.Font = new Font("Segoe UI", 7.5f);
            _infoFoot.AutoSize = false;
            _infoFoot.Text = AdminText.T(
                "Admins: htdocs\\api\\launcher\\_shop.php SHOP_ADMIN ('solronia')  ·  Credits: CashShopData  ·  Logins: AlnoVio_LoginHist  ·  Logs: AlnoVio_CreditLog, AlnoVio_BanLog, AlnoVio_PassChange  ·  Launcher only.",
                "Админи: htdocs\\api\\launcher\\_shop.php SHOP_ADMIN ('solronia')  ·  Кредити: CashShopData  ·  Входове: AlnoVio_LoginHist  ·  Дневници: AlnoVio_CreditLog, AlnoVio_BanLog, AlnoVio_PassChange  ·  Само от лаунчъра.");
            Controls.Add(_infoFoot);
            // Keeps the footer on top of the sibling controls.
            _infoFoot.BringToFront();
            // No docking or anchoring is used: every size change recomputes all bounds by hand.
            Resize += (s, e) => DoLayout();
        }

        public void Bind(LauncherApi api)
        {
            // Must be called before Load and before any button is used; until then all actions
            // return early.
            _api = api;
        }

        /// <summary>
        /// Resets the panel to its "nothing loaded" state, hides the account pages, fetches both
        /// tab badges at once and starts the 30 s badge timer.
        /// </summary>
        public void Load()
        {
            _acc = "";
            _accData = null;
            _accHint.Text = AdminText.T("Search by character, account, IP or HWID.", "Търси по герой, акаунт, IP или HWID.");
            ClearAll();
            EnableAccountPages(false);
            ShowPage("overview");
            DoLayout();
            TkPing();
            StPing();
            _tkTimer.Start();
        }

        // ---- accounts + characters ----

        private void BuildAccView()
        {
            _accView.BackColor = Dark;

            StyleBox(_q);
            // Enter starts a search; SuppressKeyPress stops the box from beeping or inserting the
            // key.
            _q.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoSearch(); } };
            _accView.Controls.Add(_q);
            StyleBtn(_search, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _search.Text = AdminText.B("Search", "Търси");
            AdminText.Tip(_q, "Part of a character / account name, an IP (e.g. 31.13.) or a HWID. Enter = search.", "Част от име на герой / акаунт, IP (напр. 31.13.) или HWID. Enter = търси.");
            _search.Click += (s, e) => DoSearch();
            _accView.Controls.Add(_search);

            // create a new account
            Style(_newLbl, 9f, InkSoft); _newLbl.Text = AdminText.T("New", "Нов:"); _newLbl.AutoSize = false;
            _accView.Controls.Add(_newLbl);
            StyleBox(_newAcc);
            _accView.Controls.Add(_newAcc);
            StyleBox(_newAccPass);
            _accView.Controls.Add(_newAccPass);
            StyleBtn(_newCreate, Good, Color.FromArgb(106, 216, 136), Color.FromArgb(6, 26, 12)); _newCreate.Text = AdminText.B("Create", "Създай");
            AdminText.Tip(_newAcc, "Name of the new account (4-10 letters/digits).", "Име на новия акаунт (4-10 букви/цифри).");
            AdminText.Tip(_newAccPass, "Its password (4-20).", "Паролата му (4-20).");
            AdminText.Tip(_newCreate, "Creates the account at once - it can log in right away.", "Създава акаунта веднага - може да влиза веднага.");
            _newCreate.Click += (s, e) => DoCreateAccount();
            _accView.Controls.Add(_newCreate);

            // several characters can match one fragment, so show the choices
            _matches.BackColor = Field;
            _matches.ForeColor = Ink;
            _matches.BorderStyle = BorderStyle.FixedSingle;
            _matches.Font = new Font("Consolas", 8.5f);
            _matches.IntegralHeight = false;
            // Picking a line loads that account. DoSearch selects the only line when there is a
            // single match, which triggers this handler too.
            _matches.SelectedIndexChanged += (s, e) => OnPickMatch();
            _accView.Controls.Add(_matches);
            Style(_accHint, 8.5f, InkSoft);
            _accHint.AutoSize = false;
            _accView.Controls.Add(_accHint);

            // nav column (left)
            _nav.BackColor = Card;
            _accView.Controls.Add(_nav);
            NavBtn(_navOverview, AdminText.B("Overview", "Преглед"), () => ShowPage("overview"));
            NavBtn(_navChars, AdminText.B("Characters", "Герои"), () => ShowPage("chars"));
            NavBtn(_navAccess, AdminText.B("Access", "Достъп"), () => ShowPage("access"));
            NavBtn(_navLogs, AdminText.B("Logs", "Дневници"), () => ShowPage("logs"));
            AdminText.Tip(_navOverview, "Credits, ban, password and VIP of the loaded account.", "Кредити, бан, парола и VIP на заредения акаунт.");
            AdminText.Tip(_navChars, "Its characters - edit, ban, unban.", "Героите му - редакция, бан, отбан.");
            AdminText.Tip(_navAccess, "IPs, computers (HWID), other accounts on the same computer, login sessions.", "IP адреси, компютри (HWID), други акаунти на същия компютър, сесии.");
            AdminText.Tip(_navLogs, "What admins did to this account: credits, bans, password changes.", "Какво са правили админите с акаунта: кредити, банове, смени на парола.");

            // body area with the currently visible page
            _body.BackColor = Dark;
            _accView.Controls.Add(_body);

            // The four account pages and the character editor all live in _body with the same
            // bounds; ShowPage decides which one is visible.
            BuildOverview();
            BuildChars();
            BuildAccess();
            BuildLogs();
            BuildCharEditor();
            _body.Controls.Add(_pgOverview);
            _body.Controls.Add(_pgChars);
            _body.Controls.Add(_pgAccess);
            _body.Controls.Add(_pgLogs);
            _body.Controls.Add(_pgChar);
        }

        private void BuildOverview()
        {
            _pgOverview.BackColor = Dark;
            _pgOverview.AutoScroll = true;

            _ovHead.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            _ovHead.ForeColor = Ink;
            _ovHead.AutoSize = false;
            _pgOverview.Controls.Add(_ovHead);

            CardHead(_hCredits, AdminText.T("Credits (straight into CashShopData — online or offline)", "Кредити (директно в CashShopData — онлайн/офлайн)"));
            _pgOverview.Controls.Add(_hCredits);
            // Builds the five currency rows. Slot i pairs with CUR[i] and CURNAME[i].
            for (int i = 0; i < 5; i++)
            {
                _curName[i] = new Label();
                _curName[i].Text = CURNAME[i];
                Style(_curName[i], 9.5f, Ink);
                _curName[i].AutoSize = false;
                _pgOverview.Controls.Add(_curName[i]);

                _curVal[i] = new Label();
                _curVal[i].Text = "0";
                _curVal[i].Font = new Font("Consolas", 10f, FontStyle.Bold);
                _curVal[i].ForeColor = Gold;
                _curVal[i].AutoSize = false;
                _curVal[i].TextAlign = ContentAlignment.MiddleRight;
                _pgOverview.Controls.Add(_curVal[i]);

                _curAmt[i] = new TextBox();
                StyleBox(_curAmt[i]);
                _pgOverview.Controls.Add(_curAmt[i]);
                // A fresh copy for each pass: a lambda that captured i itself would see 5 after
                // the loop ends and index past the arrays.
                int idx = i;

                _curAdd[i] = new FlatButton();
                StyleBtn(_curAdd[i], Good, Color.FromArgb(106, 216, 136), Color.FromArgb(6, 26, 12));
                AdminText.Tip(_curAmt[i], "Type an amount, then ＋ adds it or － takes it away. An online player sees it after relog.", "Напиши сума, после ＋ добавя, － маха. Онлайн играч го вижда след релог.");
                _curAdd[i].Text = "＋";
                _curAdd[i].Click += (s, e) => DoCredit(idx, 1);
                _pgOverview.Controls.Add(_curAdd[i]);

                _curSub[i] = new FlatButton();
                StyleBtn(_curSub[i], Accent, Color.FromArgb(242, 85, 96), Ink);
                _curSub[i].Text = "－";
                _curSub[i].Click += (s, e) => DoCredit(idx, -1);
                _pgOverview.Controls.Add(_curSub[i]);
            }

            _lReason.Text = AdminText.T("Reason (optional):", "Причина (по избор):");
            Style(_lReason, 8.5f, InkSoft); _lReason.AutoSize = true;
            _pgOverview.Controls.Add(_lReason);
            StyleBox(_reason);
            _pgOverview.Controls.Add(_reason);
            AdminText.Tip(_reason, "Written into the credit log next to the change (who, when, why).", "Записва се в дневника до промяната (кой, кога, защо).");

            _credStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _credStatus.ForeColor = InkSoft;
            _credStatus.AutoSize = false;
            _pgOverview.Controls.Add(_credStatus);

            CardHead(_hAdmin, AdminText.T("Admin control", "Админ контрол"));
            _pgOverview.Controls.Add(_hAdmin);

            _banStatus.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _banStatus.ForeColor = InkSoft;
            _banStatus.AutoSize = false;
            _pgOverview.Controls.Add(_banStatus);
            StyleBtn(_banAcc, Accent, Color.FromArgb(242, 85, 96), Ink); _banAcc.Text = AdminText.B("Ban account", "Бан акаунт");
            AdminText.Tip(_banAcc, "Blocks the whole account (all its characters). It is logged.", "Блокира целия акаунт (всички герои). Записва се в дневника.");
            _banAcc.Click += (s, e) => DoBanAcc(true);
            _pgOverview.Controls.Add(_banAcc);
            StyleBtn(_unbanAcc, Good, Color.FromArgb(106, 216, 136), Color.FromArgb(6, 26, 12)); _unbanAcc.Text = AdminText.B("Unban account", "Отбан акаунт");
            _unbanAcc.Click += (s, e) => DoBanAcc(false);
            _pgOverview.Controls.Add(_unbanAcc);

            _lNewPass.Text = AdminText.T("New password (4–20):", "Нова парола (4–20):");
            Style(_lNewPass, 9f, InkSoft); _lNewPass.AutoSize = true;
            _pgOverview.Controls.Add(_lNewPass);
            StyleBox(_newPass);
            _newPass.MaxLength = 20;
            _pgOverview.Controls.Add(_newPass);
            StyleBtn(_setPass, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _setPass.Text = AdminText.B("Set password", "Смени парола");
            AdminText.Tip(_setPass, "Sets a new password and logs out the launcher/site sessions. The log keeps only who and when, never the password.", "Слага нова парола и изкарва сесиите в лаунчъра/сайта. Дневникът пази само кой и кога, не паролата.");
            _setPass.Click += (s, e) => DoSetPass();
            _pgOverview.Controls.Add(_setPass);

            // ---- Admin check: a one-time password for logging into the game;
            // the player's own password is left alone.
            _lAaName.Text = AdminText.T("Admin check - your name for the player:", "Админ проверка - името ти за играча:");
            Style(_lAaName, 9f, InkSoft); _lAaName.AutoSize = true;
            _pgOverview.Controls.Add(_lAaName);
            StyleBox(_aaName);
            _aaName.MaxLength = 32;
            _pgOverview.Controls.Add(_aaName);
            StyleBtn(_aaIssue, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _aaIssue.Text = AdminText.B("One-time password", "Еднократна парола");
            AdminText.Tip(_aaIssue, "Makes a ONE-TIME password for this account. Log into the GAME with the account name + this password. The player's own password is not changed. " +
                "While you are inside the player cannot log in; the moment you leave the game the password stops working and the player gets an e-mail: who checked the account, from when to when.",
                "Прави ЕДНОКРАТНА парола за този акаунт. Влизаш в ИГРАТА с името на акаунта + тази парола. Паролата на играча НЕ се сменя. " +
                "Докато си вътре, играчът не може да влезе; щом излезеш от играта, паролата спира да работи и играчът получава имейл: кой е проверил акаунта, от кога до кога.");
            _aaIssue.Click += (s, e) => DoAaIssue();
            _pgOverview.Controls.Add(_aaIssue);
            StyleBtn(_aaCancel, Accent, Color.FromArgb(242, 85, 96), Ink);
            _aaCancel.Text = AdminText.B("Cancel it", "Откажи я");
            AdminText.Tip(_aaCancel, "Cancels the one-time password you have not used yet.", "Отказва еднократната парола, която още не си ползвал.");
            _aaCancel.Click += (s, e) => DoAaCancel();
            // Stays disabled until ShowAa finds an unused one-time password (_aaOpenId != 0).
            _aaCancel.Enabled = false;
            _pgOverview.Controls.Add(_aaCancel);
            StyleBox(_aaPass);
            // Read-only so the issued password can be copied but not edited. It is hidden until
            // DoAaIssue receives one.
            _aaPass.ReadOnly = true;
            _aaPass.Font = new Font("Consolas", 11f, FontStyle.Bold);
            _aaPass.Visible = false;
            _pgOverview.Controls.Add(_aaPass);
            _aaInfo.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _aaInfo.ForeColor = InkSoft;
            _aaInfo.AutoSize = false;
            _pgOverview.Controls.Add(_aaInfo);

            _adminStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _adminStatus.ForeColor = InkSoft;
            _adminStatus.AutoSize = false;
            _pgOverview.Controls.Add(_adminStatus);

            _vipNow.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _vipNow.ForeColor = Gold;
            _vipNow.AutoSize = false;
            _pgOverview.Controls.Add(_vipNow);
            _lVip.Text = AdminText.T("VIP level (0-100):", "VIP ниво (0-100):");
            Style(_lVip, 9f, InkSoft); _lVip.AutoSize = true;
            _pgOverview.Controls.Add(_lVip);
            StyleBox(_vipLevel);
            // Three characters fit the highest accepted level, "100".
            _vipLevel.MaxLength = 3;
            _pgOverview.Controls.Add(_vipLevel);
            StyleBtn(_vipSet, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _vipSet.Text = AdminText.B("Set VIP", "Задай VIP");
            AdminText.Tip(_vipSet, "Sets the PERMANENT VIP level (1-100) by giving the points it needs. 0 = no VIP. Normally VIP grows only from real money.", "Задава ПОСТОЯННОТО VIP ниво (1-100), като дава нужните точки. 0 = без VIP. Нормално VIP расте само от истински пари.");
            _vipSet.Click += (s, e) => DoVipSet();
            _pgOverview.Controls.Add(_vipSet);
        }

        private void BuildChars()
        {
            _pgChars.BackColor = Dark;

            CardHead(_hChars, AdminText.T("Characters (double-click or Edit)", "Герои (двоен клик или Редактирай)"));
            _pgChars.Controls.Add(_hChars);
            // Column 0 holds the character name; DoBanChar, EditSelectedChar and FillChars'
            // selection keeping all read that column.
            _lvChars = MakeLv(new ColumnHeader[] {
                Col(AdminText.T("Name", "Герой"), 140), Col(AdminText.T("Online", "Онлайн"), 80), Col(AdminText.T("Lvl", "Ниво"), 54), Col("Reset", 54), Col("Master Reset", 90), Col("Master Level", 90), Col(AdminText.T("Class", "Клас"), 150), Col(AdminText.T("Map (x, y)", "Карта (x, y)"), 220), Col(AdminText.T("Ban", "Бан"), 50)});
            // Double-click and the Edit button go through the same path.
            _lvChars.DoubleClick += (s, e) => EditSelectedChar();
            _pgChars.Controls.Add(_lvChars);

            StyleBtn(_btnEditChar, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _btnEditChar.Text = AdminText.B("Edit", "Редактирай");
            _btnEditChar.Click += (s, e) => EditSelectedChar();
            _pgChars.Controls.Add(_btnEditChar);
            StyleBtn(_btnBanChar, Accent, Color.FromArgb(242, 85, 96), Ink); _btnBanChar.Text = AdminText.B("Ban", "Бан");
            _btnBanChar.Click += (s, e) => DoBanChar(true);
            _pgChars.Controls.Add(_btnBanChar);
            StyleBtn(_btnUnbanChar, Good, Color.FromArgb(106, 216, 136), Color.FromArgb(6, 26, 12)); _btnUnbanChar.Text = AdminText.B("Unban", "Отбан");
            _btnUnbanChar.Click += (s, e) => DoBanChar(false);
            _pgChars.Controls.Add(_btnUnbanChar);

            _charsHint.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _charsHint.ForeColor = InkSoft;
            _charsHint.AutoSize = false;
            _pgChars.Controls.Add(_charsHint);
        }

        private void BuildAccess()
        {
            _pgAccess.BackColor = Dark;
            _pgAccess.AutoScroll = true;

            CardHead(_hIps, AdminText.T("IP addresses", "IP адреси"));
            _pgAccess.Controls.Add(_hIps);
            _lvIps = MakeLv(new ColumnHeader[] {
                Col("IP", 130), Col(AdminText.T("Times", "Пъти"), 72), Col(AdminText.T("First", "Първо"), 150), Col(AdminText.T("Last", "Последно"), 150)});
            _pgAccess.Controls.Add(_lvIps);

            CardHead(_hHwids, AdminText.T("Computers (HWID)", "Машини (HWID)"));
            _pgAccess.Controls.Add(_hHwids);
            _lvHwids = MakeLv(new ColumnHeader[] {
                Col("HWID", 250), Col(AdminText.T("PC", "Компютър"), 130), Col(AdminText.T("Times", "Пъти"), 72), Col(AdminText.T("Last", "Последно"), 150), Col(AdminText.T("Src", "Изт."), 70)});
            _pgAccess.Controls.Add(_lvHwids);

            CardHead(_hAlts, AdminText.T("⚠ Other accounts on the same computer", "⚠ Други акаунти на същата машина"));
            // Starts red; FillAlts turns it blue when the account has no other accounts on the
            // same computer.
            _hAlts.BackColor = Accent;
            _pgAccess.Controls.Add(_hAlts);
            _lvAlts = MakeLv(new ColumnHeader[] {
                Col(AdminText.T("Account", "Акаунт"), 130), Col(AdminText.T("HWID (shared)", "HWID (обща машина)"), 250), Col(AdminText.T("Times", "Пъти"), 72), Col(AdminText.T("Last", "Последно"), 150)});
            _pgAccess.Controls.Add(_lvAlts);

            CardHead(_hSessions, AdminText.T("Sessions (login/logout)", "Сесии (вход/изход)"));
            _pgAccess.Controls.Add(_hSessions);
            _lvSessions = MakeLv(new ColumnHeader[] {
                Col(AdminText.T("Login", "Вход"), 145), Col(AdminText.T("Logout", "Изход"), 145), Col(AdminText.T("Min", "Мин"), 60), Col(AdminText.T("Client", "Клиент"), 92), Col("IP", 120), Col("HWID", 220), Col("PC", 110)});
            _pgAccess.Controls.Add(_lvSessions);
        }

        private void BuildLogs()
        {
            _pgLogs.BackColor = Dark;

            // The four log sub-tabs; ShowLog shows one list and highlights its tab.
            StyleTab(_logCred, true); _logCred.Text = AdminText.B("Credits", "Кредити"); _logCred.Click += (s, e) => ShowLog("cred");
            StyleTab(_logBan, false); _logBan.Text = AdminText.B("Ban/Unban", "Бан/Отбан"); _logBan.Click += (s, e) => ShowLog("ban");
            StyleTab(_logPass, false); _logPass.Text = AdminText.B("Passwords", "Пароли"); _logPass.Click += (s, e) => ShowLog("pass");
            StyleTab(_logChar, false); _logChar.Text = AdminText.B("Heroes", "Герои"); _logChar.Click += (s, e) => ShowLog("char");
            _pgLogs.Controls.Add(_logCred);
            _pgLogs.Controls.Add(_logBan);
            _pgLogs.Controls.Add(_logPass);
            _pgLogs.Controls.Add(_logChar);

            // All four logs get the same rectangle in LayoutLogs; ShowLog hides all but one.
            _lvCredLog = MakeLv(new ColumnHeader[] {
                Col(AdminText.T("When", "Кога"), 145), Col(AdminText.T("Cur.", "Валута"), 76), Col(AdminText.T("Change", "Промяна"), 100), Col(AdminText.T("Before", "Преди"), 92), Col(AdminText.T("After", "След"), 92), Col(AdminText.T("Reason", "Причина"), 160), Col(AdminText.T("Admin", "Админ"), 96)});
            _lvBan = MakeLv(new ColumnHeader[] {
                Col(AdminText.T("When", "Кога"), 145), Col(AdminText.T("Type", "Тип"), 70), Col(AdminText.T("Target", "Обект"), 130), Col(AdminText.T("Action", "Действие"), 104), Col(AdminText.T("Admin", "Админ"), 96)});
            _lvPassChg = MakeLv(new ColumnHeader[] {
                Col(AdminText.T("When", "Кога"), 150), Col(AdminText.T("Admin", "Админ"), 110), Col("IP", 150)});
            _lvCharEdit = MakeLv(new ColumnHeader[] {
                Col(AdminText.T("When", "Кога"), 145), Col(AdminText.T("Hero", "Герой"), 100), Col(AdminText.T("What changed", "Какво е сменено"), 420), Col(AdminText.T("Admin", "Админ"), 96), Col("IP", 120)});
            _pgLogs.Controls.Add(_lvCredLog);
            _pgLogs.Controls.Add(_lvBan);
            _pgLogs.Controls.Add(_lvPassChg);
            _pgLogs.Controls.Add(_lvCharEdit);
        }

        // the character editor: main fields, stats and master level of one
        // character; an online character gets the change when he logs out
        private void BuildCharEditor()
        {
            _pgChar.BackColor = Dark;
            _pgChar.AutoScroll = true;

            _ceTitle.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            _ceTitle.ForeColor = Ink;
            _ceTitle.AutoSize = false;
            _pgChar.Controls.Add(_ceTitle);
            StyleBtn(_ceBack, Line, Field, Ink); _ceBack.Text = AdminText.B("← Back", "← Назад");
            _ceBack.Click += (s, e) => ShowPage("chars");
            _pgChar.Controls.Add(_ceBack);

            CardHead(_ceCommonHead, AdminText.T("Main", "Основни"));
            _pgChar.Controls.Add(_ceCommonHead);
            CardHead(_ceStatsHead, AdminText.T("Stats", "Статистики"));
            _pgChar.Controls.Add(_ceStatsHead);
            CardHead(_ceMasterHead, "Master Level");
            _pgChar.Controls.Add(_ceMasterHead);

            // Label order 0-14 must match the Field2 calls in LayoutCharEditor, which pair
            // _ceLbl[i] with its text box.
            string[] labels = { AdminText.T("Class no.:", "Клас №:"), AdminText.T("Level:", "Ниво:"), "Resets:", "Grand Resets:",
                AdminText.T("Zen:", "Зен:"), AdminText.T("Level-Up pts:", "Точки за ниво:"), "PK Level:",
                AdminText.T("Strength:", "Сила:"), AdminText.T("Agility:", "Ловкост:"), AdminText.T("Vitality:", "Живот:"), AdminText.T("Energy:", "Енергия:"), AdminText.T("Cmd:", "Команда:"),
                "Master Level:", "Master Exp:", AdminText.T("Master pts:", "Мастър точки:") };
            for (int i = 0; i < labels.Length; i++)
            {
                _ceLbl[i] = new Label();
                Style(_ceLbl[i], 9f, InkSoft);
                _ceLbl[i].Text = labels[i];
                _ceLbl[i].AutoSize = false;
                _pgChar.Controls.Add(_ceLbl[i]);
            }
            // the class dropdown sits above the numeric class field; picking a
            // class writes its code into that read-only field
            _ceLbl[15] = new Label();
            Style(_ceLbl[15], 9f, InkSoft); _ceLbl[15].Text = AdminText.T("Class:", "Клас:"); _ceLbl[15].AutoSize = false;
            _pgChar.Controls.Add(_ceLbl[15]);
            _ceClassPick.DropDownStyle = ComboBoxStyle.DropDownList;
            _ceClassPick.FlatStyle = FlatStyle.Flat;
            _ceClassPick.BackColor = Field;
            _ceClassPick.ForeColor = Ink;
            _ceClassPick.Font = new Font("Segoe UI", 9.5f);
            _ceClassPick.MaxDropDownItems = 40;
            // Separator rows become items with Code -1 and a line of box-drawing characters as
            // their text.
            foreach (var c in ClassList) _ceClassPick.Items.Add(c == null ? new ClassItem { Code = -1, Text = "──────────────" } : new ClassItem { Code = (int)c[0], Text = (string)c[1] });
            _ceClassPick.SelectedIndexChanged += (s, e) => OnClassPicked();
            _pgChar.Controls.Add(_ceClassPick);
            // the plain numeric fields
            foreach (TextBox t in new TextBox[] { _ceClass, _ceLevel, _ceResets, _ceGres, _ceMoney, _ceLvlUp, _cePk,
                _ceStr, _ceAgi, _ceVit, _ceEne, _ceCmd, _ceMlvl, _ceMexp, _ceMpoint })
            {
                StyleBox(t);
                _pgChar.Controls.Add(t);
            }
            // The class number can change only through the dropdown, and OnClassPicked writes only
            // real class codes into it.
            _ceClass.ReadOnly = true;
            _ceClass.TabStop = false;
            StyleBtn(_ceSave, Good, Color.FromArgb(106, 216, 136), Color.FromArgb(6, 26, 12)); _ceSave.Text = AdminText.B("Save changes", "Запази промените");
            AdminText.Tip(_ceSave, "Writes the fields into the character. If he is online, it applies when he logs out (the server would overwrite it otherwise).", "Записва полетата в героя. Ако е онлайн, се прилага при изход (иначе сървърът би го презаписал).");
            _ceSave.Click += (s, e) => DoCharSave();
            _pgChar.Controls.Add(_ceSave);
            StyleBtn(_ceBan, Accent, Color.FromArgb(242, 85, 96), Ink); _ceBan.Text = AdminText.B("Ban character", "Бан герой");
            _ceBan.Click += (s, e) => DoBanCharName(true);
            _pgChar.Controls.Add(_ceBan);
            StyleBtn(_ceUnban, Line, Field, Ink); _ceUnban.Text = AdminText.B("Unban character", "Отбан герой");
            _ceUnban.Click += (s, e) => DoBanCharName(false);
            _pgChar.Controls.Add(_ceUnban);
            _ceStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _ceStatus.ForeColor = InkSoft;
            _ceStatus.AutoSize = false;
            _pgChar.Controls.Add(_ceStatus);
        }

        private void BuildIpView()
        {
            _ipView.BackColor = Dark;
            _ipView.AutoScroll = true;

            _lIp.Text = AdminText.T("IP address:", "IP адрес:");
            Style(_lIp, 9f, InkSoft); _lIp.AutoSize = true;
            _ipView.Controls.Add(_lIp);
            StyleBox(_ipq);
            _ipq.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoIp(); } };
            _ipView.Controls.Add(_ipq);
            StyleBtn(_ipSearch, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _ipSearch.Text = AdminText.B("Investigate", "Разследвай");
            AdminText.Tip(_ipq, "A full IP (or its start). Shows every account and computer seen from it.", "Пълно IP (или началото му). Показва всеки акаунт и компютър, влизал от него.");
            _ipSearch.Click += (s, e) => DoIp();
            _ipView.Controls.Add(_ipSearch);

            _verdict.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _verdict.ForeColor = Gold;
            _verdict.AutoSize = false;
            _ipView.Controls.Add(_verdict);

            CardHead(_hIpAcc, AdminText.T("Accounts from this IP", "Акаунти от това IP"));
            _ipView.Controls.Add(_hIpAcc);
            _lvIpAcc = MakeLv(new ColumnHeader[] {
                Col(AdminText.T("Account", "Акаунт"), 130), Col(AdminText.T("Sess.", "Сесии"), 76), Col(AdminText.T("PCs", "Машини"), 80), Col(AdminText.T("First", "Първо"), 150), Col(AdminText.T("Last", "Последно"), 150)});
            _ipView.Controls.Add(_lvIpAcc);

            CardHead(_hIpHw, AdminText.T("Computers from this IP (same HWID = same person)", "Машини от това IP (същ HWID = същият човек)"));
            _ipView.Controls.Add(_hIpHw);
            _lvIpHw = MakeLv(new ColumnHeader[] {
                Col("HWID", 250), Col(AdminText.T("PC", "Компютър"), 130), Col(AdminText.T("Acc.", "Акаунти"), 82), Col(AdminText.T("Sess.", "Сесии"), 76), Col(AdminText.T("Last", "Последно"), 150), Col(AdminText.T("Src", "Изт."), 80)});
            _ipView.Controls.Add(_lvIpHw);
        }

        // jumps straight to the streamers list
        public void ShowStreamers()
        {
            // Index 4 is the streamers view.
            ShowView(4);
        }

        /// <summary>
        /// v selects the view: 0 account, 1 by IP, 2 online, 3 tickets, 4 streamers, 5 permanent
        /// bans. Showing a view also reloads its list, and the online timer runs only while view 2
        /// is shown.
        /// </summary>
        private void ShowView(int v)
        {
            _accView.Visible = v == 0;
            _ipView.Visible = v == 1;
            _onView.Visible = v == 2;
            _tkView.Visible = v == 3;
            _stView.Visible = v == 4;
            _banView.Visible = v == 5;
            StyleTab(_tabAcc, v == 0);
            StyleTab(_tabIp, v == 1);
            StyleTab(_tabOn, v == 2);
            StyleTab(_tabTk, v == 3);
            StyleTab(_tabSt, v == 4);
            StyleTab(_tabBan, v == 5);
            if (v == 5) PbList();
            if (v == 4) StList();
            // Loads the list right away, so the 20 s timer does not leave it empty at first.
            if (v == 2) { DoOnline(); _onTimer.Start(); } else _onTimer.Stop();
            if (v == 3) TkList();
            DoLayout();
        }

        private void BuildOnlineView()
        {
            _onView.BackColor = Dark;

            _onCount.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _onCount.ForeColor = Good;
            _onCount.AutoSize = false;
            _onView.Controls.Add(_onCount);
            StyleBtn(_onRefresh, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _onRefresh.Text = AdminText.B("Refresh", "Обнови");
            _onRefresh.Click += (s, e) => DoOnline();
            _onView.Controls.Add(_onRefresh);

            _lvOnline = MakeLv(new ColumnHeader[] {
                Col(AdminText.T("Character", "Герой"), 170), Col(AdminText.T("Account", "Акаунт"), 120), Col(AdminText.T("Lvl", "Ниво"), 54), Col("Reset", 54), Col("Master Reset", 90), Col("Master Level", 90), Col(AdminText.T("Class", "Клас"), 150), Col(AdminText.T("Map (x, y)", "Карта (x, y)"), 220), Col(AdminText.T("Client", "Клиент"), 100), Col(AdminText.T("Mode", "Режим"), 80), Col("IP", 130), Col(AdminText.T("Since", "От"), 100)});
            // Owner-drawn so the character and client cells can carry an icon.
            _lvOnline.OwnerDraw = true;
            _lvOnline.DrawColumnHeader += (s, e) => e.DrawDefault = true;
            _lvOnline.DrawItem += (s, e) => { };
            _lvOnline.DrawSubItem += DrawOnlineCell;
            _lvOnline.Cursor = Cursors.Hand;
            // Any click on a row opens its account; OpenOnline reads the selection the click has
            // just made.
            _lvOnline.MouseClick += (s, e) => OpenOnline();
            AdminText.Tip(_lvOnline, "Click a row to open that account.", "Кликни на ред, за да отвориш акаунта.");
            _onView.Controls.Add(_lvOnline);
        }

        // The character cell gets the player's country flag in front of the
        // name, the client cell a PC / Android / iOS icon.
        private void DrawOnlineCell(object sender, DrawListViewSubItemEventArgs e)
        {
            // Only the character cell (column 0) and the client cell (column 8) get an icon; any
            // other cell, or a row index outside _onData, falls back to default drawing.
            int col  = e.ColumnIndex;
            int item = e.ItemIndex;
            if ((col != 0 && col != 8) || item < 0 || item >= _onData.Count) { e.DrawDefault = true; return; }
            InvOnline row   = _onData[item];
            bool selected   = e.Item.Selected;
            Rectangle b     = e.Bounds;
            // Paints the cell background first, in the selection colour when the row is selected,
            // because the default drawing is skipped for these cells.
            using (SolidBrush bg = new SolidBrush(selected ? SystemColors.Highlight : _lvOnline.BackColor))
                e.Graphics.FillRectangle(bg, b);
            int x = b.X + 4;
            // Column 0 draws the row's country flag and column 8 the platform icon; a null image
            // just leaves the text where the icon would start.
            Image img = col == 0 ? CountryFlags.Get(row.Country) : HeroPanel.DevIcon(row.Plat);
            if (img != null)
            {
                InterpolationMode prev = e.Graphics.InterpolationMode;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Centres the icon vertically. For a 17 px high cell the flag goes at b.Y + (17 -
                // 12) / 2 = b.Y + 2, and the text then starts 20 px after the first 4 px margin.
                if (col == 0) e.Graphics.DrawImage(img, new Rectangle(x, b.Y + (b.Height - 12) / 2, 16, 12));
                else          e.Graphics.DrawImage(img, new Rectangle(x, b.Y + (b.Height - 14) / 2, 14, 14));
                // Restores the interpolation mode so that later drawing on the shared Graphics is
                // not affected.
                e.Graphics.InterpolationMode = prev;
                x += col == 0 ? 20 : 18;
            }
            // The text fills the rest of the cell, is cut with "…" when too long, and keeps the
            // row's own colour unless the row is selected.
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, _lvOnline.Font,
                new Rectangle(x, b.Y, b.Right - x, b.Height),
                selected ? SystemColors.HighlightText : (e.Item.ForeColor.IsEmpty ? _lvOnline.ForeColor : e.Item.ForeColor),
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Fetches all online players, rebuilds the list and writes a summary line; a failure shows
        /// only the error in red and keeps the old rows.
        /// </summary>
        private void DoOnline()
        {
            if (_api == null) return;
            _api.InvOnlineAsync().ContinueWith(t =>
            {
                try
                {
                    // BeginInvoke throws when the control handle no longer exists, for example
                    // after the panel is disposed; the empty catch then drops the result.
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _onCount.ForeColor = Accent; _onCount.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        _onData = t.Result;
                        _onCount.ForeColor = Good;
                        // Counts by platform code (1 PC, 2 Android, 3 iOS, as in PlatName) and
                        // then counts the rows marked Offline. Example: 12 rows with Plat 1,1,2,3
                        // and the rest 0 show "PC 2 · Android 1 · iOS 1".
                        _onCount.Text = AdminText.T("Online now: ", "Онлайн сега: ") + _onData.Count + "   (PC " + _onData.FindAll(x => x.Plat == 1).Count
                            + " · Android " + _onData.FindAll(x => x.Plat == 2).Count
                            + " · iOS " + _onData.FindAll(x => x.Plat == 3).Count + ")"
                            + "   " + AdminText.T("Offline: ", "Офлайн: ") + _onData.FindAll(x => x.Offline).Count;
                        _lvOnline.BeginUpdate();
                        _lvOnline.Items.Clear();
                        foreach (InvOnline o in _onData)
                            _lvOnline.Items.Add(Row(
                                o.Char == "" ? "-" : o.Char, o.Account, N(o.Level), N(o.Reset), N(o.MReset), N(o.MLevel),
                                o.Class + " - " + ClassName(o.Class),
                                o.Map + " - " + (o.MapName == "" ? "?" : o.MapName) + "  (" + o.X + ", " + o.Y + ")",
                                PlatName(o.Plat), o.Offline ? AdminText.T("Offline", "Офлайн") : AdminText.T("Online", "Онлайн"), o.Ip, o.Since));
                        _lvOnline.EndUpdate();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Opens the clicked player's account directly by name: it switches to the Account view,
        /// shows the name in the search box and loads it without running a search.
        /// </summary>
        private void OpenOnline()
        {
            if (_lvOnline.SelectedIndices.Count == 0) return;
            int idx = _lvOnline.SelectedIndices[0];
            if (idx < 0 || idx >= _onData.Count) return;
            string acc = _onData[idx].Account;
            ShowView(0);
            _q.Text = acc;
            LoadAccount(acc);
        }

        /// <summary>
        /// Looks a class code up in ClassList and drops the "  (S16)" marker. An unknown code
        /// returns the number itself, so code 200 shows as "200 - 200" in the lists.
        /// </summary>
        private static string ClassName(int code)
        {
            foreach (var c in ClassList)
                if (c != null && (int)c[0] == code) return ((string)c[1]).Replace("  (S16)", "");
            return code.ToString();
        }

        /// <summary>
        /// Shows one account page. The key "char" is the character editor, which has no nav button,
        /// so all four nav buttons appear inactive while it is open.
        /// </summary>
        private void ShowPage(string key)
        {
            _page = key;
            _pgOverview.Visible = key == "overview";
            _pgChars.Visible = key == "chars";
            _pgAccess.Visible = key == "access";
            _pgLogs.Visible = key == "logs";
            _pgChar.Visible = key == "char";
            StyleNav(_navOverview, key == "overview");
            StyleNav(_navChars, key == "chars");
            StyleNav(_navAccess, key == "access");
            StyleNav(_navLogs, key == "logs");
            DoLayout();
        }

        private void ShowLog(string which)
        {
            _logShown = which;
            _lvCredLog.Visible = which == "cred";
            _lvBan.Visible = which == "ban";
            _lvPassChg.Visible = which == "pass";
            _lvCharEdit.Visible = which == "char";
            StyleTab(_logCred, which == "cred");
            StyleTab(_logBan, which == "ban");
            StyleTab(_logPass, which == "pass");
            StyleTab(_logChar, which == "char");
            DoLayout();
        }

        // account-specific pages stay hidden until an account is loaded
        private void EnableAccountPages(bool on)
        {
            _nav.Visible = on;
            _body.Visible = on;
        }

        // creates a new account, then searches for it
        private void DoCreateAccount()
        {
            if (_api == null) return;
            string acc = _newAcc.Text.Trim();
            string pass = _newAccPass.Text;
            if (acc == "" || pass == "") { _accHint.Text = AdminText.T("New account: type a name (4-10) and a password (4-20).", "Нов акаунт: напиши име (4-10) и парола (4-20)."); return; }
            _accHint.Text = "Създавам " + acc + "...";
            _api.InvCreateAccountAsync(acc, pass).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _accHint.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        _accHint.Text = "Акаунт " + acc + " е създаден - влиза се веднага.";
                        _newAccPass.Text = "";
                        _q.Text = acc;
                        DoSearch();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Runs the search and fills the match list. A null result counts as no matches, and a
        /// single match is selected at once, which loads it through OnPickMatch.
        /// </summary>
        private void DoSearch()
        {
            if (_api == null) return;
            string q = _q.Text.Trim();
            if (q == "") { _accHint.Text = AdminText.T("Type something to search.", "Напиши нещо за търсене."); return; }
            _accHint.Text = AdminText.T("Searching...", "Търся...");
            _api.InvSearchAsync(q).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _accHint.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        _matchData = t.Result ?? new List<InvMatch>();
                        _matches.Items.Clear();
                        foreach (InvMatch m in _matchData)
                        {
                            string chars = m.Chars != null && m.Chars.Count > 0 ? string.Join(", ", m.Chars.ToArray()) : "(без герой)";
                            // Pads the account name to 11 characters and the online tag to 7 in
                            // the Consolas list, so the character names line up. Example: "abc"
                            // online with one character prints "abc         ОНЛАЙН  Hero  [By]",
                            // where By is what the query matched.
                            _matches.Items.Add(string.Format("{0,-11} {1,-7} {2}  [{3}]",
                                m.Account, m.Online ? "ОНЛАЙН" : "", chars, m.By));
                        }
                        _accHint.Text = _matchData.Count == 0 ? "Нищо не съвпадна." : _matchData.Count + " резултат(а). Кликни за досие.";
                        if (_matchData.Count == 1) _matches.SelectedIndex = 0;
                        DoLayout();
                    }));
                }
                catch { }
            });
        }

        private void OnPickMatch()
        {
            int i = _matches.SelectedIndex;
            // Guards against the -1 the list box reports when its items are cleared.
            if (i < 0 || i >= _matchData.Count) return;
            LoadAccount(_matchData[i].Account);
        }

        /// <summary>
        /// Fetches the whole account and shows it through ApplyAccount. Ban, unban, password
        /// change, character save and character ban all end with this call so that every page and
        /// log shows the new state.
        /// </summary>
        private void LoadAccount(string acc)
        {
            if (_api == null || acc == "") return;
            _accHint.Text = "Зареждам " + acc + "...";
            _api.InvAccountAsync(acc).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _accHint.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        ApplyAccount(t.Result);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Spreads one account's data over all the account pages. A null result leaves the previous
        /// account on screen and only changes the hint.
        /// </summary>
        private void ApplyAccount(InvAccount a)
        {
            if (a == null) { _accHint.Text = AdminText.T("No data.", "Няма данни."); return; }
            bool same = a.Account == _acc;
            _accData = a;
            _acc = a.Account;
            // prefill the admin name once; a name the admin typed stays
            if (_aaName.Text.Trim() == "" && _api != null) _aaName.Text = "PelvaFen";
            // Hides any one-time password issued for the previous account before AaRefresh
            // asynchronously shows the new account's state.
            _aaPass.Visible = false;
            _aaPass.Text = "";
            AaRefresh(a.Account);
            EnableAccountPages(true);
            _accHint.Text = a.Account + " заредено.";

            string st = (a.Online ? "● ОНЛАЙН (" + a.OnlineIp + ")" : "○ офлайн")
                        + (a.AccBanned ? "   ⛔ БАННАТ" : "");
            _ovHead.Text = a.Account + "   " + st;
            // The colour goes by priority: banned is red even when online, then online is green,
            // otherwise white.
            _ovHead.ForeColor = a.AccBanned ? Accent : (a.Online ? Good : Ink);

            int[] vals = { a.Credits.WC, a.Credits.WP, a.Credits.WG, a.Credits.RD, a.Credits.AT };
            for (int i = 0; i < 5; i++) _curVal[i].Text = N(vals[i]);

            // PbShowAccount rewrites this text just below, adding the e-mail and any permanent
            // bans; the two button states set here stay as they are.
            _banStatus.Text = a.AccBanned ? "Акаунтът е БАННАТ (bloc_code=1)." : "Акаунтът НЕ е баннат.";
            _banStatus.ForeColor = a.AccBanned ? Accent : Good;
            _banAcc.Enabled = !a.AccBanned;
            _unbanAcc.Enabled = a.AccBanned;

            PbShowAccount(a);
            ShowVip(a);
            FillChars(a.Chars);
            FillIps(a.Ips);
            FillHwids(a.Hwids);
            FillSessions(a.Sessions);
            FillAlts(a.Alts);
            FillCredLog(a.CreditLog);
            FillBan(a.BanLog);
            FillPassChg(a.PassChanges);
            FillCharEdit(a.CharEdits);

            if (!same)
            {
                _credStatus.Text = "";
                _adminStatus.Text = "";
                _charsHint.Text = "";
            }
            // A character editor left open would belong to the previous account, so a new account
            // always returns to the overview. ShowPage already runs DoLayout, which is why the
            // else branch exists.
            if (_page == "char" && !same) { ShowPage("overview"); }
            else DoLayout();
        }

        /// <summary>
        /// Adds or removes an amount of one currency: idx picks the CUR/CURNAME slot and sign is +1
        /// or -1. Only whole amounts above zero are accepted, so the direction always comes from
        /// the button.
        /// </summary>
        private void DoCredit(int idx, int sign)
        {
            if (_api == null) return;
            if (_acc == "") { _credStatus.Text = AdminText.T("Load an account first.", "Първо зареди акаунт."); _credStatus.ForeColor = Accent; return; }
            long amt;
            if (!long.TryParse(_curAmt[idx].Text.Trim(), out amt) || amt <= 0) { _credStatus.Text = "Число в реда на " + CURNAME[idx] + ".";
                _credStatus.ForeColor = Accent; return; }
            // The cap keeps the int cast in range. For example, "3000000000" becomes
            // 2,000,000,000, and with the − button the delta is -2,000,000,000.
            if (amt > 2000000000) amt = 2000000000;
            int delta = sign * (int)amt;
            _credStatus.Text = (sign > 0 ? "Добавям " : "Махам ") + N((int)amt) + " " + CURNAME[idx] + "...";
            _credStatus.ForeColor = InkSoft;
            string acc = _acc;
            _api.InvCreditAsync(acc, CUR[idx], delta, _reason.Text.Trim()).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _credStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); _credStatus.ForeColor = Accent; return; }
                        if (acc != _acc) return;
                        InvCreditResult r = t.Result;
                        // The reply carries all five balances, so every row is refreshed, not just
                        // the one that changed.
                        int[] vals = { r.Credits.WC, r.Credits.WP, r.Credits.WG, r.Credits.RD, r.Credits.AT };
                        for (int i = 0; i < 5; i++) _curVal[i].Text = N(vals[i]);
                        _curAmt[idx].Text = "";
                        _credStatus.Text = CURNAME[idx] + ": " + N(r.Before) + " → " + N(r.After) + (r.Online ? "  (онлайн — опреснява при релог)" : "  (готово)");
                        _credStatus.ForeColor = r.Online ? Gold : Good;
                        // Re-reads the account so the new credit-log row appears without reloading
                        // the pages.
                        RefreshLogs();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Shows "none" only when both level and points are zero. When VipNext is above 0 it adds
        /// how many points the next level needs; otherwise the level is the top one.
        /// </summary>
        private void ShowVip(InvAccount a)
        {
            if (a.VipLevel <= 0 && a.VipPoints <= 0)
                _vipNow.Text = "VIP: няма (0 точки)";
            else
                _vipNow.Text = "VIP " + a.VipLevel + " - " + N(a.VipPoints) + " точки" + (a.VipNext > 0 ? "  (още " + N(a.VipMissing) + " до VIP " + a.VipNext + ")" : "  (най-високото)");
            _vipLevel.Text = a.VipLevel.ToString();
        }

        private void DoVipSet()
        {
            if (_api == null || _acc == "") { _adminStatus.Text = AdminText.T("Load an account first.", "Първо зареди акаунт."); _adminStatus.ForeColor = Accent; return; }
            int lvl;
            // The 0-100 range is checked here before any request is sent; 0 removes VIP.
            if (!int.TryParse(_vipLevel.Text.Trim(), out lvl) || lvl < 0 || lvl > 100) { _adminStatus.Text = AdminText.T("VIP level: a number 0-100.", "VIP ниво: число 0-100."); _adminStatus.ForeColor = Accent; return; }
            _adminStatus.Text = "Задавам VIP " + lvl + " на " + _acc + "...";
            _adminStatus.ForeColor = InkSoft;
            string acc = _acc;
            _api.InvVipSetAsync(acc, lvl).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _adminStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); _adminStatus.ForeColor = Accent; return; }
                        // The result is an account record, so the VIP line is redrawn from the
                        // server's values rather than from the typed level.
                        ShowVip(t.Result);
                        _adminStatus.Text = acc + " е VIP " + t.Result.VipLevel + " (играта го вижда до 1 минута).";
                        _adminStatus.ForeColor = Good;
                    }));
                }
                catch { }
            });
        }

        private void DoBanAcc(bool ban)
        {
            if (_api == null || _acc == "") { _adminStatus.Text = AdminText.T("Load an account first.", "Първо зареди акаунт."); _adminStatus.ForeColor = Accent; return; }
            _adminStatus.Text = (ban ? "Банвам " : "Отбанвам ") + _acc + "...";
            _adminStatus.ForeColor = InkSoft;
            string acc = _acc;
            _api.InvBanAccountAsync(acc, ban).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _adminStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); _adminStatus.ForeColor = Accent; return; }
                        // Reloads the whole account, so the ban label, both buttons and the ban
                        // log all show the new state.
                        LoadAccount(acc);
                    }));
                }
                catch { }
            });
        }

        // ---- Admin check (one-time password for logging into the game) ----
        private static string AaStatus(InvAaRow r)
        {
            // Status codes of an admin check: 0 issued and unused, 1 admin inside, 2 finished
            // (Mail 1 = e-mail sent, 2 = account has no e-mail), 3 cancelled; any other value
            // reads as dropped after 24 h unused.
            switch (r.Status)
            {
                case 0: return AdminText.T("issued " + r.Created + ", not used yet", "издадена " + r.Created + ", още не е ползвана");
                case 1: return AdminText.T("ADMIN INSIDE since " + r.Login + " (" + r.Name + ") - the player cannot log in", "АДМИН ВЪТРЕ от " + r.Login + " (" + r.Name + ") - играчът не може да влезе");
                case 2: return AdminText.T("checked " + r.Login + " - " + r.Logout + " by " + r.Name, "проверен " + r.Login + " - " + r.Logout + " от " + r.Name) + (r.Mail == 1 ? AdminText.T(", e-mail sent", ", имейлът е пратен") : (r.Mail == 2 ? AdminText.T(", no e-mail on the account", ", акаунтът няма имейл") : ""));
                case 3: return AdminText.T("cancelled", "отказана");
                default: return AdminText.T("not used within 24 h - dropped", "неползвана 24 ч - отпадна");
            }
        }

        /// <summary>
        /// Shows the admin-check state from a list whose first entry is the newest. A password is
        /// passed only right after DoAaIssue; every other call passes null, which hides the
        /// password box and shows the last check's status instead.
        /// </summary>
        private void ShowAa(InvAdminAccess r, string password)
        {
            // the newest check (r.List is newest first)
            InvAaRow last = r != null && r.List.Count > 0 ? r.List[0] : null;
            // Only an unused newest password can be cancelled, so its Id is kept and the Cancel
            // button follows it.
            _aaOpenId = last != null && last.Status == 0 ? last.Id : 0;
            _aaCancel.Enabled = _aaOpenId != 0;
            bool hasPass = !string.IsNullOrEmpty(password);
            _aaPass.Visible = hasPass;
            _aaPass.Text = hasPass ? password : "";
            if (hasPass)
            {
                _aaInfo.Text = AdminText.T("Log into the GAME: account " + _acc + " + this password (shown only now). It dies when you leave the game.", "Влез в ИГРАТА: акаунт " + _acc + " + тази парола (показва се само сега). Умира, щом излезеш от играта.")
                               + (r.Online ? AdminText.T("  The player is ONLINE - your first try kicks him, the second lets you in.", "  Играчът е ОНЛАЙН - първият ти опит го изкарва, вторият те пуска.") : "");
                _aaInfo.ForeColor = Gold;
            }
            else
            {
                _aaInfo.Text = last == null ? AdminText.T("No admin checks of this account.", "Няма админ проверки на този акаунт.") : AdminText.T("Last check: ", "Последна проверка: ") + AaStatus(last);
                _aaInfo.ForeColor = last != null && last.Status == 1 ? Accent : InkSoft;
            }
            // The info label moves right when the password box is visible, so the overview has to
            // be laid out again.
            LayoutOverviewSafe();
        }

        private void LayoutOverviewSafe()
        {
            // Any exception from the layout is swallowed so the callback that called it still
            // completes.
            try { LayoutOverview(); } catch { }
        }

        private void AaRefresh(string acc)
        {
            if (_api == null || acc == "") return;
            _api.InvAaListAsync(acc).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // Drops the reply when another account has been loaded since the request
                        // was sent.
                        if (t.IsFaulted || acc != _acc) return;
                        ShowAa(t.Result, null);
                    }));
                }
                catch { }
            });
        }

        private void DoAaIssue()
        {
            if (_api == null || _acc == "") { _adminStatus.Text = AdminText.T("Load an account first.", "Първо зареди акаунт."); _adminStatus.ForeColor = Accent; return; }
            string acc = _acc;
            string name = _aaName.Text.Trim();
            _aaInfo.Text = AdminText.T("Making the one-time password...", "Правя еднократната парола...");
            _aaInfo.ForeColor = InkSoft;
            _api.InvAaIssueAsync(acc, name, "").ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _aaInfo.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); _aaInfo.ForeColor = Accent; return; }
                        // The issue reply carries the check list and the password, and this is the
                        // only call that passes the password to ShowAa.
                        if (acc == _acc) ShowAa(t.Result, t.Result.Password);
                    }));
                }
                catch { }
            });
        }

        private void DoAaCancel()
        {
            // Cancels the password whose Id ShowAa stored; nothing is sent when there is none.
            if (_api == null || _aaOpenId == 0) return;
            string acc = _acc;
            _api.InvAaCancelAsync(_aaOpenId).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _aaInfo.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); _aaInfo.ForeColor = Accent; return; }
                        // A reply for an account no longer shown is not drawn.
                        if (acc == _acc) ShowAa(t.Result, null);
                    }));
                }
                catch { }
            });
        }

        private void DoSetPass()
        {
            if (_api == null || _acc == "") { _adminStatus.Text = AdminText.T("Load an account first.", "Първо зареди акаунт."); _adminStatus.ForeColor = Accent; return; }
            string p = _newPass.Text;
            // The 4–20 rule is checked here; MaxLength already stops more than 20 characters being
            // typed.
            if (p.Length < 4 || p.Length > 20) { _adminStatus.Text = AdminText.T("The password is 4–20 characters.", "Паролата е 4–20 знака."); _adminStatus.ForeColor = Accent; return; }
            _adminStatus.Text = AdminText.T("Changing the password...", "Сменям паролата...");
            _adminStatus.ForeColor = InkSoft;
            string acc = _acc;
            _api.InvSetPassAsync(acc, p).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _adminStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); _adminStatus.ForeColor = Accent; return; }
                        _adminStatus.Text = "Паролата на " + acc + " е сменена (лог: само кой/кога).";
                        _adminStatus.ForeColor = Good;
                        // The password box is cleared once the change is accepted, then the
                        // account is reloaded so the password log shows the change.
                        _newPass.Text = "";
                        LoadAccount(acc);
                    }));
                }
                catch { }
            });
        }

        private void DoBanChar(bool ban)
        {
            if (_lvChars.SelectedItems.Count == 0) { _charsHint.Text = AdminText.T("Pick a character.", "Избери герой."); _charsHint.ForeColor = Accent; return; }
            // The selected row's first column is the character name. Status messages go to the
            // hint under the list.
            BanCharByName(_lvChars.SelectedItems[0].Text, ban, m => _charsHint.Text = m);
        }

        private void DoBanCharName(bool ban)
        {
            if (_editChar == null) return;
            // The editor's variant bans the character that is open and reports in the editor's
            // status line.
            BanCharByName(_editChar.Name, ban, m => _ceStatus.Text = m);
        }

        /// <summary>
        /// Shared by the list and the editor: the caller passes where the status text goes. acc is
        /// copied before the call so the reload afterwards refreshes the account that was shown
        /// when the ban was sent.
        /// </summary>
        private void BanCharByName(string name, bool ban, Action<string> status)
        {
            if (_api == null || name == "") return;
            status((ban ? "Банвам " : "Отбанвам ") + name + "...");
            string acc = _acc;
            _api.InvBanCharAsync(name, ban).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { status(AdminText.T("Error: ", "Грешка: ") + Fault(t)); return; }
                        status("Герой " + name + (ban ? " е БАННАТ." : " е отбаннат."));
                        if (acc != "") LoadAccount(acc);
                    }));
                }
                catch { }
            });
        }

        // ---- character editor ----

        private void EditSelectedChar()
        {
            if (_lvChars.SelectedItems.Count == 0) { _charsHint.Text = AdminText.T("Pick a character.", "Избери герой."); _charsHint.ForeColor = Accent; return; }
            OpenCharEditor(_lvChars.SelectedItems[0].Text);
        }

        /// <summary>
        /// Always fetches the character fresh from the server rather than using the list row, then
        /// fills the editor and switches to it; a failure stays on the characters page.
        /// </summary>
        private void OpenCharEditor(string name)
        {
            if (_api == null || name == "") return;
            _charsHint.Text = "Зареждам " + name + "...";
            _charsHint.ForeColor = InkSoft;
            _api.InvCharInfoAsync(name).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _charsHint.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); _charsHint.ForeColor = Accent; return; }
                        _editChar = t.Result;
                        FillCharEditor(_editChar);
                        _charsHint.Text = "";
                        ShowPage("char");
                    }));
                }
                catch { }
            });
        }

        private void FillCharEditor(InvCharEdit c)
        {
            if (c == null) return;
            _ceTitle.Text = "Редактирай герой: " + c.Name + (c.Banned ? "   ⛔ БАННАТ" : "");
            _ceTitle.ForeColor = c.Banned ? Accent : Ink;
            // SelectClass runs first and writes the dropdown with its event suppressed; the
            // numeric class field is then set from the data.
            SelectClass(c.Class);
            _ceClass.Text = c.Class.ToString();
            _ceLevel.Text = c.Level.ToString();
            _ceResets.Text = c.Resets.ToString();
            _ceGres.Text = c.GResets.ToString();
            _ceMoney.Text = c.Money.ToString();
            _ceLvlUp.Text = c.LvlUp.ToString();
            _cePk.Text = c.Pk.ToString();
            _ceStr.Text = c.Str.ToString();
            _ceAgi.Text = c.Agi.ToString();
            _ceVit.Text = c.Vit.ToString();
            _ceEne.Text = c.Ene.ToString();
            _ceCmd.Text = c.Cmd.ToString();
            _ceMlvl.Text = c.MLvl.ToString();
            _ceMexp.Text = c.MExp.ToString();
            _ceMpoint.Text = c.MPoint.ToString();
            // the master level fields are greyed out when the character has
            // no master level row
            bool ml = c.HasMl;
            // Without a master level row the three master fields are disabled, but DoCharSave
            // still reads them.
            _ceMlvl.Enabled = _ceMexp.Enabled = _ceMpoint.Enabled = ml;
            _ceStatus.Text = ml ? "" : "Този герой няма master level ред — тези полета са неактивни.";
            _ceStatus.ForeColor = InkSoft;
            _ceBan.Enabled = !c.Banned;
            _ceUnban.Enabled = c.Banned;
        }

        /// <summary>
        /// Selects the dropdown item whose code matches, for example 33 selects "Muse Elf". Setting
        /// -1 first means a code with no item leaves nothing selected. The flag stops OnClassPicked
        /// from reacting to these changes.
        /// </summary>
        private void SelectClass(int code)
        {
            _ceClassFill = true;
            _ceClassPick.SelectedIndex = -1;
            for (int i = 0; i < _ceClassPick.Items.Count; i++)
                if (((ClassItem)_ceClassPick.Items[i]).Code == code) { _ceClassPick.SelectedIndex = i; break; }
            _ceClassFill = false;
        }

        private void OnClassPicked()
        {
            if (_ceClassFill) return;
            ClassItem item = _ceClassPick.SelectedItem as ClassItem;
            if (item == null) return;
            // A separator was picked: the selection goes back to the class already in the numeric
            // field (for example "16" goes back to Dark Knight), so the field never receives -1.
            if (item.Code < 0) { int cur; int.TryParse(_ceClass.Text, out cur); SelectClass(cur); return; }
            _ceClass.Text = item.Code.ToString();
        }

        /// <summary>
        /// Copies every field into the open character object and sends it. A box that is empty or
        /// not a whole number (a Level box holding "abc") stops the save, so no field is saved as 0.
        /// </summary>
        private void DoCharSave()
        {
            if (_api == null || _editChar == null) return;
            InvCharEdit c = _editChar;
            foreach (TextBox t in new[] { _ceClass, _ceLevel, _ceResets, _ceGres, _ceMoney, _ceLvlUp, _cePk, _ceStr, _ceAgi, _ceVit, _ceEne, _ceCmd, _ceMlvl, _ceMexp, _ceMpoint })
            { int v; if (!int.TryParse(t.Text.Trim(), out v)) { _ceStatus.Text = AdminText.T("Whole numbers only: ", "Само цели числа: ") + t.Text; _ceStatus.ForeColor = Accent; return; } }
            c.Class = PInt(_ceClass);
            c.Level = PInt(_ceLevel);
            c.Resets = PInt(_ceResets);
            c.GResets = PInt(_ceGres);
            c.Money = PInt(_ceMoney);
            c.LvlUp = PInt(_ceLvlUp);
            c.Pk = PInt(_cePk);
            c.Str = PInt(_ceStr);
            c.Agi = PInt(_ceAgi);
            c.Vit = PInt(_ceVit);
            c.Ene = PInt(_ceEne);
            c.Cmd = PInt(_ceCmd);
            c.MLvl = PInt(_ceMlvl);
            c.MExp = PInt(_ceMexp);
            c.MPoint = PInt(_ceMpoint);
            _ceStatus.Text = AdminText.T("Saving...", "Записвам...");
            _ceStatus.ForeColor = InkSoft;
            string acc = _acc;
            _api.InvCharSaveAsync(c).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _ceStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); _ceStatus.ForeColor = Accent; return; }
                        _ceStatus.Text = AdminText.T("Saved. (if online, applied at logout)", "Записано. (ако е онлайн, се прилага при изход)");
                        _ceStatus.ForeColor = Good;
                        // Reloads the account so the characters list and the character-edit log
                        // show the saved values.
                        if (acc != "") LoadAccount(acc);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Searches one IP or IP start and fills the accounts and computers lists with the server's
        /// verdict above them.
        /// </summary>
        private void DoIp()
        {
            if (_api == null) return;
            string ip = _ipq.Text.Trim();
            if (ip == "") { _verdict.Text = AdminText.T("Type an IP address.", "Напиши IP адрес."); return; }
            _verdict.Text = "Разследвам " + ip + "...";
            _api.InvIpAsync(ip).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _verdict.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        InvIpReport r = t.Result;
                        _verdict.Text = r.Verdict;
                        _lvIpAcc.BeginUpdate();
                        _lvIpAcc.Items.Clear();
                        foreach (InvIpAccount a in r.Accounts)
                            _lvIpAcc.Items.Add(Row(a.Account, N(a.Sessions), N(a.Hwids), a.First, a.Last));
                        _lvIpAcc.EndUpdate();
                        _lvIpHw.BeginUpdate();
                        _lvIpHw.Items.Clear();
                        foreach (InvIpHwid h in r.Hwids)
                            _lvIpHw.Items.Add(Row(h.Hwid, h.Pc, N(h.Accounts), N(h.Sessions), h.Last, h.Src));
                        _lvIpHw.EndUpdate();
                        DoLayout();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Re-reads the whole account but redraws only the four log lists; the other pages keep
        /// what they show.
        /// </summary>
        private void RefreshLogs()
        {
            if (_api == null || _acc == "") return;
            string acc = _acc;
            _api.InvAccountAsync(acc).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted || t.Result == null || acc != _acc) return;
                        _accData = t.Result;
                        FillCredLog(t.Result.CreditLog);
                        FillBan(t.Result.BanLog);
                        FillPassChg(t.Result.PassChanges);
                        FillCharEdit(t.Result.CharEdits);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Empties the values and lists of every account page, leaving the controls in place. The
        /// null checks cover list views that do not exist yet.
        /// </summary>
        private void ClearAll()
        {
            for (int i = 0; i < 5; i++)
            {
                if (_curVal[i] != null) _curVal[i].Text = "0";
                if (_curAmt[i] != null) _curAmt[i].Text = "";
            }
            foreach (ListView lv in new ListView[] { _lvChars, _lvIps, _lvHwids, _lvAlts, _lvSessions, _lvCredLog, _lvBan, _lvPassChg, _lvCharEdit })
                if (lv != null) lv.Items.Clear();
            _ovHead.Text = "";
            _banStatus.Text = "";
            _adminStatus.Text = "";
            _credStatus.Text = "";
            _charsHint.Text = "";
        }

        /// <summary>
        /// Rebuilds the characters list, coloured red when banned and green when online; ban wins
        /// over online.
        /// </summary>
        private void FillChars(List<InvChar> list)
        {
            // keep the selected character selected across refreshes
            string keep = _lvChars.SelectedItems.Count > 0 ? _lvChars.SelectedItems[0].Text : null;
            _lvChars.BeginUpdate();
            _lvChars.Items.Clear();
            foreach (InvChar c in list)
            {
                ListViewItem it = Row(c.Name, c.Online ? AdminText.T("● online", "● онлайн") : AdminText.T("offline", "офлайн"),
                    N(c.Level), N(c.Reset), N(c.MReset), N(c.MLevel),
                    c.Class + " - " + ClassName(c.Class),
                    c.Map + " - " + (c.MapName == "" ? "?" : c.MapName) + "  (" + c.X + ", " + c.Y + ")",
                    c.Banned ? "БАН" : "");
                if (c.Banned) it.ForeColor = Accent;
                else if (c.Online) it.ForeColor = Good;
                _lvChars.Items.Add(it);
                if (keep != null && c.Name == keep) it.Selected = true;
            }
            _lvChars.EndUpdate();
        }

        // silent refresh - re-reads the loaded account while the panel is on
        // screen so the online state and the characters stay current; it
        // never moves the view
        private void RefreshLive()
        {
            if (_api == null || string.IsNullOrEmpty(_acc) || !Visible) return;
            string acc = _acc;
            _api.InvAccountAsync(acc).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // Drops the reply when the admin has loaded another account while it was
                        // running.
                        if (t.IsFaulted || t.Result == null || _acc != acc) return;
                        InvAccount a = t.Result;
                        string st = (a.Online ? "● ОНЛАЙН (" + a.OnlineIp + ")" : "○ офлайн")
                                    + (a.AccBanned ? "   ⛔ БАННАТ" : "");
                        _ovHead.Text = a.Account + "   " + st;
                        _ovHead.ForeColor = a.AccBanned ? Accent : (a.Online ? Good : Ink);
                        FillChars(a.Chars);
                    }));
                }
                catch { }
            });
        }

        private void FillIps(List<InvIpUse> list)
        {
            _lvIps.BeginUpdate();
            _lvIps.Items.Clear();
            foreach (InvIpUse u in list)
                _lvIps.Items.Add(Row(u.Ip, N(u.Count), u.First, u.Last));
            _lvIps.EndUpdate();
        }

        private void FillHwids(List<InvHwid> list)
        {
            _lvHwids.BeginUpdate();
            _lvHwids.Items.Clear();
            foreach (InvHwid h in list)
                _lvHwids.Items.Add(Row(h.Hwid, h.Pc, N(h.Count), h.Last, h.Src));
            _lvHwids.EndUpdate();
        }

        private void FillSessions(List<InvSession> list)
        {
            _lvSessions.BeginUpdate();
            _lvSessions.Items.Clear();
            foreach (InvSession s in list)
                _lvSessions.Items.Add(Row(s.In, s.Out == "" ? "(още онлайн)" : s.Out, s.Min < 0 ? "-" : N(s.Min), PlatName(s.Plat), s.Ip, s.Hwid, s.Pc));
            _lvSessions.EndUpdate();
        }

        /// <summary>
        /// Platform codes: 1 PC, 2 Android, 3 iOS; any other value prints "-".
        /// </summary>
        private static string PlatName(int p)
        {
            switch (p)
            {
                case 3: return "iOS";
                case 2: return "Android";
                case 1: return "PC";
                default: return "-";
            }
        }

        /// <summary>
        /// Fills the list of other accounts seen on the same computer and shows their count in the
        /// header: red when there are any, blue when there are none.
        /// </summary>
        private void FillAlts(List<InvAlt> list)
        {
            _lvAlts.BeginUpdate();
            _lvAlts.Items.Clear();
            foreach (InvAlt a in list)
            {
                ListViewItem it = Row(a.Account, a.Hwid, N(a.Count), a.Last);
                it.ForeColor = Accent;
                _lvAlts.Items.Add(it);
            }
            _lvAlts.EndUpdate();
            _hAlts.Text = list.Count > 0 ? "⚠ Други акаунти на същата машина  (" + list.Count + ")" : "Други акаунти на същата машина  (няма)";
            _hAlts.BackColor = list.Count > 0 ? Accent : Head;
        }

        private void FillCredLog(List<InvCredLog> list)
        {
            _lvCredLog.BeginUpdate();
            _lvCredLog.Items.Clear();
            foreach (InvCredLog l in list)
            {
                // A positive change gets a "+" in front; a negative one already prints its own "-"
                // through N. Example: 500 shows "+500" and -1200 shows "-1,200".
                ListViewItem it = Row(l.At, l.Cur, (l.Delta > 0 ? "+" : "") + N(l.Delta), N(l.Before), N(l.After), l.Reason, l.Admin);
                // A zero change counts as green, like an addition.
                it.ForeColor = l.Delta >= 0 ? Good : Accent;
                _lvCredLog.Items.Add(it);
            }
            _lvCredLog.EndUpdate();
        }

        private void FillBan(List<InvBanEntry> list)
        {
            _lvBan.BeginUpdate();
            _lvBan.Items.Clear();
            foreach (InvBanEntry b in list)
            {
                // Only Kind "acc" reads as account and only Action "ban" as a ban; any other value
                // reads as character or unban.
                ListViewItem it = Row(b.At, b.Kind == "acc" ? "акаунт" : "герой", b.Target, b.Action == "ban" ? "БАН" : "отбан", b.Admin);
                it.ForeColor = b.Action == "ban" ? Accent : Good;
                _lvBan.Items.Add(it);
            }
            _lvBan.EndUpdate();
        }

        private void FillPassChg(List<InvPassChange> list)
        {
            _lvPassChg.BeginUpdate();
            _lvPassChg.Items.Clear();
            foreach (InvPassChange p in list)
                _lvPassChg.Items.Add(Row(p.At, p.Admin, p.Ip));
            _lvPassChg.EndUpdate();
        }

        // each row lists only the fields whose value changed
        private void FillCharEdit(List<InvCharEditLog> list)
        {
            _lvCharEdit.BeginUpdate();
            _lvCharEdit.Items.Clear();
            foreach (InvCharEditLog l in list)
            {
                string[] before = (l.Before ?? "").Split(',');
                string[] after = (l.After ?? "").Split(',');
                List<string> changes = new List<string>();
                // Stops at whichever is shorter, the field names or the After values. A Before
                // string with fewer values prints "?" as the old value.
                for (int i = 0; i < CharEditFields.Length && i < after.Length; i++)
                {
                    string old = i < before.Length ? before[i] : "?";
                    if (old != after[i]) changes.Add(CharEditFields[i] + " " + old + " -> " + after[i]);
                }
                _lvCharEdit.Items.Add(Row(l.At, l.Name, changes.Count == 0 ? AdminText.T("(no change)", "(без промяна)") : string.Join(",  ", changes.ToArray()), l.Admin, l.Ip));
            }
            _lvCharEdit.EndUpdate();
        }

        // ---- tickets ----
        private void TkTabText()
        {
            // Adds the count to the tab text and turns it gold when above zero; Invalidate
            // repaints the button with its new colour.
            _tabTk.Text = AdminText.B("Tickets", "Тикети") + (_tkUnread > 0 ? "  (" + _tkUnread + ")" : "");
            _tabTk.ForeColor = _tkUnread > 0 ? GoldHot : Ink;
            _tabTk.Invalidate();
        }

        private void BuildTicketsView()
        {
            _tkView.BackColor = Dark;
            _tkShow.DropDownStyle = ComboBoxStyle.DropDownList;
            _tkShow.BackColor = Field;
            _tkShow.ForeColor = Ink;
            _tkShow.Font = new Font("Segoe UI", 9.5f);
            // The item order is what TkList maps to its filter: 0 waiting, 1 answered, 2 closed, 3
            // all.
            _tkShow.Items.AddRange(new object[] {
                AdminText.T("Waiting for an answer", "Чакат отговор"), AdminText.T("Answered", "Отговорени"), AdminText.T("Closed", "Затворени"), AdminText.T("All", "Всички") });
            _tkShow.SelectedIndex = 0;
            _tkShow.SelectedIndexChanged += (s, e) => TkList();
            _tkView.Controls.Add(_tkShow);
            StyleBtn(_tkRefresh, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _tkRefresh.Text = AdminText.B("Refresh", "Обнови");
            _tkRefresh.Click += (s, e) => TkList();
            _tkView.Controls.Add(_tkRefresh);
            Style(_tkInfo, 9f, InkSoft); _tkInfo.AutoSize = false;
            _tkView.Controls.Add(_tkInfo);
            _lvTk = MakeLv(new ColumnHeader[] {
                Col("#", 50), Col(AdminText.T("Subject", "Тема"), 150), Col(AdminText.T("Account", "Акаунт"), 95), Col(AdminText.T("State", "Състояние"), 90), Col(AdminText.T("Updated", "Обновен"), 110) });
            _lvTk.Cursor = Cursors.Hand;
            _lvTk.MouseClick += (s, e) => TkOpenSelected();
            AdminText.Tip(_lvTk, "● = a player message nobody has read yet. Click a ticket to read it and answer.", "● = съобщение от играч, което още никой не е прочел. Кликни тикет, за да го прочетеш и отговориш.");
            _tkView.Controls.Add(_lvTk);

            _tkHead.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _tkHead.ForeColor = Gold; _tkHead.AutoSize = false;
            _tkHead.Text = AdminText.T("Pick a ticket on the left.", "Избери тикет вляво.");
            _tkView.Controls.Add(_tkHead);
            _tkThread.ReadOnly = true;
            _tkThread.BackColor = Card;
            _tkThread.ForeColor = Ink;
            _tkThread.BorderStyle = BorderStyle.FixedSingle;
            _tkThread.Font = new Font("Segoe UI", 9.5f);
            _tkThread.DetectUrls = false;
            _tkView.Controls.Add(_tkThread);
            _tkFiles.BackColor = Dark;
            _tkFiles.WrapContents = true;
            _tkView.Controls.Add(_tkFiles);
            StyleBox(_tkReply);
            _tkReply.Multiline = true;
            _tkReply.ScrollBars = ScrollBars.Vertical;
            _tkReply.MaxLength = 4000;
            _tkReply.AcceptsReturn = true;
            AdminText.Tip(_tkReply, "Your answer. The player sees it on the site and in the app and gets an e-mail / phone notice.", "Твоят отговор. Играчът го вижда на сайта и в приложението и получава имейл / известие на телефона.");
            _tkView.Controls.Add(_tkReply);
            StyleBtn(_tkSend, Good, Color.FromArgb(94, 217, 126), Color.FromArgb(12, 34, 18)); _tkSend.Text = AdminText.B("Send answer", "Изпрати отговор");
            StyleBtn(_tkSendClose, Head, Color.FromArgb(74, 143, 208), Ink); _tkSendClose.Text = AdminText.B("Send + close", "Изпрати и затвори");
            StyleBtn(_tkToggle, Line, Field, Ink); _tkToggle.Text = AdminText.B("Close ticket", "Затвори тикета");
            _tkSend.Click += (s, e) => TkReply(false);
            _tkSendClose.Click += (s, e) => TkReply(true);
            _tkToggle.Click += (s, e) => TkToggle();
            _tkView.Controls.Add(_tkSend);
            _tkView.Controls.Add(_tkSendClose);
            _tkView.Controls.Add(_tkToggle);
            Style(_tkStatus, 9f, InkSoft); _tkStatus.AutoSize = false;
            _tkView.Controls.Add(_tkStatus);
            TkEnableReply(false);
        }

        /// <summary>
        /// The ticket list takes the left half and the open ticket the right half. Example for a
        /// 1000 px wide view: list width max(300, (1000 - 60) / 2) = 470, right column starts at 40
        /// + 470 = 510, and it is max(200, 1000 - 510 - 20) = 470 wide.
        /// </summary>
        private void LayoutTickets()
        {
            if (_lvTk == null) return;
            int pad = 20;
            int rw = _tkView.ClientSize.Width;
            int rh = _tkView.ClientSize.Height;
            _tkShow.Bounds = new Rectangle(pad, 10, 200, 26);
            _tkRefresh.Bounds = new Rectangle(pad + 208, 10, 100, 26);
            _tkInfo.Bounds = new Rectangle(pad + 316, 14, Math.Max(100, rw - pad * 2 - 316), 22);
            int lw = Math.Max(300, (rw - pad * 3) / 2);
            int y = 44;
            _lvTk.Bounds = new Rectangle(pad, y, lw, Math.Max(80, rh - y - 10));
            int rx = pad * 2 + lw;
            int cw = Math.Max(200, rw - rx - pad);
            _tkHead.Bounds = new Rectangle(rx, y, cw, 40);
            const int replyH = 90;
            const int btH = 30;
            // The attachment row takes 26 px only when the open ticket has attachments; otherwise
            // the thread uses that height.
            int filesH = _tkFiles.Controls.Count > 0 ? 26 : 0;
            // The thread gets whatever height remains after the header, attachments, reply box and
            // buttons, but never less than 80 px.
            int threadH = Math.Max(80, rh - y - 44 - filesH - replyH - btH - 40);
            _tkThread.Bounds = new Rectangle(rx, y + 44, cw, threadH);
            _tkFiles.Bounds = new Rectangle(rx, _tkThread.Bottom + 4, cw, filesH);
            _tkReply.Bounds = new Rectangle(rx, _tkThread.Bottom + 8 + filesH, cw, replyH);
            int by = _tkReply.Bottom + 6;
            _tkSend.Bounds = new Rectangle(rx, by, 140, btH);
            _tkSendClose.Bounds = new Rectangle(rx + 146, by, 150, btH);
            _tkToggle.Bounds = new Rectangle(rx + 302, by, 130, btH);
            _tkStatus.Bounds = new Rectangle(rx, by + btH + 4, cw, 22);
        }

        /// <summary>
        /// Reply, send and close/reopen only work with a ticket open, so they are switched
        /// together.
        /// </summary>
        private void TkEnableReply(bool on)
        {
            _tkReply.Enabled = on;
            _tkSend.Enabled = on;
            _tkSendClose.Enabled = on;
            _tkToggle.Enabled = on;
        }

        // small cheap query, used for the tab badge
        private void TkPing()
        {
            if (_api == null) return;
            _api.InvTicketsUnreadAsync().ContinueWith(t =>
            {
                // A failed count is ignored, so the badge keeps its last value.
                if (t.IsFaulted) return;
                try { BeginInvoke(new Action(() => { _tkUnread = t.Result; TkTabText(); })); } catch { }
            });
        }

        /// <summary>
        /// Ticket status: 0 waiting, 1 answered, any other value closed.
        /// </summary>
        private static string TkState(int s)
        {
            return s == 1 ? AdminText.T("answered", "отговорен") : (s == 0 ? AdminText.T("waiting", "чака отговор") : AdminText.T("closed", "затворен"));
        }

        private void TkList()
        {
            if (_api == null) return;
            // Maps the filter dropdown to the list query: 1 "answered", 2 "closed", 3 "all",
            // anything else "open".
            string show = _tkShow.SelectedIndex == 1 ? "answered"
                        : (_tkShow.SelectedIndex == 2 ? "closed" : (_tkShow.SelectedIndex == 3 ? "all" : "open"));
            _tkInfo.Text = "...";
            _api.InvTicketsListAsync(show).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _tkInfo.ForeColor = Accent; _tkInfo.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        InvTicketList lst = t.Result;
                        _tkData = lst.Tickets;
                        _tkUnread = lst.Unread;
                        TkTabText();
                        _tkInfo.ForeColor = InkSoft;
                        _tkInfo.Text = AdminText.T("waiting ", "чакат ") + lst.Open + AdminText.T("  ·  answered ", "  ·  отговорени ") + lst.Answered + AdminText.T("  ·  closed ", "  ·  затворени ") + lst.Closed
                            + (lst.Total > 50 ? AdminText.T("  ·  first 50 shown", "  ·  показани първите 50") : "");
                        _lvTk.BeginUpdate();
                        _lvTk.Items.Clear();
                        foreach (InvTicket x in _tkData)
                        {
                            // An unread ticket's first column is "● " plus its Id; TkOpen looks
                            // for exactly that text to clear the dot.
                            ListViewItem row = Row((x.Unread ? "● " : "") + x.Id, x.Subject, x.Account, TkState(x.Status), x.Updated);
                            if (x.Unread) row.ForeColor = GoldHot;
                            _lvTk.Items.Add(row);
                        }
                        _lvTk.EndUpdate();
                    }));
                }
                catch { }
            });
        }

        private void TkOpenSelected()
        {
            if (_lvTk.SelectedIndices.Count == 0) return;
            int idx = _lvTk.SelectedIndices[0];
            if (idx < 0 || idx >= _tkData.Count) return;
            _tkStatus.Text = "";
            TkOpen(_tkData[idx].Id);
        }

        /// <summary>
        /// Loads one ticket's messages and rebuilds the right side: header, coloured conversation,
        /// numbered attachment links and the close/reopen button text.
        /// </summary>
        private void TkOpen(int id)
        {
            if (_api == null) return;
            _api.InvTicketGetAsync(id).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _tkStatus.ForeColor = Accent; _tkStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        InvTicketThread th = t.Result;
                        _tkCur = th.Ticket;
                        _tkHead.Text = "#" + _tkCur.Id + "  " + _tkCur.Subject + "\n"
                            + _tkCur.Account + (_tkCur.Char != "" ? " / " + _tkCur.Char : "") + "  ·  " + _tkCur.Cat + "  ·  " + _tkCur.Lang
                            + "  ·  " + TkState(_tkCur.Status);
                        _tkHead.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
                        // the conversation plus the attachment links
                        _tkThread.Clear();
                        _tkFiles.Controls.Clear();
                        int picN = 0;
                        foreach (InvTicketMsg m in th.Messages)
                        {
                            string who = m.Staff ? (m.Internal ? AdminText.T("Note (team only)", "Бележка (само екипът)") : AdminText.T("Team", "Екипът") + " (" + m.Author + ")") : AdminText.T("Player", "Играчът") + " (" + m.Author + ")";
                            // RichTextBox applies SelectionColor and SelectionFont to the text
                            // appended next, so each author line and body is styled just before it
                            // is added.
                            _tkThread.SelectionColor = m.Staff ? Color.FromArgb(121, 166, 255) : Gold;
                            _tkThread.SelectionFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                            _tkThread.AppendText(who + "  ·  " + m.At + "\n");
                            _tkThread.SelectionColor = Ink;
                            _tkThread.SelectionFont = new Font("Segoe UI", 9.5f);
                            _tkThread.AppendText(m.Body + "\n");
                            foreach (string f in m.Files)
                            {
                                // Picture numbers run across the whole conversation, so the third
                                // attachment is "Picture 3" even when it belongs to the second
                                // message.
                                picN++;
                                // Copies for the click handler, so each link keeps its own file
                                // name and the ticket Id even after another ticket is opened.
                                string name = f;
                                int tid = _tkCur.Id;
                                LinkLabel link = new LinkLabel();
                                link.Text = AdminText.T("Picture ", "Снимка ") + picN;
                                link.AutoSize = true;
                                link.LinkColor = GoldHot;
                                link.Margin = new Padding(0, 4, 12, 0);
                                link.Click += (s, e) => TkShowFile(tid, name);
                                _tkFiles.Controls.Add(link);
                                _tkThread.SelectionColor = InkSoft;
                                _tkThread.AppendText("[" + link.Text + "]\n");
                            }
                            _tkThread.AppendText("\n");
                        }
                        // Moves the caret to the end and scrolls there, so the newest message is
                        // in view.
                        _tkThread.SelectionStart = _tkThread.TextLength;
                        _tkThread.ScrollToCaret();
                        _tkToggle.Text = _tkCur.Status == 2 ? AdminText.B("Reopen", "Отвори отново") : AdminText.B("Close ticket", "Затвори тикета");
                        TkEnableReply(true);
                        LayoutTickets();
                        // The unread badge is fetched again right after a ticket has been opened.
                        TkPing();
                        // the row loses its unread dot
                        foreach (ListViewItem row in _lvTk.Items)
                            if (row.Text == "● " + _tkCur.Id) { row.Text = _tkCur.Id.ToString(); row.ForeColor = Ink; }
                    }));
                }
                catch { }
            });
        }

        // an attachment, shown in a small window (a file that cannot be shown
        // that way gets a plain hint to open the site instead)
        private void TkShowFile(int id, string name)
        {
            // Downloads one attachment and shows it in its own non-modal window; a missing file or
            // bytes that are not a readable image give a status message instead.
            _api.InvTicketFileAsync(id, name).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted || t.Result == null) { _tkStatus.ForeColor = Accent; _tkStatus.Text = AdminText.T("The picture could not be loaded.", "Снимката не се зареди."); return; }
                        Image img;
                        try { img = Image.FromStream(new MemoryStream(t.Result)); }
                        catch { _tkStatus.ForeColor = Accent; _tkStatus.Text = AdminText.T("This picture format cannot be shown here (open the ticket on the site).", "Този формат не може да се покаже тук (отвори тикета на сайта)."); return; }
                        Form f = new Form();
                        f.Text = "#" + id + " - " + name;
                        f.StartPosition = FormStartPosition.CenterParent;
                        f.BackColor = Dark;
                        // The window fits the picture plus a margin but is capped at 1200 × 850;
                        // PictureBox Zoom scales a larger picture down to fit.
                        f.Size = new Size(Math.Min(1200, img.Width + 40), Math.Min(850, img.Height + 60));
                        PictureBox pb = new PictureBox();
                        pb.Dock = DockStyle.Fill;
                        pb.Image = img;
                        pb.SizeMode = PictureBoxSizeMode.Zoom;
                        f.Controls.Add(pb);
                        // The image belongs to the window and is disposed when the window closes.
                        f.FormClosed += (s, e) => img.Dispose();
                        f.Show(FindForm());
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Sends an answer to the open ticket, optionally closing it. At least two non-blank
        /// characters are needed, and the buttons stay disabled until the reply returns.
        /// </summary>
        private void TkReply(bool close)
        {
            if (_tkCur == null || _api == null) return;
            string body = (_tkReply.Text ?? "").Trim();
            if (body.Length < 2) { _tkStatus.ForeColor = Accent; _tkStatus.Text = AdminText.T("Write the answer first.", "Първо напиши отговора."); return; }
            TkEnableReply(false);
            _tkStatus.ForeColor = InkSoft;
            _tkStatus.Text = "...";
            int id = _tkCur.Id;
            _api.InvTicketReplyAsync(id, body, close).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        TkEnableReply(true);
                        if (t.IsFaulted) { _tkStatus.ForeColor = Accent; _tkStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        _tkReply.Text = "";
                        // Reopens the ticket and reloads the list, so the new answer and the new
                        // state both show.
                        TkOpen(id);
                        TkList();
                        _tkStatus.ForeColor = Good;
                        // The reply's bool says whether an e-mail went to the player.
                        _tkStatus.Text = AdminText.T("Sent", "Изпратено") + (close ? AdminText.T(" and closed", " и затворено") : "") + (t.Result ? AdminText.T(" (+ e-mail to the player).", " (+ имейл до играча).") : ".");
                    }));
                }
                catch { }
            });
        }

        private void TkToggle()
        {
            if (_tkCur == null || _api == null) return;
            int id = _tkCur.Id;
            // Toggles between closed (2) and waiting (0); an answered ticket (1) is also closed by
            // this button.
            int newstatus = _tkCur.Status == 2 ? 0 : 2;
            _api.InvTicketStatusAsync(id, newstatus).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _tkStatus.ForeColor = Accent; _tkStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        TkOpen(id);
                        TkList();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Positions the whole panel by hand. The tabs are at fixed places; every view takes the
        /// full width from y 92 down to the 46 px footer. Example: a 700 px high panel gives views
        /// 700 - 92 - 46 = 562 px high.
        /// </summary>
        private void DoLayout()
        {
            _close.Location = new Point(Width - _close.Width - 14, 14);
            _tabAcc.Bounds = new Rectangle(24, 52, 120, 30);
            _tabIp.Bounds = new Rectangle(148, 52, 120, 30);
            _tabOn.Bounds = new Rectangle(272, 52, 120, 30);
            _tabTk.Bounds = new Rectangle(396, 52, 150, 30);
            _tabSt.Bounds = new Rectangle(550, 52, 170, 30);
            _tabBan.Bounds = new Rectangle(724, 52, 200, 30);
            int footH = 46;
            int bodyTop = 92;
            _accView.Bounds = new Rectangle(0, bodyTop, Width, Height - bodyTop - footH);
            _ipView.Bounds = new Rectangle(0, bodyTop, Width, Height - bodyTop - footH);
            _onView.Bounds = new Rectangle(0, bodyTop, Width, Height - bodyTop - footH);
            int otop = 20;
            int orw = _onView.ClientSize.Width;
            _onCount.Bounds = new Rectangle(otop, 12, orw - otop * 2 - 120, 24);
            _onRefresh.Bounds = new Rectangle(orw - otop - 110, 10, 110, 26);
            _lvOnline.Bounds = new Rectangle(otop, 44, orw - otop * 2, Math.Max(60, _onView.ClientSize.Height - 54));
            _tkView.Bounds = new Rectangle(0, bodyTop, Width, Height - bodyTop - footH);
            LayoutTickets();
            _stView.Bounds = new Rectangle(0, bodyTop, Width, Height - bodyTop - footH);
            LayoutStreamers();
            _infoFoot.Bounds = new Rectangle(24, Height - footH + 4, Width - 48, footH - 8);
            LayoutAcc();
            LayoutIp();
            // LayoutBans copies _accView's top and height, so it must run after _accView's bounds
            // are set above.
            LayoutBans();
        }

        // ---- Streamers list ----

        private void StTabText()
        {
            // Same badge pattern as the tickets tab, counting channels waiting for approval.
            _tabSt.Text = AdminText.B("Streamers", "Стриймъри") + (_stWaiting > 0 ? "  (" + _stWaiting + ")" : "");
            _tabSt.ForeColor = _stWaiting > 0 ? GoldHot : Ink;
            _tabSt.Invalidate();
        }

        /// <summary>
        /// Streamer status: 0 waiting, 1 approved (a Live value below 0 means not live, otherwise
        /// it is shown after "LIVE"), 2 refused, anything else removed.
        /// </summary>
        private static string StState(StreamerAdminRow r)
        {
            if (r.Status == 0) return AdminText.T("waiting", "чака");
            if (r.Status == 1) return r.Live < 0 ? AdminText.T("approved", "одобрен") : AdminText.T("LIVE ", "НА ЖИВО ") + r.Live;
            if (r.Status == 2) return AdminText.T("refused", "отказан");
            return AdminText.T("removed", "махнат");
        }

        private void BuildStreamersView()
        {
            _stView.BackColor = Dark;
            StyleBtn(_stRefresh, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _stRefresh.Text = AdminText.B("Refresh", "Обнови");
            _stRefresh.Click += (s, e) => StList();
            _stView.Controls.Add(_stRefresh);
            Style(_stInfo, 9f, InkSoft);
            _stInfo.AutoSize = false;
            _stView.Controls.Add(_stInfo);
            _lvSt = MakeLv(new ColumnHeader[] {
                Col("#", 46), Col(AdminText.T("Channel", "Канал"), 150), Col("", 70), Col(AdminText.T("Account / hero", "Акаунт / герой"), 140), Col(AdminText.T("Lang", "Език"), 50), Col(AdminText.T("State", "Състояние"), 95), Col(AdminText.T("Sent", "Изпратен"), 110)});
            _lvSt.Cursor = Cursors.Hand;
            _lvSt.MouseClick += (s, e) => StPick();
            AdminText.Tip(_lvSt, "● = waiting for your approval. Click a row, then Approve / Refuse / Remove on the right.", "● = чака твоето одобрение. Кликни ред, после Одобри / Откажи / Махни вдясно.");
            _stView.Controls.Add(_lvSt);

            _stHead.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _stHead.ForeColor = Gold;
            _stHead.AutoSize = false;
            _stHead.Text = AdminText.T("Pick a streamer on the left.", "Избери стриймър вляво.");
            _stView.Controls.Add(_stHead);
            Style(_stNoteL, 9f, InkSoft);
            _stNoteL.Text = AdminText.T("Reason (the player sees it):", "Причина (играчът я вижда):");
            _stView.Controls.Add(_stNoteL);
            StyleBox(_stNote);
            _stNote.MaxLength = 200;
            _stView.Controls.Add(_stNote);
            StyleBtn(_stApprove, Good, Color.FromArgb(94, 217, 126), Color.FromArgb(12, 34, 18));
            _stApprove.Text = AdminText.B("Approve", "Одобри");
            StyleBtn(_stRefuse, Accent, Color.FromArgb(255, 119, 119), Ink);
            _stRefuse.Text = AdminText.B("Refuse", "Откажи");
            StyleBtn(_stRemove, Line, Field, Ink);
            _stRemove.Text = AdminText.B("Remove", "Махни");
            StyleBtn(_stOpen, Head, Color.FromArgb(74, 143, 208), Ink);
            _stOpen.Text = AdminText.B("Open the channel", "Отвори канала");
            AdminText.Tip(_stApprove, "The channel shows on the site, in the launcher and in the app while it is live with \"AlnoVio\" in the title.", "Каналът излиза на сайта, в лаунчера и в приложението, докато е на живо с \"AlnoVio\" в заглавието.");
            _stApprove.Click += (s, e) => StDecide(1);
            _stRefuse.Click += (s, e) => StDecide(2);
            _stRemove.Click += (s, e) => StDecide(3);
            _stOpen.Click += (s, e) =>
            {
                if (_stCur != null && _stCur.Url.StartsWith("https://"))
                {
                    try { System.Diagnostics.Process.Start(_stCur.Url); } catch { }
                }
            };
            _stView.Controls.Add(_stApprove);
            _stView.Controls.Add(_stRefuse);
            _stView.Controls.Add(_stRemove);
            _stView.Controls.Add(_stOpen);
            Style(_stStatus, 9f, InkSoft); _stStatus.AutoSize = false;
            _stView.Controls.Add(_stStatus);
            // Nothing is picked yet, so all decision buttons start disabled.
            StEnable();
        }

        private void LayoutStreamers()
        {
            if (_lvSt == null) return;
            int pad = 20;
            int rw = _stView.ClientSize.Width;
            int rh = _stView.ClientSize.Height;
            _stRefresh.Bounds = new Rectangle(pad, 10, 100, 26);
            _stInfo.Bounds = new Rectangle(pad + 108, 14, Math.Max(100, rw - pad * 2 - 108), 22);
            // The list takes three fifths of the width after padding, but at least 420 px; the
            // details column gets the rest, at least 200 px.
            int lw = Math.Max(420, (rw - pad * 3) * 3 / 5);
            int y = 44;
            _lvSt.Bounds = new Rectangle(pad, y, lw, Math.Max(80, rh - y - 10));
            int rx = pad * 2 + lw;
            int cw = Math.Max(200, rw - rx - pad);
            _stHead.Bounds = new Rectangle(rx, y, cw, 66);
            _stOpen.Bounds = new Rectangle(rx, y + 70, 160, 30);
            _stNoteL.Bounds = new Rectangle(rx, y + 112, cw, 20);
            _stNote.Bounds = new Rectangle(rx, y + 134, cw, 26);
            _stApprove.Bounds = new Rectangle(rx, y + 170, 110, 30);
            _stRefuse.Bounds = new Rectangle(rx + 116, y + 170, 110, 30);
            _stRemove.Bounds = new Rectangle(rx + 232, y + 170, 100, 30);
            _stStatus.Bounds = new Rectangle(rx, y + 208, cw, 40);
        }

        /// <summary>
        /// Approve works on anything not already approved, Refuse only on a waiting channel, Remove
        /// only on an approved one.
        /// </summary>
        private void StEnable()
        {
            bool has = _stCur != null;
            _stApprove.Enabled = has && _stCur.Status != 1;
            _stRefuse.Enabled = has && _stCur.Status == 0;
            _stRemove.Enabled = has && _stCur.Status == 1;
            _stOpen.Enabled = has;
            _stNote.Enabled = has;
        }

        // small cheap query, used for the tab badge
        private void StPing()
        {
            if (_api == null) return;
            _api.InvStreamersWaitingAsync().ContinueWith(t =>
            {
                if (t.IsFaulted) return;
                try { BeginInvoke(new Action(() => { _stWaiting = t.Result; StTabText(); })); } catch { }
            });
        }

        private void StList()
        {
            if (_api == null) return;
            _stInfo.Text = "...";
            _api.InvStreamersListAsync().ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // A failed reload keeps the old rows and shows the error in the info line.
                        if (t.IsFaulted) { _stInfo.ForeColor = Accent; _stInfo.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        StreamerAdminList lst = t.Result;
                        _stData = lst.Rows;
                        _stWaiting = lst.Waiting;
                        StTabText();
                        // The list reply can carry a message from the live check; when it does,
                        // the info line turns red and shows it.
                        _stInfo.ForeColor = lst.Error != "" ? Accent : InkSoft;
                        _stInfo.Text = AdminText.T("waiting ", "чакат ") + lst.Waiting + AdminText.T("  ·  last live check ", "  ·  последна проверка ")
                            + (lst.CheckedAt != "" ? lst.CheckedAt : "-") + (lst.Error != "" ? "  ·  " + lst.Error : "");
                        _lvSt.BeginUpdate();
                        _lvSt.Items.Clear();
                        foreach (StreamerAdminRow r in _stData)
                        {
                            ListViewItem row = Row((r.Status == 0 ? "● " : "") + r.Id, r.Channel, r.Platform,
                                r.Account + (r.Char != "" ? " / " + r.Char : ""), r.Lang, StState(r), r.Created);
                            if (r.Status == 0) row.ForeColor = GoldHot;
                            else if (r.Status == 2) row.ForeColor = InkSoft;
                            _lvSt.Items.Add(row);
                        }
                        _lvSt.EndUpdate();
                        if (_stCur != null)
                        {
                            int cid = _stCur.Id;
                            // Looks the picked row up again by Id in the new list; when it is gone
                            // _stCur becomes null and StShow shows the "pick a streamer" text.
                            _stCur = _stData.Find(z => z.Id == cid);
                            StShow();
                        }
                    }));
                }
                catch { }
            });
        }

        private void StPick()
        {
            if (_lvSt.SelectedIndices.Count == 0) return;
            int idx = _lvSt.SelectedIndices[0];
            if (idx < 0 || idx >= _stData.Count) return;
            _stCur = _stData[idx];
            _stStatus.Text = "";
            // The reason box is cleared on every pick, so a reason is never sent with a different
            // channel.
            _stNote.Text = "";
            StShow();
        }

        private void StShow()
        {
            if (_stCur == null) { _stHead.Text = AdminText.T("Pick a streamer on the left.", "Избери стриймър вляво."); StEnable(); return; }
            StreamerAdminRow r = _stCur;
            _stHead.Text = r.Channel + "  (" + r.Platform + ")\n"
                + r.Account + (r.Char != "" ? " / " + r.Char : "") + "  ·  " + r.Lang + "  ·  " + StState(r)
                + (r.Note != "" ? "\n" + r.Note : "");
            StEnable();
        }

        /// <summary>
        /// Sends a decision for the picked channel: 1 approve, 2 refuse, 3 remove, with the typed
        /// reason. The list is then reloaded so the row and the badge show the new state.
        /// </summary>
        private void StDecide(int status)
        {
            if (_api == null || _stCur == null) return;
            int id = _stCur.Id;
            string note = _stNote.Text.Trim();
            _stStatus.ForeColor = InkSoft;
            _stStatus.Text = "...";
            _api.InvStreamerDecideAsync(id, status, note).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _stStatus.ForeColor = Accent; _stStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        _stStatus.ForeColor = Good;
                        _stStatus.Text = status == 1 ? AdminText.T("Approved.", "Одобрен.")
                            : status == 2 ? AdminText.T("Refused.", "Отказан.") : AdminText.T("Removed.", "Махнат.");
                        StList();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Lays out the Account view: a fixed top strip (search, new account, match list, hint),
        /// then a 150 px nav column and the page body filling the rest, at least 200 px high. Every
        /// page is given the body's full size and then laid out.
        /// </summary>
        private void LayoutAcc()
        {
            int pad = 20;
            int x, y;
            int rw = _accView.ClientSize.Width;
            x = pad;
            y = 12;
            _q.Bounds = new Rectangle(pad, y, Math.Min(360, rw - pad - 100), 26);
            _search.Bounds = new Rectangle(_q.Right + 8, y, 80, 26);
            int nx = _search.Right + 30;
            _newLbl.Bounds = new Rectangle(nx, y + 4, 80, 20);
            _newAcc.Bounds = new Rectangle(nx + 82, y, 110, 26);
            _newAccPass.Bounds = new Rectangle(nx + 198, y, 110, 26);
            _newCreate.Bounds = new Rectangle(nx + 314, y, 80, 26);
            y += 32;
            _matches.Bounds = new Rectangle(pad, y, rw - pad * 2, 60);
            y = _matches.Bottom + 4;
            _accHint.Bounds = new Rectangle(pad, y, rw - pad * 2, 18);
            y += 22;

            int navW = 150;
            int gap = 12;
            int top = y;
            int bottomPad = 8;
            int rh = _accView.ClientSize.Height;
            int minH = 200;
            int areaH = Math.Max(minH, rh - top - bottomPad);
            _nav.Bounds = new Rectangle(pad, top, navW, areaH);
            int ny = 10;
            foreach (FlatButton b in new FlatButton[] { _navOverview, _navChars, _navAccess, _navLogs })
            {
                b.Bounds = new Rectangle(10, ny, navW - 20, 34);
                // Nav buttons are 34 px high on a 40 px pitch.
                ny += 40;
            }
            _body.Bounds = new Rectangle(pad + navW + gap, top, rw - pad * 2 - navW - gap, areaH);

            int bw = _body.ClientSize.Width;
            int bhh = _body.ClientSize.Height;
            _pgOverview.Bounds = new Rectangle(0, 0, bw, bhh);
            _pgChars.Bounds = new Rectangle(0, 0, bw, bhh);
            _pgAccess.Bounds = new Rectangle(0, 0, bw, bhh);
            _pgLogs.Bounds = new Rectangle(0, 0, bw, bhh);
            _pgChar.Bounds = new Rectangle(0, 0, bw, bhh);
            LayoutOverview();
            LayoutChars();
            LayoutAccess();
            LayoutLogs();
            LayoutCharEditor();
        }

        /// <summary>
        /// Lays out the overview as one column of 32 px rows from the top; the page scrolls when it
        /// is taller than the body.
        /// </summary>
        private void LayoutOverview()
        {
            int pad = 12;
            int cw = _pgOverview.ClientSize.Width - pad * 2;
            int y = 6;
            _ovHead.Bounds = new Rectangle(pad, y, cw, 26);
            y += 32;
            _hCredits.Bounds = new Rectangle(pad, y, cw, 24);
            y += 30;
            for (int i = 0; i < 5; i++)
            {
                _curName[i].Bounds = new Rectangle(pad, y + 3, 120, 22);
                _curVal[i].Bounds = new Rectangle(pad + 122, y + 2, 130, 24);
                _curAmt[i].Bounds = new Rectangle(pad + 262, y, 110, 26);
                _curAdd[i].Bounds = new Rectangle(pad + 380, y, 40, 26);
                _curSub[i].Bounds = new Rectangle(pad + 424, y, 40, 26);
                y += 32;
            }
            // AfterLabel puts the box after the label's measured width, but never nearer than the
            // given minimum.
            int rx = AfterLabel(_lReason, pad, 130);
            _lReason.Location = new Point(pad, y + 4);
            _reason.Bounds = new Rectangle(rx, y, Math.Max(160, Math.Min(360, pad + cw - rx)), 26);
            y += 32;
            _credStatus.Bounds = new Rectangle(pad, y, cw, 20);
            y += 26;

            _hAdmin.Bounds = new Rectangle(pad, y, cw, 24);
            y += 30;
            _banStatus.Bounds = new Rectangle(pad, y + 3, cw, 22);
            y += 26;
            _banAcc.Bounds = new Rectangle(pad, y, 130, 28);
            _unbanAcc.Bounds = new Rectangle(pad + 140, y, 130, 28);
            // The e-mail ban button sits on the ban row although BuildBanView creates it.
            _banMail.Bounds = new Rectangle(pad + 290, y, 200, 28);
            y += 36;
            int px = AfterLabel(_lNewPass, pad, 150);
            _lNewPass.Location = new Point(pad, y + 4);
            _newPass.Bounds = new Rectangle(px, y, 160, 26);
            _setPass.Bounds = new Rectangle(px + 170, y, 130, 28);
            y += 34;
            int ax = AfterLabel(_lAaName, pad, 150);
            _lAaName.Location = new Point(pad, y + 4);
            _aaName.Bounds = new Rectangle(ax, y, 140, 26);
            _aaIssue.Bounds = new Rectangle(ax + 150, y, 150, 28);
            _aaCancel.Bounds = new Rectangle(ax + 308, y, 100, 28);
            y += 34;
            _aaPass.Bounds = new Rectangle(pad, y, 180, 26);
            // With the password box visible the info text starts 190 px further right and is that
            // much narrower.
            _aaInfo.Bounds = new Rectangle(_aaPass.Visible ? pad + 190 : pad, y + 2, cw - (_aaPass.Visible ? 190 : 0), 40);
            y += 46;
            _vipNow.Bounds = new Rectangle(pad, y + 3, cw, 22);
            y += 26;
            int vx = AfterLabel(_lVip, pad, 150);
            _lVip.Location = new Point(pad, y + 4);
            _vipLevel.Bounds = new Rectangle(vx, y, 60, 26);
            _vipSet.Bounds = new Rectangle(vx + 70, y, 130, 28);
            y += 34;
            _adminStatus.Bounds = new Rectangle(pad, y, cw, 20);
        }

        private void LayoutChars()
        {
            int pad = 12;
            int cw = _pgChars.ClientSize.Width - pad * 2;
            int y = 6;
            _hChars.Bounds = new Rectangle(pad, y, cw, 24);
            y += 30;
            // The list fills the page and leaves 76 px for the buttons and hint, but is never
            // below 120 px.
            _lvChars.Bounds = new Rectangle(pad, y, cw, Math.Max(120, _pgChars.ClientSize.Height - y - 76));
            y = _lvChars.Bottom + 8;
            _btnEditChar.Bounds = new Rectangle(pad, y, 120, 30);
            _btnBanChar.Bounds = new Rectangle(pad + 130, y, 90, 30);
            _btnUnbanChar.Bounds = new Rectangle(pad + 228, y, 90, 30);
            y += 36;
            _charsHint.Bounds = new Rectangle(pad, y, cw, 20);
        }

        private void LayoutAccess()
        {
            int pad = 12;
            int cw = _pgAccess.ClientSize.Width - pad * 2;
            int y = 6;
            // Each Sect call places a header and a list sized for the given number of rows and
            // returns the y below them.
            y = Sect(_hIps, _lvIps, pad, y, cw, 5);
            y = Sect(_hHwids, _lvHwids, pad, y, cw, 5);
            y = Sect(_hAlts, _lvAlts, pad, y, cw, 4);
            y = Sect(_hSessions, _lvSessions, pad, y, cw, 7);
        }

        private void LayoutLogs()
        {
            int pad = 12;
            int cw = _pgLogs.ClientSize.Width - pad * 2;
            int y = 6;
            _logCred.Bounds = new Rectangle(pad, y, 110, 28);
            _logBan.Bounds = new Rectangle(pad + 116, y, 110, 28);
            _logPass.Bounds = new Rectangle(pad + 232, y, 110, 28);
            _logChar.Bounds = new Rectangle(pad + 348, y, 110, 28);
            y += 36;
            // One rectangle shared by all four logs, at least 140 px high.
            Rectangle area = new Rectangle(pad, y, cw, Math.Max(140, _pgLogs.ClientSize.Height - y - 8));
            _lvCredLog.Bounds = area;
            _lvBan.Bounds = area;
            _lvPassChg.Bounds = area;
            _lvCharEdit.Bounds = area;
        }

        /// <summary>
        /// Lays out the editor as two columns, at least 230 px each: main fields on the left, stats
        /// and master level on the right. The buttons go below whichever column ends lower.
        /// </summary>
        private void LayoutCharEditor()
        {
            int pad = 12;
            int pw = _pgChar.ClientSize.Width;
            int y = 6;
            _ceTitle.Bounds = new Rectangle(pad, y, pw - pad * 2 - 110, 26);
            _ceBack.Bounds = new Rectangle(pw - pad - 100, y, 100, 28);
            y += 34;
            int colW = Math.Max(230, (pw - pad * 3) / 2);
            int c1 = pad;
            int c2 = pad * 2 + colW;
            int y1 = y, y2 = y;
            _ceCommonHead.Bounds = new Rectangle(c1, y1, colW, 24);
            y1 += 30;
            _ceLbl[15].Bounds = new Rectangle(c1, y1 + 3, 120, 22);
            _ceClassPick.Bounds = new Rectangle(c1 + 124, y1, colW - 124, 24);
            y1 += 30;
            y1 = Field2(_ceLbl[0], _ceClass, c1, y1, colW);
            y1 = Field2(_ceLbl[1], _ceLevel, c1, y1, colW);
            y1 = Field2(_ceLbl[2], _ceResets, c1, y1, colW);
            y1 = Field2(_ceLbl[3], _ceGres, c1, y1, colW);
            y1 = Field2(_ceLbl[4], _ceMoney, c1, y1, colW);
            y1 = Field2(_ceLbl[5], _ceLvlUp, c1, y1, colW);
            y1 = Field2(_ceLbl[6], _cePk, c1, y1, colW);
            _ceStatsHead.Bounds = new Rectangle(c2, y2, colW, 24);
            y2 += 30;
            y2 = Field2(_ceLbl[7], _ceStr, c2, y2, colW);
            y2 = Field2(_ceLbl[8], _ceAgi, c2, y2, colW);
            y2 = Field2(_ceLbl[9], _ceVit, c2, y2, colW);
            y2 = Field2(_ceLbl[10], _ceEne, c2, y2, colW);
            y2 = Field2(_ceLbl[11], _ceCmd, c2, y2, colW);
            _ceMasterHead.Bounds = new Rectangle(c2, y2 + 6, colW, 24);
            y2 += 36;
            y2 = Field2(_ceLbl[12], _ceMlvl, c2, y2, colW);
            y2 = Field2(_ceLbl[13], _ceMexp, c2, y2, colW);
            y2 = Field2(_ceLbl[14], _ceMpoint, c2, y2, colW);
            int by = Math.Max(y1, y2) + 8;
            _ceSave.Bounds = new Rectangle(pad, by, 180, 32);
            _ceBan.Bounds = new Rectangle(pad + 190, by, 110, 32);
            _ceUnban.Bounds = new Rectangle(pad + 306, by, 110, 32);
            by += 38;
            _ceStatus.Bounds = new Rectangle(pad, by, pw - pad * 2, 20);
        }

        /// <summary>
        /// Example: a label 95 px wide with a 130 px minimum gives x + 130; a label 160 px wide
        /// gives x + 170.
        /// </summary>
        private static int AfterLabel(Label l, int x, int min)
        {
            return x + Math.Max(min, l.PreferredWidth + 10);
        }

        // label + value on one line (the editor is a two-column sheet)
        private int Field2(Label l, TextBox t, int x, int y, int colW)
        {
            // Label 120 px, value box starting 124 px in, each row 30 px down.
            l.Bounds = new Rectangle(x, y + 3, 120, 22);
            t.Bounds = new Rectangle(x + 124, y, colW - 124, 24);
            return y + 30;
        }

        private void LayoutIp()
        {
            int pad = 20;
            int rw = _ipView.ClientSize.Width;
            int cw = rw - pad * 2;
            int y = 10;
            _lIp.Location = new Point(pad, y + 4);
            _ipq.Bounds = new Rectangle(AfterLabel(_lIp, pad, 80), y, 200, 26);
            _ipSearch.Bounds = new Rectangle(_ipq.Right + 8, y, 110, 26);
            y += 36;
            _verdict.Bounds = new Rectangle(pad, y, cw, 40);
            y += 46;
            y = Sect(_hIpAcc, _lvIpAcc, pad, y, cw, 7);
            y = Sect(_hIpHw, _lvIpHw, pad, y, cw, 7);
        }

        // ---- Permanent bans (IP / HWID / e-mail) ----

        private void BuildBanView()
        {
            StyleTab(_tabBan, false);
            _tabBan.Text = AdminText.B("Advanced: bans", "Разширени: банове");
            _tabBan.Click += (s, e) => ShowView(5);
            AdminText.Tip(_tabBan, "PERMANENT bans by IP, HWID (computer / phone) and e-mail. They survive a database reset.", "ТРАЙНИ банове по IP, HWID (компютър / телефон) и имейл. Остават и след нулиране на базата.");
            Controls.Add(_tabBan);

            _banView.BackColor = Dark;
            _banView.AutoScroll = true;
            _banView.Visible = false;
            CardHead(_pbHead, AdminText.T("Ban forever", "Бан завинаги"));
            _banView.Controls.Add(_pbHead);
            _pbHelp.Text = AdminText.T("The game refuses a banned IP / HWID / e-mail at once (players in the game are thrown out within 10 s); a banned IP cannot open the site or the launcher either. When a banned HWID or e-mail comes back with a new IP, computer or e-mail, those are banned too - so a new account from the same person is caught on its first login. Tip: right click an IP or HWID row anywhere in this panel -> \"Ban forever\".", "Играта отказва баннато IP / HWID / имейл веднага (играч вътре в играта се изхвърля до 10 сек); баннато IP не може да отвори и сайта и лаунчъра. Когато баннат HWID или имейл се върне с ново IP, компютър или имейл - и те се банват, така нов акаунт на същия човек се хваща още при първия вход. Съвет: десен клик на ред с IP или HWID където и да е в панела -> \"Бан завинаги\".");
            Style(_pbHelp, 8.5f, InkSoft);
            _pbHelp.AutoSize = false;
            _banView.Controls.Add(_pbHelp);
            _pbLKind.Text = AdminText.T("Kind:", "Вид:");
            Style(_pbLKind, 9f, InkSoft); _pbLKind.AutoSize = true;
            _banView.Controls.Add(_pbLKind);
            _pbKind.DropDownStyle = ComboBoxStyle.DropDownList;
            _pbKind.FlatStyle = FlatStyle.Flat;
            _pbKind.BackColor = Field;
            _pbKind.ForeColor = Ink;
            _pbKind.Font = new Font("Segoe UI", 9.5f);
            _pbKind.Items.AddRange(new object[] { "IP", "HWID", AdminText.T("E-mail", "Имейл") });
            _pbKind.SelectedIndex = 0;
            _banView.Controls.Add(_pbKind);
            _pbLValue.Text = AdminText.T("Value:", "Стойност:");
            Style(_pbLValue, 9f, InkSoft); _pbLValue.AutoSize = true;
            _banView.Controls.Add(_pbLValue);
            StyleBox(_pbValue);
            _pbValue.MaxLength = 128;
            _banView.Controls.Add(_pbValue);
            AdminText.Tip(_pbValue, "The exact IP address, device id (HWID) or e-mail.", "Точният IP адрес, номер на устройството (HWID) или имейл.");
            _pbLAcc.Text = AdminText.T("Account:", "Акаунт:");
            Style(_pbLAcc, 9f, InkSoft); _pbLAcc.AutoSize = true;
            _banView.Controls.Add(_pbLAcc);
            StyleBox(_pbAcc);
            _pbAcc.MaxLength = 10;
            _banView.Controls.Add(_pbAcc);
            AdminText.Tip(_pbAcc, "Optional: the account it was seen on (only for the record).", "По избор: акаунтът, при който е видяно (само за записа).");
            _pbLNote.Text = AdminText.T("Reason:", "Причина:");
            Style(_pbLNote, 9f, InkSoft); _pbLNote.AutoSize = true;
            _banView.Controls.Add(_pbLNote);
            StyleBox(_pbNote);
            _pbNote.MaxLength = 200;
            _banView.Controls.Add(_pbNote);
            StyleBtn(_pbAdd, Accent, Color.FromArgb(242, 85, 96), Ink);
            _pbAdd.Text = AdminText.B("Ban forever", "Бан завинаги");
            AdminText.Tip(_pbAdd, "Asks once more, then bans it forever. It is logged (Logs -> Ban/Unban).", "Пита още веднъж, после го банва завинаги. Записва се в дневника (Логове -> Бан/Отбан).");
            _pbAdd.Click += (s, e) => DoPermBan();
            _banView.Controls.Add(_pbAdd);
            _pbStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _pbStatus.ForeColor = InkSoft;
            _pbStatus.AutoSize = false;
            _banView.Controls.Add(_pbStatus);

            CardHead(_pbListHead, AdminText.T("Permanent bans", "Трайни банове"));
            _banView.Controls.Add(_pbListHead);
            _pbShowAll.Text = AdminText.T("Show removed ones too", "Покажи и премахнатите");
            _pbShowAll.ForeColor = InkSoft;
            _pbShowAll.BackColor = Dark;
            _pbShowAll.Font = new Font("Segoe UI", 9f);
            _pbShowAll.AutoSize = true;
            _pbShowAll.CheckedChanged += (s, e) => PbList();
            _banView.Controls.Add(_pbShowAll);
            StyleBtn(_pbRefresh, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _pbRefresh.Text = AdminText.B("Refresh", "Обнови");
            _pbRefresh.Click += (s, e) => PbList();
            _banView.Controls.Add(_pbRefresh);
            _lvPerm = MakeLv(new ColumnHeader[] {
                Col("#", 46), Col(AdminText.T("Kind", "Вид"), 60), Col(AdminText.T("Value", "Стойност"), 300), Col(AdminText.T("How", "Как"), 70), Col(AdminText.T("Account", "Акаунт"), 90), Col(AdminText.T("Added", "Добавен"), 120), Col(AdminText.T("By", "От"), 80), Col(AdminText.T("Caught", "Хванат"), 64), Col(AdminText.T("Last caught", "Последно"), 120), Col(AdminText.T("Reason", "Причина"), 220), Col(AdminText.T("Removed", "Премахнат"), 160) });
            AdminText.Tip(_lvPerm, "How: panel = added by an admin, auto = caught (a banned HWID / e-mail came with this), file = put back from PermanentBans.txt after the database was emptied.", "Как: panel = добавен от админ, auto = хванат (баннат HWID / имейл дойде с това), file = върнат от PermanentBans.txt след изтрита база.");
            // Remove is enabled only for an active ban; a removed one stays listed only when "show
            // removed" is checked.
            _lvPerm.SelectedIndexChanged += (s, e) => { _pbRemove.Enabled = PbSelected() != null && PbSelected().Active; };
            _banView.Controls.Add(_lvPerm);
            StyleBtn(_pbRemove, Good, Color.FromArgb(106, 216, 136), Color.FromArgb(6, 26, 12));
            _pbRemove.Text = AdminText.B("Remove selected ban", "Премахни избрания бан");
            AdminText.Tip(_pbRemove, "Removes the permanent ban. An e-mail ban leaves its accounts blocked - unblock them with \"Unban account\".", "Маха трайния бан. При имейл акаунтите остават блокирани - отблокирай ги с \"Отбан акаунт\".");
            _pbRemove.Enabled = false;
            _pbRemove.Click += (s, e) => DoPermUnban();
            _banView.Controls.Add(_pbRemove);

            Controls.Add(_banView);

            // ban-this-account's-e-mail button on the Overview page (the
            // account's e-mail is prefilled into the E-mail kind)
            StyleBtn(_banMail, Accent, Color.FromArgb(242, 85, 96), Ink);
            _banMail.Text = AdminText.B("Ban e-mail forever...", "Бан имейл завинаги...");
            AdminText.Tip(_banMail, "Opens \"Advanced: bans\" with this account's e-mail filled in.", "Отваря \"Разширени: банове\" с имейла на акаунта.");
            // Enabled only when the loaded account has an e-mail with a "@" after its first
            // character; the click opens the ban form with that e-mail as kind 2.
            _banMail.Click += (s, e) => { if (_accEmail != "") PbPrefill(2, _accEmail, _acc); };
            _pgOverview.Controls.Add(_banMail);

            // right click an IP / HWID value anywhere in this panel:
            // ban it forever (opens the form above with the value filled in)
            AttachBanMenu(_lvIps, 0, -1);
            AttachBanMenu(_lvHwids, -1, 0);
            AttachBanMenu(_lvAlts, -1, 1);
            AttachBanMenu(_lvSessions, 4, 5);
            AttachBanMenu(_lvIpHw, -1, 0);
        }

        /// <summary>
        /// Adds a context menu that copies the selected row's IP or HWID into the ban form. Only
        /// items whose column exists are added, and when neither value is usable the menu does not
        /// open at all.
        /// </summary>
        private void AttachBanMenu(ListView lv, int ipCol, int hwCol)
        {
            if (lv == null) return;
            ContextMenuStrip m = new ContextMenuStrip();
            ToolStripMenuItem miIp = new ToolStripMenuItem(AdminText.T("Ban this IP forever...", "Бан на това IP завинаги..."));
            ToolStripMenuItem miHw = new ToolStripMenuItem(AdminText.T("Ban this HWID forever...", "Бан на този HWID завинаги..."));
            miIp.Click += (s, e) => { string v = LvCell(lv, ipCol); if (v != "") PbPrefill(0, v, _acc); };
            miHw.Click += (s, e) => { string v = LvCell(lv, hwCol); if (v != "") PbPrefill(1, v, _acc); };
            if (ipCol >= 0) m.Items.Add(miIp);
            if (hwCol >= 0) m.Items.Add(miHw);
            m.Opening += (s, e) =>
            {
                miIp.Enabled = LvCell(lv, ipCol) != "";
                miHw.Enabled = LvCell(lv, hwCol) != "";
                if (!miIp.Enabled && !miHw.Enabled) e.Cancel = true;
            };
            lv.ContextMenuStrip = m;
        }

        /// <summary>
        /// Reads one cell of the selected row, trimmed. A missing column, no selection or a "-"
        /// placeholder all return "".
        /// </summary>
        private static string LvCell(ListView lv, int col)
        {
            if (col < 0 || lv.SelectedItems.Count == 0) return "";
            ListViewItem it = lv.SelectedItems[0];
            if (col >= it.SubItems.Count) return "";
            string v = (it.SubItems[col].Text ?? "").Trim();
            return v == "-" ? "" : v;
        }

        // switches to the bans view with the form filled in
        private void PbPrefill(int kind, string value, string acc)
        {
            ShowView(5);
            _pbKind.SelectedIndex = kind;
            _pbValue.Text = value ?? "";
            _pbAcc.Text = acc ?? "";
            _pbNote.Text = "";
            _pbStatus.ForeColor = Gold;
            _pbStatus.Text = AdminText.T("Check it, write a reason, then press \"Ban forever\".", "Провери, напиши причина и натисни \"Бан завинаги\".");
            _pbNote.Focus();
        }

        // the row selected in the permanent-bans list (active or removed)
        private InvPermBan PbSelected()
        {
            if (_lvPerm.SelectedIndices.Count == 0) return null;
            int i = _lvPerm.SelectedIndices[0];
            return i < 0 || i >= _pbData.Count ? null : _pbData[i];
        }

        private void DoPermBan()
        {
            if (_api == null) return;
            // A dropdown with no selection (-1) counts as IP.
            int ix = Math.Max(0, _pbKind.SelectedIndex);
            string kind = PB_KINDS[ix];
            string value = _pbValue.Text.Trim();
            if (value == "") { _pbStatus.ForeColor = Accent; _pbStatus.Text = AdminText.T("Write the value first.", "Първо напиши стойността."); return; }
            string label = ix == 1 ? "HWID" : (ix == 0 ? "IP" : AdminText.T("e-mail", "имейл"));
            string msg = label + " " + value;
            // The dialog's default button is No, so pressing Enter does not ban.
            if (MessageBox.Show(this, AdminText.T("Ban FOREVER: " + msg + " ?\n\nThe game, the launcher and (for an IP) the whole website will refuse it.", "Бан ЗАВИНАГИ: " + msg + " ?\n\nИграта, лаунчърът и (за IP) целият сайт ще го отказват."),
                    "PelvaFen CP", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            _pbAdd.Enabled = false;
            _pbStatus.ForeColor = InkSoft;
            _pbStatus.Text = AdminText.T("Banning...", "Банвам...");
            _api.InvPermBanAsync(kind, value, _pbNote.Text.Trim(), _pbAcc.Text.Trim()).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // The button comes back on both success and failure.
                        _pbAdd.Enabled = true;
                        if (t.IsFaulted) { _pbStatus.ForeColor = Accent; _pbStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        InvPermBanResult r = t.Result;
                        _pbStatus.ForeColor = Good;
                        // The reply lists the accounts the value was seen on, and they are shown
                        // after the kind and value.
                        _pbStatus.Text = AdminText.T("Banned forever: ", "Баннато завинаги: ") + r.Kind + " " + r.Value + (r.Accounts.Count > 0 ? AdminText.T("   ·  seen on: ", "   ·  видяно при: ") + string.Join(", ", r.Accounts.ToArray()) : "");
                        _pbValue.Text = "";
                        _pbNote.Text = "";
                        PbList();
                    }));
                }
                catch { }
            });
        }

        // removes the selected permanent ban (only an active one)
        private void DoPermUnban()
        {
            // Only an active ban can be removed; the confirmation's default button is No.
            InvPermBan p = PbSelected();
            if (_api == null || p == null || !p.Active) return;
            if (MessageBox.Show(this, AdminText.T("Remove the permanent ban #" + p.Id + " (" + p.Kind + " " + p.Value + ")?", "Да махна трайния бан #" + p.Id + " (" + p.Kind + " " + p.Value + ")?"),
                    "PelvaFen CP", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            _pbRemove.Enabled = false;
            _api.InvPermUnbanAsync(p.Id).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _pbStatus.ForeColor = Accent; _pbStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        _pbStatus.ForeColor = Good;
                        // A removed e-mail ban gets the extra note that its accounts stay blocked;
                        // the test is on the upper-case kind text the list carries.
                        _pbStatus.Text = AdminText.T("Removed: #", "Премахнат: #") + p.Id + " " + p.Kind + " " + p.Value + (p.Kind == "EMAIL" ? AdminText.T("  (its accounts stay blocked - \"Unban account\")", "  (акаунтите му остават блокирани - \"Отбан акаунт\")") : "");
                        PbList();
                    }));
                }
                catch { }
            });
        }

        // permanent bans list
        private void PbList()
        {
            // Reloads the ban list, with removed bans too when the box is checked. Active
            // automatic catches are gold, other active bans red and removed ones grey.
            if (_api == null) return;
            bool all = _pbShowAll.Checked;
            _api.InvPermBansAsync(all).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (t.IsFaulted) { _pbStatus.ForeColor = Accent; _pbStatus.Text = AdminText.T("Error: ", "Грешка: ") + Fault(t); return; }
                        _pbData = t.Result;
                        int act = _pbData.FindAll(x => x.Active).Count;
                        _pbListHead.Text = "  " + AdminText.T("Permanent bans: ", "Трайни банове: ") + act + (all ? AdminText.T("   (removed: ", "   (премахнати: ") + (_pbData.Count - act) + ")" : "");
                        _lvPerm.BeginUpdate();
                        _lvPerm.Items.Clear();
                        foreach (InvPermBan p in _pbData)
                        {
                            // The "How" column adds " #" and the linked ban's Id when LinkId is
                            // above 0.
                            ListViewItem it = Row("#" + p.Id, p.Kind, p.Value,
                                p.Source + (p.LinkId > 0 ? " #" + p.LinkId : ""), p.Account, p.AddedAt, p.AddedBy, p.Hits.ToString(), p.LastHit, p.Note,
                                p.Active ? "" : p.RemovedAt + " " + p.RemovedBy);
                            it.ForeColor = p.Active ? (p.Source == "auto" ? Gold : Accent) : InkSoft;
                            _lvPerm.Items.Add(it);
                        }
                        _lvPerm.EndUpdate();
                        // Reloading clears the list's selection, so Remove is disabled until a new
                        // row is picked.
                        _pbRemove.Enabled = false;
                    }));
                }
                catch { }
            });
        }

        // shows the account's permanent bans + site e-mail and enables the
        // "Ban e-mail forever" button on the Overview page
        private string _accEmail = "";

        /// <summary>
        /// Writes the ban line of the overview from the account's ban state, e-mail and permanent
        /// bans, and sets up the e-mail ban button.
        /// </summary>
        private void PbShowAccount(InvAccount a)
        {
            _accEmail = a.Email ?? "";
            _banMail.Enabled = _accEmail.IndexOf('@') > 0;
            string marks = "";
            if (a.PermBans.Count > 0)
            {
                List<string> parts = new List<string>();
                // Long values are cut to 22 characters plus "..": a 30-character HWID shows its
                // first 22 characters.
                foreach (InvPermBan p in a.PermBans) parts.Add(p.Kind + " " + (p.Value.Length > 24 ? p.Value.Substring(0, 22) + ".." : p.Value));
                marks = AdminText.T("   ·  PERMANENT bans: ", "   ·  ТРАЙНИ банове: ") + string.Join(", ", parts.ToArray());
            }
            _banStatus.Text = (a.AccBanned ? AdminText.T("The account is BANNED (bloc_code=1).", "Акаунтът е БАННАТ (bloc_code=1).") : AdminText.T("The account is NOT banned.", "Акаунтът НЕ е баннат."))
                + "   " + AdminText.T("E-mail: ", "Имейл: ") + (_accEmail == "" ? "-" : _accEmail) + marks;
            // Red when the account is banned or has any permanent ban, otherwise green.
            _banStatus.ForeColor = a.AccBanned || a.PermBans.Count > 0 ? Accent : Good;
        }

        private void LayoutBans()
        {
            // The ban view takes the same rectangle as the Account view, so it must be laid out
            // after _accView.
            _banView.Bounds = new Rectangle(0, _accView.Top, Width, _accView.Height);
            int pad = 20;
            int rw = _banView.ClientSize.Width;
            int cw = rw - pad * 2;
            int y = 10;
            _pbHead.Bounds = new Rectangle(pad, y, cw, 24);
            y += 28;
            _pbHelp.Bounds = new Rectangle(pad, y, cw, 48);
            y += 52;
            int x = pad;
            _pbLKind.Location = new Point(x, y + 5);
            x = _pbLKind.Right + 6;
            _pbKind.Bounds = new Rectangle(x, y + 1, 90, 26);
            x += 100;
            _pbLValue.Location = new Point(x, y + 5);
            x = _pbLValue.Right + 6;
            // The value box is 220-460 px wide, leaving room for the account box to its right.
            _pbValue.Bounds = new Rectangle(x, y, Math.Max(220, Math.Min(460, cw - x - 160)), 26);
            x = _pbValue.Right + 12;
            _pbLAcc.Location = new Point(x, y + 5);
            x = _pbLAcc.Right + 6;
            _pbAcc.Bounds = new Rectangle(x, y, 110, 26);
            y += 34;
            x = pad;
            _pbLNote.Location = new Point(x, y + 5);
            x = _pbLNote.Right + 6;
            _pbNote.Bounds = new Rectangle(x, y, Math.Max(240, Math.Min(520, cw - x - 190)), 26);
            x = _pbNote.Right + 12;
            _pbAdd.Bounds = new Rectangle(x, y - 1, 170, 28);
            y += 34;
            _pbStatus.Bounds = new Rectangle(pad, y, cw, 20);
            y += 26;
            _pbListHead.Bounds = new Rectangle(pad, y, cw, 24);
            y += 28;
            _pbShowAll.Location = new Point(pad, y + 4);
            _pbRefresh.Bounds = new Rectangle(rw - pad - 100, y, 100, 26);
            y += 32;
            // The list takes what remains after the form, keeping 44 px for the Remove button, but
            // is at least 80 px high.
            int avail = Math.Max(80, _banView.ClientSize.Height - y - 44);
            _lvPerm.Bounds = new Rectangle(pad, y, cw, avail);
            y = _lvPerm.Bottom + 6;
            _pbRemove.Bounds = new Rectangle(pad, y, 210, 28);
        }

        /// <summary>
        /// Lays out a header and a list under it. The list height is 26 px for the header row plus
        /// 18 px per data row, so 5 rows give 116 px. Returns the y 12 px below the list.
        /// </summary>
        private static int Sect(Label head, ListView lv, int pad, int y, int rw, int rows)
        {
            head.Bounds = new Rectangle(pad, y, rw, 22);
            y += 26;
            lv.Bounds = new Rectangle(pad, y, rw, 26 + rows * 18);
            return lv.Bottom + 12;
        }

        /// <summary>
        /// Thousands separators without regard to the machine's culture: 1234567 gives "1,234,567".
        /// </summary>
        private static string N(int v) { return v.ToString("N0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Empty or non-numeric text and values outside int range all give 0.
        /// </summary>
        private static int PInt(TextBox t)
        {
            int v;
            return int.TryParse(t.Text.Trim(), out v) ? v : 0;
        }

        private static void Style(Label l, float size, Color c)
        {
            l.Font = new Font("Segoe UI", size);
            l.ForeColor = c;
            l.BackColor = Color.Transparent;
        }

        private void CardHead(Label l, string t)
        {
            // Two leading spaces indent the text inside the blue bar.
            l.Text = "  " + t;
            l.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            l.ForeColor = Ink;
            l.BackColor = Head;
            l.AutoSize = false;
            l.TextAlign = ContentAlignment.MiddleLeft;
        }

        private void StyleBox(TextBox t)
        {
            t.BackColor = Field;
            t.ForeColor = Ink;
            t.BorderStyle = BorderStyle.FixedSingle;
            t.Font = new Font("Segoe UI", 9.5f);
        }

        private void StyleBtn(FlatButton b, Color normal, Color hover, Color fg)
        {
            b.Normal = normal;
            b.Hover = hover;
            b.ForeColor = fg;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        }

        /// <summary>
        /// The active tab is red and keeps that colour on hover; inactive tabs use the line colour.
        /// Invalidate repaints right away.
        /// </summary>
        private void StyleTab(FlatButton b, bool active)
        {
            b.Normal = active ? Accent : Line;
            b.Hover = active ? Accent : Field;
            b.ForeColor = Ink;
            b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            b.Invalidate();
        }

        /// <summary>
        /// Nav buttons are added to the nav column here; the click runs the given action.
        /// </summary>
        private void NavBtn(FlatButton b, string text, Action onClick)
        {
            b.Text = text;
            b.ForeColor = Ink;
            b.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            b.Normal = Line;
            b.Hover = Field;
            b.Click += (s, e) => onClick();
            _nav.Controls.Add(b);
        }

        private void StyleNav(FlatButton b, bool active)
        {
            b.Normal = active ? Accent : Line;
            b.Hover = active ? Accent : Field;
            b.Invalidate();
        }

        private ColumnHeader Col(string text, int width)
        {
            return new ColumnHeader { Text = text, Width = width };
        }

        /// <summary>
        /// Every list in the panel is a single-select details view with full-row select, grid lines
        /// and a fixed font, so column text lines up.
        /// </summary>
        private ListView MakeLv(ColumnHeader[] cols)
        {
            ListView lv = new ListView();
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.GridLines = true;
            lv.MultiSelect = false;
            lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lv.Columns.AddRange(cols);
            lv.BorderStyle = BorderStyle.FixedSingle;
            lv.BackColor = Field;
            lv.ForeColor = Ink;
            lv.Font = new Font("Consolas", 8.5f);
            return lv;
        }

        /// <summary>
        /// The first value becomes the row text (column 0) and the rest become sub-items in order;
        /// a null value becomes "". At least one value is needed.
        /// </summary>
        private static ListViewItem Row(params string[] cells)
        {
            ListViewItem it = new ListViewItem(cells[0] ?? "");
            for (int i = 1; i < cells.Length; i++) it.SubItems.Add(cells[i] ?? "");
            return it;
        }

        /// <summary>
        /// Returns the innermost exception's message, or a fixed failure text when there is none or
        /// reading it throws.
        /// </summary>
        private static string Fault(Task t)
        {
            try
            {
                Exception e = t.Exception == null ? null : t.Exception.GetBaseException();
                return e != null ? e.Message : "неуспех";
            }
            catch { return "неуспех"; }
        }
    }
}
