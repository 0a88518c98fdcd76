/*
 * Builds a Windows Forms panel for sending reward letters by mail, with currencies and an optional
 * item, to one character, to everyone online, or to a wider filtered set, and for viewing and
 * cancelling past sends. The constructor and the two Build methods create and style every control,
 * and DoLayout and its helpers position them on each resize. Bind must hand over a LauncherApi
 * before Load, DoSend, LoadLog or CancelBatch do anything; each returns silently without it. Load
 * fetches an RcInfo into _info, which feeds the item picker, the online list and the stat cards.
 * Every server call finishes in a ContinueWith whose work is marshalled back to the UI thread with
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    /// <summary>
    /// GM tool: write a letter into the mail that can carry an item and the usual MU currencies to a
    /// character, to everyone online, or to every account that has played.
    /// </summary>
    internal sealed class RewardCpPanel : Panel
    {
        /// <summary>
        /// Stays null until Bind is called, and the network methods check it first.
        /// </summary>
        LauncherApi _api;
        public event EventHandler CloseRequested;
        /// <summary>
        /// Holds the last payload from the server: sender name, item catalogue, online players and
        /// stats. It starts empty so the pickers have something to read before Load finishes, and
        /// DoSend replaces its Online list after each send.
        /// </summary>
        RcInfo _info = new RcInfo();

        readonly Label _title = new Label();
        readonly FlatButton _close = new FlatButton();
        readonly FlatButton _tabSend = new FlatButton();
        readonly FlatButton _tabLog = new FlatButton();

        /// <summary>
        /// Each stat has two labels: the one ending in C is the captioned card background, and the
        /// plain one is the big number drawn on top of it.
        /// </summary>
        readonly Label _stOnline = new Label();
        readonly Label _stWaiting = new Label();
        readonly Label _stSends = new Label();
        readonly Label _stItems = new Label();
        readonly Label _stOnlineC = new Label();
        readonly Label _stWaitingC = new Label();
        readonly Label _stSendsC = new Label();
        readonly Label _stItemsC = new Label();

        readonly Panel _send = new Panel();
        readonly Label _hWho = new Label();
        readonly RadioButton _tChar = new RadioButton();
        readonly RadioButton _tOnline = new RadioButton();
        readonly RadioButton _tAll = new RadioButton();
        readonly TextBox _charName = new TextBox();
        readonly Label _lDays = new Label();
        readonly Label _lLevel = new Label();
        readonly TextBox _allDays = new TextBox();
        readonly TextBox _allLevel = new TextBox();

        readonly Label _hSay = new Label();
        readonly Label _lSender = new Label();
        readonly Label _lSubject = new Label();
        readonly Label _lBody = new Label();
        readonly Label _lExpire = new Label();
        readonly TextBox _sender = new TextBox();
        readonly TextBox _subject = new TextBox();
        readonly TextBox _body = new TextBox();
        readonly ComboBox _expire = new ComboBox();

        readonly Label _hCur = new Label();
        readonly Label _lWc = new Label();
        readonly Label _lWp = new Label();
        readonly Label _lGp = new Label();
        readonly Label _lZen = new Label();
        readonly TextBox _wc = new TextBox();
        readonly TextBox _wp = new TextBox();
        readonly TextBox _gp = new TextBox();
        readonly TextBox _zen = new TextBox();

        readonly Label _hVip = new Label();
        readonly Label _lVipTier = new Label();
        readonly Label _lVipDays = new Label();
        readonly ComboBox _vipTier = new ComboBox();
        readonly TextBox _vipDays = new TextBox();

        readonly Label _hItem = new Label();
        readonly TextBox _itemSearch = new TextBox();
        readonly ListBox _itemList = new ListBox();
        readonly Label _hTips = new Label();
        readonly TextBox _tips = new TextBox();
        readonly Label _hMake = new Label();
        readonly TextBox _makeStr = new TextBox();
        readonly Button _vipFill = new Button();
        readonly Label _lLvl = new Label();
        readonly Label _lOpt = new Label();
        readonly Label _lDur = new Label();
        readonly ComboBox _ilevel = new ComboBox();
        readonly ComboBox _iaddopt = new ComboBox();
        readonly TextBox _idur = new TextBox();
        readonly CheckBox _skill = new CheckBox();
        readonly CheckBox _luck = new CheckBox();
        readonly Label _lExc = new Label();
        /// <summary>
        /// Six excellent-option boxes. Index i matches bit i of the excellent mask that
        /// ApplyMakeString decodes, and matches entry i of the label tables at the end of the
        /// class.
        /// </summary>
        readonly CheckBox[] _exc = new CheckBox[6];
        readonly Label _lAnc = new Label();
        readonly Label _lHarm = new Label();
        readonly TextBox _ancient = new TextBox();
        readonly TextBox _harmony = new TextBox();
        readonly Label _lSock = new Label();
        readonly Label _lSockB = new Label();
        /// <summary>
        /// Five socket boxes; "-1" marks an empty socket and is also what IntOf falls back to when
        /// DoSend reads them.
        /// </summary>
        readonly TextBox[] _sock = new TextBox[5];
        readonly TextBox _sockb = new TextBox();
        readonly CheckBox _bind = new CheckBox();
        readonly CheckBox _ancSet = new CheckBox();
        readonly CheckBox _ancSetO = new CheckBox();
        /// <summary>
        /// Runs parallel to _itemList.Items: slot 0 is null for the "no item" row, and slot i holds
        /// the RcItem shown in row i, so a list index can be turned straight into an item.
        /// </summary>
        readonly List<RcItem> _shownItems = new List<RcItem>();

        readonly CheckBox _sure = new CheckBox();
        readonly FlatButton _btnSend = new FlatButton();
        readonly Label _status = new Label();
        readonly Label _hOnline = new Label();
        readonly ListBox _online = new ListBox();

        readonly Panel _logView = new Panel();
        readonly ListBox _log = new ListBox();
        readonly FlatButton _btnCancel = new FlatButton();
        readonly FlatButton _btnRefreshLog = new FlatButton();
        readonly Label _logStatus = new Label();
        /// <summary>
        /// Runs parallel to _log.Items row for row, which is what lets CancelBatch find the entry
        /// behind the selected line.
        /// </summary>
        List<RcLogEntry> _logData = new List<RcLogEntry>();

        readonly Label _infoFoot = new Label();

        public RewardCpPanel()
        {
            // Double buffering reduces flicker when the many child controls are moved on resize.
            DoubleBuffered = true;
            BackColor = Dark;
            AutoScroll = false;

            _title.Text = "Reward CP";
            _title.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            _title.ForeColor = Ink;
            _title.AutoSize = true;
            _title.Location = new Point(24, 16);
            Controls.Add(_title);

            _close.Text = "✕";
            _close.Font = new Font("Segoe UI", 11f);
            _close.Normal = Line; _close.Hover = Accent; _close.ForeColor = Ink;
            _close.Size = new Size(34, 28);
            // The handler is copied to a local first, so a subscriber that detaches between the
            // null check and the call cannot cause a null call.
            _close.Click += delegate { var h = CloseRequested; if (h != null) h(this, EventArgs.Empty); };
            Controls.Add(_close);

            // StyleTab runs here before the tabs are added to Controls, so its Invalidate step is
            // skipped for this first styling.
            StyleTab(_tabSend, true);
            _tabSend.Text = "Send a letter";
            _tabSend.Click += delegate { ShowLog(false); };
            StyleTab(_tabLog, false);
            _tabLog.Text = "Log";
            _tabLog.Click += delegate { ShowLog(true); };
            Controls.Add(_tabSend);
            Controls.Add(_tabLog);

            BuildStat(_stOnlineC, _stOnline, "ONLINE");
            BuildStat(_stWaitingC, _stWaiting, "WAITING");
            BuildStat(_stSendsC, _stSends, "SENDS");
            BuildStat(_stItemsC, _stItems, "ITEMS");

            // Both views are built completely before either is added, and the log view starts
            // hidden so the send view shows first.
            BuildSendView();
            BuildLogView();
            Controls.Add(_send);
            Controls.Add(_logView);
            _logView.Visible = false;

            _infoFoot.ForeColor = InkSoft;
            _infoFoot.Font = new Font("Segoe UI", 7.5f);
            _infoFoot.AutoSize = false;
            _infoFoot.Text = "Админ акаунти: htdocs\\api\\launcher\\_shop.php  (SHOP_ADMIN — за още админ добави в кавичките, разделено със запетая: 'gmone,gmtwo')\n" +
                             "Писмата се пишат в SQL таблица AlnoVio_Mail (доставят се от пощата на ~5s) · журнал: AlnoVio_MailLog (не се трие оттук)\n" +
                             "Достъп: само от лаунчъра/APK, не от браузър.";
            Controls.Add(_infoFoot);
            // Brought to front so the footer text sits above the two views, which DoLayout sizes
            // to stop just above it.
            _infoFoot.BringToFront();

            // OnResize below also calls DoLayout, so layout runs from both the override and this
            // event.
            Resize += delegate { DoLayout(); };
        }

        public void Bind(LauncherApi api) { _api = api; }

        void BuildStat(Label card, Label val, string cap)
        {
            // The caption sits at the bottom of the card, and the value label placed over the
            // card's upper part leaves it visible.
            card.AutoSize = false;
            card.BackColor = Card;
            card.ForeColor = InkSoft;
            card.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            card.TextAlign = ContentAlignment.BottomCenter;
            card.Text = cap;
            card.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(card);
            val.AutoSize = false;
            val.BackColor = Card;
            val.ForeColor = Ink;
            val.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            val.TextAlign = ContentAlignment.MiddleCenter;
            val.Text = "0";
            Controls.Add(val);
            // Without BringToFront the card, added first, would hide the value drawn over it.
            val.BringToFront();
        }

        /// <summary>Everything needed to WRITE a letter. The whole page scrolls rather than squashing
        /// the picker.</summary>
        void BuildSendView()
        {
            _send.BackColor = Dark;
            // AutoScroll lets the send view scroll when LayoutSend places controls below its
            // visible height.
            _send.AutoScroll = true;

            // ===== WHO =====
            MiniHdr(_send, _hWho, "1 · WHO GETS IT");
            // The three radio buttons share _send as parent, so checking one clears the others;
            // "One character" is the default.
            Radio(_tChar, "One character"); _tChar.Checked = true;
            Radio(_tOnline, "Everyone online right now");
            Radio(_tAll, "Everyone, online or not");
            StyleField(_charName); _charName.MaxLength = 10;
            MiniCap(_send, _lDays, "played in last (days)");
            MiniCap(_send, _lLevel, "level at least");
            // These two defaults match the fallbacks IntOf uses in DoSend, so an emptied box sends
            // the same values it showed.
            StyleField(_allDays); _allDays.Text = "30";
            StyleField(_allLevel); _allLevel.Text = "0";
            _send.Controls.Add(_tChar); _send.Controls.Add(_tOnline); _send.Controls.Add(_tAll);
            _send.Controls.Add(_charName); _send.Controls.Add(_allDays); _send.Controls.Add(_allLevel);

            // ===== THE LETTER =====
            MiniHdr(_send, _hSay, "2 · WHAT IT SAYS");
            MiniCap(_send, _lSender, "From"); MiniCap(_send, _lSubject, "Subject");
            MiniCap(_send, _lBody, "Message (200)"); MiniCap(_send, _lExpire, "Expire after");
            StyleField(_sender); _sender.Text = "Game Master"; _sender.MaxLength = 20;
            StyleField(_subject); _subject.Text = "A gift"; _subject.MaxLength = 40;
            StyleField(_body); _body.Multiline = true; _body.MaxLength = 200; _body.ScrollBars = ScrollBars.Vertical;
            _expire.DropDownStyle = ComboBoxStyle.DropDownList;
            StyleCombo(_expire);
            // The day values here must stay in the same order as the array DoSend indexes with
            // _expire.SelectedIndex; index 1, the default, means 7 days.
            foreach (int d in new int[] { 3, 7, 14, 30, 60, 90 }) _expire.Items.Add(d + " days");
            _expire.SelectedIndex = 1;
            _send.Controls.Add(_sender); _send.Controls.Add(_subject); _send.Controls.Add(_body); _send.Controls.Add(_expire);

            // ===== MONEY =====
            MiniHdr(_send, _hCur, "3 · CURRENCY");
            MiniCap(_send, _lWc, "WCoinC"); MiniCap(_send, _lWp, "WCoinP"); MiniCap(_send, _lGp, "Goblin"); MiniCap(_send, _lZen, "Zen");
            StyleField(_wc); _wc.Text = "0"; StyleField(_wp); _wp.Text = "0"; StyleField(_gp); _gp.Text = "0"; StyleField(_zen); _zen.Text = "0";
            // SpecialItems.Thousands is applied to the amount boxes, and IntOf strips spaces,
            // commas, dots and apostrophes, so formatted text still parses on send.
            foreach (TextBox tn in new TextBox[] { _wc, _wp, _gp, _zen }) SpecialItems.Thousands(tn);
            _send.Controls.Add(_wc); _send.Controls.Add(_wp); _send.Controls.Add(_gp); _send.Controls.Add(_zen);

            // ===== OPTIONAL VIP (hidden) =====
            MiniHdr(_send, _hVip, "3b · VIP (optional)");
            MiniCap(_send, _lVipTier, "Tier"); MiniCap(_send, _lVipDays, "Days");
            _vipTier.DropDownStyle = ComboBoxStyle.DropDownList;
            StyleCombo(_vipTier);
            _vipTier.Items.AddRange(new object[] { "— none —", "Bronze", "Silver", "Gold" });
            _vipTier.SelectedIndex = 0;
            StyleField(_vipDays); _vipDays.Text = "30";
            _send.Controls.Add(_hVip); _send.Controls.Add(_lVipTier); _send.Controls.Add(_lVipDays);
            _send.Controls.Add(_vipTier); _send.Controls.Add(_vipDays);
            // The VIP controls are built and laid out but stay hidden, and DoSend always sends
            // VipTier and VipDays as 0.
            foreach (Control c in new Control[] { _hVip, _lVipTier, _lVipDays, _vipTier, _vipDays }) c.Visible = false;

            // ===== OPTIONAL ITEM =====
            MiniHdr(_send, _hItem, "4 · ITEM (optional)");
            // SetPlaceholder stores the hint in Tag; FilterItems and RebuildItemList treat that
            // exact text as an empty search.
            StyleField(_itemSearch); _itemSearch.Text = ""; SetPlaceholder(_itemSearch, "type part of the name...");
            _itemSearch.TextChanged += delegate { FilterItems(); };
            _itemList.BorderStyle = BorderStyle.FixedSingle;
            _itemList.BackColor = Field; _itemList.ForeColor = Ink;
            _itemList.Font = new Font("Segoe UI", 9f); _itemList.IntegralHeight = false;
            // Every change of selection, including the reset to row 0 at the end of each rebuild,
            // runs ApplyItemCaps and resets the item option controls.
            _itemList.SelectedIndexChanged += delegate { ApplyItemCaps(); };
            _send.Controls.Add(_itemSearch); _send.Controls.Add(_itemList);

            MiniCap(_send, _hTips, "Real bonuses (built-in)");
            _tips.Multiline = true; _tips.ReadOnly = true; _tips.WordWrap = false;
            _tips.ScrollBars = ScrollBars.Vertical;
            _tips.BorderStyle = BorderStyle.FixedSingle;
            _tips.BackColor = Field; _tips.ForeColor = Ink;
            _tips.Font = new Font("Segoe UI", 8.25f);
            _tips.TabStop = false; _tips.Cursor = Cursors.Default;
            _send.Controls.Add(_hTips); _send.Controls.Add(_tips);

            MiniCap(_send, _hMake, "Paste /make options  (Level Skill Luck Opt Exc Set [Harmony])");
            // ApplyMakeString compares the text with the Tag set here, so pressing Apply on the
            // hint parses nothing.
            StyleField(_makeStr); _makeStr.Text = ""; SetPlaceholder(_makeStr, "e.g.  15 1 1 7 63 5   (or the whole /make line)");
            _vipFill.Text = "Apply"; _vipFill.FlatStyle = FlatStyle.Flat;
            _vipFill.BackColor = Field; _vipFill.ForeColor = Ink; _vipFill.FlatAppearance.BorderColor = Accent;
            _vipFill.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _vipFill.Click += delegate { ApplyMakeString(); };
            _send.Controls.Add(_hMake); _send.Controls.Add(_makeStr); _send.Controls.Add(_vipFill);

            MiniCap(_send, _lLvl, "Level"); MiniCap(_send, _lOpt, "Extra opt"); MiniCap(_send, _lDur, "Dur (0=auto)");
            _ilevel.DropDownStyle = ComboBoxStyle.DropDownList;
            StyleCombo(_ilevel);
            // This starting list of +0 to +15 is replaced by ApplyItemCaps as soon as an item list
            // is built and row 0 is selected.
            for (int i = 0; i <= 15; i++) _ilevel.Items.Add("+" + i);
            _ilevel.SelectedIndex = 0;
            _iaddopt.DropDownStyle = ComboBoxStyle.DropDownList;
            StyleCombo(_iaddopt);
            // Index o shows +(o*4), so index 7 reads "+28"; DoSend sends the index itself as
            // AddOpt, not the shown number.
            for (int o = 0; o <= 7; o++) _iaddopt.Items.Add(o == 0 ? "none" : "+" + (o * 4));
            _iaddopt.SelectedIndex = 0;
            StyleField(_idur); _idur.Text = "0"; SpecialItems.Thousands(_idur);
            _send.Controls.Add(_ilevel); _send.Controls.Add(_iaddopt); _send.Controls.Add(_idur);

            Check(_skill, "+Skill"); Check(_luck, "+Luck");
            _bind.Text = "🔒 Bound";
            _bind.ForeColor = Gold;
            _bind.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _bind.AutoSize = true;
            _send.Controls.Add(_skill); _send.Controls.Add(_luck); _send.Controls.Add(_bind);

            _ancSet.Text = "⚜ Alpha set"; _ancSet.ForeColor = Gold; _ancSet.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _ancSet.AutoSize = true;
            _ancSetO.Text = "⚜ Omega set"; _ancSetO.ForeColor = Gold; _ancSetO.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _ancSetO.AutoSize = true;
            // Both set boxes funnel into AncSetToggle, which keeps at most one checked and writes
            // the matching number into the Ancient box.
            _ancSet.CheckedChanged += delegate { AncSetToggle(true); };
            _ancSetO.CheckedChanged += delegate { AncSetToggle(false); };
            _send.Controls.Add(_ancSet); _send.Controls.Add(_ancSetO);

            MiniCap(_send, _lExc, "Excellent options");
            // Starts with the ExcNames captions; ApplyItemCaps later relabels them for the
            // selected item's kind.
            for (int i = 0; i < 6; i++) { _exc[i] = new CheckBox(); Check(_exc[i], ExcNames[i]); _exc[i].Font = new Font("Segoe UI", 8f); _send.Controls.Add(_exc[i]); }
            MiniCap(_send, _lAnc, "Ancient"); MiniCap(_send, _lHarm, "Harmony");
            StyleField(_ancient); _ancient.Text = "0"; StyleField(_harmony); _harmony.Text = "0";
            _send.Controls.Add(_ancient); _send.Controls.Add(_harmony);

            MiniCap(_send, _lSock, "Sockets (-1 empty)"); MiniCap(_send, _lSockB, "Sock bonus");
            for (int i = 0; i < 5; i++) { _sock[i] = new TextBox(); StyleField(_sock[i]); _sock[i].Text = "-1"; _send.Controls.Add(_sock[i]); }
            StyleField(_sockb); _sockb.Text = "0"; _send.Controls.Add(_sockb);

            // Sent as Confirmed; it is unchecked again after each successful send.
            Check(_sure, "I am sure  (needed for more than one player)");
            _send.Controls.Add(_sure);

            StyleBtn(_btnSend, Accent, GoldHot, Ink); _btnSend.Text = "SEND"; _btnSend.Size = new Size(200, 36);
            _btnSend.Click += delegate { DoSend(); };
            _send.Controls.Add(_btnSend);
            _status.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _status.ForeColor = InkSoft;
            _status.AutoSize = false;
            _send.Controls.Add(_status);

            // ===== ONLINE PLAYERS =====
            MiniHdr(_send, _hOnline, "ONLINE NOW  (double-click a name to write to them)");
            _online.BorderStyle = BorderStyle.FixedSingle;
            _online.BackColor = Field; _online.ForeColor = Ink;
            _online.Font = new Font("Segoe UI", 9f); _online.IntegralHeight = false;
            // Double-click copies the name into the character box and selects the one-character
            // target.
            _online.DoubleClick += delegate { PickOnline(); };
            _send.Controls.Add(_online);
        }

        void BuildLogView()
        {
            _logView.BackColor = Dark;
            _log.BorderStyle = BorderStyle.FixedSingle;
            _log.BackColor = Field; _log.ForeColor = Ink;
            // A monospaced font keeps the log lines, which LoadLog builds as plain text, easier to
            // compare.
            _log.Font = new Font("Consolas", 9f);
            _log.IntegralHeight = false;
            _log.HorizontalScrollbar = true;
            _logView.Controls.Add(_log);

            StyleBtn(_btnRefreshLog, Line, Gold, Gold); _btnRefreshLog.Text = "Refresh"; _btnRefreshLog.Size = new Size(90, 30);
            _btnRefreshLog.Click += delegate { LoadLog(); };
            _logView.Controls.Add(_btnRefreshLog);
            StyleBtn(_btnCancel, Line, Accent, Ink); _btnCancel.Text = "Cancel rest"; _btnCancel.Size = new Size(110, 30);
            // CancelBatch works on whichever log row is selected when this is clicked.
            _btnCancel.Click += delegate { CancelBatch(); };
            _logView.Controls.Add(_btnCancel);
            _logStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _logStatus.ForeColor = InkSoft;
            _logStatus.AutoSize = false;
            _logView.Controls.Add(_logStatus);
        }

        /// <summary>Fills the targets and the item list. The item list comes with the page, so the picker
        /// opens filled.</summary>
        public void Load()
        {
            // Without Bind there is no API, and the method does nothing, not even a status
            // message.
            if (_api == null) return;
            SetStatus("Loading...", InkSoft);
            // The continuation runs off the UI thread, so all control work is posted back with
            // BeginInvoke.
            _api.RewardCpInfoAsync().ContinueWith(delegate(Task<RcInfo> t)
            {
                try
                {
                    // The empty catch below swallows anything BeginInvoke throws, such as when the
                    // panel's handle no longer exists after it is closed.
                    BeginInvoke((Action)(delegate
                    {
                        if (t.IsFaulted) { SetStatus("Load failed: " + Fault(t), Accent); return; }
                        // A null result becomes an empty RcInfo, so ApplyInfo still runs and
                        // clears the lists.
                        _info = t.Result ?? new RcInfo();
                        ApplyInfo();
                        SetStatus("", InkSoft);
                    }));
                }
                catch { }
            });
        }

        void ApplyInfo()
        {
            // A server-provided sender name overrides the default "Game Master" only when it is
            // not empty.
            if (!string.IsNullOrEmpty(_info.Sender)) _sender.Text = _info.Sender;
            FillItems();
            FillOnline();
            ApplyStats(_info.Stats);
        }

        void ApplyStats(RcStats s)
        {
            // A missing stats object leaves the four numbers as they were.
            if (s == null) return;
            _stOnline.Text = s.Online.ToString();
            _stWaiting.Text = s.Waiting.ToString();
            _stSends.Text = s.Sends.ToString();
            _stItems.Text = s.Items.ToString();
        }

        /// <summary>
        /// Rebuilding with an empty query shows the whole catalogue and selects the "no item" row.
        /// </summary>
        void FillItems() { RebuildItemList(""); }

        void FilterItems()
        {
            // Focus clearing the grey hint, or putting it back, filters nothing: the full list keeps its pick.
            if ((_itemSearch.Text.Trim() == "" || _itemSearch.Text == (string)_itemSearch.Tag) && _shownItems.Count == _info.Items.Count + 1) return;
            // The query is trimmed and lowercased here; RebuildItemList lowercases names before
            // comparing, which makes the match case-insensitive.
            RebuildItemList((_itemSearch.Text ?? "").Trim().ToLowerInvariant());
        }

        void RebuildItemList(string q)
        {
            // Focus loss can put the hint back while a filter is active; since the hint is already
            // lowercase, it is recognised here and treated as no filter.
            if (q == "type part of the name...") q = "";
            _itemList.BeginUpdate();
            _itemList.Items.Clear();
            _shownItems.Clear();
            // The "no item" row and its null partner in _shownItems are always added first, so
            // both lists stay the same length.
            _itemList.Items.Add("— no item —");
            _shownItems.Add(null);
            foreach (RcItem it in _info.Items)
            {
                // An item is kept if its lowercased name contains the query or its numeric code
                // does, so typing "12" can match by code as well as by name.
                if (q != "" && !it.Name.ToLowerInvariant().Contains(q) && !it.Code.ToString().Contains(q)) continue;
                _itemList.Items.Add(it.Code + " · " + it.Name);
                _shownItems.Add(it);
            }
            _itemList.EndUpdate();
            // After Clear the index is -1, so setting 0 always raises SelectedIndexChanged and
            // runs ApplyItemCaps.
            _itemList.SelectedIndex = 0;
        }

        RcItem SelectedItem()
        {
            int i = _itemList.SelectedIndex;
            // An index of -1 or one past the end gives null, so callers treat it the same as the
            // "no item" row.
            return (i < 0 || i >= _shownItems.Count) ? null : _shownItems[i];
        }

        void FillOnline()
        {
            _online.BeginUpdate();
            _online.Items.Clear();
            foreach (RcOnline o in _info.Online)
                _online.Items.Add(o.Name + "   [" + o.Account + "]   " + o.Ip);
            _online.EndUpdate();
        }

        void PickOnline()
        {
            int i = _online.SelectedIndex;
            // Guards against a double-click on empty space, where SelectedIndex is -1.
            if (i < 0 || i >= _info.Online.Count) return;
            _charName.Text = _info.Online[i].Name;
            _tChar.Checked = true;
        }

        int SelectedItemCode()
        {
            RcItem it = SelectedItem();
            // -1 is the code DoSend sends when no item is chosen.
            return it == null ? -1 : it.Code;
        }

        /// <summary>The level box and the option controls follow the selected item's caps. With no item
        /// selected only +0 is offered.</summary>
        void ApplyItemCaps()
        {
            RcItem it = SelectedItem();
            bool have = it != null;
            // A negative MaxLevel becomes 0; for example MaxLevel 11 gives the entries +0 to +11,
            // twelve in all.
            int cap = have ? Math.Max(0, it.MaxLevel) : 0;

            _ilevel.BeginUpdate();
            _ilevel.Items.Clear();
            for (int i = 0; i <= cap; i++) _ilevel.Items.Add("+" + i);
            if (_ilevel.Items.Count == 0) _ilevel.Items.Add("+0");
            _ilevel.SelectedIndex = 0;
            _ilevel.EndUpdate();
            // With a cap of 0 there is only "+0", so the box is disabled rather than offering a
            // single choice.
            _ilevel.Enabled = have && cap > 0;

            // A disabled option is also unchecked, so DoSend never sends an option the item cannot
            // have.
            _skill.Enabled = have && it.CanSkill; if (!_skill.Enabled) _skill.Checked = false;
            _luck.Enabled = have && it.CanLuck; if (!_luck.Enabled) _luck.Checked = false;

            _iaddopt.Enabled = have && it.CanOption;
            if (!_iaddopt.Enabled) _iaddopt.SelectedIndex = 0;

            bool hx = have && it.CanExc;
            // The default label table is picked by section: 5 or below uses the weapon texts, 12
            // the wing texts, and any other section the defense texts. ItemOptionCaps.ExcLabels
            // then takes the item code with that table and returns the six labels shown.
            string[] ncats = !have ? DefenseExc :
                ItemOptionCaps.ExcLabels(it.Code, (it.Section <= 5) ? WeaponExc :
                                                  ((it.Section == 12) ? WingExc : DefenseExc));
            for (int i = 0; i < 6; i++)
            {
                _exc[i].Text = ncats[i];
                // Each bit needs both the item's excellent flag and a per-bit check from
                // ItemOptionCaps, so an item may allow only some of the six.
                _exc[i].Enabled = hx && ItemOptionCaps.ExcBitAllowed(it.Code, i);
                if (!_exc[i].Enabled) _exc[i].Checked = false;
            }

            _ancient.Enabled = hx; if (!hx) _ancient.Text = "0";
            _ancSet.Enabled = hx; _ancSetO.Enabled = hx;
            // The guard stops the two CheckedChanged handlers from running AncSetToggle while both
            // boxes are cleared.
            if (!hx) { _ancGuard = true; _ancSet.Checked = false; _ancSetO.Checked = false; _ancGuard = false; }
            else SyncAncSet();
            _harmony.Enabled = hx; if (!hx) _harmony.Text = "0";

            bool hs = have && it.CanSocket;
            // When the item has no sockets, every socket box goes back to "-1", meaning empty.
            foreach (TextBox tb in _sock) { tb.Enabled = hs; if (!hs) tb.Text = "-1"; }
            _sockb.Enabled = hs; if (!hs) _sockb.Text = "0";

            // For special items the Dur box has its own meaning and label, and the level is locked.
            _idur.Text = "0";
            string durL = have ? SpecialItems.DurLabel(it.Code) : null;
            _lDur.Text = durL ?? "Dur (0=auto)";
            // For items that SpecialItems gives a Dur label, the level box is locked and Dur
            // starts at 1; DoSend later passes that value to SpecialItems.FromDurBox.
            if (durL != null) { _ilevel.Enabled = false; _idur.Text = "1"; }
            if (have && SpecialItems.IsZenBag(it.Code))
            {
                // This warning stays in the status line until the next message replaces it.
                _status.Text = "WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.";
                _status.ForeColor = Color.Orange;
            }

            _bind.Enabled = have;
            if (!have) _bind.Checked = false;

            // The item's built-in bonus lines are shown one per line in the read-only tips box.
            if (have && it.Tips != null && it.Tips.Count > 0)
                _tips.Text = string.Join("\r\n", it.Tips.ToArray());
            else _tips.Text = have ? "(no built-in bonuses)" : "";
        }

        void ApplyMakeString()
        {
            List<int> nums = new List<int>();
            // Every whole number, including negative ones, is pulled from the text in order; the
            // hint text counts as empty.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(_makeStr.Text == (string)_makeStr.Tag ? "" : _makeStr.Text ?? "", @"-?\d+"))
            {
                int v; if (int.TryParse(m.Value, out v)) nums.Add(v);
            }
            // The numbers are parsed before this check but are not used when no item is selected.
            if (SelectedItem() == null)
            { _status.Text = "Select an item first, then Apply."; _status.ForeColor = Color.OrangeRed; return; }

            // Accept the whole '/make ...' line too: when the second or third number is above 1, the
            // first two numbers name the item - skip them.
            int off = (nums.Count >= 3 && (nums[1] > 1 || nums[2] > 1)) ? 2 : 0;
            // Positions past the end of the list read as 0, so a missing Set or Harmony value
            // becomes 0.
            System.Func<int, int> p = delegate(int i) { return off + i < nums.Count ? nums[off + i] : 0; };
            // Five values after the offset are required: level, skill, luck, option and the
            // excellent mask.
            if (nums.Count - off < 5)
            { _status.Text = "Need at least: Level Skill Luck Opt Exc"; _status.ForeColor = Color.OrangeRed; return; }

            RcItem it = SelectedItem();
            int lvl = Math.Max(0, p(0));
            // The level is held between 0 and the item's MaxLevel, so "20" for a +15 item selects
            // +15.
            if (it != null) lvl = Math.Min(lvl, Math.Max(0, it.MaxLevel));
            if (_ilevel.Enabled && lvl < _ilevel.Items.Count) _ilevel.SelectedIndex = lvl;
            if (_skill.Enabled) _skill.Checked = p(1) != 0;
            if (_luck.Enabled) _luck.Checked = p(2) != 0;
            // The option is clamped to the eight combo entries, 0 to 7.
            if (_iaddopt.Enabled) _iaddopt.SelectedIndex = Math.Max(0, Math.Min(7, p(3)));
            int ex = p(4);
            // The mask is read bit by bit: 63 turns on all six allowed boxes, and 5 turns on boxes
            // 0 and 2.
            for (int i = 0; i < 6; i++) if (_exc[i].Enabled) _exc[i].Checked = (ex & (1 << i)) != 0;

            // Ancient is clamped to 0–255, and SyncAncSet then ticks Alpha for 5 or Omega for 6.
            if (_ancient.Enabled) { _ancient.Text = Math.Max(0, Math.Min(255, p(5))).ToString(); SyncAncSet(); }
            if (_harmony.Enabled) _harmony.Text = Math.Max(0, Math.Min(255, p(6))).ToString();
            _status.Text = "Options filled from /make — check, then SEND.";
            _status.ForeColor = Accent;
        }

        /// <summary>
        /// Set while code changes the two set checkboxes itself, so their CheckedChanged handlers
        /// do not run AncSetToggle in response.
        /// </summary>
        bool _ancGuard;

        void AncSetToggle(bool alpha)
        {
            if (_ancGuard) return;
            _ancGuard = true;
            // Checking one set box clears the other; that clearing raises CheckedChanged again,
            // and the guard makes the nested call return at once.
            if (alpha) { if (_ancSet.Checked) _ancSetO.Checked = false; }
            else { if (_ancSetO.Checked) _ancSet.Checked = false; }
            // The Ancient box gets 5 for Alpha, 6 for Omega or 0 for neither, but only while
            // ancient is allowed for the item.
            if (_ancient.Enabled) _ancient.Text = _ancSet.Checked ? "5" : (_ancSetO.Checked ? "6" : "0");
            _ancGuard = false;
        }

        void SyncAncSet()
        {
            _ancGuard = true;
            // A blank or unreadable Ancient box reads as 0, which clears both set boxes.
            int a = IntOf(_ancient, 0);
            _ancSet.Checked = (a == 5);
            _ancSetO.Checked = (a == 6);
            _ancGuard = false;
        }

        void DoSend()
        {
            if (_api == null) return;
            RcSendReq req = new RcSendReq();
            // The target name sent is "character", "online" or "all", taken from whichever radio
            // button is checked.
            req.Target = _tChar.Checked ? "character" : (_tOnline.Checked ? "online" : "all");
            req.CharName = _charName.Text.Trim();
            req.AllDays = IntOf(_allDays, 30);
            req.AllLevel = IntOf(_allLevel, 0);
            req.Sender = _sender.Text.Trim();
            req.Subject = _subject.Text.Trim();
            req.Body = _body.Text.Trim();
            // SelectedIndex is clamped at 0 and looks up the same day list that BuildSendView
            // used, so index 3 sends 30.
            req.Expire = new int[] { 3, 7, 14, 30, 60, 90 }[Math.Max(0, _expire.SelectedIndex)];
            req.WCoinC = IntOf(_wc, 0);
            req.WCoinP = IntOf(_wp, 0);
            req.GoblinP = IntOf(_gp, 0);
            req.Zen = IntOf(_zen, 0);
            req.ItemCode = SelectedItemCode();
            // The level entries run in order from "+0", so the selected index is the level itself.
            req.ItemLevel = Math.Max(0, _ilevel.SelectedIndex);
            req.AddOpt = Math.Max(0, _iaddopt.SelectedIndex);
            req.ItemDur = IntOf(_idur, 0);
            if (SpecialItems.IsSpecial(req.ItemCode))
            {
                int lv = req.ItemLevel, dur = req.ItemDur;
                // For special items, the level and durability actually sent are rewritten by
                // SpecialItems.FromDurBox from the Dur box value.
                SpecialItems.FromDurBox(req.ItemCode, req.ItemDur, ref lv, ref dur);
                req.ItemLevel = lv; req.ItemDur = dur;
            }
            req.Skill = _skill.Checked ? 1 : 0;
            req.Luck = _luck.Checked ? 1 : 0;
            // Each excellent option is sent as a separate flag in the same order as the
            // checkboxes.
            for (int i = 0; i < 6; i++) req.Exc[i] = _exc[i].Checked;
            req.Ancient = IntOf(_ancient, 0);
            req.Harmony = IntOf(_harmony, 0);
            // A blank socket box is read as -1, an empty socket.
            for (int i = 0; i < 5; i++) req.Socket[i] = IntOf(_sock[i], -1);
            req.SockBonus = IntOf(_sockb, 0);
            req.Bind = _bind.Checked ? 1 : 0;
            req.VipTier = 0;
            req.VipDays = 0;
            req.Confirmed = _sure.Checked;

            SetStatus("Sending...", InkSoft);
            // The button stays disabled until the server replies, whether the reply succeeds or
            // fails, so a second send cannot start while one is pending.
            _btnSend.Enabled = false;
            _api.RewardCpSendAsync(req).ContinueWith(delegate(Task<RcSendResult> t)
            {
                try
                {
                    BeginInvoke((Action)(delegate
                    {
                        _btnSend.Enabled = true;
                        if (t.IsFaulted) { SetStatus(Fault(t), Accent); return; }
                        RcSendResult r = t.Result;
                        // The online list from the reply replaces _info.Online and is refilled at
                        // once, which keeps PickOnline's indexes in line with what is shown.
                        _info.Online = r.Online;
                        FillOnline();
                        ApplyStats(r.Stats);
                        _sure.Checked = false;   // the checkbox goes back, so a repeat needs a fresh choice
                        // The status reports the count the server gives and the batch number that
                        // the log and CancelBatch use.
                        SetStatus(r.Sent + " letter(s) sent · batch #" + r.Batch, Good);
                    }));
                }
                catch { }
            });
        }

        // ---------------- LOG ----------------

        void ShowLog(bool log)
        {
            // Exactly one of the two views is visible, and the tab colours follow that choice.
            _logView.Visible = log;
            _send.Visible = !log;
            StyleTab(_tabSend, !log);
            StyleTab(_tabLog, log);
            // Opening the log tab always reloads it; going back to the send view does not reload
            // anything.
            if (log) LoadLog();
            // DoLayout runs again so the newly visible view gets its current size.
            DoLayout();
        }

        void LoadLog()
        {
            if (_api == null) return;
            _logStatus.Text = "Loading..."; _logStatus.ForeColor = InkSoft;
            _api.RewardCpLogAsync().ContinueWith(delegate(Task<List<RcLogEntry>> t)
            {
                try
                {
                    BeginInvoke((Action)(delegate
                    {
                        if (t.IsFaulted) { _logStatus.Text = "Load failed: " + Fault(t); _logStatus.ForeColor = Accent; return; }
                        // A null result becomes an empty list, so the log clears and shows "0
                        // entries".
                        _logData = t.Result ?? new List<RcLogEntry>();
                        _log.BeginUpdate();
                        _log.Items.Clear();
                        foreach (RcLogEntry e in _logData)
                        {
                            System.Text.StringBuilder sb = new System.Text.StringBuilder();
                            // Each line reads like "#12  <time>  by <admin>  -> online  x57",
                            // followed by an optional bracketed list of what was sent and a state
                            // note.
                            sb.Append('#').Append(e.Batch).Append("  ").Append(e.At).Append("  by ").Append(e.Admin);
                            // The detail in brackets is added only when TargetInfo is non-empty;
                            // it is compared with "" rather than checked for null.
                            sb.Append("  -> ").Append(e.Target).Append(e.TargetInfo != "" ? "(" + e.TargetInfo + ")" : "");
                            sb.Append("  x").Append(e.Recipients);
                            List<string> wh = new List<string>();
                            if (e.ItemName != "") wh.Add(e.ItemName + (e.ItemText != "" ? " " + e.ItemText : ""));
                            // Only currency amounts above zero are listed; an entry with no item
                            // and no currency gets no bracket part.
                            if (e.WCoinC > 0) wh.Add(e.WCoinC + " WC");
                            if (e.WCoinP > 0) wh.Add(e.WCoinP + " WP");
                            if (e.GoblinP > 0) wh.Add(e.GoblinP + " GP");
                            if (e.Zen > 0) wh.Add(e.Zen + " zen");
                            if (wh.Count > 0) sb.Append("  [").Append(string.Join(", ", wh.ToArray())).Append(']');
                            // A cancelled batch shows who cancelled it; otherwise a positive
                            // Waiting count shows how many letters are still unopened.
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

        void CancelBatch()
        {
            int i = _log.SelectedIndex;
            // The selected row indexes _logData directly, which works because LoadLog adds one row
            // per entry in the same order.
            if (_api == null || i < 0 || i >= _logData.Count)
            { _logStatus.Text = "Pick a batch first"; _logStatus.ForeColor = Accent; return; }
            RcLogEntry e = _logData[i];
            if (e.Cancelled == 1) { _logStatus.Text = "Already cancelled"; _logStatus.ForeColor = Accent; return; }
            // Only unopened letters can be removed, so a batch with nothing waiting is refused
            // before the confirmation dialog.
            if (e.Waiting <= 0)
            { _logStatus.Text = "Nothing left to cancel (all opened)"; _logStatus.ForeColor = Accent; return; }
            if (MessageBox.Show("Remove the " + e.Waiting + " unopened letters from batch #" + e.Batch + "?",
                    "Reward CP", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // The entry e is captured, so the message after the reply names the batch chosen here
            // even if the log changes meanwhile.
            _api.RewardCpCancelAsync(e.Batch).ContinueWith(delegate(Task<int> t)
            {
                try
                {
                    BeginInvoke((Action)(delegate
                    {
                        if (t.IsFaulted) { _logStatus.Text = Fault(t); _logStatus.ForeColor = Accent; return; }
                        _logStatus.Text = "Batch #" + e.Batch + " cancelled, " + t.Result + " removed";
                        _logStatus.ForeColor = Gold;
                        // The log is reloaded so the cancelled state and the waiting count come
                        // from the server.
                        LoadLog();
                    }));
                }
                catch { }
            });
        }

        // ---------------- helpers ----------------

        void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }

        // Spaces, commas, dots and apostrophes (thousands separators) are stripped before parsing.
        static int IntOf(TextBox t, int def)
        {
            // For example "1,000,000" becomes 1000000, and "1.5" loses its dot and reads as 15.
            // Empty text, letters or a number beyond int's range all give def.
            int v;
            string s = System.Text.RegularExpressions.Regex.Replace(t.Text ?? "", @"[\s,.']", "");
            return int.TryParse(s, out v) ? v : def;
        }

        static string Fault(Task t)
        {
            // GetBaseException unwraps the task's AggregateException, so the innermost message is
            // shown; anything missing falls back to "error".
            try { Exception fe = (t.Exception == null) ? null : t.Exception.GetBaseException(); return (fe != null) ? fe.Message : "error"; }
            catch { return "error"; }
        }

        /// <summary>
        /// Sets Ink as the text colour; SetPlaceholder, called after this, replaces it with grey
        /// for the hint.
        /// </summary>
        void StyleField(TextBox tb) { tb.BackColor = Field; tb.ForeColor = Ink; tb.BorderStyle = BorderStyle.FixedSingle; tb.Font = new Font("Segoe UI", 9.5f); }
        void StyleCombo(ComboBox c) { c.BackColor = Field; c.ForeColor = Ink; c.Font = new Font("Segoe UI", 9f); }
        static void StyleBtn(FlatButton b, Color normal, Color hover, Color fore)
        {
            b.Normal = normal; b.Hover = hover; b.ForeColor = fore;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold); b.Size = new Size(96, 30);
        }

        void StyleTab(FlatButton b, bool active)
        {
            b.Normal = active ? Gold : Line; b.Hover = GoldHot;
            b.ForeColor = active ? Color.FromArgb(32, 24, 0) : Ink;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold); b.Size = new Size(120, 28);
            // Before the tab is added to Controls, as in the constructor, only the properties are
            // set and no repaint is requested.
            if (!Controls.Contains(b)) return;
            b.Invalidate();
        }

        void MiniHdr(Control parent, Label l, string t) { l.Text = t; l.ForeColor = Gold; l.Font = new Font("Segoe UI", 9f, FontStyle.Bold); l.AutoSize = true; parent.Controls.Add(l); }
        void MiniCap(Control parent, Label l, string t) { l.Text = t; l.ForeColor = InkSoft; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; parent.Controls.Add(l); }
        void Radio(RadioButton r, string t) { r.Text = t; r.ForeColor = Ink; r.Font = new Font("Segoe UI", 9f); r.AutoSize = true; }
        void Check(CheckBox c, string t) { c.Text = t; c.ForeColor = Ink; c.Font = new Font("Segoe UI", 8.5f); c.AutoSize = true; }

        static void SetPlaceholder(TextBox tb, string ph)
        {
            // Tag keeps the hint text so other methods can tell it apart from real input by
            // comparing Text with Tag.
            tb.Tag = ph;
            tb.ForeColor = Color.FromArgb(107, 116, 128);
            tb.Text = ph;
            // Focus clears the box only if it still holds the exact hint, and leaving it empty
            // puts the grey hint back.
            tb.GotFocus += delegate { if (tb.Text == ph) { tb.Text = ""; tb.ForeColor = Color.White; } };
            tb.LostFocus += delegate { if (tb.Text == "") { tb.Text = ph; tb.ForeColor = Color.FromArgb(107, 116, 128); } };
        }

        // ---------------- layout ----------------

        protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

        void DoLayout()
        {
            // The close button is pinned 14 px in from the right edge, so it follows the width.
            _close.Location = new Point(Width - _close.Width - 14, 14);

            _tabSend.Location = new Point(24, 52);
            _tabLog.Location = new Point(24 + 120 + 6, 52);

            int pad = 24;
            int top = 90;
            // The usable width never drops below 320, even when the panel is narrower.
            int rw = Math.Max(320, Width - pad * 2);
            // Four cards with three 8 px gaps; for Width 1000, rw is 952, card is 232, and the
            // cards start at x 24, 264, 504 and 744.
            int card = (rw - 24) / 4;
            int[] xs = new int[] { pad, pad + card + 8, pad + 2 * (card + 8), pad + 3 * (card + 8) };
            Label[] caps = new Label[] { _stOnlineC, _stWaitingC, _stSendsC, _stItemsC };
            Label[] vals = new Label[] { _stOnline, _stWaiting, _stSends, _stItems };
            for (int i = 0; i < 4; i++)
            {
                caps[i].Bounds = new Rectangle(xs[i], top, card, 52);
                // The value label covers the upper 30 px of its 52 px card, leaving the
                // bottom-aligned caption showing below it.
                vals[i].Bounds = new Rectangle(xs[i], top + 4, card, 30);
            }

            int cardTop = top + 64;
            int footH = 58;
            // Both views fill the space between the stat cards (ending at y 154) and the 58 px
            // footer, with at least 120 px of height.
            int cardH = Math.Max(120, Height - cardTop - footH);
            _send.Bounds = new Rectangle(0, cardTop, Width, cardH);
            _logView.Bounds = new Rectangle(0, cardTop, Width, cardH);
            _infoFoot.Bounds = new Rectangle(pad, Height - footH + 4, Width - pad * 2, footH - 6);

            // The hidden view is laid out too, so it already has the right size when ShowLog
            // reveals it.
            LayoutSend(pad, rw);
            LayoutLog(pad, rw);
        }

        void LayoutSend(int pad, int rw)
        {
            int gap = 20;
            // Two columns with a 20 px gap; for rw 952 each column is 466 px, starting at x 24 and
            // x 510.
            int colW = (rw - gap) / 2;
            int x1 = pad, x2 = pad + colW + gap;

            int y = 4;
            _hWho.Location = new Point(x1, y); y += 20;
            _tChar.Location = new Point(x1, y); y += 22;
            _charName.Bounds = new Rectangle(x1 + 18, y, colW - 18, 24); y += 30;
            _tOnline.Location = new Point(x1, y); y += 24;
            _tAll.Location = new Point(x1, y); y += 24;
            _lDays.Location = new Point(x1 + 18, y);
            // The days and level boxes split the indented width in half with a gap between them.
            _lLevel.Location = new Point(x1 + 18 + (colW - 18) / 2 + 6, y); y += 14;
            _allDays.Bounds = new Rectangle(x1 + 18, y, (colW - 18) / 2 - 6, 24);
            _allLevel.Bounds = new Rectangle(x1 + 18 + (colW - 18) / 2 + 6, y, (colW - 18) / 2 - 6, 24);
            y += 34;

            _hSay.Location = new Point(x1, y); y += 20;
            _lSender.Location = new Point(x1, y); y += 14;
            _sender.Bounds = new Rectangle(x1, y, colW, 24); y += 30;
            _lSubject.Location = new Point(x1, y); y += 14;
            _subject.Bounds = new Rectangle(x1, y, colW, 24); y += 30;
            _lBody.Location = new Point(x1, y); y += 14;
            _body.Bounds = new Rectangle(x1, y, colW, 60); y += 66;
            _lExpire.Location = new Point(x1, y); y += 14;
            _expire.Bounds = new Rectangle(x1, y, colW, 24); y += 34;

            int leftEnd = y;
            y = 4;
            _hCur.Location = new Point(x2, y); y += 20;
            // The four currency boxes share the column with 8 px gaps; for a 466 px column each is
            // 110 px.
            int cw = (colW - 24) / 4;
            Label[] caps = new Label[] { _lWc, _lWp, _lGp, _lZen };
            TextBox[] vals = new TextBox[] { _wc, _wp, _gp, _zen };
            for (int i = 0; i < 4; i++) caps[i].Location = new Point(x2 + i * (cw + 8), y);
            y += 14;
            for (int i = 0; i < 4; i++) vals[i].Bounds = new Rectangle(x2 + i * (cw + 8), y, cw, 24);
            y += 34;

            // These VIP controls are positioned even while hidden, so their rows still take space
            // in the right column.
            _hVip.Location = new Point(x2, y); y += 18;
            _lVipTier.Location = new Point(x2, y); _lVipDays.Location = new Point(x2 + colW / 2 + 4, y); y += 14;
            _vipTier.Bounds = new Rectangle(x2, y, colW / 2 - 6, 24);
            _vipDays.Bounds = new Rectangle(x2 + colW / 2 + 4, y, colW / 2 - 6, 24);
            y += 34;

            _hItem.Location = new Point(x2, y); y += 20;
            _itemSearch.Bounds = new Rectangle(x2, y, colW, 24); y += 28;
            _itemList.Bounds = new Rectangle(x2, y, colW, 120); y += 126;
            _hTips.Location = new Point(x2, y); y += 14;
            _tips.Bounds = new Rectangle(x2, y, colW, 62); y += 68;

            _hMake.Location = new Point(x2, y); y += 14;
            _makeStr.Bounds = new Rectangle(x2, y, colW - 62, 24);
            // The Apply button takes the last 58 px of the row, beside the shorter /make text box.
            _vipFill.Bounds = new Rectangle(x2 + colW - 58, y, 58, 24); y += 30;
            int tcw = (colW - 16) / 3;
            _lLvl.Location = new Point(x2, y);
            _lOpt.Location = new Point(x2 + tcw + 8, y);
            _lDur.Location = new Point(x2 + 2 * (tcw + 8), y); y += 14;
            _ilevel.Bounds = new Rectangle(x2, y, tcw, 24);
            _iaddopt.Bounds = new Rectangle(x2 + tcw + 8, y, tcw, 24);
            _idur.Bounds = new Rectangle(x2 + 2 * (tcw + 8), y, tcw, 24); y += 30;

            _skill.Location = new Point(x2, y);
            _luck.Location = new Point(x2 + 70, y);
            _bind.Location = new Point(x2 + 140, y);
            y += 22;

            _ancSet.Location = new Point(x2, y);
            _ancSetO.Location = new Point(x2 + 100, y); y += 22;

            _lExc.Location = new Point(x2, y); y += 16;
            // The six excellent checkboxes form two columns of three rows, 18 px apart, which the
            // following 60 px step covers.
            for (int i = 0; i < 6; i++) _exc[i].Location = new Point(x2 + (i % 2) * (colW / 2), y + (i / 2) * 18);
            y += 60;

            _lAnc.Location = new Point(x2, y); _lHarm.Location = new Point(x2 + colW / 2 + 4, y); y += 14;
            _ancient.Bounds = new Rectangle(x2, y, colW / 2 - 6, 24);
            _harmony.Bounds = new Rectangle(x2 + colW / 2 + 4, y, colW / 2 - 6, 24); y += 30;

            _lSock.Location = new Point(x2, y); _lSockB.Location = new Point(x2 + colW - 70, y); y += 14;
            // Five socket boxes share the width left after the 70 px bonus box; for a 466 px
            // column each is 75 px.
            int scw = (colW - 74 - 16) / 5;
            for (int i = 0; i < 5; i++) _sock[i].Bounds = new Rectangle(x2 + i * (scw + 4), y, scw, 24);
            _sockb.Bounds = new Rectangle(x2 + colW - 70, y, 70, 24); y += 34;

            int rightEnd = y;
            // The confirm box, send button and status line start below whichever column ends
            // lower.
            y = Math.Max(leftEnd, rightEnd) + 6;
            _sure.Location = new Point(pad, y); y += 24;
            _btnSend.Location = new Point(pad, y);
            _status.Bounds = new Rectangle(pad + 216, y + 8, rw - 216, 22); y += 44;

            _hOnline.Location = new Point(pad, y); y += 18;
            // The online list is the last control; anything below the view's height is reached by
            // scrolling _send.
            _online.Bounds = new Rectangle(pad, y, rw, 140);
        }

        void LayoutLog(int pad, int rw)
        {
            int y = 6;
            _btnRefreshLog.Location = new Point(pad, y);
            _btnCancel.Location = new Point(pad + 100, y);
            _logStatus.Bounds = new Rectangle(pad + 220, y + 6, rw - 220, 22); y += 40;
            // The log list fills the rest of the log view's height, never less than 120 px.
            _log.Bounds = new Rectangle(pad, y, rw, Math.Max(120, _logView.Height - y - 12));
        }

        /// <summary>
        /// A fixed dark palette shared by all the styling helpers in this panel.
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

        /// <summary>
        /// The first captions the excellent checkboxes get before any item is chosen; ApplyItemCaps
        /// replaces them.
        /// </summary>
        static readonly string[] ExcNames = {
            "Mana after kill +Mana/8", "Life after kill +HP/8", "Attack speed +7",
            "Damage +2%", "Damage +level/20", "Excellent damage rate +10%"
        };
        /// <summary>
        /// The default excellent labels for items in section 5 or below.
        /// </summary>
        static readonly string[] WeaponExc = {
            "Mana after kill +Mana/8", "Life after kill +HP/8", "Attack speed +7",
            "Damage +2%", "Damage +level/20", "Excellent damage rate +10%"
        };
        /// <summary>
        /// Used when no item is selected and for sections other than weapons (5 or below) and wings
        /// (12).
        /// </summary>
        static readonly string[] DefenseExc = {
            "Zen +30%", "Defense success +10%", "Reflect damage +5%",
            "Damage decrease +4%", "Max Mana +4%", "Max HP +4%"
        };
        /// <summary>
        /// The default excellent labels for section 12 items.
        /// </summary>
        static readonly string[] WingExc = {
            "Reflect damage", "Full AG recovery", "Full HP recovery",
            "Ignore enemy defense", "Add-opt (defense)", "Add-opt (special)"
        };
    }
}
