/*
 * Builds an admin panel that sends mailbox letters, carrying currency and items, and browses and
 * cancels earlier sends, all through the bound LauncherApi. Bind stores the API, and Load fetches
 * an RcInfo whose item list, online list and stats fill the send view. Picking an item runs
 * ApplyItemCaps, which unlocks only that item's options. ApplyMakeString fills the options from
 * pasted numbers, and AddExtraItem snapshots them into _extras. DoSend packs every field plus the
 * extras into one RcSendReq. Each async reply is marshalled back with BeginInvoke, and the layout
 * is recomputed from the panel size on every resize.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Update
{
    // ── Reward CP (admin) ── sends mailbox letters (currency and/or items) to one character,
    // everyone online, or everyone, and shows the log of what was sent.
    internal sealed class RewardCpPanel : Panel
    {
        /// <summary>
        /// Raised by the close button; the panel does not hide itself, so the host decides what
        /// closing means.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Stays null until Bind is called; Load, DoSend, LoadLog and CancelBatch all return at
        /// once while it is null.
        /// </summary>
        private LauncherApi _api;
        /// <summary>
        /// Replaced by each Load result, or by a fresh RcInfo when the result is null. Its Items
        /// list drives the item filter, and its Online list must stay in the same order as the
        /// _online rows, because PickOnline indexes into it.
        /// </summary>
        private RcInfo _info = new RcInfo();

        // top
        private readonly Label _title = new Label();
        private readonly FlatButton _close = new FlatButton();
        private readonly FlatButton _tabSend = new FlatButton();
        private readonly FlatButton _tabLog = new FlatButton();

        // stats - two labels per card: the number on top, the tiny caption at the BOTTOM (over the
        // card's frame, which is what the cards are framed with)
        private readonly Label _stOnline = new Label(), _stWaiting = new Label(), _stSends = new Label(), _stItems = new Label();
        /// <summary>
        /// The C labels are the framed card backgrounds with a bottom caption; the value labels sit
        /// on top in a 30 px strip starting 4 px below the card's top, so the caption stays visible
        /// underneath in the 52 px card.
        /// </summary>
        private readonly Label _stOnlineC = new Label(), _stWaitingC = new Label(), _stSendsC = new Label(), _stItemsC = new Label();

        // ── SEND view ──
        private readonly Panel _send = new Panel();
        private readonly Label _hWho = new Label();
        /// <summary>
        /// All three buttons share the _send parent, so WinForms keeps them mutually exclusive.
        /// DoSend turns the checked one into "character", "online" or "all", and "all" is the
        /// fallback when neither of the first two is checked.
        /// </summary>
        private readonly RadioButton _tChar = new RadioButton(), _tOnline = new RadioButton(), _tAll = new RadioButton();
        private readonly TextBox _charName = new TextBox();
        private readonly Label _lDays = new Label(), _lLevel = new Label();
        /// <summary>
        /// Read by DoSend through IntOf with fallbacks of 30 days and level 0 whenever the text
        /// does not parse.
        /// </summary>
        private readonly TextBox _allDays = new TextBox(), _allLevel = new TextBox();

        private readonly Label _hSay = new Label();
        private readonly Label _lSender = new Label(), _lSubject = new Label(), _lBody = new Label(), _lExpire = new Label();
        private readonly TextBox _sender = new TextBox(), _subject = new TextBox(), _body = new TextBox();
        /// <summary>
        /// The row index is mapped back to a day count by DoSend through the same six-value array,
        /// so both lists must keep the same order.
        /// </summary>
        private readonly ComboBox _expire = new ComboBox();

        private readonly Label _hCur = new Label();
        private readonly Label _lWc = new Label(), _lWp = new Label(), _lGp = new Label(), _lZen = new Label();
        private readonly TextBox _wc = new TextBox(), _wp = new TextBox(), _gp = new TextBox(), _zen = new TextBox();

        private readonly Label _hVip = new Label();
        private readonly Label _lVipTier = new Label(), _lVipDays = new Label();
        private readonly ComboBox _vipTier = new ComboBox();
        private readonly TextBox _vipDays = new TextBox();

        private readonly Label _hItem = new Label();
        private readonly TextBox _itemSearch = new TextBox();
        private readonly ListBox _itemList = new ListBox();
        private readonly Label _hTips = new Label();
        private readonly TextBox _tips = new TextBox();
        private readonly Label _hMake = new Label();
        private readonly TextBox _makeStr = new TextBox();
        /// <summary>
        /// Despite its name, this is the Apply button for the /make string; its Click runs
        /// ApplyMakeString.
        /// </summary>
        private readonly Button _vipFill = new Button();
        private readonly Label _lLvl = new Label(), _lOpt = new Label(), _lDur = new Label();
        /// <summary>
        /// The selected index is what gets sent: _ilevel index 0..n is the item level, and _iaddopt
        /// index 0..7 is the option step whose label shows four times the index (index 3 shows
        /// +12).
        /// </summary>
        private readonly ComboBox _ilevel = new ComboBox(), _iaddopt = new ComboBox();
        private readonly TextBox _idur = new TextBox();
        private readonly CheckBox _skill = new CheckBox(), _luck = new CheckBox();
        private readonly Label _lExc = new Label();
        /// <summary>
        /// Box i stands for bit i of the /make Exc number, so the value 63 ticks all six boxes.
        /// </summary>
        private readonly CheckBox[] _exc = new CheckBox[6];
        private readonly Label _lAnc = new Label(), _lHarm = new Label();
        private readonly TextBox _ancient = new TextBox(), _harmony = new TextBox();
        private readonly Label _lSock = new Label(), _lSockB = new Label();
        /// <summary>
        /// Each socket box defaults to -1, and IntOf reads it back with -1 as the fallback.
        /// </summary>
        private readonly TextBox[] _sock = new TextBox[5];
        private readonly TextBox _sockb = new TextBox();
        private readonly CheckBox _bind = new CheckBox();
        private readonly CheckBox _ancSet = new CheckBox(), _ancSetO = new CheckBox();   // Alpha / Omega set
        /// <summary>
        /// Also set around every programmatic change to either box, so their CheckedChanged
        /// handlers return early instead of recursing or overwriting the Ancient number.
        /// </summary>
        private bool _ancGuard;                                                          // keeps the two boxes exclusive

        /// <summary>
        /// Parallel to the _itemList rows: slot 0 is always null for the "no item" row, so
        /// SelectedItem can map a list index straight to an item.
        /// </summary>
        private readonly List<RcItem> _shownItems = new List<RcItem>();

        private readonly CheckBox _sure = new CheckBox();
        private readonly FlatButton _btnSend = new FlatButton();
        private readonly FlatButton _btnAddItem = new FlatButton(), _btnDelItem = new FlatButton();
        private readonly ListBox _extraList = new ListBox();
        private readonly Label _hExtra = new Label();
        /// <summary>
        /// Item snapshots built by AddExtraItem, at most 20 of them. On each one, Body holds the
        /// display text shown in _extraList. The list is attached to the request's Extra and is
        /// cleared only after a successful send.
        /// </summary>
        private readonly List<RcSendReq> _extras = new List<RcSendReq>();
        private readonly Label _status = new Label();

        private readonly Label _hOnline = new Label();
        private readonly ListBox _online = new ListBox();

        // ── LOG view ──
        private readonly Panel _logView = new Panel();
        private readonly ListBox _log = new ListBox();
        private readonly FlatButton _btnCancel = new FlatButton();
        private readonly FlatButton _btnRefreshLog = new FlatButton();
        private readonly Label _logStatus = new Label();
        /// <summary>
        /// Parallel to the _log rows and replaced on every LoadLog; CancelBatch relies on the row
        /// index matching this list.
        /// </summary>
        private List<RcLogEntry> _logData = new List<RcLogEntry>();

        private readonly Label _infoFoot = new Label();

        /// <summary>
        /// Shared colour palette used by the styling helpers and the status messages.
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

        /// <summary>
        /// Builds and adds every control, but positions nothing; all placement happens in DoLayout
        /// on resize, because the column widths depend on the panel's size.
        /// </summary>
        public RewardCpPanel()
        {
            AdminText.AttachSwitch(this);
            DoubleBuffered = true;
            BackColor = Dark;
            AutoScroll = false;

            _title.Text = AdminText.T("Reward CP — send letters", "Reward CP — изпращане на писма");
            _title.Font = new Font("Segoe UI", 15f, FontStyle.Bold); _title.ForeColor = Ink; _title.AutoSize = true;
            _title.Location = new Point(24, 16);
            Controls.Add(_title);
            AdminText.Tip(_title, "Sends a mailbox letter (currency and/or one item) to one character, everyone online, or everyone. The running server delivers it in ~5 s, no restart.", "Праща писмо в пощата (валута и/или един предмет) на един герой, на всички онлайн или на всички. Сървърът го доставя за ~5 сек, без рестарт.");

            _close.Text = "✕"; _close.Font = new Font("Segoe UI", 11f); _close.Normal = Line; _close.Hover = Accent; _close.ForeColor = Ink; _close.Size = new Size(34, 28);
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot make it null.
            _close.Click += delegate { EventHandler h = CloseRequested; if (h != null) h(this, EventArgs.Empty); };
            Controls.Add(_close);

            // Called before the tabs are added to Controls, so StyleTab skips its Invalidate here.
            StyleTab(_tabSend, true);
            _tabSend.Text = AdminText.B("Send a letter", "Прати писмо");
            _tabSend.Click += delegate { ShowLog(false); };
            StyleTab(_tabLog, false);
            _tabLog.Text = AdminText.B("Log", "Дневник");
            _tabLog.Click += delegate { ShowLog(true); };
            Controls.Add(_tabSend); Controls.Add(_tabLog);

            BuildStat(_stOnlineC, _stOnline, AdminText.T("ONLINE", "ОНЛАЙН"));
            BuildStat(_stWaitingC, _stWaiting, AdminText.T("WAITING", "НЕОТВОРЕНИ"));
            BuildStat(_stSendsC, _stSends, AdminText.T("SENDS", "ИЗПРАЩАНИЯ"));
            BuildStat(_stItemsC, _stItems, AdminText.T("ITEMS", "ПРЕДМЕТИ"));
            AdminText.Tip(_stOnline, "Characters in the game right now.", "Герои в играта в момента.");
            AdminText.Tip(_stWaiting, "Letters sent from here that nobody has opened yet.", "Писма оттук, които още никой не е отворил.");
            AdminText.Tip(_stSends, "How many times something was sent from this panel.", "Колко пъти е пращано нещо от този панел.");
            AdminText.Tip(_stItems, "How many items can be picked in the list.", "Колко предмета има за избор в списъка.");

            BuildSendView();
            BuildLogView();
            Controls.Add(_send); Controls.Add(_logView);
            // The send view starts visible, matching the active styling given to _tabSend above.
            _logView.Visible = false;

            _infoFoot.ForeColor = InkSoft; _infoFoot.Font = new Font("Segoe UI", 7.5f); _infoFoot.AutoSize = false;
            _infoFoot.Text = AdminText.T("Admins: htdocs\\api\\launcher\\_shop.php SHOP_ADMIN ('gm_admin')\nLetters -> SQL AlnoVio_Mail (delivered in ~5 s), log AlnoVio_MailLog\nOnly from the launcher / APK, never a browser",
                                         "Админи: htdocs\\api\\launcher\\_shop.php SHOP_ADMIN ('gm_admin'), имената със запетая\nПисмата -> SQL AlnoVio_Mail (стигат за ~5 сек), дневник AlnoVio_MailLog\nСамо от лаунчъра / APK, никога от браузър");
            Controls.Add(_infoFoot); _infoFoot.BringToFront();

            Resize += delegate { DoLayout(); };
        }

        /// <summary>
        /// Must be called before Load or any send; until then, every network action is a no-op.
        /// </summary>
        public void Bind(LauncherApi api) { _api = api; }

        /// <summary>
        /// The caption card is added first. The value label is added after it and brought to front,
        /// so it paints over the card. The card's text is bottom-aligned, so the caption shows
        /// below the value strip.
        /// </summary>
        private void BuildStat(Label card, Label val, string cap)
        {
            card.AutoSize = false; card.BackColor = Card; card.ForeColor = InkSoft;
            card.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            card.TextAlign = ContentAlignment.BottomCenter; card.Text = cap;
            card.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(card);
            val.AutoSize = false; val.BackColor = Card; val.ForeColor = Ink;
            val.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            val.TextAlign = ContentAlignment.MiddleCenter; val.Text = "0";
            Controls.Add(val); val.BringToFront();
        }

        // ── build: SEND view ──
        private void BuildSendView()
        {
            _send.BackColor = Dark;
            _send.AutoScroll = true;

            // WHO
            MiniHdr(_send, _hWho, AdminText.T("1 · WHO GETS IT", "1 · КОЙ ГО ПОЛУЧАВА"));
            Radio(_tChar, AdminText.T("One character", "Един герой")); _tChar.Checked = true;
            Radio(_tOnline, AdminText.T("Everyone online right now", "Всички онлайн в момента"));
            Radio(_tAll, AdminText.T("Everyone, online or not", "Всички, онлайн или не"));
            AdminText.Tip(_tChar, "Type the character name below (or double-click a name in ONLINE NOW).", "Напиши името на героя отдолу (или двоен клик на име в ONLINE NOW).");
            AdminText.Tip(_tOnline, "One letter to every character that is in the game at this moment.", "По едно писмо на всеки герой, който е в играта в този момент.");
            AdminText.Tip(_tAll, "One letter to every character - limited by the two boxes below (active in the last N days, level at least).", "По едно писмо на всеки герой - ограничено от двете полета отдолу (играл последните N дни, ниво поне).");
            // A typed or picked character name is limited to 10 characters.
            StyleField(_charName); _charName.MaxLength = 10;
            MiniCap(_send, _lDays, AdminText.T("played in last (days)", "играл последните (дни)"));
            MiniCap(_send, _lLevel, AdminText.T("level at least", "ниво поне"));
            StyleField(_allDays); _allDays.Text = "30";
            StyleField(_allLevel); _allLevel.Text = "0";
            _send.Controls.Add(_tChar); _send.Controls.Add(_tOnline); _send.Controls.Add(_tAll);
            _send.Controls.Add(_charName);
            _send.Controls.Add(_allDays); _send.Controls.Add(_allLevel);

            // WHAT IT SAYS
            MiniHdr(_send, _hSay, AdminText.T("2 · WHAT IT SAYS", "2 · КАКВО ПИШЕ"));
            MiniCap(_send, _lSender, AdminText.T("From", "От"));
            MiniCap(_send, _lSubject, AdminText.T("Subject", "Тема"));
            MiniCap(_send, _lBody, AdminText.T("Message (200 chars)", "Текст (200 знака)"));
            MiniCap(_send, _lExpire, AdminText.T("Expire after", "Изтича след"));
            StyleField(_sender); _sender.Text = "Game Master"; _sender.MaxLength = 20;
            StyleField(_subject); _subject.Text = "A gift"; _subject.MaxLength = 40;
            StyleField(_body); _body.Multiline = true; _body.MaxLength = 200; _body.ScrollBars = ScrollBars.Vertical;
            _expire.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_expire);
            foreach (int d in new int[] { 3, 7, 14, 30, 60, 90 }) _expire.Items.Add(d + " days");
            // Index 1 is the 7-day option.
            _expire.SelectedIndex = 1;
            AdminText.Tip(_sender, "The sender name the player sees (max 20).", "Името на подателя, което играчът вижда (до 20).");
            AdminText.Tip(_subject, "The letter's title in the mailbox (max 40).", "Заглавието на писмото в пощата (до 40).");
            AdminText.Tip(_body, "Optional text inside the letter (max 200).", "Текст в писмото по желание (до 200).");
            AdminText.Tip(_expire, "An unopened letter (and what is in it) disappears after this many days.", "Неотворено писмо (и каквото има в него) изчезва след толкова дни.");
            _send.Controls.Add(_sender); _send.Controls.Add(_subject); _send.Controls.Add(_body); _send.Controls.Add(_expire);

            // CURRENCY
            MiniHdr(_send, _hCur, AdminText.T("3 · CURRENCY", "3 · ВАЛУТА"));
            MiniCap(_send, _lWc, "WCoinC"); MiniCap(_send, _lWp, "WCoinP"); MiniCap(_send, _lGp, "Goblin"); MiniCap(_send, _lZen, AdminText.T("Zen", "Зен"));
            AdminText.Tip(_wc, "WCoinC put on the account when the letter is claimed. 0 = none.", "WCoinC в акаунта, когато писмото се вземе. 0 = няма.");
            AdminText.Tip(_wp, "WCoinP on the account when claimed. 0 = none.", "WCoinP в акаунта при вземане. 0 = няма.");
            AdminText.Tip(_gp, "Goblin Points on the account when claimed. 0 = none.", "Goblin Points в акаунта при вземане. 0 = няма.");
            AdminText.Tip(_zen, "Zen to the character when claimed. 0 = none.", "Зен на героя при вземане. 0 = няма.");
            StyleField(_wc); _wc.Text = "0"; StyleField(_wp); _wp.Text = "0"; StyleField(_gp); _gp.Text = "0"; StyleField(_zen); _zen.Text = "0";
            foreach (TextBox t in new TextBox[] { _wc, _wp, _gp, _zen }) SpecialItems.Thousands(t);
            _send.Controls.Add(_wc); _send.Controls.Add(_wp); _send.Controls.Add(_gp); _send.Controls.Add(_zen);

            // VIP - tier + days. Tier 0 = none. Built but kept hidden.
            MiniHdr(_send, _hVip, "3b · VIP (optional)");
            MiniCap(_send, _lVipTier, "Tier"); MiniCap(_send, _lVipDays, "Days");
            _vipTier.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_vipTier);
            _vipTier.Items.AddRange(new object[] { "— none —", "Bronze", "Silver", "Gold" });
            _vipTier.SelectedIndex = 0;
            StyleField(_vipDays); _vipDays.Text = "30";
            _send.Controls.Add(_hVip); _send.Controls.Add(_lVipTier); _send.Controls.Add(_lVipDays);
            _send.Controls.Add(_vipTier); _send.Controls.Add(_vipDays);
            foreach (Control c in new Control[] { _hVip, _lVipTier, _lVipDays, _vipTier, _vipDays }) c.Visible = false;  // VIP send disabled

            // AN ITEM (optional)
            MiniHdr(_send, _hItem, AdminText.T("4 · ITEM (optional)", "4 · ПРЕДМЕТ (по желание)"));
            StyleField(_itemSearch); _itemSearch.Text = ""; SetPlaceholder(_itemSearch, "type part of the name...", "част от името...");
            // Attached after SetPlaceholder, so writing the initial hint text does not trigger a
            // filter pass.
            _itemSearch.TextChanged += delegate { FilterItems(); };
            _itemList.BorderStyle = BorderStyle.FixedSingle; _itemList.BackColor = Field; _itemList.ForeColor = Ink;
            _itemList.Font = new Font("Segoe UI", 9f); _itemList.IntegralHeight = false;
            // RebuildItemList moves the selection from -1 to 0 after clearing, so every rebuild or
            // filter also resets all the option boxes through ApplyItemCaps.
            _itemList.SelectedIndexChanged += delegate { ApplyItemCaps(); };
            _send.Controls.Add(_itemSearch); _send.Controls.Add(_itemList);

            // the item's REAL built-in bonuses (from the game's own tooltip text)
            MiniCap(_send, _hTips, AdminText.T("Real bonuses (built-in)", "Вградени бонуси (истинските)"));
            AdminText.Tip(_itemList, "Pick the item (first row = no item). Only the options it can really have get unlocked below.", "Избери предмета (първият ред = без предмет). Отдолу се отключват само опциите, които той наистина може да има.");
            AdminText.Tip(_tips, "What the item gives by itself (from the game's own tooltip data) - read only.", "Какво дава предметът сам по себе си (от данните на играта) - само за преглед.");
            _tips.Multiline = true; _tips.ReadOnly = true; _tips.WordWrap = false; _tips.ScrollBars = ScrollBars.Vertical;
            _tips.BorderStyle = BorderStyle.FixedSingle; _tips.BackColor = Field; _tips.ForeColor = Ink;
            _tips.Font = new Font("Segoe UI", 8.25f); _tips.TabStop = false; _tips.Cursor = Cursors.Default;
            _send.Controls.Add(_hTips); _send.Controls.Add(_tips);

            MiniCap(_send, _hMake, AdminText.T("Paste /make options (Level Skill Luck Opt Exc Set [Harmony])", "Залепи /make опциите"));
            StyleField(_makeStr); _makeStr.Text = ""; SetPlaceholder(_makeStr, "e.g. 15 1 1 7 63 5 (or the whole /make line)", "напр. 15 1 1 7 63 5");
            _vipFill.Text = AdminText.T("Apply", "Приложи");
            AdminText.Tip(_makeStr, "Paste the numbers you use with /make in the game - Apply fills all the boxes below the same way.", "Залепи числата, които ползваш с /make в играта - 'Приложи' попълва полетата отдолу по същия начин.");
            _vipFill.FlatStyle = System.Windows.Forms.FlatStyle.Flat; _vipFill.BackColor = Field;
            _vipFill.ForeColor = Ink; _vipFill.FlatAppearance.BorderColor = Accent;
            _vipFill.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _vipFill.Click += delegate { ApplyMakeString(); };
            _send.Controls.Add(_hMake); _send.Controls.Add(_makeStr); _send.Controls.Add(_vipFill);

            MiniCap(_send, _lLvl, AdminText.T("Level", "Ниво")); MiniCap(_send, _lOpt, AdminText.T("Extra opt", "Доп. опция")); MiniCap(_send, _lDur, AdminText.T("Dur (0=auto)", "Издръжл. (0=авто)"));
            _ilevel.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_ilevel);
            // This first 0..15 list is replaced by ApplyItemCaps, which sizes it to the picked
            // item's MaxLevel.
            for (int i = 0; i <= 15; i++) _ilevel.Items.Add("+" + i);
            _ilevel.SelectedIndex = 0;
            _iaddopt.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_iaddopt);
            for (int i = 0; i <= 7; i++) _iaddopt.Items.Add(i == 0 ? "none" : "+" + (i * 4));
            _iaddopt.SelectedIndex = 0;
            StyleField(_idur); _idur.Text = "0"; SpecialItems.Thousands(_idur);
            _send.Controls.Add(_ilevel); _send.Controls.Add(_iaddopt); _send.Controls.Add(_idur);
            Check(_skill, "+Skill"); Check(_luck, AdminText.T("+Luck", "+Късмет")); _bind.Text = AdminText.T("🔒 Bound", "🔒 Обвързан");
            AdminText.Tip(_bind, "Bound to the account: cannot be traded, sold or dropped.", "Обвързан към акаунта: не се търгува, продава и хвърля.");
            AdminText.Tip(_idur, "Durability. 0 = the item's normal one. VIP chest: the VIP level. Zen Bag: the Zen in MILLIONS.", "Издръжливост. 0 = нормалната. VIP сандък: VIP нивото. Zen Bag: зенът в МИЛИОНИ.");
            _bind.ForeColor = Gold; _bind.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _bind.AutoSize = true;
            _send.Controls.Add(_skill); _send.Controls.Add(_luck); _send.Controls.Add(_bind);

            // Alpha / Omega set - set 5 / set 6 ancient-set rings and pendants.
            // The Ancient box keeps the raw value (= the set byte) so a pasted /make Set number still
            // shows; the boxes just drive it. Ticking one locks the other off and fills Ancient - but it
            // does NOT disable Ancient, so the number can always be typed by hand to override.
            _ancSet.Text = "⚜ Alpha set";
            AdminText.Tip(_ancSet, "Makes the ring / pendant an ancient Alpha set piece (set 5).", "Прави пръстена / висулката ancient от Alpha сета (сет 5).");
            _ancSet.ForeColor = Gold; _ancSet.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _ancSet.AutoSize = true;
            _ancSetO.Text = "⚜ Omega set";
            AdminText.Tip(_ancSetO, "Makes the ring / pendant an ancient Omega set piece (set 6).", "Прави пръстена / висулката ancient от Omega сета (сет 6).");
            _ancSetO.ForeColor = Gold; _ancSetO.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _ancSetO.AutoSize = true;
            _ancSet.CheckedChanged  += delegate { AncSetToggle(true);  };
            _ancSetO.CheckedChanged += delegate { AncSetToggle(false); };
            _send.Controls.Add(_ancSet); _send.Controls.Add(_ancSetO);

            MiniCap(_send, _lExc, AdminText.T("Excellent options", "Екселънт опции"));
            // ExcNames gives the starting labels; ApplyItemCaps relabels the boxes per item kind.
            for (int i = 0; i < 6; i++) { _exc[i] = new CheckBox(); Check(_exc[i], ExcNames[i]); _exc[i].Font = new Font("Segoe UI", 8f); _send.Controls.Add(_exc[i]); }

            MiniCap(_send, _lAnc, AdminText.T("Ancient (0 = none)", "Ancient (0 = няма)")); MiniCap(_send, _lHarm, AdminText.T("Harmony (0 = none)", "Harmony (0 = няма)"));
            StyleField(_ancient); _ancient.Text = "0"; StyleField(_harmony); _harmony.Text = "0";
            _send.Controls.Add(_ancient); _send.Controls.Add(_harmony);

            MiniCap(_send, _lSock, AdminText.T("Sockets (-1 = empty)", "Гнезда (-1 = празно)")); MiniCap(_send, _lSockB, AdminText.T("Bonus", "Бонус"));
            for (int i = 0; i < 5; i++) { _sock[i] = new TextBox(); StyleField(_sock[i]); _sock[i].Text = "-1"; _send.Controls.Add(_sock[i]); }
            StyleField(_sockb); _sockb.Text = "0";
            _send.Controls.Add(_sockb);

            // More items - one letter can carry ONE envelope holding several items.
            MiniCap(_send, _hExtra, AdminText.T("Items in this letter (one envelope)", "Предмети в това писмо (един плик)"));
            StyleBtn(_btnAddItem, Field, Gold, Gold); _btnAddItem.Text = AdminText.B("+ Add to the letter", "+ Добави в писмото"); _btnAddItem.Size = new Size(150, 26);
            AdminText.Tip(_btnAddItem, "Keeps the item set up above in the letter. Then pick the next one and add it too - SEND sends all of them in ONE letter.", "Запазва предмета, настроен отгоре, в писмото. После избери следващия и го добави - ИЗПРАТИ праща всички в ЕДНО писмо.");
            _btnAddItem.Click += delegate { AddExtraItem(); };
            StyleBtn(_btnDelItem, Field, Accent, Ink); _btnDelItem.Text = AdminText.B("Remove", "Махни"); _btnDelItem.Size = new Size(90, 26);
            _btnDelItem.Click += delegate
            {
                int s = _extraList.SelectedIndex;
                // The bounds check covers SelectedIndex -1, when no row is selected; the list is
                // redrawn so the numbering closes up.
                if (s >= 0 && s < _extras.Count) { _extras.RemoveAt(s); FillExtras(); }
            };
            _extraList.BorderStyle = BorderStyle.FixedSingle; _extraList.BackColor = Field; _extraList.ForeColor = Ink;
            _extraList.Font = new Font("Segoe UI", 8.5f); _extraList.IntegralHeight = false;
            _send.Controls.Add(_btnAddItem); _send.Controls.Add(_btnDelItem); _send.Controls.Add(_extraList);

            // Sent as Confirmed and unticked again after each successful send, so every send to
            // several players needs a fresh tick.
            Check(_sure, AdminText.T("I am sure (needed for more than one player)", "Сигурен съм (нужно за повече от един играч)"));
            AdminText.Tip(_sure, "A safety lock: sending to everybody cannot be undone except with 'Cancel rest' in the Log.", "Предпазител: пратеното до всички не се връща, освен с 'Cancel rest' в Дневника.");
            _send.Controls.Add(_sure);

            StyleBtn(_btnSend, Accent, GoldHot, Ink); _btnSend.Text = AdminText.B("SEND", "ИЗПРАТИ"); _btnSend.Size = new Size(200, 36);
            _btnSend.Click += delegate { DoSend(); };
            _send.Controls.Add(_btnSend);
            _status.Font = new Font("Segoe UI", 9f, FontStyle.Bold); _status.ForeColor = InkSoft; _status.AutoSize = false;
            _send.Controls.Add(_status);

            // ONLINE NOW
            MiniHdr(_send, _hOnline, AdminText.T("ONLINE NOW (double-click a name to write to them)", "ОНЛАЙН СЕГА (двоен клик на име, за да му пишеш)"));
            _online.BorderStyle = BorderStyle.FixedSingle; _online.BackColor = Field; _online.ForeColor = Ink;
            _online.Font = new Font("Segoe UI", 9f); _online.IntegralHeight = false;
            _online.DoubleClick += delegate { PickOnline(); };
            _send.Controls.Add(_online);
        }

        // ── build: LOG view ──
        private void BuildLogView()
        {
            _logView.BackColor = Dark;
            _log.BorderStyle = BorderStyle.FixedSingle; _log.BackColor = Field; _log.ForeColor = Ink;
            _log.Font = new Font("Consolas", 9f); _log.IntegralHeight = false; _log.HorizontalScrollbar = true;
            _logView.Controls.Add(_log);
            StyleBtn(_btnRefreshLog, Line, Gold, Gold); _btnRefreshLog.Text = AdminText.B("Refresh", "Обнови"); _btnRefreshLog.Size = new Size(90, 34);
            _btnRefreshLog.Click += delegate { LoadLog(); };
            _logView.Controls.Add(_btnRefreshLog);
            StyleBtn(_btnCancel, Line, Accent, Ink); _btnCancel.Text = AdminText.B("Cancel rest", "Отмени остатъка"); _btnCancel.Size = new Size(124, 34);
            AdminText.Tip(_log, "Every batch sent from here: when, to whom, what, how many opened / still waiting.", "Всяко изпращане оттук: кога, на кого, какво, колко са отворени / още чакат.");
            AdminText.Tip(_btnCancel, "Deletes the still UNOPENED letters of the selected batch (opened ones stay - they were already given).", "Трие още НЕОТВОРЕНИТЕ писма от избраното изпращане (отворените остават - вече са дадени).");
            _btnCancel.Click += delegate { CancelBatch(); };
            _logView.Controls.Add(_btnCancel);
            _logStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold); _logStatus.ForeColor = InkSoft; _logStatus.AutoSize = false;
            _logView.Controls.Add(_logStatus);
        }

        /// <summary>
        /// Clears the character box, then fetches the panel data. ContinueWith runs on a pool
        /// thread, so the result is applied through BeginInvoke on the UI thread. An exception from
        /// BeginInvoke itself, for example when the window handle is gone, is dropped, so a late
        /// reply does nothing.
        /// </summary>
        public void Load()
        {
            if (_api == null) return;
            SetStatus("Loading...", InkSoft);
            _charName.Text = "";
            _api.RewardCpInfoAsync().ContinueWith(delegate(Task<RcInfo> t)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (t.IsFaulted) { SetStatus("Load failed: " + Fault(t), Accent); return; }
                        _info = t.Result ?? new RcInfo();
                        ApplyInfo();
                        SetStatus("", InkSoft);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// The server's sender name replaces the default only when it is non-empty; the item list,
        /// online list and stats are then rebuilt from the new _info.
        /// </summary>
        private void ApplyInfo()
        {
            if (!string.IsNullOrEmpty(_info.Sender)) _sender.Text = _info.Sender;
            FillItems();
            FillOnline();
            ApplyStats(_info.Stats);
        }

        private void ApplyStats(RcStats s)
        {
            if (s == null) return;
            _stOnline.Text = s.Online.ToString();
            _stWaiting.Text = s.Waiting.ToString();
            _stSends.Text = s.Sends.ToString();
            _stItems.Text = s.Items.ToString();
        }

        /// <summary>
        /// Rebuilds with an empty filter, whatever the search box currently shows.
        /// </summary>
        private void FillItems() { RebuildItemList(""); }

        private void FilterItems()
        {
            // Focus clearing the grey hint, or putting it back, filters nothing: the full list keeps its pick.
            if ((_itemSearch.Text.Trim() == "" || _itemSearch.Text == (string)_itemSearch.Tag) && _shownItems.Count == _info.Items.Count + 1) return;
            RebuildItemList((_itemSearch.Text ?? "").Trim().ToLowerInvariant());
        }

        /// <summary>
        /// Rows are rebuilt together with _shownItems so their indexes stay aligned. Row 0 is
        /// always "no item", paired with null.
        /// </summary>
        private void RebuildItemList(string q)
        {
            if (q == AdminText.T("type part of the name...", "част от името...").ToLowerInvariant()) q = "";   // placeholder
            _itemList.BeginUpdate();
            _itemList.Items.Clear();
            _shownItems.Clear();
            _itemList.Items.Add("— no item —");
            _shownItems.Add(null);
            foreach (RcItem i in _info.Items)
            {
                // An item is kept when the lower-cased query appears in its lower-cased name or in
                // its code's digits. For example, q "12" keeps code 1205 and also any name
                // containing "12".
                if (q != "" && !i.Name.ToLowerInvariant().Contains(q) && !i.Code.ToString().Contains(q)) continue;
                _itemList.Items.Add(i.Code + " · " + i.Name);
                _shownItems.Add(i);
            }
            _itemList.EndUpdate();
            // Forces the "no item" row, which runs ApplyItemCaps and resets every option box.
            _itemList.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns null for the "no item" row and for index -1.
        /// </summary>
        private RcItem SelectedItem()
        {
            int s = _itemList.SelectedIndex;
            return (s >= 0 && s < _shownItems.Count) ? _shownItems[s] : null;
        }

        /// <summary>
        /// Each row shows name, account and IP, in the same order as _info.Online, which PickOnline
        /// depends on.
        /// </summary>
        private void FillOnline()
        {
            _online.BeginUpdate(); _online.Items.Clear();
            foreach (RcOnline o in _info.Online)
                _online.Items.Add(o.Name + "   [" + o.Account + "]   " + o.Ip);
            _online.EndUpdate();
        }

        /// <summary>
        /// Copies the double-clicked row's name into the character box and switches the target to
        /// one character; a click outside any row gives -1 and is ignored.
        /// </summary>
        private void PickOnline()
        {
            int s = _online.SelectedIndex;
            if (s < 0 || s >= _info.Online.Count) return;
            _charName.Text = _info.Online[s].Name;
            _tChar.Checked = true;
        }

        /// <summary>
        /// -1 means no item; that is the ItemCode DoSend sends when only currency goes out.
        /// </summary>
        private int SelectedItemCode() { RcItem i = SelectedItem(); return i == null ? -1 : i.Code; }

        // Enables / caps / name-labels the option boxes for the picked item.
        private void ApplyItemCaps()
        {
            RcItem it = SelectedItem();
            bool has = it != null;
            // A negative MaxLevel is treated as 0.
            int maxLvl = has ? Math.Max(0, it.MaxLevel) : 0;

            _ilevel.BeginUpdate(); _ilevel.Items.Clear();
            // This adds maxLvl + 1 rows, so the row index equals the level. MaxLevel 11 gives rows
            // for levels 0 to 11.
            for (int i = 0; i <= maxLvl; i++) _ilevel.Items.Add(ItemOptionCaps.LevelLabel(has ? it.Code : -1, i));
            if (_ilevel.Items.Count == 0) _ilevel.Items.Add("+0");
            _ilevel.SelectedIndex = 0;
            _ilevel.EndUpdate();
            // Disabled when there is no item, or when level 0 is the only choice.
            _ilevel.Enabled = has && maxLvl > 0;

            // Unchecking disabled boxes keeps an option the item cannot take from being read into
            // the request.
            _skill.Enabled = has && it.CanSkill;  if (!_skill.Enabled) _skill.Checked = false;
            _luck.Enabled = has && it.CanLuck;    if (!_luck.Enabled) _luck.Checked = false;
            _iaddopt.Enabled = has && it.CanOption; if (!_iaddopt.Enabled) _iaddopt.SelectedIndex = 0;

            // Excellent bits, re-labelled per item kind and reduced to the bits it can actually have
            bool exc = has && it.CanExc;
            // Label choice: Section 0 to 5 uses the weapon names, Section 12 the wing names, and
            // anything else the defense names. ItemOptionCaps.ExcLabels then gets the item code
            // and the base set. With no item, the defense names are shown.
            string[] names = !has ? DefenseExc : ItemOptionCaps.ExcLabels(it.Code,
                                 it.Section <= 5 ? WeaponExc : (it.Section == 12 ? WingExc : DefenseExc));
            for (int i = 0; i < 6; i++)
            {
                _exc[i].Text = names[i];
                _exc[i].Enabled = exc && ItemOptionCaps.ExcBitAllowed(it.Code, i);
                if (!_exc[i].Enabled) _exc[i].Checked = false;
            }

            // Ancient: set items, or excellent items without their own caps entry
            string[] set = has ? ItemOptionCaps.SetNames(it.Code) : null;   // Alpha / Omega per item, null = not a set item
            // Ancient unlocks for items with a set-name pair, and for Excellent-capable items that
            // have no ItemOptionCaps entry.
            bool anc = has && (set != null || (ItemOptionCaps.Get(it.Code) == null && exc));
            _ancSet.Text = "⚜ " + (set != null ? set[0] : "Alpha set");
            _ancSetO.Text = "⚜ " + (set != null ? set[1] : "Omega set");
            _ancient.Enabled = anc; if (!anc) _ancient.Text = "0";
            _ancSet.Enabled = anc; _ancSetO.Enabled = anc;
            // The guard keeps the two unchecks from running AncSetToggle while Ancient is being
            // forced to 0.
            if (!anc) { _ancGuard = true; _ancSet.Checked = false; _ancSetO.Checked = false; _ancGuard = false; }
            else SyncAncSet();

            // Short-circuiting on exc also keeps it.Code from being read when no item is picked.
            bool harm = exc && ItemOptionCaps.HarmonyAllowed(it.Code);
            _harmony.Enabled = harm; if (!harm) _harmony.Text = "0";

            bool sock = has && it.CanSocket;
            // Locked sockets go back to -1, meaning empty, and the bonus goes back to 0.
            foreach (TextBox s in _sock) { s.Enabled = sock; if (!sock) s.Text = "-1"; }
            _sockb.Enabled = sock; if (!sock) _sockb.Text = "0";

            // Durability is reset to 0 for every new pick; the caption and the value 1 change only
            // for codes that have a DurLabel.
            _idur.Text = "0";
            string durLabel = has ? SpecialItems.DurLabel(it.Code) : null;
            _lDur.Text = durLabel ?? "Dur (0=auto)";
            if (durLabel != null) { _ilevel.Enabled = false; _idur.Text = "1"; }   // level unused, dur = count / level
            if (has && SpecialItems.IsZenBag(it.Code))
            {
                // Written straight into _status rather than through SetStatus; the next status
                // message replaces it.
                _status.Text = "WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.";
                _status.ForeColor = System.Drawing.Color.Orange;
            }
            SpecialItems.LockBadgeCount(has ? it.Code : -1, new TextBox[] { _idur });

            _bind.Enabled = has;
            if (!has) _bind.Checked = false;

            // Joined with CRLF because a multiline TextBox only breaks lines on \r\n.
            if (has && it.Tips != null && it.Tips.Count > 0) _tips.Text = string.Join("\r\n", it.Tips.ToArray());
            else _tips.Text = (has ? "(no built-in bonuses)" : "");
        }

        // Fills every option box from a pasted /make line - Level Skill Luck Opt Exc Set [Harmony].
        // A leading item section + index is skipped, so the string still works when written in full.
        private void ApplyMakeString()
        {
            List<int> nums = new List<int>();
            // The grey hint's own numbers are no input: the box then reads as empty.
            foreach (Match m in Regex.Matches(_makeStr.Text == (string)_makeStr.Tag ? "" : _makeStr.Text ?? "", @"-?\d+")) { int v; if (int.TryParse(m.Value, out v)) nums.Add(v); }
            // Checked after parsing but before any box is touched, so nothing changes without a
            // picked item.
            if (SelectedItem() == null) { _status.Text = AdminText.T("Select an item first, then Apply.", "Първо избери предмет, после Приложи."); _status.ForeColor = Color.OrangeRed; return; }

            // If there are 3+ numbers and the second or third is >1, the item section + index lead -> skip them.
            int off = nums.Count >= 3 && (nums[1] > 1 || nums[2] > 1) ? 2 : 0;
            // Positions past the end read as 0, which makes Set and Harmony optional.
            Func<int, int> v2 = delegate(int i) { return off + i < nums.Count ? nums[off + i] : 0; };
            // At least five numbers must remain after the skipped lead, or nothing is filled.
            if (nums.Count - off < 5) { _status.Text = AdminText.T("Need at least: Level Skill Luck Opt Exc", "Трябват поне: Level Skill Luck Opt Exc"); _status.ForeColor = Color.OrangeRed; return; }

            RcItem it = SelectedItem();
            int lvl = Math.Max(0, v2(0));
            // Example: pasting level 15 for an item whose MaxLevel is 13 selects +13.
            if (it != null) lvl = Math.Min(lvl, Math.Max(0, it.MaxLevel));   // can never exceed the item's own ceiling
            if (_ilevel.Enabled && lvl < _ilevel.Items.Count) _ilevel.SelectedIndex = lvl;
            if (_skill.Enabled) _skill.Checked = v2(1) != 0;
            if (_luck.Enabled) _luck.Checked = v2(2) != 0;
            // The value is clamped to 0..7 and used as the row index, so 7 selects the +28 row,
            // not +7.
            if (_iaddopt.Enabled) _iaddopt.SelectedIndex = Math.Max(0, Math.Min(7, v2(3)));
            int exc = v2(4);
            // Example: Exc 5 is binary 101, which ticks boxes 0 and 2. Boxes disabled for this
            // item keep their unchecked state.
            for (int i = 0; i < 6; i++) if (_exc[i].Enabled) _exc[i].Checked = (exc & (1 << i)) != 0;
            // Clamped to 0..255. SyncAncSet then ticks Alpha for 5 or Omega for 6, and unticks
            // both otherwise.
            if (_ancient.Enabled) { _ancient.Text = Math.Max(0, Math.Min(255, v2(5))).ToString(); SyncAncSet(); }
            if (_harmony.Enabled) _harmony.Text = Math.Max(0, Math.Min(255, v2(6))).ToString();
            _status.Text = AdminText.T("Options filled from /make — check, then SEND.", "Опциите са попълнени — провери и ИЗПРАТИ.");
            _status.ForeColor = Accent;
        }

        // Ticking an Alpha / Omega box fills Ancient with 5 / 6 (the two sets are exclusive). Unticking
        // just clears the number. It never disables Ancient - a number can still be typed by hand afterwards.
        private void AncSetToggle(bool alpha)
        {
            if (_ancGuard) return;
            _ancGuard = true;
            if (alpha) { if (_ancSet.Checked)  _ancSetO.Checked = false; }
            else       { if (_ancSetO.Checked) _ancSet.Checked  = false; }
            // Only writes when Ancient is enabled, so a locked Ancient stays at 0.
            if (_ancient.Enabled) _ancient.Text = _ancSet.Checked ? "5" : (_ancSetO.Checked ? "6" : "0");
            _ancGuard = false;
        }

        // box -> checkboxes: a pasted 5 / 6 in the Ancient box keeps the right set ticked
        private void SyncAncSet()
        {
            _ancGuard = true;
            int a = IntOf(_ancient, 0);
            _ancSet.Checked = (a == 5);
            _ancSetO.Checked = (a == 6);
            _ancGuard = false;
        }

        // Reads the option boxes of the selected item
        private void ReadItemInto(RcSendReq r)
        {
            r.ItemCode = SelectedItemCode();
            // Math.Max turns a -1 "no selection" index into 0.
            r.ItemLevel = Math.Max(0, _ilevel.SelectedIndex);
            r.AddOpt = Math.Max(0, _iaddopt.SelectedIndex);
            r.ItemDur = IntOf(_idur, 0);
            if (SpecialItems.IsSpecial(r.ItemCode))
            {
                int lv = r.ItemLevel, du = r.ItemDur;
                // For special codes, the durability box can stand for a count or a level;
                // FromDurBox may rewrite both values, which are passed through locals and written
                // back.
                SpecialItems.FromDurBox(r.ItemCode, r.ItemDur, ref lv, ref du);
                r.ItemLevel = lv; r.ItemDur = du;
            }
            r.Skill = _skill.Checked ? 1 : 0;
            r.Luck = _luck.Checked ? 1 : 0;
            for (int i = 0; i < 6; i++) r.Exc[i] = _exc[i].Checked;
            r.Ancient = IntOf(_ancient, 0);
            r.Harmony = IntOf(_harmony, 0);
            for (int i = 0; i < 5; i++) r.Socket[i] = IntOf(_sock[i], -1);
            r.SockBonus = IntOf(_sockb, 0);
            r.Bind = _bind.Checked ? 1 : 0;
        }

        // Keeps the item set up above as one more item of the same envelope
        private void AddExtraItem()
        {
            RcItem it = SelectedItem();
            if (it == null) { SetStatus(AdminText.T("Pick an item first.", "Първо избери предмет."), Accent); return; }
            if (_extras.Count >= 20) { SetStatus(AdminText.T("At most 20 items in one letter.", "Най-много 20 предмета в едно писмо."), Accent); return; }
            RcSendReq r = new RcSendReq();
            ReadItemInto(r);
            // Body here is only the display text. If Ancient is 5 or 6, the matching set box's
            // label is appended with its "⚜ " prefix removed.
            r.Body = ItemOptionCaps.NameWithLevel(it.Code, it.Name, r.ItemLevel) + (r.Ancient == 5 || r.Ancient == 6 ? " " + (r.Ancient == 5 ? _ancSet.Text : _ancSetO.Text).Replace("⚜ ", "") : "");
            _extras.Add(r);
            FillExtras();
            _itemList.SelectedIndex = 0;
            SetStatus(AdminText.T("Added - pick the next item, or SEND.", "Добавен - избери следващия или ИЗПРАТИ."), Good);
        }

        /// <summary>
        /// Numbers rows from 1 in _extras order, so Remove's index matches the list.
        /// </summary>
        private void FillExtras()
        {
            _extraList.BeginUpdate(); _extraList.Items.Clear();
            for (int i = 0; i < _extras.Count; i++)
                _extraList.Items.Add((i + 1) + ". " + _extras[i].Body);
            _extraList.EndUpdate();
        }

        /// <summary>
        /// Gathers every field into one request; only _api is checked locally. The Send button
        /// stays disabled until the reply arrives, failure included, which blocks double sends.
        /// </summary>
        private void DoSend()
        {
            if (_api == null) return;
            RcSendReq r = new RcSendReq();
            r.Target = _tChar.Checked ? "character" : (_tOnline.Checked ? "online" : "all");
            r.CharName = _charName.Text.Trim();
            r.AllDays = IntOf(_allDays, 30);
            r.AllLevel = IntOf(_allLevel, 0);
            r.Sender = _sender.Text.Trim();
            r.Subject = _subject.Text.Trim();
            r.Body = _body.Text.Trim();
            // The index maps to the same day values listed in BuildSendView; -1 falls back to the
            // first value, 3 days.
            r.Expire = new int[] { 3, 7, 14, 30, 60, 90 }[Math.Max(0, _expire.SelectedIndex)];
            r.WCoinC = IntOf(_wc, 0); r.WCoinP = IntOf(_wp, 0); r.GoblinP = IntOf(_gp, 0); r.Zen = IntOf(_zen, 0);
            ReadItemInto(r);
            // AddRange copies the references into r.Extra, so clearing _extras later does not
            // empty the request.
            r.Extra.AddRange(_extras);   // the extra items keep the same envelope
            r.VipTier = 0;                                  // VIP send disabled
            r.VipDays = 0;
            r.Confirmed = _sure.Checked;
            SetStatus("Sending...", InkSoft);
            _btnSend.Enabled = false;
            _api.RewardCpSendAsync(r).ContinueWith(delegate(Task<RcSendResult> t)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        _btnSend.Enabled = true;
                        if (t.IsFaulted) { SetStatus(Fault(t), Accent); return; }
                        RcSendResult res = t.Result;
                        // The online list is replaced from the reply, which keeps PickOnline's
                        // indexes valid.
                        _info.Online = res.Online;
                        FillOnline();
                        ApplyStats(res.Stats);
                        // The confirm tick and the queued extras are dropped only on success;
                        // after a failure, both stay so the send can be retried.
                        _sure.Checked = false;
                        _extras.Clear(); FillExtras();
                        SetStatus(res.Sent + " letter(s) sent · batch #" + res.Batch, Good);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Shows one view and hides the other, and restyles both tabs. Opening the log always
        /// reloads it from the server.
        /// </summary>
        private void ShowLog(bool log)
        {
            _logView.Visible = log;
            _send.Visible = !log;
            StyleTab(_tabSend, !log);
            StyleTab(_tabLog, log);
            if (log) LoadLog();
            DoLayout();
        }

        /// <summary>
        /// Rebuilds _logData and the list rows together. Example row for batch 12 sent to 340
        /// players with 500 WCoinC, 40 still unopened: "#12  &lt;At&gt;  by &lt;Admin&gt;  -&gt;
        /// all  x340  [500 WC]  (40 waiting)".
        /// </summary>
        private void LoadLog()
        {
            if (_api == null) return;
            _logStatus.Text = "Loading..."; _logStatus.ForeColor = InkSoft;
            _api.RewardCpLogAsync().ContinueWith(delegate(Task<List<RcLogEntry>> t)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (t.IsFaulted) { _logStatus.Text = "Load failed: " + Fault(t); _logStatus.ForeColor = Accent; return; }
                        _logData = t.Result ?? new List<RcLogEntry>();
                        _log.BeginUpdate(); _log.Items.Clear();
                        foreach (RcLogEntry e in _logData)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.Append('#').Append(e.Batch).Append("  ").Append(e.At).Append("  by ").Append(e.Admin);
                            // Target details are added in parentheses only when TargetInfo is
                            // non-empty.
                            sb.Append("  -> ").Append(e.Target).Append(e.TargetInfo != "" ? "(" + e.TargetInfo + ")" : "");
                            sb.Append("  x").Append(e.Recipients);
                            List<string> gave = new List<string>();
                            // The item text follows the item name only when both are non-empty;
                            // zero currency amounts are left out, and the whole bracket is omitted
                            // when nothing was given.
                            if (e.ItemName != "") gave.Add(e.ItemName + (e.ItemText != "" ? " " + e.ItemText : ""));
                            if (e.WCoinC > 0) gave.Add(e.WCoinC + " WC");
                            if (e.WCoinP > 0) gave.Add(e.WCoinP + " WP");
                            if (e.GoblinP > 0) gave.Add(e.GoblinP + " GP");
                            if (e.Zen > 0) gave.Add(e.Zen + " zen");
                            if (gave.Count > 0) sb.Append("  [").Append(string.Join(", ", gave.ToArray())).Append(']');
                            // A cancelled batch shows who cancelled it instead of its waiting
                            // count.
                            if (e.Cancelled == 1) sb.Append("  (CANCELLED by ").Append(e.CancelledBy).Append(')');
                            else if (e.Waiting > 0) sb.Append("  (").Append(e.Waiting).Append(" waiting)");
                            _log.Items.Add(sb.ToString());
                        }
                        _log.EndUpdate();
                        _logStatus.Text = _logData.Count + " entries";
                        _logStatus.ForeColor = InkSoft;
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Checks run in a fixed order: a row must be selected, the batch must not be cancelled
        /// already, and some letters must still be waiting. Only then is the user asked to confirm.
        /// After success, the log is reloaded, which replaces _logData and the rows.
        /// </summary>
        private void CancelBatch()
        {
            int s = _log.SelectedIndex;
            if (_api == null || s < 0 || s >= _logData.Count) { _logStatus.Text = AdminText.T("Pick a batch first","Първо избери изпращане"); _logStatus.ForeColor = Accent; return; }
            RcLogEntry e = _logData[s];
            if (e.Cancelled == 1) { _logStatus.Text = AdminText.T("Already cancelled","Вече е отменено"); _logStatus.ForeColor = Accent; return; }
            if (e.Waiting <= 0) { _logStatus.Text = AdminText.T("Nothing left to cancel (all opened)","Няма какво да се отмени (всички са отворени)"); _logStatus.ForeColor = Accent; return; }
            // Any answer other than Yes aborts before any request is made.
            if (MessageBox.Show("Remove the " + e.Waiting + " unopened letters from batch #" + e.Batch + "?\n\nДа махна ли " + e.Waiting + " неотворени писма от изпращане #" + e.Batch + "?",
                                "Reward CP", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _api.RewardCpCancelAsync(e.Batch).ContinueWith(delegate(Task<int> t)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (t.IsFaulted) { _logStatus.Text = Fault(t); _logStatus.ForeColor = Accent; return; }
                        _logStatus.Text = "Batch #" + e.Batch + " cancelled, " + t.Result + " removed";
                        _logStatus.ForeColor = Gold;
                        LoadLog();
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Writes only the send view's status line; the log view sets _logStatus directly.
        /// </summary>
        private void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }

        /// <summary>
        /// Removes whitespace, commas, dots and apostrophes before parsing, so "1,000,000" reads as
        /// 1000000. Empty or non-numeric text returns def.
        /// </summary>
        private static int IntOf(TextBox t, int def)
        {
            int v;
            return int.TryParse(Regex.Replace(t.Text ?? "", @"[\s,.']", ""), out v) ? v : def;
        }

        /// <summary>
        /// GetBaseException unwraps the task's AggregateException to its innermost error; "error"
        /// is returned when there is no exception or reading it throws.
        /// </summary>
        private static string Fault(Task t)
        {
            try { Exception x = t.Exception == null ? null : t.Exception.GetBaseException(); return x != null ? x.Message : "error"; }
            catch { return "error"; }
        }

        private void StyleField(TextBox tb) { tb.BackColor = Field; tb.ForeColor = Ink; tb.BorderStyle = BorderStyle.FixedSingle; tb.Font = new Font("Segoe UI", 9.5f); }
        private void StyleCombo(ComboBox c) { c.BackColor = Field; c.ForeColor = Ink; c.Font = new Font("Segoe UI", 9f); }
        private static void StyleBtn(FlatButton b, Color normal, Color hover, Color fore) { b.Normal = normal; b.Hover = hover; b.ForeColor = fore; b.Font = new Font("Segoe UI", 9f, FontStyle.Bold); b.Size = new Size(96, 30); }
        /// <summary>
        /// Repaints only once the tab has been added to Controls; before that, the new colours are
        /// simply used on the first paint.
        /// </summary>
        private void StyleTab(FlatButton b, bool active)
        {
            b.Normal = active ? Gold : Line; b.Hover = GoldHot;
            b.ForeColor = active ? Color.FromArgb(32, 24, 0) : Ink;
            b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); b.Size = new Size(130, 34);
            if (!Controls.Contains(b)) return;
            b.Invalidate();
        }
        private void MiniHdr(Control parent, Label l, string t) { l.Text = t; l.ForeColor = Gold; l.Font = new Font("Segoe UI", 9f, FontStyle.Bold); l.AutoSize = true; parent.Controls.Add(l); }
        private void MiniCap(Control parent, Label l, string t) { l.Text = t; l.ForeColor = InkSoft; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; parent.Controls.Add(l); }
        private void Radio(RadioButton r, string t) { r.Text = t; r.ForeColor = Ink; r.Font = new Font("Segoe UI", 9f); r.AutoSize = true; }
        private void Check(CheckBox c, string t) { c.Text = t; c.ForeColor = Ink; c.Font = new Font("Segoe UI", 8.5f); c.AutoSize = true; }

        /// <summary>
        /// The hint is kept in Tag and shown as grey text. Focus clears it only when the text still
        /// equals the hint, and losing focus with an empty box puts it back.
        /// </summary>
        private static void SetPlaceholder(TextBox tb, string en, string bg)
        {
            tb.Tag = AdminText.T(en, bg);
            tb.ForeColor = Color.FromArgb(107, 116, 128);
            tb.Text = AdminText.T(en, bg);
            tb.GotFocus += delegate { if (tb.Text == AdminText.T(en, bg)) { tb.Text = ""; tb.ForeColor = Color.White; } };
            tb.LostFocus += delegate { if (tb.Text == "") { tb.Text = AdminText.T(en, bg); tb.ForeColor = Color.FromArgb(107, 116, 128); } };
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            DoLayout();
        }

        // ── layout ──
        private void DoLayout()
        {
            _close.Location = new Point(Width - _close.Width - 14, 14);
            _tabSend.Location = new Point(24, 52);
            _tabLog.Location = new Point(160, 52);

            int pad = 24, statY = 96;
            int rw = Math.Max(320, Width - pad * 2);
            int cardW = (rw - 24) / 4;
            int[] xs = new int[] { pad, pad + cardW + 8, pad + 2 * (cardW + 8), pad + 3 * (cardW + 8) };
            Label[] cards = new Label[] { _stOnlineC, _stWaitingC, _stSendsC, _stItemsC };
            Label[] vals = new Label[] { _stOnline, _stWaiting, _stSends, _stItems };
            for (int i = 0; i < 4; i++)
            {
                cards[i].Bounds = new Rectangle(xs[i], statY, cardW, 52);
                vals[i].Bounds = new Rectangle(xs[i], statY + 4, cardW, 30);
            }

            int top = statY + 64, foot = 58;
            // Both views get the same bounds, at least 120 px tall, and only the visible one
            // shows. The footer takes the bottom 58 px.
            int h = Math.Max(120, Height - top - foot);
            _send.Bounds = new Rectangle(0, top, Width, h);
            _logView.Bounds = new Rectangle(0, top, Width, h);
            _infoFoot.Bounds = new Rectangle(pad, Height - foot + 4, Width - pad * 2, foot - 6);

            LayoutSend(pad, rw);
            // LayoutLog reads _logView.Height, so it must run after the bounds above are set.
            LayoutLog(pad, rw);
        }

        /// <summary>
        /// Two columns, each stacked by a running y. Example rw 952: colW is (952 - 20) / 2 = 466,
        /// and the right column starts at x 510. The confirm, Send and online rows start below
        /// whichever column ends lower.
        /// </summary>
        private void LayoutSend(int pad, int rw)
        {
            int gap = 20;
            int colW = (rw - gap) / 2;
            int left = pad, right = pad + colW + gap;

            // left column: WHO + WHAT IT SAYS
            int y = 4;
            _hWho.Location = new Point(left, y); y += 20;
            _tChar.Location = new Point(left, y); y += 22;
            _charName.Bounds = new Rectangle(left + 18, y, colW - 18, 24); y += 30;
            _tOnline.Location = new Point(left, y); y += 24;
            _tAll.Location = new Point(left, y); y += 24;
            int half = (colW - 18) / 2;
            _lDays.Location = new Point(left + 18, y);
            _lLevel.Location = new Point(left + 18 + half + 6, y); y += 14;
            _allDays.Bounds = new Rectangle(left + 18, y, half - 6, 24);
            _allLevel.Bounds = new Rectangle(left + 18 + half + 6, y, half - 6, 24); y += 34;

            _hSay.Location = new Point(left, y); y += 20;
            _lSender.Location = new Point(left, y); y += 14;
            _sender.Bounds = new Rectangle(left, y, colW, 24); y += 30;
            _lSubject.Location = new Point(left, y); y += 14;
            _subject.Bounds = new Rectangle(left, y, colW, 24); y += 30;
            _lBody.Location = new Point(left, y); y += 14;
            _body.Bounds = new Rectangle(left, y, colW, 60); y += 66;
            _lExpire.Location = new Point(left, y); y += 14;
            _expire.Bounds = new Rectangle(left, y, colW, 24); y += 34;
            int leftEnd = y;

            // right column: CURRENCY + ITEM
            y = 4;
            _hCur.Location = new Point(right, y); y += 20;
            // Four currency boxes share the column with three 8 px gaps; with colW 466, each box
            // is 110 px wide.
            int curW = (colW - 24) / 4;
            Label[] curLabels = new Label[] { _lWc, _lWp, _lGp, _lZen };
            TextBox[] curBoxes = new TextBox[] { _wc, _wp, _gp, _zen };
            for (int i = 0; i < 4; i++) curLabels[i].Location = new Point(right + i * (curW + 8), y);
            y += 14;
            for (int i = 0; i < 4; i++) curBoxes[i].Bounds = new Rectangle(right + i * (curW + 8), y, curW, 24);
            y += 34;

            _hItem.Location = new Point(right, y); y += 20;
            _itemSearch.Bounds = new Rectangle(right, y, colW, 24); y += 28;
            _itemList.Bounds = new Rectangle(right, y, colW, 120); y += 126;
            _hTips.Location = new Point(right, y); y += 14;
            _tips.Bounds = new Rectangle(right, y, colW, 62); y += 68;
            _hMake.Location = new Point(right, y); y += 14;
            _makeStr.Bounds = new Rectangle(right, y, colW - 128, 24);
            _vipFill.Bounds = new Rectangle(right + colW - 124, y, 124, 24); y += 30;

            int optW = (colW - 16) / 3;
            _lLvl.Location = new Point(right, y);
            _lOpt.Location = new Point(right + optW + 8, y);
            _lDur.Location = new Point(right + 2 * (optW + 8), y); y += 14;
            _ilevel.Bounds = new Rectangle(right, y, optW, 24);
            _iaddopt.Bounds = new Rectangle(right + optW + 8, y, optW, 24);
            _idur.Bounds = new Rectangle(right + 2 * (optW + 8), y, optW, 24); y += 30;

            _skill.Location = new Point(right, y);
            _luck.Location = new Point(right + 70, y);
            _bind.Location = new Point(right + 200, y); y += 22;
            _ancSet.Location = new Point(right, y);
            _ancSetO.Location = new Point(right + 100, y); y += 22;

            _lExc.Location = new Point(right, y); y += 16;
            // Two boxes per row across three rows of 18 px, so the block reserves 60 px.
            for (int i = 0; i < 6; i++) _exc[i].Location = new Point(right + (i % 2) * (colW / 2), y + (i / 2) * 18);
            y += 60;

            _lAnc.Location = new Point(right, y);
            _lHarm.Location = new Point(right + colW / 2 + 4, y); y += 14;
            _ancient.Bounds = new Rectangle(right, y, colW / 2 - 6, 24);
            _harmony.Bounds = new Rectangle(right + colW / 2 + 4, y, colW / 2 - 6, 24); y += 30;

            _lSock.Location = new Point(right, y);
            _lSockB.Location = new Point(right + colW - 70, y); y += 14;
            // Five socket boxes fill the width left of the 70 px bonus box; with colW 466, each is
            // (466 - 90) / 5 = 75 px.
            int sockW = (colW - 74 - 16) / 5;
            for (int i = 0; i < 5; i++) _sock[i].Bounds = new Rectangle(right + i * (sockW + 4), y, sockW, 24);
            _sockb.Bounds = new Rectangle(right + colW - 70, y, 70, 24); y += 34;

            _hExtra.Location = new Point(right, y); y += 14;
            _btnAddItem.Location = new Point(right, y);
            _btnDelItem.Location = new Point(right + colW - 90, y); y += 30;
            _extraList.Bounds = new Rectangle(right, y, colW, 70); y += 76;
            int rightEnd = y;

            // bottom, full width: confirm + send + online list
            y = Math.Max(leftEnd, rightEnd) + 6;
            _sure.Location = new Point(pad, y); y += 24;
            _btnSend.Location = new Point(pad, y);
            _status.Bounds = new Rectangle(pad + 216, y + 8, rw - 216, 22); y += 44;
            _hOnline.Location = new Point(pad, y); y += 18;
            _online.Bounds = new Rectangle(pad, y, rw, 140);
        }

        private void LayoutLog(int pad, int rw)
        {
            int y = 6;
            _btnRefreshLog.Location = new Point(pad, y);
            _btnCancel.Location = new Point(pad + 100, y);
            _logStatus.Bounds = new Rectangle(pad + 234, y + 6, rw - 234, 22);
            y += 40;
            // The list fills the rest of the log view, never less than 120 px.
            _log.Bounds = new Rectangle(pad, y, rw, Math.Max(120, _logView.Height - y - 12));
        }

        /// <summary>
        /// The order of these names matches the bit order of the Exc value: name i labels _exc[i],
        /// which is bit i.
        /// </summary>
        private static readonly string[] ExcNames = new string[] {
            "Mana after kill +Mana/8", "Life after kill +HP/8", "Attack speed +7",
            "Damage +2%", "Damage +level/20", "Excellent damage rate +10%"
        };
        private static readonly string[] WeaponExc = ExcNames;
        private static readonly string[] DefenseExc = new string[] {
            "Zen +30%", "Defense success +10%", "Reflect damage +5%",
            "Damage decrease +4%", "Max Mana +4%", "Max HP +4%"
        };
        private static readonly string[] WingExc = new string[] {
            "Reflect damage", "Full AG recovery", "Full HP recovery",
            "Ignore enemy defense", "Add-opt (defense)", "Add-opt (special)"
        };
    }
}
