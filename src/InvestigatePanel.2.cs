/*
 * Builds an owner-only investigation panel in Windows Forms with two modes, an account dossier and
 * an IP lookup, switched by two tab buttons. Every action follows one path: check the input on the
 * UI thread, call an async method on the bound LauncherApi, then use BeginInvoke to bring the
 * result back to the UI thread before touching any control. The loaded account name in _acc is the
 * state shared by the credit, VIP, ban, password and character actions. It is set only when a
 * dossier is applied, and most changes reload the dossier afterwards so every page shows the
 * server's current data. Bind must supply the API before searches do anything, and all control
 * placement is done by hand in DoLayout and its per-page helpers, which run again on every resize,
 * mode switch and page switch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    // Within-panel owner-only investigation (rendered like every other dashboard
    // panel — never a separate window). Two modes:
    //   Account : search a character/account/IP/HWID → full dossier (characters,
    //             IPs, machines, sessions, and ALTS — other accounts on the same
    //             HWID) + credit ledger editor + staff access control.
    //   By IP   : type an IP → every account / machine / session behind it.
    internal sealed class InvestigatePanel : Panel
    {
        /// <summary>
        /// Palette used by every control. Head is the background of section headers, and Accent
        /// marks bans, failures, the active tab and the active nav button.
        /// </summary>
        static readonly Color Dark = Color.FromArgb(25, 27, 36);
        static readonly Color Card = Color.FromArgb(35, 38, 49);
        static readonly Color Field = Color.FromArgb(48, 53, 69);
        static readonly Color Ink = Color.White;
        static readonly Color InkSoft = Color.FromArgb(160, 160, 174);
        static readonly Color Line = Color.FromArgb(44, 47, 60);
        static readonly Color Accent = Color.FromArgb(224, 52, 63);
        static readonly Color Gold = Color.FromArgb(224, 168, 46);
        static readonly Color GoldHot = Color.FromArgb(242, 192, 80);
        static readonly Color Good = Color.FromArgb(76, 194, 106);
        static readonly Color Head = Color.FromArgb(46, 116, 181);

        /// <summary>
        /// Parallel arrays indexed 0–4. CUR holds the short code sent to InvCreditAsync and CURNAME
        /// the display name. Both follow the order of the Credits fields WC, WP, WG, RD, AT read in
        /// ApplyAccount and DoCredit, so adding a currency means growing both arrays and every loop
        /// bound of 5.
        /// </summary>
        static readonly string[] CUR = { "WC", "WP", "WG", "RD", "AT" };
        static readonly string[] CURNAME = { "WCoinC", "WCoinP", "Goblin Points", "Ruud", "Coin ATM" };

        /// <summary>
        /// Set only by Bind. Search, load and change methods check it for null and return, mostly
        /// without a message, so nothing reaches the server until Bind has run.
        /// </summary>
        LauncherApi _api;
        InvAccount _accData;            // current account dossier (for log refresh)

        readonly Label _title = new Label();
        readonly FlatButton _close = new FlatButton();
        readonly FlatButton _tabAcc = new FlatButton();
        readonly FlatButton _tabIp = new FlatButton();

        // shared
        readonly Label _infoFoot = new Label();

        // ===================== Account mode =====================
        readonly Panel _accView = new Panel();
        readonly TextBox _q = new TextBox();
        readonly FlatButton _search = new FlatButton();
        readonly ListBox _matches = new ListBox();
        /// <summary>
        /// Results of the last search, kept index-aligned with the rows of _matches so OnPickMatch
        /// can map the selected row back to its account.
        /// </summary>
        List<InvMatch> _matchData = new List<InvMatch>();
        readonly Label _accHint = new Label();

        // left nav (Account mode) — switches the right-hand content page
        readonly Panel _nav = new Panel();
        readonly FlatButton _navOverview = new FlatButton();
        readonly FlatButton _navChars = new FlatButton();
        readonly FlatButton _navAccess = new FlatButton();
        readonly FlatButton _navLogs = new FlatButton();
        readonly Panel _body = new Panel();
        readonly Panel _pgOverview = new Panel();
        readonly Panel _pgChars = new Panel();
        readonly Panel _pgAccess = new Panel();
        readonly Panel _pgLogs = new Panel();
        readonly Panel _pgChar = new Panel();
        /// <summary>
        /// Name of the loaded account, or empty when none is loaded. Credit, VIP, ban and password
        /// actions check it before calling the API.
        /// </summary>
        string _acc = "";
        /// <summary>
        /// ShowPage also sets "char" while the character editor is shown. ApplyAccount checks for
        /// that value to leave the editor when a fresh dossier arrives.
        /// </summary>
        string _page = "overview";      // overview | chars | access | logs

        // overview page
        readonly Label _ovHead = new Label();
        readonly Label _hCredits = new Label();
        readonly Label[] _curName = new Label[5];
        readonly Label[] _curVal = new Label[5];
        readonly TextBox[] _curAmt = new TextBox[5];
        readonly FlatButton[] _curAdd = new FlatButton[5];
        readonly FlatButton[] _curSub = new FlatButton[5];
        readonly Label _lReason = new Label();
        readonly TextBox _reason = new TextBox();
        readonly Label _credStatus = new Label();
        readonly Label _hAdmin = new Label();
        readonly Label _banStatus = new Label();
        readonly FlatButton _banAcc = new FlatButton();
        readonly FlatButton _unbanAcc = new FlatButton();
        readonly Label _lNewPass = new Label();
        readonly TextBox _newPass = new TextBox();
        readonly FlatButton _setPass = new FlatButton();
        readonly Label _adminStatus = new Label();
        readonly Label _vipNow = new Label();
        readonly Label _lVip = new Label();
        readonly TextBox _vipLevel = new TextBox();
        readonly FlatButton _vipSet = new FlatButton();

        // characters page
        readonly Label _hChars = new Label();
        /// <summary>
        /// The ListView fields are created by MakeLv inside the Build methods, so they are null
        /// until the constructor has run those.
        /// </summary>
        ListView _lvChars;
        readonly FlatButton _btnEditChar = new FlatButton();
        readonly FlatButton _btnBanChar = new FlatButton();
        readonly FlatButton _btnUnbanChar = new FlatButton();
        readonly Label _charsHint = new Label();

        // access page
        readonly Label _hIps = new Label();
        ListView _lvIps;
        readonly Label _hHwids = new Label();
        ListView _lvHwids;
        readonly Label _hAlts = new Label();
        ListView _lvAlts;
        readonly Label _hSessions = new Label();
        ListView _lvSessions;

        // logs page — credit history + ban/unban history + password change history
        readonly FlatButton _logCred = new FlatButton();
        readonly FlatButton _logBan = new FlatButton();
        readonly FlatButton _logPass = new FlatButton();
        ListView _lvCredLog, _lvBan, _lvPassChg;
        string _logShown = "cred";

        // ===================== Character editor page =====================
        readonly Label _ceTitle = new Label();
        readonly FlatButton _ceBack = new FlatButton();
        readonly Label _ceCommonHead = new Label();
        readonly Label _ceStatsHead = new Label();
        readonly Label _ceMasterHead = new Label();
        /// <summary>
        /// Slots 0–14 get labels in BuildCharEditor, in the same order as the text boxes declared
        /// below. LayoutCharEditor pairs each index with its box.
        /// </summary>
        readonly Label[] _ceLbl = new Label[20];
        readonly TextBox _ceClass = new TextBox(), _ceLevel = new TextBox(),
            _ceResets = new TextBox(), _ceGres = new TextBox(),
            _ceMoney = new TextBox(), _ceLvlUp = new TextBox(), _cePk = new TextBox();
        readonly TextBox _ceStr = new TextBox(), _ceAgi = new TextBox(),
            _ceVit = new TextBox(), _ceEne = new TextBox();
        readonly TextBox _ceCmd = new TextBox(),
            _ceMlvl = new TextBox(), _ceMexp = new TextBox(), _ceMpoint = new TextBox();
        readonly FlatButton _ceSave = new FlatButton();
        readonly FlatButton _ceBan = new FlatButton();
        readonly FlatButton _ceUnban = new FlatButton();
        readonly Label _ceStatus = new Label();
        /// <summary>
        /// Character last loaded into the editor. DoCharSave writes the edited values into this
        /// same object before sending it, and the editor's ban buttons use its Name.
        /// </summary>
        InvCharEdit _editChar;

        // ===================== By IP mode =====================
        readonly Panel _ipView = new Panel();
        readonly Label _lIp = new Label();
        readonly TextBox _ipq = new TextBox();
        readonly FlatButton _ipSearch = new FlatButton();
        readonly Label _verdict = new Label();
        readonly Label _hIpAcc = new Label();
        ListView _lvIpAcc;
        readonly Label _hIpHw = new Label();
        ListView _lvIpHw;

        /// <summary>
        /// Raised by the close button. The host decides what closing the panel does.
        /// </summary>
        public event EventHandler CloseRequested;

        public InvestigatePanel()
        {
            // Double buffering cuts flicker when the many hand-placed controls are repositioned on
            // resize.
            DoubleBuffered = true;
            BackColor = Dark;
            AutoScroll = false;

            _title.Text = "PelvaFen CP";
            _title.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            _title.ForeColor = Ink;
            _title.AutoSize = true;
            _title.Location = new Point(24, 16);
            Controls.Add(_title);

            _close.Text = "✕";
            _close.Font = new Font("Segoe UI", 11f);
            _close.Normal = Line; _close.Hover = Accent; _close.ForeColor = Ink;
            _close.Size = new Size(34, 28);
            // Copying the handler to a local before the null test means it cannot become null
            // between the test and the call.
            _close.Click += delegate { var h = CloseRequested; if (h != null) h(this, EventArgs.Empty); };
            Controls.Add(_close);

            // Account mode starts active, which matches _ipView being hidden below.
            StyleTab(_tabAcc, true);
            _tabAcc.Text = "Акаунт";
            _tabAcc.Click += delegate { ShowIp(false); };
            StyleTab(_tabIp, false);
            _tabIp.Text = "По IP";
            _tabIp.Click += delegate { ShowIp(true); };
            Controls.Add(_tabAcc);
            Controls.Add(_tabIp);

            // Both views are built fully up front and later only their Visible flags change, so
            // switching modes keeps typed queries and loaded results.
            BuildAccView();
            BuildIpView();
            Controls.Add(_accView);
            Controls.Add(_ipView);
            _ipView.Visible = false;

            _infoFoot.ForeColor = InkSoft;
            _infoFoot.Font = new Font("Segoe UI", 7.5f);
            _infoFoot.AutoSize = false;
            _infoFoot.Text = "Админ акаунти: htdocs\\api\\launcher\\_shop.php (SHOP_ADMIN, запетая за още: 'pelvafen,operator')  ·  " +
                             "Кредити: CashShopData · Login история: MuExp_LoginHist · Логове: MuExp_CreditLog / MuExp_BanLog / MuExp_PassChange  ·  Само от лаунчъра.";
            Controls.Add(_infoFoot);
            // Moves the footer to the top of the z-order so the two full-width views never paint
            // over it.
            _infoFoot.BringToFront();

            // There is no docking or anchoring, so every size change must recompute all bounds.
            Resize += delegate { DoLayout(); };
        }

        public void Bind(LauncherApi api) { _api = api; }

        // Panel became visible: reset to a blank search.
        public void Load()
        {
            // Clearing _acc disables the account actions. EnableAccountPages(false) hides the nav
            // rail and pages, leaving only the search box, match list and hint until an account is
            // applied.
            _acc = ""; _accData = null;
            _accHint.Text = "Търси по герой, акаунт, IP или HWID.";
            ClearAll();
            EnableAccountPages(false);
            ShowPage("overview");
            DoLayout();
        }

        // ---------------- Account mode UI ----------------
        void BuildAccView()
        {
            _accView.BackColor = Dark;

            StyleBox(_q);
            // SuppressKeyPress keeps the Enter keystroke from reaching the text box, so Enter only
            // starts the search.
            _q.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoSearch(); }
            };
            _accView.Controls.Add(_q);

            StyleBtn(_search, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _search.Text = "Търси";
            _search.Click += delegate { DoSearch(); };
            _accView.Controls.Add(_search);

            _matches.BackColor = Field;
            _matches.ForeColor = Ink;
            _matches.BorderStyle = BorderStyle.FixedSingle;
            _matches.Font = new Font("Consolas", 8.5f);
            // With IntegralHeight off, the list takes exactly the 60-pixel height LayoutAcc gives
            // it instead of snapping to whole rows.
            _matches.IntegralHeight = false;
            // Picking a row loads that account. The event also fires when DoSearch auto-selects a
            // single hit.
            _matches.SelectedIndexChanged += delegate { OnPickMatch(); };
            _accView.Controls.Add(_matches);

            Style(_accHint, 8.5f, InkSoft);
            _accHint.AutoSize = false;
            _accView.Controls.Add(_accHint);

            // left nav — content pages
            _nav.BackColor = Card;
            _accView.Controls.Add(_nav);
            NavBtn(_navOverview, "Преглед", delegate { ShowPage("overview"); });
            NavBtn(_navChars, "Герои", delegate { ShowPage("chars"); });
            NavBtn(_navAccess, "Достъп", delegate { ShowPage("access"); });
            NavBtn(_navLogs, "Логове", delegate { ShowPage("logs"); });

            _body.BackColor = Dark;
            _accView.Controls.Add(_body);
            // Each page is built once and all five are stacked in _body at the same bounds.
            // ShowPage decides which one is visible.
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

        // page 1 — overview: credits (WC..AT) + ban control
        void BuildOverview()
        {
            _pgOverview.BackColor = Dark;
            _pgOverview.AutoScroll = true;

            _ovHead.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            _ovHead.ForeColor = Ink;
            _ovHead.AutoSize = false;
            _pgOverview.Controls.Add(_ovHead);

            CardHead(_hCredits, "Кредити  (директно в CashShopData — онлайн/офлайн)");
            _pgOverview.Controls.Add(_hCredits);
            // Builds one row per currency: name, balance, amount box, plus and minus buttons.
            for (int i = 0; i < 5; i++)
            {
                _curName[i] = new Label(); _curName[i].Text = CURNAME[i];
                Style(_curName[i], 9.5f, Ink); _curName[i].AutoSize = false;
                _pgOverview.Controls.Add(_curName[i]);

                _curVal[i] = new Label(); _curVal[i].Text = "0";
                _curVal[i].Font = new Font("Consolas", 10f, FontStyle.Bold);
                _curVal[i].ForeColor = Gold; _curVal[i].AutoSize = false;
                _curVal[i].TextAlign = ContentAlignment.MiddleRight;
                _pgOverview.Controls.Add(_curVal[i]);

                _curAmt[i] = new TextBox(); StyleBox(_curAmt[i]);
                _pgOverview.Controls.Add(_curAmt[i]);

                // The C# for-loop variable is shared across iterations, so each handler needs its
                // own copy of the index. Without it, every button would act on index 5.
                int idx = i;
                _curAdd[i] = new FlatButton();
                StyleBtn(_curAdd[i], Good, Color.FromArgb(106, 216, 136), Color.FromArgb(6, 26, 12));
                _curAdd[i].Text = "＋";
                // The amount box always holds a positive number, and the sign passed here decides
                // whether DoCredit adds or removes.
                _curAdd[i].Click += delegate { DoCredit(idx, +1); };
                _pgOverview.Controls.Add(_curAdd[i]);

                _curSub[i] = new FlatButton();
                StyleBtn(_curSub[i], Accent, Color.FromArgb(242, 85, 96), Ink);
                _curSub[i].Text = "－";
                _curSub[i].Click += delegate { DoCredit(idx, -1); };
                _pgOverview.Controls.Add(_curSub[i]);
            }

            _lReason.Text = "Причина (по избор):";
            Style(_lReason, 8.5f, InkSoft);
            _lReason.AutoSize = true;
            _pgOverview.Controls.Add(_lReason);
            StyleBox(_reason);
            _pgOverview.Controls.Add(_reason);

            _credStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _credStatus.ForeColor = InkSoft;
            _credStatus.AutoSize = false;
            _pgOverview.Controls.Add(_credStatus);

            // ---------------- Admin / ban control ----------------
            CardHead(_hAdmin, "Админ контрол");
            _pgOverview.Controls.Add(_hAdmin);

            _banStatus.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _banStatus.ForeColor = InkSoft;
            _banStatus.AutoSize = false;
            _pgOverview.Controls.Add(_banStatus);

            StyleBtn(_banAcc, Accent, Color.FromArgb(242, 85, 96), Ink);
            _banAcc.Text = "Бан акаунт";
            _banAcc.Click += delegate { DoBanAcc(true); };
            _pgOverview.Controls.Add(_banAcc);
            StyleBtn(_unbanAcc, Good, Color.FromArgb(106, 216, 136), Color.FromArgb(6, 26, 12));
            _unbanAcc.Text = "Отбан акаунт";
            _unbanAcc.Click += delegate { DoBanAcc(false); };
            _pgOverview.Controls.Add(_unbanAcc);

            _lNewPass.Text = "Нова парола (4–20):";
            Style(_lNewPass, 9f, InkSoft); _lNewPass.AutoSize = true;
            _pgOverview.Controls.Add(_lNewPass);
            StyleBox(_newPass);
            // Caps typing at 20 characters, the same upper bound DoSetPass checks.
            _newPass.MaxLength = 20;
            _pgOverview.Controls.Add(_newPass);
            StyleBtn(_setPass, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _setPass.Text = "Смени парола";
            _setPass.Click += delegate { DoSetPass(); };
            _pgOverview.Controls.Add(_setPass);

            _adminStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _adminStatus.ForeColor = InkSoft;
            _adminStatus.AutoSize = false;
            _pgOverview.Controls.Add(_adminStatus);

            // ---------------- VIP ----------
            _vipNow.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            _vipNow.ForeColor = Gold;
            _vipNow.AutoSize = false;
            _pgOverview.Controls.Add(_vipNow);

            _lVip.Text = "VIP ниво (0-100):";
            Style(_lVip, 9f, InkSoft); _lVip.AutoSize = true;
            _pgOverview.Controls.Add(_lVip);
            StyleBox(_vipLevel);
            // Three digits are enough for the 0–100 range that DoVipSet checks.
            _vipLevel.MaxLength = 3;
            _pgOverview.Controls.Add(_vipLevel);
            StyleBtn(_vipSet, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _vipSet.Text = "Задай VIP";
            _vipSet.Click += delegate { DoVipSet(); };
            _pgOverview.Controls.Add(_vipSet);
        }

        // page 2 — characters (double-click opens the character editor)
        void BuildChars()
        {
            _pgChars.BackColor = Dark;
            CardHead(_hChars, "Герои  (двоен клик или „Редактирай“)");
            _pgChars.Controls.Add(_hChars);
            // Seven unlabeled columns, filled by FillChars in this order: name, level, reset,
            // master reset, class, map, ban flag.
            _lvChars = MakeLv(C("", 140), C("", 60), C("", 60), C("", 60), C("", 55), C("", 55), C("", 55));
            // Double-click and the edit button share one path, so both need a selected row.
            _lvChars.DoubleClick += delegate { EditSelectedChar(); };
            _pgChars.Controls.Add(_lvChars);

            StyleBtn(_btnEditChar, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _btnEditChar.Text = "Редактирай";
            _btnEditChar.Click += delegate { EditSelectedChar(); };
            _pgChars.Controls.Add(_btnEditChar);
            StyleBtn(_btnBanChar, Accent, Color.FromArgb(242, 85, 96), Ink);
            _btnBanChar.Text = "Бан";
            _btnBanChar.Click += delegate { DoBanChar(true); };
            _pgChars.Controls.Add(_btnBanChar);
            StyleBtn(_btnUnbanChar, Good, Color.FromArgb(106, 216, 136), Color.FromArgb(6, 26, 12));
            _btnUnbanChar.Text = "Отбан";
            _btnUnbanChar.Click += delegate { DoBanChar(false); };
            _pgChars.Controls.Add(_btnUnbanChar);
            _charsHint.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _charsHint.ForeColor = InkSoft;
            _charsHint.AutoSize = false;
            _pgChars.Controls.Add(_charsHint);
        }

        // page 3 — access & sessions
        void BuildAccess()
        {
            _pgAccess.BackColor = Dark;
            _pgAccess.AutoScroll = true;

            CardHead(_hIps, "IP адреси");
            _pgAccess.Controls.Add(_hIps);
            // Columns match FillIps: address, use count, first seen, last seen.
            _lvIps = MakeLv(C("", 130), C("", 60), C("", 150), C("", 150));
            _pgAccess.Controls.Add(_lvIps);

            CardHead(_hHwids, "Машини (HWID)");
            _pgAccess.Controls.Add(_hHwids);
            // Columns match FillHwids: HWID, PC name, count, last seen, source.
            _lvHwids = MakeLv(C("", 250), C("", 130), C("", 55), C("", 150), C("", 70));
            _pgAccess.Controls.Add(_lvHwids);

            CardHead(_hAlts, "⚠ Други акаунти на същата машина");
            // Starting color only. FillAlts switches it to Head whenever the alts list is empty.
            _hAlts.BackColor = Accent;
            _pgAccess.Controls.Add(_hAlts);
            // Columns match FillAlts: account, shared HWID, count, last seen.
            _lvAlts = MakeLv(C("", 130), C("", 250), C("", 55), C("", 150));
            _pgAccess.Controls.Add(_lvAlts);

            CardHead(_hSessions, "Сесии (вход/изход)");
            _pgAccess.Controls.Add(_hSessions);
            // Columns match FillSessions: login, logout, minutes, IP, HWID, PC.
            _lvSessions = MakeLv(C("", 145), C("", 145), C("", 55), C("", 120), C("", 220), C("", 110));
            _pgAccess.Controls.Add(_lvSessions);
        }

        // page 4 — logs: №1 credit changes, №2 ban/unban, №3 password changes
        void BuildLogs()
        {
            _pgLogs.BackColor = Dark;
            StyleTab(_logCred, true);
            _logCred.Text = "Кредити";
            _logCred.Click += delegate { ShowLog("cred"); };
            StyleTab(_logBan, false);
            _logBan.Text = "Бан/Отбан";
            _logBan.Click += delegate { ShowLog("ban"); };
            StyleTab(_logPass, false);
            _logPass.Text = "Пароли";
            _logPass.Click += delegate { ShowLog("pass"); };
            _pgLogs.Controls.Add(_logCred);
            _pgLogs.Controls.Add(_logBan);
            _pgLogs.Controls.Add(_logPass);

            // The three log lists get the same bounds in LayoutLogs. ShowLog keeps exactly one of
            // them visible.
            _lvCredLog = MakeLv(C("", 145), C("", 60), C("", 90), C("", 90), C("", 90), C("", 160), C("", 90));
            _lvBan = MakeLv(C("", 145), C("", 60), C("", 130), C("", 80), C("", 90));
            _lvPassChg = MakeLv(C("", 150), C("", 110), C("", 150));
            _pgLogs.Controls.Add(_lvCredLog);
            _pgLogs.Controls.Add(_lvBan);
            _pgLogs.Controls.Add(_lvPassChg);
        }

        // ---------------- Character editor page ----------------
        void BuildCharEditor()
        {
            _pgChar.BackColor = Dark;
            _pgChar.AutoScroll = true;
            _ceTitle.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            _ceTitle.ForeColor = Ink; _ceTitle.AutoSize = false;
            _pgChar.Controls.Add(_ceTitle);
            StyleBtn(_ceBack, Line, Field, Ink);
            _ceBack.Text = "← Назад";
            // Going back does not save. Edited text stays in the boxes until the next
            // OpenCharEditor refills them.
            _ceBack.Click += delegate { ShowPage("chars"); };
            _pgChar.Controls.Add(_ceBack);

            CardHead(_ceCommonHead, "Основни");
            _pgChar.Controls.Add(_ceCommonHead);
            CardHead(_ceStatsHead, "Статистики");
            _pgChar.Controls.Add(_ceStatsHead);
            CardHead(_ceMasterHead, "Master Level");
            _pgChar.Controls.Add(_ceMasterHead);

            string[] names = { "Клас (номер):", "Ниво:", "Resets:", "Grand Resets:",
                "Money (Zen):", "Level-Up точки:", "PK Level:",
                "Strength:", "Dexterity:", "Vitality:", "Energy:", "Command:",
                "Master Level:", "Master Exp:", "Master точки:" };
            // Creates 15 labels, one for each of the 15 text boxes added below.
            for (int i = 0; i < 15; i++)
            {
                _ceLbl[i] = new Label();
                Style(_ceLbl[i], 9f, InkSoft);
                _ceLbl[i].Text = names[i];
                _ceLbl[i].AutoSize = false;
                _pgChar.Controls.Add(_ceLbl[i]);
            }
            // This order must match the names array, because label i and box i are laid out as a
            // pair.
            foreach (TextBox tb in new[] { _ceClass, _ceLevel, _ceResets, _ceGres, _ceMoney,
                     _ceLvlUp, _cePk, _ceStr, _ceAgi, _ceVit, _ceEne, _ceCmd, _ceMlvl, _ceMexp, _ceMpoint })
            {
                StyleBox(tb);
                _pgChar.Controls.Add(tb);
            }

            StyleBtn(_ceSave, Good, Color.FromArgb(106, 216, 136), Color.FromArgb(6, 26, 12));
            _ceSave.Text = "Запази промените";
            _ceSave.Click += delegate { DoCharSave(); };
            _pgChar.Controls.Add(_ceSave);
            StyleBtn(_ceBan, Accent, Color.FromArgb(242, 85, 96), Ink);
            _ceBan.Text = "Бан герой";
            _ceBan.Click += delegate { DoBanCharName(true); };
            _pgChar.Controls.Add(_ceBan);
            StyleBtn(_ceUnban, Line, Field, Ink);
            _ceUnban.Text = "Отбан герой";
            _ceUnban.Click += delegate { DoBanCharName(false); };
            _pgChar.Controls.Add(_ceUnban);

            _ceStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _ceStatus.ForeColor = InkSoft;
            _ceStatus.AutoSize = false;
            _pgChar.Controls.Add(_ceStatus);
        }

        // ---------------- By-IP mode UI ----------------
        void BuildIpView()
        {
            _ipView.BackColor = Dark;
            _ipView.AutoScroll = true;

            _lIp.Text = "IP адрес:";
            Style(_lIp, 9f, InkSoft); _lIp.AutoSize = true;
            _ipView.Controls.Add(_lIp);
            StyleBox(_ipq);
            _ipq.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoIp(); }
            };
            _ipView.Controls.Add(_ipq);
            StyleBtn(_ipSearch, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _ipSearch.Text = "Разследвай";
            _ipSearch.Click += delegate { DoIp(); };
            _ipView.Controls.Add(_ipSearch);

            _verdict.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _verdict.ForeColor = Gold;
            _verdict.AutoSize = false;
            _ipView.Controls.Add(_verdict);

            CardHead(_hIpAcc, "Акаунти от това IP");
            _ipView.Controls.Add(_hIpAcc);
            // Columns match DoIp: account, sessions, HWID count, first seen, last seen.
            _lvIpAcc = MakeLv(C("", 130), C("", 65), C("", 70), C("", 150), C("", 150));
            _ipView.Controls.Add(_lvIpAcc);

            CardHead(_hIpHw, "Машини от това IP  (същ HWID = същият човек)");
            _ipView.Controls.Add(_hIpHw);
            // Columns match DoIp: HWID, PC name, account count, sessions, last seen, source.
            _lvIpHw = MakeLv(C("", 250), C("", 130), C("", 70), C("", 65), C("", 150), C("", 80));
            _ipView.Controls.Add(_lvIpHw);
        }

        /// <summary>
        /// Switches between the two modes: only one view is visible, and both tab buttons are
        /// restyled so the active one uses Accent.
        /// </summary>
        void ShowIp(bool ip)
        {
            _ipView.Visible = ip; _accView.Visible = !ip;
            StyleTab(_tabAcc, !ip); StyleTab(_tabIp, ip);
            DoLayout();
        }

        /// <summary>
        /// Shows exactly the page named by key. "char" has no nav button, so all four nav buttons
        /// look inactive while the editor is open. An unknown key hides every page.
        /// </summary>
        void ShowPage(string key)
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

        /// <summary>
        /// Same pattern as ShowPage, for the three log lists inside the logs page.
        /// </summary>
        void ShowLog(string which)
        {
            _logShown = which;
            _lvCredLog.Visible = which == "cred";
            _lvBan.Visible = which == "ban";
            _lvPassChg.Visible = which == "pass";
            StyleTab(_logCred, which == "cred");
            StyleTab(_logBan, which == "ban");
            StyleTab(_logPass, which == "pass");
            DoLayout();
        }

        /// <summary>
        /// Nav rail and body are shown or hidden together, so no page is reachable without a loaded
        /// account.
        /// </summary>
        void EnableAccountPages(bool on) { _nav.Visible = on; _body.Visible = on; }

        // ---------------- search / load ----------------
        void DoSearch()
        {
            if (_api == null) return;
            string t = _q.Text.Trim();
            if (t == "") { _accHint.Text = "Напиши нещо за търсене."; return; }
            _accHint.Text = "Търся...";
            // ContinueWith runs its delegate on a thread-pool thread, so all control work is
            // wrapped in BeginInvoke to run on the UI thread.
            _api.InvSearchAsync(t).ContinueWith(delegate(Task<List<InvMatch>> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        // On failure it returns before clearing anything, so the previous match
                        // list stays on screen under the error text.
                        if (r.IsFaulted) { _accHint.Text = "Грешка: " + Fault(r); return; }
                        // A null result is treated as an empty list, which shows the no-match
                        // hint.
                        _matchData = r.Result ?? new List<InvMatch>();
                        _matches.Items.Clear();
                        foreach (InvMatch m in _matchData)
                        {
                            string chars = (m.Chars != null && m.Chars.Count > 0) ? string.Join(", ", m.Chars.ToArray()) : "(без герой)";
                            // Consolas is monospaced, so the padded fields line up. For example,
                            // an account "abc" online with chars A and B, found by "ip", becomes
                            // "abc" padded to 11 characters, the online marker padded to 7, then
                            // "A, B  [ip]".
                            _matches.Items.Add(string.Format("{0,-11} {1,-7} {2}  [{3}]", m.Account, m.Online ? "ОНЛАЙН" : "", chars, m.By));
                        }
                        _accHint.Text = _matchData.Count == 0 ? "Нищо не съвпадна." : (_matchData.Count + " резултат(а). Кликни за досие.");
                        // Setting the index raises SelectedIndexChanged, so a single hit opens its
                        // dossier without a click.
                        if (_matchData.Count == 1) _matches.SelectedIndex = 0;
                        DoLayout();
                    }));
                }
                catch { }
            });
        }

        void OnPickMatch()
        {
            int i = _matches.SelectedIndex;
            // Rejects -1, which occurs when the list is cleared or nothing is selected, and any
            // index past the current results.
            if (i < 0 || i >= _matchData.Count) return;
            LoadAccount(_matchData[i].Account);
        }

        void LoadAccount(string acc)
        {
            // Does nothing for an empty name or before Bind. _acc and the pages change only later
            // in ApplyAccount.
            if (_api == null || acc == "") return;
            _accHint.Text = "Зареждам " + acc + "...";
            _api.InvAccountAsync(acc).ContinueWith(delegate(Task<InvAccount> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        if (r.IsFaulted) { _accHint.Text = "Грешка: " + Fault(r); return; }
                        ApplyAccount(r.Result);
                    }));
                }
                catch { }
            });
        }

        void ApplyAccount(InvAccount a)
        {
            // A null dossier leaves the previously loaded account and pages as they were.
            if (a == null) { _accHint.Text = "Няма данни."; return; }
            _accData = a; _acc = a.Account;
            EnableAccountPages(true);
            _accHint.Text = a.Account + " заредено.";

            string state = (a.Online ? "● ОНЛАЙН (" + a.OnlineIp + ")" : "○ офлайн") + (a.AccBanned ? "   ⛔ БАННАТ" : "");
            _ovHead.Text = a.Account + "   " + state;
            // The color shows ban first, then online, then plain.
            _ovHead.ForeColor = a.AccBanned ? Accent : (a.Online ? Good : Ink);

            int[] v = { a.Credits.WC, a.Credits.WP, a.Credits.WG, a.Credits.RD, a.Credits.AT };
            // N formats with invariant thousands separators, e.g. 1234567 shows as "1,234,567".
            for (int i = 0; i < 5; i++) _curVal[i].Text = N(v[i]);

            // ban status
            _banStatus.Text = a.AccBanned ? "Акаунтът е БАННАТ (bloc_code=1)." : "Акаунтът НЕ е баннат.";
            _banStatus.ForeColor = a.AccBanned ? Accent : Good;
            // Only the action that changes the current state is enabled: a banned account can only
            // be unbanned, and vice versa.
            _banAcc.Enabled = !a.AccBanned;
            _unbanAcc.Enabled = a.AccBanned;

            // Also pre-fills the VIP level box with the current level.
            ShowVip(a);

            FillChars(a.Chars);
            FillIps(a.Ips);
            FillHwids(a.Hwids);
            FillSessions(a.Sessions);
            FillAlts(a.Alts);
            FillCredLog(a.CreditLog);
            FillBan(a.BanLog);
            FillPassChg(a.PassChanges);
            // Status lines from actions on the previous account are cleared, so they do not seem
            // to belong to this one.
            _credStatus.Text = "";
            _adminStatus.Text = "";
            _charsHint.Text = "";
            // a fresh account profile → back to the overview page
            if (_page == "char") { ShowPage("overview"); return; }
            DoLayout();
        }

        void DoCredit(int idx, int sign)
        {
            if (_api == null) return;
            if (_acc == "") { _credStatus.Text = "Първо зареди акаунт."; _credStatus.ForeColor = Accent; return; }
            long amt;
            // Empty, non-numeric, zero and negative input are all rejected with a message naming
            // the currency row. Direction comes only from the button.
            if (!long.TryParse(_curAmt[idx].Text.Trim(), out amt) || amt <= 0) { _credStatus.Text = "Число в реда на " + CURNAME[idx] + "."; _credStatus.ForeColor = Accent; return; }
            // Clamps to 2,000,000,000, which is below int.MaxValue (2,147,483,647), so the int
            // cast is exact. For example, "5000000000" becomes 2,000,000,000.
            if (amt > 2000000000) amt = 2000000000;
            // Example: amount "1500" with the minus button gives signed = -1500 and code CUR[idx],
            // e.g. "WP" for row 1.
            int signed = sign * (int)amt;
            _credStatus.Text = (sign > 0 ? "Добавям " : "Махам ") + N((int)amt) + " " + CURNAME[idx] + "...";
            _credStatus.ForeColor = InkSoft;
            // The account is captured now, so the request goes to the account loaded at click
            // time.
            string acc = _acc;
            _api.InvCreditAsync(acc, CUR[idx], signed, _reason.Text.Trim()).ContinueWith(delegate(Task<InvCreditResult> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        if (r.IsFaulted) { _credStatus.Text = "Грешка: " + Fault(r); _credStatus.ForeColor = Accent; return; }
                        InvCreditResult cr = r.Result;
                        // All five balances are refreshed from the server response, not only the
                        // changed one.
                        int[] v = { cr.Credits.WC, cr.Credits.WP, cr.Credits.WG, cr.Credits.RD, cr.Credits.AT };
                        for (int i = 0; i < 5; i++) _curVal[i].Text = N(v[i]);
                        _curAmt[idx].Text = "";
                        // Before and After come from the server, so the line shows the real
                        // change, e.g. "Ruud: 1,000 → 2,500".
                        _credStatus.Text = CURNAME[idx] + ": " + N(cr.Before) + " → " + N(cr.After) + (cr.Online ? "  (онлайн — опреснява при релог)" : "  (готово)");
                        _credStatus.ForeColor = cr.Online ? Gold : Good;
                        // The response carries balances but no ledger, so the account is fetched
                        // again to show the new log entry.
                        RefreshLogs();
                    }));
                }
                catch { }
            });
        }

        void ShowVip(InvAccount a)
        {
            // Level and points both zero or below count as no VIP.
            if (a.VipLevel <= 0 && a.VipPoints <= 0)
            {
                _vipNow.Text = "VIP: няма (0 точки)";
            }
            else
            {
                // Example: level 2, 1500 points, next 3, missing 500 gives "VIP 2 - 1,500 …" plus
                // the 500 still missing to VIP 3. A VipNext of 0 or below shows the top-level
                // wording instead.
                _vipNow.Text = "VIP " + a.VipLevel + " - " + N(a.VipPoints) + " точки" +
                    (a.VipNext > 0 ? "  (още " + N(a.VipMissing) + " до VIP " + a.VipNext + ")" : "  (най-високото)");
            }
            _vipLevel.Text = a.VipLevel.ToString();
        }

        void DoVipSet()
        {
            if (_api == null || _acc == "") { _adminStatus.Text = "Първо зареди акаунт."; _adminStatus.ForeColor = Accent; return; }
            int lvl;
            // Accepts whole numbers 0–100 only. Anything else sets a red status and stops.
            if (!int.TryParse(_vipLevel.Text.Trim(), out lvl) || lvl < 0 || lvl > 100)
            { _adminStatus.Text = "VIP ниво: число 0-100."; _adminStatus.ForeColor = Accent; return; }
            _adminStatus.Text = "Задавам VIP " + lvl + " на " + _acc + "...";
            _adminStatus.ForeColor = InkSoft;
            string acc = _acc;
            _api.InvVipSetAsync(acc, lvl).ContinueWith(delegate(Task<InvAccount> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        if (r.IsFaulted) { _adminStatus.Text = "Грешка: " + Fault(r); _adminStatus.ForeColor = Accent; return; }
                        // The server returns the updated account, but only the VIP line and box
                        // are refreshed, not the rest of the dossier.
                        ShowVip(r.Result);
                        _adminStatus.Text = acc + " е VIP " + r.Result.VipLevel + " (играта го вижда до 1 минута).";
                        _adminStatus.ForeColor = Good;
                    }));
                }
                catch { }
            });
        }

        void DoBanAcc(bool ban)
        {
            if (_api == null || _acc == "") { _adminStatus.Text = "Първо зареди акаунт."; _adminStatus.ForeColor = Accent; return; }
            _adminStatus.Text = (ban ? "Банвам " : "Отбанвам ") + _acc + "...";
            _adminStatus.ForeColor = InkSoft;
            string acc = _acc;
            _api.InvBanAccountAsync(acc, ban).ContinueWith(delegate(Task<bool> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        if (r.IsFaulted) { _adminStatus.Text = "Грешка: " + Fault(r); _adminStatus.ForeColor = Accent; return; }
                        // Reloads the whole dossier, so the header, ban status, ban buttons and
                        // ban log all show the new state.
                        LoadAccount(acc);   // refreshes state
                    }));
                }
                catch { }
            });
        }

        void DoSetPass()
        {
            if (_api == null || _acc == "") { _adminStatus.Text = "Първо зареди акаунт."; _adminStatus.ForeColor = Accent; return; }
            string pw = _newPass.Text;
            // Length is checked on the untrimmed text, so leading or trailing spaces count and are
            // sent as part of the password.
            if (pw.Length < 4 || pw.Length > 20) { _adminStatus.Text = "Паролата е 4–20 знака."; _adminStatus.ForeColor = Accent; return; }
            _adminStatus.Text = "Сменям паролата...";
            _adminStatus.ForeColor = InkSoft;
            string acc = _acc;
            _api.InvSetPassAsync(acc, pw).ContinueWith(delegate(Task<bool> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        if (r.IsFaulted) { _adminStatus.Text = "Грешка: " + Fault(r); _adminStatus.ForeColor = Accent; return; }
                        _adminStatus.Text = "Паролата на " + acc + " е сменена (лог: само кой/кога).";
                        _adminStatus.ForeColor = Good;
                        // The box is cleared only on success, so after a failure the text can be
                        // retried.
                        _newPass.Text = "";
                        LoadAccount(acc);
                    }));
                }
                catch { }
            });
        }

        // Ban/unban the character highlighted in the list.
        void DoBanChar(bool ban)
        {
            // The lists are single-select, so item 0 is the only selection. Its text is the
            // character name because FillChars puts Name first.
            if (_lvChars.SelectedItems.Count == 0) { _charsHint.Text = "Избери герой."; _charsHint.ForeColor = Accent; return; }
            BanCharByName(_lvChars.SelectedItems[0].Text, ban,
                delegate(string m) { _charsHint.Text = m; });
        }

        void DoBanCharName(bool ban)
        {
            // Editor-side ban. It does nothing if no character has been loaded into the editor.
            if (_editChar == null) return;
            BanCharByName(_editChar.Name, ban, delegate(string m) { _ceStatus.Text = m; });
        }

        /// <summary>
        /// Shared by the list and the editor. The status callback sends messages to whichever label
        /// the caller owns, and the account is captured at call time so the reload targets the
        /// account loaded when the ban started.
        /// </summary>
        void BanCharByName(string name, bool ban, Action<string> status)
        {
            if (_api == null || name == "") return;
            status((ban ? "Банвам " : "Отбанвам ") + name + "...");
            string acc = _acc;
            _api.InvBanCharAsync(name, ban).ContinueWith(delegate(Task<bool> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        if (r.IsFaulted) { status("Грешка: " + Fault(r)); return; }
                        status("Герой " + name + (ban ? " е БАННАТ." : " е отбаннат."));
                        // The reload goes through ApplyAccount. When the ban was started from the
                        // editor, that moves the view to the overview page.
                        if (acc != "") LoadAccount(acc);
                    }));
                }
                catch { }
            });
        }

        // ---------------- character editor ----------------
        void EditSelectedChar()
        {
            if (_lvChars.SelectedItems.Count == 0) { _charsHint.Text = "Избери герой."; _charsHint.ForeColor = Accent; return; }
            OpenCharEditor(_lvChars.SelectedItems[0].Text);
        }

        /// <summary>
        /// The editor page is shown only after the data arrives. A failure leaves the characters
        /// page with a red hint.
        /// </summary>
        void OpenCharEditor(string name)
        {
            if (_api == null || name == "") return;
            _charsHint.Text = "Зареждам " + name + "...";
            _charsHint.ForeColor = InkSoft;
            _api.InvCharInfoAsync(name).ContinueWith(delegate(Task<InvCharEdit> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        if (r.IsFaulted) { _charsHint.Text = "Грешка: " + Fault(r); _charsHint.ForeColor = Accent; return; }
                        _editChar = r.Result;
                        FillCharEditor(_editChar);
                        _charsHint.Text = "";
                        ShowPage("char");
                    }));
                }
                catch { }
            });
        }

        void FillCharEditor(InvCharEdit c)
        {
            // A null result leaves the editor boxes as they were, though OpenCharEditor still
            // switches to the editor page.
            if (c == null) return;
            _ceTitle.Text = "Редактирай герой: " + c.Name + (c.Banned ? "   ⛔ БАННАТ" : "");
            _ceTitle.ForeColor = c.Banned ? Accent : Ink;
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
            bool hasMl = c.HasMl;
            // With no master-level row the three master boxes are disabled, but their values still
            // show and DoCharSave still checks and sends them.
            _ceMlvl.Enabled = _ceMexp.Enabled = _ceMpoint.Enabled = hasMl;
            _ceStatus.Text = hasMl ? "" : "Този герой няма master level ред — тези полета са неактивни.";
            _ceStatus.ForeColor = InkSoft;
            // As on the overview page, only the ban action opposite to the current state is
            // enabled.
            _ceBan.Enabled = !c.Banned;
            _ceUnban.Enabled = c.Banned;
        }

        void DoCharSave()
        {
            if (_api == null || _editChar == null) return;
            InvCharEdit c = _editChar;
            // All 15 boxes are checked before anything is written, so invalid input leaves
            // _editChar untouched. For example, "12a" in any box stops the save and echoes that
            // text.
            foreach (TextBox t in new[] { _ceClass, _ceLevel, _ceResets, _ceGres, _ceMoney, _ceLvlUp, _cePk, _ceStr, _ceAgi, _ceVit, _ceEne, _ceCmd, _ceMlvl, _ceMexp, _ceMpoint })
            { int v; if (!int.TryParse(t.Text.Trim(), out v)) { _ceStatus.Text = "Само цели числа: " + t.Text; _ceStatus.ForeColor = Accent; return; } }
            // Parsing cannot fail after the check above, so PInt's fallback of 0 is never used
            // here.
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
            // _editChar now holds the new values even if the save later fails.
            _ceStatus.Text = "Записвам...";
            _ceStatus.ForeColor = InkSoft;
            string acc = _acc;
            _api.InvCharSaveAsync(c).ContinueWith(delegate(Task<bool> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        if (r.IsFaulted) { _ceStatus.Text = "Грешка: " + Fault(r); _ceStatus.ForeColor = Accent; return; }
                        _ceStatus.Text = "Записано. (ако е онлайн, се прилага при изход)";
                        _ceStatus.ForeColor = Good;
                        // Reloading through ApplyAccount refreshes the characters list and moves
                        // the view off the editor to the overview.
                        if (acc != "") LoadAccount(acc);
                    }));
                }
                catch { }
            });
        }

        // ---------------- By-IP mode ----------------
        void DoIp()
        {
            if (_api == null) return;
            string ip = _ipq.Text.Trim();
            // An empty query only sets a hint. Input is otherwise passed as typed, apart from
            // trimming.
            if (ip == "") { _verdict.Text = "Напиши IP адрес."; return; }
            _verdict.Text = "Разследвам " + ip + "...";
            _api.InvIpAsync(ip).ContinueWith(delegate(Task<InvIpReport> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        if (r.IsFaulted) { _verdict.Text = "Грешка: " + Fault(r); return; }
                        InvIpReport rep = r.Result;
                        // The verdict is server-supplied text shown as received.
                        _verdict.Text = rep.Verdict;
                        // BeginUpdate and EndUpdate stop the list from repainting once per added
                        // row.
                        _lvIpAcc.BeginUpdate(); _lvIpAcc.Items.Clear();
                        foreach (InvIpAccount a in rep.Accounts)
                            _lvIpAcc.Items.Add(Row(a.Account, N(a.Sessions), N(a.Hwids), a.First, a.Last));
                        _lvIpAcc.EndUpdate();
                        _lvIpHw.BeginUpdate(); _lvIpHw.Items.Clear();
                        foreach (InvIpHwid h in rep.Hwids)
                            _lvIpHw.Items.Add(Row(h.Hwid, h.Pc, N(h.Accounts), N(h.Sessions), h.Last, h.Src));
                        _lvIpHw.EndUpdate();
                        DoLayout();
                    }));
                }
                catch { }
            });
        }

        // re-read the loaded account so the credit ledger shows the new entry
        void RefreshLogs()
        {
            // Refreshes only the three log lists and the stored dossier. DoCredit has already
            // updated the balances. A failure or null result is ignored without a message.
            if (_api == null || _acc == "") return;
            // Reads _acc when the refresh runs, not when the credit was requested.
            string acc = _acc;
            _api.InvAccountAsync(acc).ContinueWith(delegate(Task<InvAccount> r)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        if (r.IsFaulted || r.Result == null) return;
                        _accData = r.Result;
                        FillCredLog(r.Result.CreditLog);
                        FillBan(r.Result.BanLog);
                        FillPassChg(r.Result.PassChanges);
                    }));
                }
                catch { }
            });
        }

        void ClearAll()
        {
            // Null checks let this run even before the Build methods have created the controls.
            for (int i = 0; i < 5; i++) { if (_curVal[i] != null) _curVal[i].Text = "0"; if (_curAmt[i] != null) _curAmt[i].Text = ""; }
            foreach (ListView lv in new[] { _lvChars, _lvIps, _lvHwids, _lvAlts, _lvSessions, _lvCredLog, _lvBan, _lvPassChg })
                if (lv != null) lv.Items.Clear();
            _ovHead.Text = ""; _banStatus.Text = ""; _adminStatus.Text = ""; _credStatus.Text = ""; _charsHint.Text = "";
        }

        /// <summary>
        /// The list must be non-null, because foreach over null throws. The same holds for every
        /// Fill method below.
        /// </summary>
        void FillChars(List<InvChar> list)
        {
            _lvChars.BeginUpdate(); _lvChars.Items.Clear();
            foreach (InvChar c in list)
            {
                // Class and map are numeric and go through N, so large values get separators too.
                ListViewItem it = Row(c.Name, N(c.Level), N(c.Reset), N(c.MReset), N(c.Class), N(c.Map), c.Banned ? "БАН" : "");
                // Banned characters are drawn in Accent so they stand out in the list.
                if (c.Banned) it.ForeColor = Accent;
                _lvChars.Items.Add(it);
            }
            _lvChars.EndUpdate();
        }

        void FillIps(List<InvIpUse> list)
        {
            _lvIps.BeginUpdate(); _lvIps.Items.Clear();
            foreach (InvIpUse r in list) _lvIps.Items.Add(Row(r.Ip, N(r.Count), r.First, r.Last));
            _lvIps.EndUpdate();
        }

        void FillHwids(List<InvHwid> list)
        {
            _lvHwids.BeginUpdate(); _lvHwids.Items.Clear();
            foreach (InvHwid r in list) _lvHwids.Items.Add(Row(r.Hwid, r.Pc, N(r.Count), r.Last, r.Src));
            _lvHwids.EndUpdate();
        }

        void FillSessions(List<InvSession> list)
        {
            _lvSessions.BeginUpdate(); _lvSessions.Items.Clear();
            foreach (InvSession s in list)
                _lvSessions.Items.Add(Row(s.In, s.Out == "" ? "(още онлайн)" : s.Out, s.Min < 0 ? "-" : N(s.Min), s.Ip, s.Hwid, s.Pc));
            _lvSessions.EndUpdate();
        }

        void FillAlts(List<InvAlt> list)
        {
            _lvAlts.BeginUpdate(); _lvAlts.Items.Clear();
            foreach (InvAlt r in list)
            {
                ListViewItem it = Row(r.Account, r.Hwid, N(r.Count), r.Last);
                it.ForeColor = Accent;
                _lvAlts.Items.Add(it);
            }
            _lvAlts.EndUpdate();
            // The header text shows the count and switches to Accent when any alts exist, or to
            // Head with a none text when the list is empty.
            _hAlts.Text = list.Count > 0 ? "⚠ Други акаунти на същата машина  (" + list.Count + ")" : "Други акаунти на същата машина  (няма)";
            _hAlts.BackColor = list.Count > 0 ? Accent : Head;
        }

        void FillCredLog(List<InvCredLog> list)
        {
            _lvCredLog.BeginUpdate(); _lvCredLog.Items.Clear();
            foreach (InvCredLog c in list)
            {
                // Positive deltas get an explicit "+", and N already prints negatives with "-".
                // For example, +500 shows "+500" in Good, -200 shows "-200" in Accent, and 0 shows
                // "0" in Good.
                ListViewItem it = Row(c.At, c.Cur, (c.Delta > 0 ? "+" : "") + N(c.Delta), N(c.Before), N(c.After), c.Reason, c.Admin);
                it.ForeColor = c.Delta >= 0 ? Good : Accent;
                _lvCredLog.Items.Add(it);
            }
            _lvCredLog.EndUpdate();
        }

        void FillBan(List<InvBanEntry> list)
        {
            _lvBan.BeginUpdate(); _lvBan.Items.Clear();
            foreach (InvBanEntry b in list)
            {
                // Kind "acc" shows as account and any other value as character. Action "ban" shows
                // as ban and any other value as unban.
                ListViewItem it = Row(b.At, b.Kind == "acc" ? "акаунт" : "герой", b.Target, b.Action == "ban" ? "БАН" : "отбан", b.Admin);
                it.ForeColor = b.Action == "ban" ? Accent : Good;
                _lvBan.Items.Add(it);
            }
            _lvBan.EndUpdate();
        }

        void FillPassChg(List<InvPassChange> list)
        {
            _lvPassChg.BeginUpdate(); _lvPassChg.Items.Clear();
            foreach (InvPassChange p in list)
            {
                // deliberately no password — only WHO changed it and WHEN
                _lvPassChg.Items.Add(Row(p.At, p.Admin, p.Ip));
            }
            _lvPassChg.EndUpdate();
        }

        // ---------------- layout ----------------
        void DoLayout()
        {
            // The close button stays 14 px from the top-right corner at any width.
            _close.Location = new Point(Width - _close.Width - 14, 14);
            _tabAcc.Bounds = new Rectangle(24, 52, 120, 30);
            _tabIp.Bounds = new Rectangle(148, 52, 120, 30);

            int footH = 46;
            int contentTop = 92;
            // Both views share the band between the 92 px header and the 46 px footer. For
            // example, Height 700 gives views 562 px tall and a footer at y 658 that is 38 px
            // high.
            _accView.Bounds = new Rectangle(0, contentTop, Width, Height - contentTop - footH);
            _ipView.Bounds = new Rectangle(0, contentTop, Width, Height - contentTop - footH);
            _infoFoot.Bounds = new Rectangle(24, Height - footH + 4, Width - 48, footH - 8);
            // Both views are laid out every time, including the hidden one, so switching modes
            // needs no extra layout.
            LayoutAcc();
            LayoutIp();
        }

        void LayoutAcc()
        {
            int pad = 20, w = _accView.ClientSize.Width, y = 12;
            // The search box is at most 360 px wide, leaving room for the 80 px button plus 8 px
            // gap. For example, w 400 gives 280.
            _q.Bounds = new Rectangle(pad, y, Math.Min(360, w - pad - 100), 26);
            _search.Bounds = new Rectangle(_q.Right + 8, y, 80, 26);
            y += 32;
            _matches.Bounds = new Rectangle(pad, y, w - pad * 2, 60);
            y = _matches.Bottom + 4;
            _accHint.Bounds = new Rectangle(pad, y, w - pad * 2, 18);
            y += 22;

            // nav rail (left) + content pane (right)
            int railW = 150, gap = 12;
            int railTop = y;
            // The rail and body fill down to 8 px above the view bottom, but never get less than
            // 200 px, so on very short windows they overflow.
            int railH = Math.Max(200, _accView.ClientSize.Height - railTop - 8);
            _nav.Bounds = new Rectangle(pad, railTop, railW, railH);
            int by = 10;
            foreach (FlatButton b in new[] { _navOverview, _navChars, _navAccess, _navLogs })
            {
                // Nav buttons are 34 px tall on a 40 px pitch, starting 10 px into the rail.
                b.Bounds = new Rectangle(10, by, railW - 20, 34);
                by += 40;
            }
            // The body takes the width left after both side paddings, the 150 px rail and the 12
            // px gap.
            _body.Bounds = new Rectangle(pad + railW + gap, railTop, w - pad * 2 - railW - gap, railH);
            int pw = _body.ClientSize.Width, ph = _body.ClientSize.Height;
            _pgOverview.Bounds = new Rectangle(0, 0, pw, ph);
            _pgChars.Bounds = new Rectangle(0, 0, pw, ph);
            _pgAccess.Bounds = new Rectangle(0, 0, pw, ph);
            _pgLogs.Bounds = new Rectangle(0, 0, pw, ph);
            // All five pages get the full body area, since only one is visible at a time.
            _pgChar.Bounds = new Rectangle(0, 0, pw, ph);
            LayoutOverview();
            LayoutChars();
            LayoutAccess();
            LayoutLogs();
            LayoutCharEditor();
        }

        void LayoutOverview()
        {
            int pad = 12, w = _pgOverview.ClientSize.Width - pad * 2, y = 6;
            _ovHead.Bounds = new Rectangle(pad, y, w, 26); y += 32;
            _hCredits.Bounds = new Rectangle(pad, y, w, 24); y += 30;
            // Each currency row is 32 px: name, balance, amount box, then + and − at fixed offsets
            // of 380 and 424.
            for (int i = 0; i < 5; i++)
            {
                _curName[i].Bounds = new Rectangle(pad, y + 3, 120, 22);
                _curVal[i].Bounds = new Rectangle(pad + 122, y + 2, 130, 24);
                _curAmt[i].Bounds = new Rectangle(pad + 262, y, 110, 26);
                _curAdd[i].Bounds = new Rectangle(pad + 380, y, 40, 26);
                _curSub[i].Bounds = new Rectangle(pad + 424, y, 40, 26);
                y += 32;
            }
            _lReason.Location = new Point(pad, y + 4);
            // The reason box starts 130 px in, past its label, and is at most 360 px wide.
            _reason.Bounds = new Rectangle(pad + 130, y, Math.Min(360, w - 130), 26); y += 32;
            _credStatus.Bounds = new Rectangle(pad, y, w, 20); y += 26;

            _hAdmin.Bounds = new Rectangle(pad, y, w, 24); y += 30;
            _banStatus.Bounds = new Rectangle(pad, y + 3, w, 22); y += 26;
            _banAcc.Bounds = new Rectangle(pad, y, 130, 28);
            _unbanAcc.Bounds = new Rectangle(pad + 140, y, 130, 28); y += 36;
            _lNewPass.Location = new Point(pad, y + 4);
            _newPass.Bounds = new Rectangle(pad + 150, y, 160, 26);
            _setPass.Bounds = new Rectangle(pad + 320, y, 130, 28); y += 34;
            // VIP block
            _vipNow.Bounds = new Rectangle(pad, y + 3, w, 22); y += 26;
            _lVip.Location = new Point(pad, y + 4);
            _vipLevel.Bounds = new Rectangle(pad + 150, y, 60, 26);
            _vipSet.Bounds = new Rectangle(pad + 220, y, 130, 28); y += 34;
            _adminStatus.Bounds = new Rectangle(pad, y, w, 20);
        }

        void LayoutChars()
        {
            int pad = 12, w = _pgChars.ClientSize.Width - pad * 2, y = 6;
            _hChars.Bounds = new Rectangle(pad, y, w, 24); y += 30;
            // Leaves 76 px under the list for the button row and hint, with a minimum list height
            // of 120.
            _lvChars.Bounds = new Rectangle(pad, y, w, Math.Max(120, _pgChars.ClientSize.Height - y - 76));
            y = _lvChars.Bottom + 8;
            _btnEditChar.Bounds = new Rectangle(pad, y, 120, 30);
            _btnBanChar.Bounds = new Rectangle(pad + 130, y, 90, 30);
            _btnUnbanChar.Bounds = new Rectangle(pad + 228, y, 90, 30);
            y += 36;
            _charsHint.Bounds = new Rectangle(pad, y, w, 20);
        }

        void LayoutAccess()
        {
            int pad = 12, w = _pgAccess.ClientSize.Width - pad * 2, y = 6;
            // The row counts set each list's fixed height through Sect. Sessions get the most
            // rows.
            y = Sect(_hIps, _lvIps, pad, y, w, 5);
            y = Sect(_hHwids, _lvHwids, pad, y, w, 5);
            y = Sect(_hAlts, _lvAlts, pad, y, w, 4);
            y = Sect(_hSessions, _lvSessions, pad, y, w, 7);
        }

        void LayoutLogs()
        {
            int pad = 12, w = _pgLogs.ClientSize.Width - pad * 2, y = 6;
            _logCred.Bounds = new Rectangle(pad, y, 110, 28);
            _logBan.Bounds = new Rectangle(pad + 116, y, 110, 28);
            _logPass.Bounds = new Rectangle(pad + 232, y, 110, 28);
            y += 36;
            // One rectangle for all three log lists, filling the page below the tabs with at least
            // 140 px of height.
            Rectangle box = new Rectangle(pad, y, w, Math.Max(140, _pgLogs.ClientSize.Height - y - 8));
            _lvCredLog.Bounds = box;
            _lvBan.Bounds = box;
            _lvPassChg.Bounds = box;
        }

        void LayoutCharEditor()
        {
            int pad = 12, w = _pgChar.ClientSize.Width;
            int y = 6;
            // The title leaves 110 px on the right for the back button.
            _ceTitle.Bounds = new Rectangle(pad, y, w - pad * 2 - 110, 26);
            _ceBack.Bounds = new Rectangle(w - pad - 100, y, 100, 28);
            y += 34;
            // Two columns, each at least 230 px. For example, width 700 gives colW (700-36)/2 =
            // 332 and col2 = 24+332 = 356.
            int colW = Math.Max(230, (w - pad * 3) / 2);
            int col1 = pad, col2 = pad * 2 + colW;
            int y1 = y, y2 = y;
            _ceCommonHead.Bounds = new Rectangle(col1, y1, colW, 24); y1 += 30;
            y1 = Field2(_ceLbl[0], _ceClass, col1, y1, colW);
            y1 = Field2(_ceLbl[1], _ceLevel, col1, y1, colW);
            y1 = Field2(_ceLbl[2], _ceResets, col1, y1, colW);
            y1 = Field2(_ceLbl[3], _ceGres, col1, y1, colW);
            y1 = Field2(_ceLbl[4], _ceMoney, col1, y1, colW);
            y1 = Field2(_ceLbl[5], _ceLvlUp, col1, y1, colW);
            y1 = Field2(_ceLbl[6], _cePk, col1, y1, colW);
            _ceStatsHead.Bounds = new Rectangle(col2, y2, colW, 24); y2 += 30;
            y2 = Field2(_ceLbl[7], _ceStr, col2, y2, colW);
            y2 = Field2(_ceLbl[8], _ceAgi, col2, y2, colW);
            y2 = Field2(_ceLbl[9], _ceVit, col2, y2, colW);
            y2 = Field2(_ceLbl[10], _ceEne, col2, y2, colW);
            y2 = Field2(_ceLbl[11], _ceCmd, col2, y2, colW);
            // The master block follows the stats block in the right column, with a 6 px gap above
            // its header.
            _ceMasterHead.Bounds = new Rectangle(col2, y2 + 6, colW, 24); y2 += 36;
            y2 = Field2(_ceLbl[12], _ceMlvl, col2, y2, colW);
            y2 = Field2(_ceLbl[13], _ceMexp, col2, y2, colW);
            y2 = Field2(_ceLbl[14], _ceMpoint, col2, y2, colW);

            // Buttons go under whichever column ends lower, so neither column overlaps them.
            int y3 = Math.Max(y1, y2) + 8;
            _ceSave.Bounds = new Rectangle(pad, y3, 180, 32);
            _ceBan.Bounds = new Rectangle(pad + 190, y3, 110, 32);
            _ceUnban.Bounds = new Rectangle(pad + 306, y3, 110, 32);
            y3 += 38;
            _ceStatus.Bounds = new Rectangle(pad, y3, w - pad * 2, 20);
        }

        /// <summary>
        /// Lays out one label-and-box row: a 120 px label, then a box filling the rest of the
        /// column from x+124, and returns the next row's y, 30 px lower.
        /// </summary>
        int Field2(Label l, TextBox t, int x, int y, int colW)
        {
            l.Bounds = new Rectangle(x, y + 3, 120, 22);
            t.Bounds = new Rectangle(x + 124, y, colW - 124, 24);
            return y + 30;
        }

        void LayoutIp()
        {
            int pad = 20, w = _ipView.ClientSize.Width - pad * 2, y = 10;
            _lIp.Location = new Point(pad, y + 4);
            _ipq.Bounds = new Rectangle(pad + 80, y, 200, 26);
            _ipSearch.Bounds = new Rectangle(_ipq.Right + 8, y, 110, 26);
            y += 36;
            _verdict.Bounds = new Rectangle(pad, y, w, 40); y += 46;
            y = Sect(_hIpAcc, _lvIpAcc, pad, y, w, 7);
            y = Sect(_hIpHw, _lvIpHw, pad, y, w, 7);
        }

        /// <summary>
        /// Places a 22 px header and under it a list of 26 + rows·18 px, and returns the y of the
        /// next section. For example, rows 5 at y 6 puts the list at 32, 116 px tall, and returns
        /// 160.
        /// </summary>
        int Sect(Label head, ListView lv, int pad, int y, int rw, int rows)
        {
            head.Bounds = new Rectangle(pad, y, rw, 22);
            y += 26;
            lv.Bounds = new Rectangle(pad, y, rw, 26 + rows * 18);
            return lv.Bottom + 12;
        }

        // ---------------- style/helpers ----------------
        static string N(int v) { return v.ToString("N0", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Returns 0 for text that is not a whole number. Callers that must reject bad input check
        /// it first.
        /// </summary>
        static int PInt(TextBox t) { int v; return int.TryParse(t.Text.Trim(), out v) ? v : 0; }

        /// <summary>
        /// The transparent background lets the dark page color show through behind the label.
        /// </summary>
        static void Style(Label l, float size, Color c)
        {
            l.Font = new Font("Segoe UI", size);
            l.ForeColor = c;
            l.BackColor = Color.Transparent;
        }
        void CardHead(Label l, string t)
        {
            // The two leading spaces give the text a small left inset inside the colored header
            // bar.
            l.Text = "  " + t;
            l.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            l.ForeColor = Ink; l.BackColor = Head; l.AutoSize = false;
            l.TextAlign = ContentAlignment.MiddleLeft;
        }
        void StyleBox(TextBox t) { t.BackColor = Field; t.ForeColor = Ink; t.BorderStyle = BorderStyle.FixedSingle; t.Font = new Font("Segoe UI", 9.5f); }
        void StyleBtn(FlatButton b, Color normal, Color hover, Color fg)
        { b.Normal = normal; b.Hover = hover; b.ForeColor = fg; b.Font = new Font("Segoe UI", 9f, FontStyle.Bold); }
        /// <summary>
        /// Invalidate forces a repaint so the new colors show at once, even if the pointer is over
        /// the button.
        /// </summary>
        void StyleTab(FlatButton b, bool active)
        { b.Normal = active ? Accent : Line; b.Hover = active ? Accent : Field; b.ForeColor = Ink; b.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold); b.Invalidate(); }
        /// <summary>
        /// Creates a rail button and adds it to _nav. Colors start inactive until ShowPage restyles
        /// the active one.
        /// </summary>
        void NavBtn(FlatButton b, string text, Action onClick)
        {
            b.Text = text; b.ForeColor = Ink;
            b.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            b.Normal = Line; b.Hover = Field;
            b.Click += delegate { onClick(); };
            _nav.Controls.Add(b);
        }
        void StyleNav(FlatButton b, bool active)
        { b.Normal = active ? Accent : Line; b.Hover = active ? Accent : Field; b.Invalidate(); }

        /// <summary>
        /// Builds a column header of fixed width. Every call here passes empty text, so the columns
        /// have no captions.
        /// </summary>
        ColumnHeader C(string text, int width) { return new ColumnHeader { Text = text, Width = width }; }

        ListView MakeLv(params ColumnHeader[] cols)
        {
            ListView lv = new ListView();
            // Single selection and full-row selection let SelectedItems[0] stand for the one
            // chosen row anywhere in it.
            lv.View = View.Details; lv.FullRowSelect = true; lv.GridLines = true; lv.MultiSelect = false;
            lv.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lv.BorderStyle = BorderStyle.FixedSingle;
            lv.BackColor = Field; lv.ForeColor = Ink;
            lv.Font = new Font("Consolas", 8.5f);
            lv.Columns.AddRange(cols);
            return lv;
        }

        static ListViewItem Row(params string[] cells)
        {
            // The first cell becomes the item text and the rest become subitems in order, with
            // null shown as "". At least one cell is required, and every call passes several.
            ListViewItem it = new ListViewItem(cells[0] ?? "");
            for (int i = 1; i < cells.Length; i++) it.SubItems.Add(cells[i] ?? "");
            return it;
        }

        static string Fault(Task t)
        {
            // GetBaseException unwraps the task's AggregateException to the innermost error so its
            // message can be shown. A generic failure word is used when there is no exception or
            // reading it throws.
            try { Exception e = t.Exception != null ? t.Exception.GetBaseException() : null; return e != null ? e.Message : "неуспех"; }
            catch { return "неуспех"; }
        }
    }
}
