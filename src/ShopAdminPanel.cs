/*
 * Builds a scrollable admin panel that edits donation packs: a list of packs on the left, and on
 * the right the pack's own fields plus a composer for up to twelve rewards. Bind supplies the API
 * object and Load fetches the category catalog, the uploaded pictures and the packs. Every server
 * call runs as a task whose continuation returns to the UI thread through BeginInvoke. Selecting a
 * pack clones it into _cur, the composer turns its boxes into ShopReward objects inside
 * _cur.Rewards, and nothing is stored until SavePackage sends _cur and shows the list the server
 * returns. The guard flags _loadingRow, _pkBusy and _rancGuard stop controls changed by code from
 * firing their own handlers again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Update
{
    /// <summary>'+ New' editor for the MU DONATION shop packages and their rewards, in the
    /// SAME flat dark style as the VIP editor. Talks to api/launcher/_shop.php
    /// (SHOP_ADMIN-only). Rewards can be an item or coins (wcoinc/wcoinp/goblin). An item
    /// reward can carry its OWN exact options (skill, luck, opt, exc, anc), and may use a
    /// picture - an uploaded one or the built-in icon.</summary>
    internal sealed class ShopAdminPanel : Panel
    {
        // Real bonus texts for an item, chosen to match its options.
        static readonly string[] WeaponExc = new string[]
        { "Mana after kill +Mana/8", "Life after kill +HP/8", "Attack speed +7",
          "Damage +2%", "Damage +level/20", "Excellent damage rate +10%" };
        /// <summary>
        /// Each bonus array holds six captions in bit order: ApplyExcCaps writes entry i onto
        /// checkbox i, and checkbox i sets bit 1 &lt;&lt; i of a reward's Exc mask. This set is the
        /// fallback for non-item kinds and for any section other than 0-5 and 12.
        /// ItemOptionCaps.ExcLabels may still replace it for a known item.
        /// </summary>
        static readonly string[] DefenseExc = new string[]
        { "Zen +30%", "Defense success +10%", "Reflect damage +5%",
          "Damage decrease +4%", "Max Mana +4%", "Max HP +4%" };
        /// <summary>
        /// Chosen by ApplyExcCaps when the item's section is 12; an item that has no caps yet falls
        /// back to its typed group number as the section.
        /// </summary>
        static readonly string[] WingExc = new string[]
        { "Reflect damage", "Full AG recovery", "Full HP recovery",
          "Ignore enemy defense", "Add-opt (defense)", "Add-opt (special)" };

        /// <summary>
        /// Holds the "Player gets: ..." line that UpdatePreview rebuilds after every composer
        /// change. It has a fixed size (set in the constructor) so that a long preview wraps inside
        /// its 32-pixel, two-line box.
        /// </summary>
        Label _rPreview = new Label();

        /// <summary>
        /// Makes SetPlaceholders a one-shot: once it is true, later calls return at once, even if
        /// some boxes had no window handle on the first call.
        /// </summary>
        bool _phSet;

        /// <summary>
        /// Puts grey hint text into the composer boxes through SetCue. Each hint shows only while
        /// its box is empty.
        /// </summary>
        void SetPlaceholders()
        {
            if (_phSet) return;
            _phSet = true;
            SetCue(_rgroup, "grp");
            SetCue(_rtype, "type");
            SetCue(_rsearch, AdminText.T("search item by name...", "търси предмет по име..."));
            SetCue(_rlevel, "lvl");
            SetCue(_rqty, "qty");
            SetCue(_rlabel, "label shown under icon");
            SetCue(_ropt, "opt");
            SetCue(_ranc, "anc");
        }

        /// <summary>
        /// The Win32 edit-control message that sets a text box's cue banner, the grey hint shown
        /// while the box is empty.
        /// </summary>
        const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Sends the cue-banner message straight to the edit control. A wParam of 1 keeps the hint
        /// visible even while the box has focus. Without a window handle there is nothing to send
        /// to, so the call is skipped, and any failure is ignored because the hint is only
        /// cosmetic.
        /// </summary>
        static void SetCue(TextBox tb, string text)
        {
            try { if (tb.IsHandleCreated) SendMessage(tb.Handle, EM_SETCUEBANNER, (IntPtr)1, text); }
            catch { }
        }
        /// <summary>
        /// Declared with CharSet.Unicode so the lParam string is marshalled as UTF-16, which this
        /// edit-control message expects.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        // Page palette: same as the VIP admin editor.
        static readonly Color Dark = Color.FromArgb(25, 27, 36);
        static readonly Color Card = Color.FromArgb(35, 38, 49);
        /// <summary>
        /// Field is the background of every input box and list. Ink is used for values, InkSoft for
        /// captions and the status line, Gold for headers and secondary buttons, and Accent for
        /// errors and delete buttons.
        /// </summary>
        static readonly Color Field = Color.FromArgb(48, 53, 69);
        static readonly Color Ink = Color.White;
        static readonly Color InkSoft = Color.FromArgb(160, 160, 174);
        static readonly Color Line = Color.FromArgb(44, 47, 60);
        static readonly Color Accent = Color.FromArgb(224, 52, 63);     // sparingly
        static readonly Color Gold = Color.FromArgb(224, 168, 46);      // structure
        static readonly Color GoldHot = Color.FromArgb(242, 192, 80);   // primary CTA

        /// <summary>
        /// Created lazily on first use because it needs _lDur, _rqty and _rdur. Those fields are
        /// declared further down, and field initializers run in text order, so creating it in an
        /// initializer here would pass null for _lDur.
        /// </summary>
        StackTick Stack { get { return _stackT ?? (_stackT = new StackTick(_lDur, _rqty, _rdur)); } }

        private StackTick _stackT;

        /// <summary>
        /// Raised by the ✕ button. The panel never hides or removes itself, so the host must
        /// subscribe to this event to close it.
        /// </summary>
        public event EventHandler CloseRequested;

        readonly Label _title = new Label();
        readonly FlatButton _close = new FlatButton();
        readonly FlatButton _ideas = new FlatButton();   // a LIST of package name ideas

        /// <summary>
        /// Rows are built by ApplyList in the same order as _packages, so a row index is also an
        /// index into _packages.
        /// </summary>
        readonly ListBox _list = new ListBox();
        readonly FlatButton _new = new FlatButton();
        readonly FlatButton _del = new FlatButton();

        readonly TextBox _fTitle = new TextBox();
        readonly TextBox _fSubtitle = new TextBox();
        readonly TextBox _fHighlight = new TextBox();
        readonly NumericUpDown _fPrice = new NumericUpDown();
        readonly NumericUpDown _fLimit = new NumericUpDown();
        readonly NumericUpDown _fSort = new NumericUpDown();
        readonly ComboBox _fReset = new ComboBox();
        readonly ComboBox _fMinVip = new ComboBox();
        readonly CheckBox _fEnabled = new CheckBox();
        readonly Label _hdrPkg = new Label();
        readonly Label _hdrRewards = new Label();
        readonly Label _hdrAdd = new Label();
        readonly Label _lReset = new Label();
        readonly Label _lKind = new Label(), _lMinVip = new Label(), _lGroup = new Label(), _lType = new Label(),
            _lLvl = new Label(), _lQty = new Label(), _lLbl = new Label(), _lDur = new Label(),
            _lOpt = new Label(), _lExc = new Label(), _lAnc = new Label(), _lImg = new Label(), _lImg2 = new Label();

        // Reward composer + saved rewards list
        readonly ListBox _rlist = new ListBox();
        /// <summary>
        /// Entries are item, wcoinc, wcoinp, goblin, in that order. Index 0 is assumed to mean item
        /// by PickFound and PkItemChanged. DoLayout keeps this box hidden; the category picker and
        /// the search set it instead.
        /// </summary>
        readonly ComboBox _rkind = new ComboBox();
        readonly TextBox _rgroup = new TextBox(), _rtype = new TextBox();
        /// <summary>
        /// The first PkCoins.Length rows are the three currencies. Every later row is one
        /// _pkCatalog category, so category k sits at row PkCoins.Length + k.
        /// </summary>
        readonly ComboBox _pkCat = new ComboBox();
        readonly ComboBox _pkItem = new ComboBox();
        readonly Label _lPkCat = new Label(), _lPkItem = new Label();
        /// <summary>
        /// Filled once by PkLoadCatalog. Each entry's Type is written into the Group box when one
        /// of its items is picked.
        /// </summary>
        List<BpCatType> _pkCatalog = new List<BpCatType>();
        readonly TextBox _rsearch = new TextBox();
        readonly ListBox _rsearchList = new ListBox();
        /// <summary>
        /// _found is rebuilt by FindItems and stays parallel to the rows of _rsearchList, so
        /// PickFound can map a row index straight to an item.
        /// </summary>
        readonly List<RcItem> _catalog = new List<RcItem>();
        readonly List<RcItem> _found = new List<RcItem>();
        readonly TextBox _rlevel = new TextBox(), _rqty = new TextBox();
        /// <summary>
        /// Index k (0-7) stands for a bundle of (k + 1) * 10 jewels, shown as 10 ... 80. The index
        /// itself is what lands in the Lvl box.
        /// </summary>
        readonly ComboBox _rbundle = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };   // bundle size
        readonly TextBox _rdur = new TextBox();          // bundle stack size (0 = 1)
        readonly TextBox _rlabel = new TextBox();
        readonly CheckBox _rskill = new CheckBox(), _rluck = new CheckBox(), _rbind = new CheckBox();
        readonly TextBox _ropt = new TextBox();
        /// <summary>
        /// Checkbox i maps to bit 1 &lt;&lt; i of ShopReward.Exc, both when building a reward and
        /// when loading one back.
        /// </summary>
        readonly CheckBox[] _rexcC = new CheckBox[6];
        readonly TextBox _ranc = new TextBox();
        readonly Label _rTipsLbl = new Label();
        readonly TextBox _rtips = new TextBox();         // the real, built-in bonuses for the selected option

        // Paste a /make option string instead of ticking boxes: fills everything below.
        readonly Label _rMakeLbl = new Label();
        readonly TextBox _rmakeStr = new TextBox();
        readonly FlatButton _rmakeApply = new FlatButton();
        readonly CheckBox _rancA = new CheckBox(), _rancO = new CheckBox();             // ancient SET picker
        readonly ComboBox _rimg = new ComboBox(), _rimg2 = new ComboBox();
        readonly FlatButton _rref = new FlatButton(), _rup = new FlatButton(), _rup2 = new FlatButton(), _radd = new FlatButton(), _rupd = new FlatButton(), _rdel = new FlatButton();
        readonly FlatButton _save = new FlatButton();
        readonly Label _status = new Label();
        readonly Label _info = new Label();

        /// <summary>
        /// _packages is the last list received from the server. _cur is the working copy being
        /// edited; Id 0 marks a draft the server has not stored yet.
        /// </summary>
        List<ShopPackage> _packages = new List<ShopPackage>();
        ShopPackage _cur = new ShopPackage();
        LauncherApi _api;
        readonly List<Label> _fieldLabels = new List<Label>();

        /// <summary>
        /// Builds and wires every control once. Each handler reads the current field values when it
        /// fires, so the order of the wiring only matters where noted. The constructor ends with a
        /// first DoLayout, and the same layout runs again on every resize.
        /// </summary>
        public ShopAdminPanel()
        {
            AdminText.AttachSwitch(this);
            DoubleBuffered = true;
            BackColor = Dark;
            AutoScroll = true;

            _title.Text = AdminText.T("Package editor (DONATE/PACKS)", "Редактор на пакети (DONATE/PACKS)");
            _title.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            _title.ForeColor = Ink;
            _title.AutoSize = true;
            _title.Location = new Point(24, 16);
            Controls.Add(_title);
            AdminText.Tip(_title, "The packs players buy with real money (or claim for free when Price = 0) in DONATE/PACKS. Every reward goes to the mailbox; the money also raises the permanent VIP.",
                                  "Пакетите, които играчите купуват с истински пари (или взимат безплатно при Цена = 0) в DONATE/PACKS. Всяка награда отива в пощата; парите вдигат и постоянния VIP.");

            _close.Text = "✕"; _close.Font = new Font("Segoe UI", 11f);
            _close.Normal = Line; _close.Hover = Accent; _close.ForeColor = Ink;
            _close.Size = new Size(34, 28);
            // Raises the event only when someone has subscribed; the null check avoids a
            // NullReferenceException when no handler is attached.
            _close.Click += delegate { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            Controls.Add(_close);

            _ideas.Text = "📋 " + AdminText.T("Name ideas", "Идеи за имена");
            _ideas.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _ideas.Normal = Line; _ideas.Hover = Gold; _ideas.ForeColor = Gold;
            _ideas.Size = new Size(200, 26);
            _ideas.Click += delegate { ShowIdeas(); };
            Controls.Add(_ideas);

            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.BackColor = Field; _list.ForeColor = Ink;
            _list.Font = new Font("Segoe UI", 9.5f);
            _list.IntegralHeight = false;
            // Both a user click and ApplyList setting SelectedIndex come through here, so OnSelect
            // is the single path that loads a pack into the fields.
            _list.SelectedIndexChanged += delegate { OnSelect(); };
            Controls.Add(_list);

            StyleBtn(_new, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _new.Text = AdminText.B("+ New", "+ Нов"); _new.Click += delegate { NewPackage(); }; Controls.Add(_new);
            StyleBtn(_del, Line, Accent, Ink);
            _del.Text = AdminText.B("Delete pack", "Изтрий пакета"); _del.Size = new Size(110, 34);
            AdminText.Tip(_list, "All packs. Click one to edit it.", "Всички пакети. Цъкни един, за да го редактираш.");
            AdminText.Tip(_new, "Starts a new empty pack (nothing is stored before SAVE PACKAGE).", "Започва нов празен пакет (нищо не се записва преди SAVE PACKAGE).");
            AdminText.Tip(_del, "Deletes the selected pack. Bought copies stay in the purchase log.", "Изтрива избрания пакет. Купените остават в дневника на покупките.");
            _del.Click += delegate { DeletePackage(); }; Controls.Add(_del);

            AddField(AdminText.T("Package name (title)", "Име на пакета"), _fTitle, 60);
            AddField(AdminText.T("Subtitle (short description)", "Подзаглавие (кратко)"), _fSubtitle, 90);
            AddField(AdminText.T("Ribbon (e.g. BEST VALUE)", "Лента (напр. BEST VALUE)"), _fHighlight, 40);
            AdminText.Tip(_fTitle, "The pack's name on its card.", "Името на пакета върху картата му.");
            AdminText.Tip(_fSubtitle, "One short line under the name.", "Един кратък ред под името.");
            AdminText.Tip(_fHighlight, "Optional coloured ribbon on the card (empty = none).", "Цветна лента върху картата по желание (празно = няма).");

            // Minimum and Maximum are set before Value is assigned. FillFields clamps to the same
            // ranges, so later writes to Value stay inside these limits.
            StyleNum(_fPrice, 0, 999); _fPrice.Value = 1;
            StyleNum(_fLimit, 0, 999); _fLimit.Value = 1;
            StyleNum(_fSort, 0, 9999); _fSort.Value = 0;
            Controls.Add(_fPrice); Controls.Add(_fLimit); Controls.Add(_fSort);
            AdminText.Tip(_fPrice, "Price in US dollars. 0 = a free pack the player takes with CLAIM.", "Цена в щатски долари. 0 = безплатен пакет, взима се с CLAIM.");
            AdminText.Tip(_fLimit, "How many times one account may buy/claim it per reset period. 0 = no limit.", "Колко пъти един акаунт може да го купи/вземе за един период. 0 = без лимит.");
            AdminText.Tip(_fSort, "Order on the page - smaller numbers first.", "Подредба на страницата - по-малките числа са първи.");

            _fReset.DropDownStyle = ComboBoxStyle.DropDownList;
            _fReset.BackColor = Field;
            _fReset.ForeColor = Ink;
            _fReset.Font = new Font("Segoe UI", 9.5f);
            // The item order must match PeriodIndex and PeriodValue: 0 = day, 1 = week, 2 = month.
            _fReset.Items.AddRange(new object[] { AdminText.T("Daily", "Дневно"), AdminText.T("Weekly", "Седмично"), AdminText.T("Monthly", "Месечно") });
            AdminText.Tip(_fReset, "When the buy limit starts again: every day, week or month.", "Кога лимитът почва отначало: всеки ден, седмица или месец.");
            _fReset.SelectedIndex = 0;
            Controls.Add(_fReset);

            _fMinVip.DropDownStyle = ComboBoxStyle.DropDownList;
            _fMinVip.BackColor = Field;
            _fMinVip.ForeColor = Ink;
            _fMinVip.Font = new Font("Segoe UI", 9.5f);
            _fMinVip.Items.Add(AdminText.T("Everyone", "Всички"));
            AdminText.Tip(_fMinVip, "Only accounts with this permanent VIP level or higher see / can take the pack.", "Само акаунти с това постоянно VIP ниво или по-високо виждат / могат да вземат пакета.");
            // Row v reads "VIP v+", so the selected index equals the minimum VIP level: index 0
            // means everyone, and index 5 means VIP 5 or higher. SavePackage writes the index back
            // as MinVip.
            for (int v = 1; v <= 100; v++) _fMinVip.Items.Add("VIP " + v + "+");
            _fMinVip.SelectedIndex = 0; // 0 = everyone
            Controls.Add(_fMinVip);

            _fEnabled.Text = AdminText.T("Enabled (visible to players)", "Включен (виждат го играчите)");
            _fEnabled.ForeColor = Ink; _fEnabled.Font = new Font("Segoe UI", 9f); _fEnabled.AutoSize = true;
            _fEnabled.Checked = true;
            Controls.Add(_fEnabled);

            // ---- Reward composer ----
            MiniHdr(_hdrPkg, AdminText.T("PACKAGE", "ПАКЕТ"));
            MiniHdr(_hdrRewards, AdminText.T("REWARDS IN THIS PACKAGE", "НАГРАДИ В ПАКЕТА"));
            MiniHdr(_hdrAdd, AdminText.T("ADD A REWARD", "ДОБАВИ НАГРАДА"));
            MiniCap(_lReset, AdminText.T("Reset period", "Период на лимита"));
            MiniCap(_lMinVip, AdminText.T("VIP required", "Нужен VIP"));
            MiniCap(_lKind, AdminText.T("Type", "Вид")); MiniCap(_lGroup, "Group"); MiniCap(_lType, "Item nr");
            MiniCap(_lLvl, "Lvl +");
            // Every edit of Group or Type reruns ShopDurLabel, so the captions and the bundle
            // dropdown follow the item code as it is typed.
            _rgroup.TextChanged += delegate { ShopDurLabel(); };
            _rtype.TextChanged += delegate { ShopDurLabel(); };
            MiniCap(_lQty, "Qty"); MiniCap(_lDur, AdminText.T("Bundle x (0=1)", "Пакет x")); MiniCap(_lLbl, AdminText.T("Caption under icon", "Надпис под иконата"));
            MiniCap(_lOpt, "Opt (0-7 → +4..+28)"); MiniCap(_lExc, AdminText.T("Excellent options", "Екселънт опции")); MiniCap(_lAnc, "Anc");
            MiniCap(_lImg, AdminText.T("Item Image (empty = built-in icon)", "Картинка (празно = вградена икона)")); MiniCap(_lImg2, AdminText.T("Option Image (2nd, popup on click)", "Втора картинка (при клик)"));

            _rlist.BorderStyle = BorderStyle.FixedSingle; _rlist.BackColor = Field; _rlist.ForeColor = Ink;
            _rlist.Font = new Font("Segoe UI", 9f); _rlist.IntegralHeight = false;
            _rlist.SelectedIndexChanged += delegate { LoadRewardToFields(); };
            Controls.Add(_rlist);

            _rkind.DropDownStyle = ComboBoxStyle.DropDownList; _rkind.BackColor = Field; _rkind.ForeColor = Ink;
            _rkind.Font = new Font("Segoe UI", 9f);
            _rkind.Items.AddRange(new object[] { "item", "wcoinc", "wcoinp", "goblin" });
            AdminText.Tip(_rkind, "item = an item to the mailbox; wcoinc / wcoinp / goblin = that much currency. (VIP cannot be in a pack: it is permanent and grows from the money itself.)", "item = предмет в пощата; wcoinc / wcoinp / goblin = толкова валута. (VIP не може да е в пакет: постоянен е и расте от самите пари.)");
            // SelectedIndex is set before the FillExample handler is attached. Because of this
            // order, building the panel does not fill the example reward into the empty composer.
            _rkind.SelectedIndex = 0; _rkind.SelectedIndexChanged += delegate { FillExample(); };

            foreach (ComboBox cb in new ComboBox[] { _pkCat, _pkItem })
            {
                cb.DropDownStyle = ComboBoxStyle.DropDownList; cb.BackColor = Field; cb.ForeColor = Ink;
                cb.Font = new Font("Segoe UI", 9f); cb.MaxDropDownItems = 20; cb.IntegralHeight = false;
                Controls.Add(cb);
            }
            MiniCap(_lPkCat, AdminText.T("Type / category", "Вид / категория")); MiniCap(_lPkItem, AdminText.T("Item", "Предмет"));
            AdminText.Tip(_pkCat, "WCoinC / WCoinP / Goblin Points = that much currency; an item group = pick the item on the right.", "WCoinC / WCoinP / Goblin Points = толкова валута; група предмети = избери предмета вдясно.");
            AdminText.Tip(_pkItem, "The item. Only the options it can really have get unlocked.", "Предметът. Отключват се само опциите, които наистина може да има.");
            _pkCat.SelectedIndexChanged  += delegate { PkCatChanged();  };
            _pkItem.SelectedIndexChanged += delegate { PkItemChanged(); };
            Controls.Add(_rkind);
            StyleField(_rgroup); _rgroup.Text = "";
            // Skipped while LoadRewardToFields is writing a saved reward. Otherwise the
            // half-loaded Group would disable and uncheck options before the reward's own values
            // were written; LoadRewardToFields calls ApplyExcCaps once at its end instead.
            _rgroup.TextChanged += delegate { if (!_loadingRow) ApplyExcCaps(); };
            StyleField(_rtype); _rtype.Text = "";
            StyleField(_rlevel); _rlevel.Text = "0";
            StyleField(_rqty); _rqty.Text = "1";
            // This box may display digit separators. BuildRewardFromFields and UpdatePreview strip
            // spaces, commas, dots and apostrophes before parsing it.
            StyleField(_rdur); _rdur.Text = "0";
            SpecialItems.Thousands(_rdur);
            StyleField(_rlabel); _rlabel.Text = "";
            Controls.Add(_rgroup); Controls.Add(_rtype);
            Controls.Add(_rlevel); Controls.Add(_rqty);
            Controls.Add(_rdur);
            Controls.Add(_rlabel);
            // bundle size dropdown: 10, 20, ... 80
            for (int k = 1; k <= 8; k++) _rbundle.Items.Add((k * 10).ToString());
            // Stays hidden until ShopDurLabel sees a bundle code. The Lvl box is then hidden and
            // this dropdown takes its place.
            _rbundle.Visible = false;
            Controls.Add(_rbundle);
            _rbundle.SelectedIndexChanged += delegate
            {
                // The handler ignores changes while the dropdown is hidden or has no selection.
                // The equality check avoids rewriting Lvl with the same value, which would set off
                // another round of TextChanged handlers.
                if (!_rbundle.Visible || _rbundle.SelectedIndex < 0) return;
                // the picked index is what the "Lvl" box stores
                if (_rlevel.Text != _rbundle.SelectedIndex.ToString()) _rlevel.Text = _rbundle.SelectedIndex.ToString();
            };
            AdminText.Tip(_rbundle, "How many jewels are in ONE bundle.", "Колко камъка има в ЕДИН сноп.");

            StyleField(_rsearch); _rsearch.Text = "";
            // The search catalog is asked for the first time the box gets focus, not when the
            // panel is built.
            _rsearch.Enter += delegate { AskCatalog(); };
            _rsearch.TextChanged += delegate { FindItems(); };
            _rsearch.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Down moves focus into the result list and selects its first row, so the arrow
                // keys can then walk the matches.
                if (e.KeyCode == Keys.Down && _rsearchList.Visible && _rsearchList.Items.Count > 0)
                { _rsearchList.Focus(); _rsearchList.SelectedIndex = 0; e.Handled = true; return; }
                // Enter takes the first match. SuppressKeyPress keeps the key from reaching the
                // single-line box, which would otherwise beep.
                if (e.KeyCode == Keys.Return && _found.Count > 0)
                { PickFound(0); e.Handled = e.SuppressKeyPress = true; return; }
                if (e.KeyCode == Keys.Escape) _rsearchList.Visible = false;
            };
            _rsearchList.BackColor = Color.FromArgb(20, 24, 34); _rsearchList.ForeColor = Ink;
            _rsearchList.BorderStyle = BorderStyle.FixedSingle; _rsearchList.Font = new Font("Segoe UI", 9f);
            _rsearchList.IntegralHeight = false; _rsearchList.Visible = false;
            // IndexFromPoint returns a negative value for a click below the last row, and such
            // clicks are ignored.
            _rsearchList.MouseClick += delegate(object s, MouseEventArgs e)
            {
                int i = _rsearchList.IndexFromPoint(e.Location);
                if (i >= 0) PickFound(i);
            };
            _rsearchList.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return && _rsearchList.SelectedIndex >= 0)
                { PickFound(_rsearchList.SelectedIndex); e.Handled = e.SuppressKeyPress = true; }
                else if (e.KeyCode == Keys.Escape) { _rsearchList.Visible = false; _rsearch.Focus(); }
            };
            // The list hides itself when it loses focus, so it never stays floating over the
            // fields below it.
            _rsearchList.Leave += delegate { _rsearchList.Visible = false; };
            Controls.Add(_rsearch); Controls.Add(_rsearchList);
            AdminText.Tip(_rsearch, "Type part of the item name (or its number) and pick it from the list - Group and Type are filled for you.", "Напиши част от името на предмета (или номера му) и го избери от списъка - Group и Type се попълват сами.");
            AdminText.Tip(_rlist, "The rewards of this pack (max 12). Click one to load it into the fields below.", "Наградите на пакета (до 12). Цъкни една, за да се зареди отдолу.");
            AdminText.Tip(_rgroup, "Item group 0-15 (0-5 weapons, 7-11 armour, 12 wings/jewels, 13 rings/pets, 14 potions/jewels...).", "Група на предмета 0-15 (0-5 оръжия, 7-11 броня, 12 крила/камъни, 13 пръстени/петове, 14 отвари/камъни...).");
            AdminText.Tip(_rtype, "The item's number inside its group (as in the Mu Index tool / Item.txt).", "Номерът на предмета в групата (както в Mu Index / Item.txt).");
            AdminText.Tip(_rlevel, "Item level +0..+15.", "Ниво на предмета +0..+15.");
            AdminText.Tip(_rqty, "item: how many separate letters/pieces (max 99). Coins: how much.", "item: колко отделни писма/броя (до 99). Монети: колко.");
            AdminText.Tip(_rdur, "Bundle: a stack of N in ONE slot (0 = 1). VIP chest: the VIP level. Zen Bag: the Zen in MILLIONS.", "Пакет: купчина от N в ЕДНО място (0 = 1). VIP сандък: VIP нивото. Zen Bag: зенът в МИЛИОНИ.");

            _rPreview.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _rPreview.ForeColor = Gold;
            // Fixed size: the preview may wrap onto a second line.
            _rPreview.AutoSize = false;
            Controls.Add(_rPreview);
            // Any change to Group, Type, Lvl, Qty or the bundle size refreshes the preview line.
            foreach (Control c in new Control[] { _rgroup, _rtype, _rlevel, _rqty, _rdur }) c.TextChanged += delegate { UpdatePreview(); };
            _rkind.SelectedIndexChanged += delegate { UpdatePreview(); };
            AdminText.Tip(_rlabel, "Text shown under the reward's icon on the pack card.", "Текстът под иконата на наградата в картата на пакета.");

            _rskill.Text = "Skill"; _rskill.ForeColor = Ink; _rskill.Font = new Font("Segoe UI", 8.5f); _rskill.AutoSize = true;
            _rluck.Text = "Luck"; _rluck.ForeColor = Ink; _rluck.Font = new Font("Segoe UI", 8.5f); _rluck.AutoSize = true;
            _rbind.Text = AdminText.T("🔒 Bind", "Обвързан"); _rbind.ForeColor = Gold; _rbind.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _rbind.AutoSize = true;
            Controls.Add(_rskill); Controls.Add(_rluck); Controls.Add(_rbind);
            StyleField(_ropt); _ropt.Text = "0"; StyleField(_ranc); _ranc.Text = "0";
            Controls.Add(_ropt); Controls.Add(_ranc);
            AdminText.Tip(_rbind, "Bound to the account: cannot be traded, sold or dropped.", "Обвързан към акаунта: не се търгува, продава и хвърля.");
            AdminText.Tip(_ropt, "The additional option 0-7 (= +0..+28).", "Допълнителната опция 0-7 (= +0..+28).");
            AdminText.Tip(_ranc, "Ancient set number (0 = none; 5 = Alpha, 6 = Omega).", "Номер на ancient сет (0 = няма; 5 = Alpha, 6 = Omega).");
            // The six bonus boxes start without text. ApplyExcCaps gives them captions and decides
            // which ones are enabled for the current item.
            for (int i = 0; i < 6; i++)
            {
                _rexcC[i] = new CheckBox();
                _rexcC[i].ForeColor = Ink; _rexcC[i].Font = new Font("Segoe UI", 8f); _rexcC[i].AutoSize = true;
                Controls.Add(_rexcC[i]);
            }
            _rtype.TextChanged += delegate { if (!_loadingRow) ApplyExcCaps(); };
            // Hand-typed codes also move the category and item pickers. PkSync returns at once
            // while a picker is itself writing these boxes.
            _rtype.TextChanged += delegate { PkSync(); };  // the catalog box follows any hand typing, not only the search
            _rgroup.TextChanged += delegate { PkSync(); };
            _rkind.SelectedIndexChanged += delegate { PkSync(); };
            _rancA.Text = "⚜ Alpha"; _rancA.ForeColor = Gold; _rancA.Font = new Font("Segoe UI", 8f, FontStyle.Bold); _rancA.AutoSize = true;
            _rancO.Text = "⚜ Omega"; _rancO.ForeColor = Gold; _rancO.Font = new Font("Segoe UI", 8f, FontStyle.Bold); _rancO.AutoSize = true;
            // Both boxes share AncSetToggle, and the flag tells it which box changed.
            _rancA.CheckedChanged += delegate { AncSetToggle(true); };
            _rancO.CheckedChanged += delegate { AncSetToggle(false); };
            Controls.Add(_rancA); Controls.Add(_rancO);
            MiniCap(_rTipsLbl, AdminText.T("Real bonuses (built-in)", "Вградени бонуси (истинските)"));
            // Read-only and out of the tab order: it only shows the built-in bonuses that
            // ApplyExcCaps lists for the chosen item.
            _rtips.Multiline = true; _rtips.ReadOnly = true; _rtips.WordWrap = false;
            _rtips.ScrollBars = ScrollBars.Vertical;
            _rtips.BorderStyle = BorderStyle.FixedSingle; _rtips.BackColor = Field; _rtips.ForeColor = Ink;
            _rtips.Font = new Font("Segoe UI", 8f); _rtips.TabStop = false; _rtips.Cursor = Cursors.Default;
            Controls.Add(_rTipsLbl); Controls.Add(_rtips);
            MiniCap(_rMakeLbl, AdminText.T("Paste /make options (Level Skill Luck Opt Exc Set)", "Залепи /make опциите"));
            StyleField(_rmakeStr); _rmakeStr.Text = "";
            StyleBtn(_rmakeApply, Line, Gold, Gold);
            _rmakeApply.Text = AdminText.B("Apply", "Приложи"); _rmakeApply.Size = new Size(58, 30);
            AdminText.Tip(_rmakeStr, "Paste the numbers you use with /make - Apply fills the option boxes the same way.", "Залепи числата от /make - 'Приложи' попълва опциите по същия начин.");
            _rmakeApply.Click += delegate { ApplyMakeString(); };
            Controls.Add(_rMakeLbl); Controls.Add(_rmakeStr); Controls.Add(_rmakeApply);
            _rimg.DropDownStyle = ComboBoxStyle.DropDownList; _rimg.BackColor = Field; _rimg.ForeColor = Ink;
            _rimg.Font = new Font("Segoe UI", 8.5f);
            Controls.Add(_rimg);
            StyleBtn(_rref, Line, Gold, Gold);
            _rref.Text = "↻"; _rref.Size = new Size(30, 26);
            AdminText.Tip(_rref, "Reloads the list of uploaded pictures.", "Презарежда списъка с качените картинки.");
            // Reloads both picture lists, keeping the current choices where the names still exist.
            _rref.Click += delegate { LoadImages(); };
            Controls.Add(_rref);
            StyleBtn(_rup, Line, Gold, Gold);
            _rup.Text = AdminText.B("Upload", "Качи"); _rup.Size = new Size(70, 30);
            AdminText.Tip(_rup, "Uploads a picture for the reward slot (shown instead of the built-in icon).", "Качва картинка за мястото на наградата (вместо вградената икона).");
            _rup.Click += delegate { UploadImage(); };
            Controls.Add(_rup);

            _rimg2.DropDownStyle = ComboBoxStyle.DropDownList; _rimg2.BackColor = Field; _rimg2.ForeColor = Ink;
            _rimg2.Font = new Font("Segoe UI", 8.5f);
            Controls.Add(_rimg2);
            StyleBtn(_rup2, Line, Gold, Gold);
            _rup2.Text = AdminText.B("Upload", "Качи"); _rup2.Size = new Size(70, 30);
            AdminText.Tip(_rup2, "Uploads the 2nd picture - opens in a popup when the reward is clicked.", "Качва втората картинка - отваря се при клик на наградата.");
            _rup2.Click += delegate { UploadImage2(); };
            Controls.Add(_rup2);

            StyleBtn(_radd, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            // Adding a reward only changes _cur in memory; the server is not called until
            // SavePackage.
            _radd.Text = AdminText.B("Add reward", "Добави награда"); AdminText.Tip(_radd, "Adds the reward set above to the pack (then SAVE PACKAGE).", "Добавя настроената награда в пакета (после SAVE PACKAGE)."); _radd.Click += delegate { AddReward(); }; Controls.Add(_radd);
            StyleBtn(_rupd, Line, Gold, Gold);
            _rupd.Text = AdminText.B("Update", "Обнови"); _rupd.Size = new Size(80, 34);
            AdminText.Tip(_rupd, "Overwrites the reward picked in the list.", "Презаписва избраната в списъка награда.");
            _rupd.Click += delegate { UpdateReward(); }; Controls.Add(_rupd);
            StyleBtn(_rdel, Line, Accent, Ink);
            _rdel.Text = AdminText.B("Remove", "Махни"); _rdel.Click += delegate { RemoveReward(); }; Controls.Add(_rdel);

            StyleBtn(_save, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _save.Text = AdminText.B("SAVE PACKAGE", "ЗАПИШИ ПАКЕТА");
            AdminText.Tip(_save, "Saves the pack with ALL its rewards. Until then nothing is stored.", "Записва пакета с ВСИЧКИ награди. Дотогава нищо не е записано.");
            _save.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            _save.Click += delegate { SavePackage(); };
            Controls.Add(_save);

            _status.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _status.ForeColor = InkSoft;
            _status.AutoSize = true;
            Controls.Add(_status);

            _info.ForeColor = InkSoft;
            _info.Font = new Font("Segoe UI", 7.5f);
            _info.AutoSize = false;
            // The text is bilingual and picked once through AdminText.T, like the other captions.
            _info.Text = AdminText.T(
                "Admins: htdocs\\api\\launcher\\_shop.php SHOP_ADMIN ('shopadmin')\n" +
                "Pictures -> htdocs\\api\\launcher\\packimg\\\n" +
                "Data: SQL AlnoVio_ShopPackage, AlnoVio_ShopReward, purchases AlnoVio_ShopPurchaseLog. Launcher/APK only",
                "Админи: htdocs\\api\\launcher\\_shop.php SHOP_ADMIN ('shopadmin'), имената със запетая\n" +
                "Картинките на пакетите -> htdocs\\api\\launcher\\packimg\\\n" +
                "Данни: SQL AlnoVio_ShopPackage, AlnoVio_ShopReward, покупки AlnoVio_ShopPurchaseLog. Само от лаунчъра/APK");
            Controls.Add(_info);
            // Brought to the front because DoLayout places it under whichever column ends lower,
            // where it may overlap other controls.
            _info.BringToFront();
            // The layout is computed entirely from Width and Height, so it reruns on every resize.
            // The first call positions everything before the panel is shown.
            Resize += delegate { DoLayout(); };
            DoLayout();
        }

        /// <summary>
        /// Must be called before Load. Every method that talks to the server returns early while
        /// _api is null.
        /// </summary>
        public void Bind(LauncherApi api) { _api = api; }

        // ---- Item search: case-insensitive substring over the reward catalog ----

        bool _catalogAsked;

        /// <summary>
        /// Requests the search catalog at most once at a time. The flag is set before the request
        /// starts, so repeated focus or preview calls while it is pending do nothing.
        /// </summary>
        void AskCatalog()
        {
            if (_catalogAsked || _api == null) return;
            _catalogAsked = true;
            // The continuation runs on a thread-pool thread, so all control updates go through
            // BeginInvoke. The surrounding catch covers BeginInvoke throwing when the panel has no
            // window handle.
            _api.RewardCpInfoAsync().ContinueWith(delegate(Task<RcInfo> t)
            {
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (!t.IsFaulted && t.Result != null)
                        { _catalog.Clear(); _catalog.AddRange(t.Result.Items); }
                        else _catalogAsked = false;   // let it retry later
                        FindItems();                  // fill in anything already typed
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Rebuilds the match list for the typed text. The query must have at least two characters.
        /// It matches a name by case-insensitive substring, or a code only by exact number: typing
        /// 7181 finds the item whose row ends with (14, 13), because 7181 / 512 = 14 and 7181 % 512
        /// = 13. At most 60 matches are kept.
        /// </summary>
        void FindItems()
        {
            string q = (_rsearch.Text ?? "").Trim().ToLowerInvariant();
            _found.Clear();
            _rsearchList.BeginUpdate();
            _rsearchList.Items.Clear();
            if (q.Length >= 2)
            {
                foreach (RcItem it in _catalog)
                {
                    if (it.Name.ToLowerInvariant().Contains(q) || it.Code.ToString() == q)
                    {
                        _found.Add(it);
                        _rsearchList.Items.Add(it.Name + "   (" + (it.Code / 512) + ", " + (it.Code % 512) + ")");
                        if (_found.Count >= 60) break;
                    }
                }
            }
            _rsearchList.EndUpdate();
            if (_found.Count > 0)
            {
                // The drop-down shows at most ten rows and scrolls for the rest. It is at least
                // 260 pixels wide even under a narrow search box.
                int rows = Math.Min(10, _found.Count);
                _rsearchList.Bounds = new Rectangle(_rsearch.Left, _rsearch.Bottom + 1, Math.Max(_rsearch.Width, 260), rows * _rsearchList.ItemHeight + 4);
                _rsearchList.Visible = true;
                _rsearchList.BringToFront();
            }
            else _rsearchList.Visible = false;
        }

        /// <summary>
        /// Copies a match into the composer. The kind is switched to item first, so any FillExample
        /// that the switch triggers runs before Group and Type are overwritten.
        /// </summary>
        void PickFound(int i)
        {
            if (i < 0 || i >= _found.Count) return;
            RcItem it = _found[i];
            if (_rkind.SelectedIndex != 0) _rkind.SelectedIndex = 0;
            _rgroup.Text = (it.Code / 512).ToString();
            _rtype.Text = (it.Code % 512).ToString();
            // The caption takes the item name only when it is empty, so a caption the admin
            // already typed is kept.
            if (string.IsNullOrWhiteSpace(_rlabel.Text)) _rlabel.Text = it.Name;
            _rsearchList.Visible = false;
            // Clearing the search text runs FindItems on an empty query, which empties and hides
            // the match list.
            _rsearch.Text = "";
        }

        /// <summary>
        /// Runs before the API check, so even without a server the category picker still gets its
        /// three currency rows.
        /// </summary>
        public void Load() // call when the user flips to the DONATION tab
        {
            PkLoadCatalog();
            if (_api == null) return;
            // The picture list and the pack list are requested independently; neither waits for
            // the other.
            SetStatus("Loading...", InkSoft);
            LoadImages();
            _api.ShopAdminListAsync().ContinueWith(delegate(Task<List<ShopPackage>> t)
            {
                try { BeginInvoke((Action)delegate { ApplyList(SafeResult(t)); SetStatus("", InkSoft); }); }
                catch { }
            });
        }

        /// <summary>
        /// Turns a faulted task or a null result into an empty list. Reading Result on a faulted
        /// task throws, which the catch also covers.
        /// </summary>
        static List<ShopPackage> SafeResult(Task<List<ShopPackage>> t)
        {
            try { return (t.IsFaulted || t.Result == null) ? new List<ShopPackage>() : t.Result; }
            catch { return new List<ShopPackage>(); }
        }

        /// <summary>
        /// Shows a new pack list and keeps the same pack selected by Id when it still exists.
        /// Otherwise it selects the first pack, or starts a new draft when the list is empty.
        /// </summary>
        void ApplyList(List<ShopPackage> list)
        {
            _packages = list ?? new List<ShopPackage>();
            int sel = _cur != null ? _cur.Id : 0;
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (ShopPackage p in _packages)
                _list.Items.Add((p.Enabled ? "" : "(off) ") + p.Title + "  -  " + p.Price + " USD");
            _list.EndUpdate();
            int idx = -1;
            for (int i = 0; i < _packages.Count; i++) if (_packages[i].Id == sel) { idx = i; break; }
            if (idx < 0 && _packages.Count > 0) idx = 0;
            // Items.Clear above drops the selection, so setting idx changes the index and OnSelect
            // loads a fresh copy of that pack.
            if (idx >= 0) _list.SelectedIndex = idx; else NewPackage();
        }

        // Adapts the composer boxes and their captions to the typed Group/Type.
        void ShopDurLabel()
        {
            // Blank or non-numeric boxes parse as 0. The item code is group * 512 + type; for
            // example, group 14 and type 13 give 7181.
            int g; int.TryParse(_rgroup.Text.Trim(), out g);
            int t; int.TryParse(_rtype.Text.Trim(), out t);
            string dur = SpecialItems.DurLabel(g * 512 + t);
            // A special item gets its own caption for the Bundle box, and its Lvl box is disabled
            // because that box is then not used.
            _lDur.Text = dur ?? "Bundle x (0=1)";
            _rlevel.Enabled = dur == null;
            if (SpecialItems.IsZenBag(g * 512 + t))
                SetStatus("WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.", System.Drawing.Color.Orange);
            // A blank Group passes -1, meaning no item, so the badge lock and the stack helper do
            // not act on code 0.
            SpecialItems.LockBadgeCount(_rgroup.Text.Trim() == "" ? -1 : g * 512 + t, new TextBox[] { _rdur, _rqty });

            Stack.Refresh(_rgroup.Text.Trim() == "" ? -1 : g * 512 + t);
            // Bundles: the "Lvl" box turns into the bundle-size dropdown.
            bool bundled = _rgroup.Text.Trim() != "" && ShopCard.IsBundleCode(g * 512 + t);
            // For bundle codes the Lvl box and the bundle dropdown swap places; both sit at the
            // same spot in DoLayout.
            _rbundle.Visible = bundled; _rlevel.Visible = !bundled;
            string kindTip = _rgroup.Text.Trim() != "" ? ItemOptionCaps.LevelKindsTip(g * 512 + t) : null;
            // Caption choice: "In bundle" for bundles, "Kind" when ItemOptionCaps has a level-kind
            // tip for the code, and "Lvl +" otherwise.
            _lLvl.Text = bundled ? AdminText.T("In bundle", "В снопа") : kindTip != null ? AdminText.T("Kind", "Вид") : "Lvl +";
            if (kindTip != null) AdminText.Tip(_rlevel, kindTip, kindTip);
            else AdminText.Tip(_rlevel, "Item level +0..+15.", "Ниво на предмета +0..+15.");
            _lQty.Text = bundled ? AdminText.T("Bundles", "Снопове") : "Qty";
            if (bundled)
            {
                // Lvl is clamped to the dropdown's range 0-7. A stored 9 shows as index 7 (80
                // jewels), and a blank or negative value shows as index 0 (10 jewels).
                int n; int.TryParse(_rlevel.Text.Trim(), out n);
                if (n < 0) n = 0; if (n > 7) n = 7;
                if (_rbundle.SelectedIndex != n) _rbundle.SelectedIndex = n;
                _rbundle.BringToFront();
            }
        }

        /// <summary>
        /// A click on blank list space gives -1 and is ignored, so the fields stay as they were.
        /// </summary>
        void OnSelect()
        {
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _packages.Count) return;
            // Take a COPY: editing the fields must not change the stored package
            // until the admin presses SAVE (and then we use the server's list).
            _cur = Clone(_packages[i]);
            FillFields();
        }

        /// <summary>
        /// Makes a copy whose rewards are new objects, so edits in the composer change only the
        /// copy. BoughtToday is carried across as well, even though this panel does not show it.
        /// </summary>
        static ShopPackage Clone(ShopPackage p)
        {
            ShopPackage c = new ShopPackage();
            c.Id = p.Id; c.Title = p.Title; c.Subtitle = p.Subtitle; c.Highlight = p.Highlight;
            c.Price = p.Price; c.DailyLimit = p.DailyLimit; c.BoughtToday = p.BoughtToday;
            c.Enabled = p.Enabled; c.Sort = p.Sort; c.Period = p.Period; c.MinVip = p.MinVip;
            foreach (ShopReward r in p.Rewards)
                c.Rewards.Add(new ShopReward
                {
                    Kind = r.Kind, Code = r.Code, Level = r.Level, Qty = r.Qty, Icon = r.Icon,
                    Label = r.Label, Img = r.Img, Img2 = r.Img2, ItemDur = r.ItemDur, Skill = r.Skill,
                    Luck = r.Luck, Opt = r.Opt, Exc = r.Exc, Anc = r.Anc, Bind = r.Bind
                });
            return c;
        }

        /// <summary>
        /// A draft has Id 0, which SavePackage and DeletePackage treat as not stored yet.
        /// </summary>
        void NewPackage()
        {
            // Starts a DRAFT only - nothing is stored until SAVE PACKAGE.
            _cur = new ShopPackage { Id = 0, Title = "New package", Price = 5, DailyLimit = 1, Enabled = true };
            // Clearing the selection raises SelectedIndexChanged with -1, which OnSelect ignores,
            // so the draft is not replaced.
            _list.ClearSelected();
            FillFields();
        }

        // ---- fields <-> model ----

        void FillFields()
        {
            // Writes _cur into the controls. Numbers are clamped first because setting
            // NumericUpDown.Value outside Minimum and Maximum throws ArgumentOutOfRangeException.
            _fTitle.Text = _cur.Title;
            _fSubtitle.Text = _cur.Subtitle;
            _fHighlight.Text = _cur.Highlight;
            _fPrice.Value = Clamp(_cur.Price, 0, 999);
            _fLimit.Value = Clamp(_cur.DailyLimit, 0, 999);
            _fSort.Value = Clamp(_cur.Sort, 0, 9999);
            // An unknown period string maps to index 0 (Daily) through PeriodIndex.
            _fReset.SelectedIndex = PeriodIndex(_cur.Period);
            // A MinVip outside 0-100 shows as Everyone. SavePackage then saves it as 0.
            _fMinVip.SelectedIndex = (_cur.MinVip >= 0 && _cur.MinVip <= 100) ? _cur.MinVip : 0;
            _fEnabled.Checked = _cur.Enabled;
            RefreshRewardList();
        }

        /// <summary>
        /// Returns decimal because NumericUpDown.Value is decimal.
        /// </summary>
        static decimal Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>The saved rewards list, one readable line each, with any picture attached.</summary>
        void RefreshRewardList()
        {
            // Rows are rebuilt in the same order as _cur.Rewards, so a row index is also a reward
            // index for Update, Remove and LoadRewardToFields.
            _rlist.BeginUpdate();
            _rlist.Items.Clear();
            foreach (ShopReward r in _cur.Rewards)
            {
                string line;
                if (r.Kind == "item")
                {
                    string optName = ItemOptionCaps.LevelName(r.Code, r.Level);
                    // An item row starts like "item 0,0 +15 x1" when LevelName has no special
                    // name. Level 0 adds nothing.
                    line = "item " + (r.Code / 512) + "," + (r.Code % 512) + (optName != null ? " " + optName : r.Level > 0 ? " +" + r.Level : "") + " x" + r.Qty;
                    int bundleCount = ShopCard.BundleCount(r);
                    // For bundles the row is rewritten as a total: 3 bundles of 30 jewels read
                    // "...: 3 × 30 = 90".
                    if (bundleCount > 0) line = ItemNameOf(r.Code) + ": " + r.Qty + " × " + bundleCount + " = " + (r.Qty * bundleCount);
                    List<string> extra = new List<string>();
                    if (r.Skill == 1) extra.Add("Skill");
                    if (r.Luck == 1) extra.Add("Luck");
                    // The stored Opt is 0-7 and shown multiplied by four, so Opt 7 appears as
                    // +28opt.
                    if (r.Opt > 0) extra.Add("+" + (r.Opt * 4) + "opt");
                    if (r.Exc > 0) extra.Add("Exc" + r.Exc);
                    if (r.Anc > 0) extra.Add("Anc" + r.Anc);
                    if (r.Bind == 1) extra.Add("🔒Bound");
                    // A special item's own description replaces the plain "Bundle x" note; the
                    // plain note appears only for stack sizes above 1.
                    string built = SpecialItems.Describe(r.Code, r.Level, r.ItemDur);
                    if (built != null) extra.Add(built);
                    else if (r.ItemDur > 1) extra.Add("Bundle x" + r.ItemDur);
                    if (extra.Count > 0) line += " [" + string.Join(",", extra.ToArray()) + "]";
                }
                else if (r.Kind == "vip")
                {
                    // Old VIP reward: still shown, so an admin can see it and remove it.
                    string[] names = { "?", "Bronze", "Silver", "Gold" };
                    // Legacy vip rows name levels 1-3 and print any other level as a number. They
                    // are listed so they can be seen and removed; this composer cannot create
                    // them.
                    string tier = (r.Level >= 1 && r.Level <= 3) ? names[r.Level] : "tier " + r.Level;
                    line = "VIP " + tier + " · " + r.Qty + " days - " + AdminText.T("OLD, not given any more - remove it", "СТАРО, вече не се дава - махни го");
                }
                else line = r.Kind + " " + r.Qty;

                // The caption and picture names are added to every row kind, so an attached
                // picture is visible in the list.
                if (!string.IsNullOrEmpty(r.Label)) line += "  (" + r.Label + ")";
                if (!string.IsNullOrEmpty(r.Img)) line += "  🖼" + r.Img;
                if (!string.IsNullOrEmpty(r.Img2)) line += "  🖼2:" + r.Img2;
                _rlist.Items.Add(line);
            }
            _rlist.EndUpdate();
        }

        /// <summary>Builds a reward from the current composer fields; null if the input is bad
        /// (the caller already shows why in the status line).</summary>
        ShopReward BuildRewardFromFields()
        {
            // Reads the composer into a new reward. Blank Group, Type or Lvl parse as 0, and a Qty
            // that is not a number becomes 1. When input is rejected the reason goes to the status
            // line and null comes back, so the callers just return.
            string kind = _rkind.SelectedItem != null ? _rkind.SelectedItem.ToString() : "item";
            int g; int.TryParse(_rgroup.Text.Trim(), out g);
            int t; int.TryParse(_rtype.Text.Trim(), out t);
            int lvl; int.TryParse(_rlevel.Text.Trim(), out lvl);
            int qty; if (!int.TryParse(_rqty.Text.Trim(), out qty)) qty = 1;

            ShopReward r = new ShopReward();
            r.Kind = kind;
            r.Label = _rlabel.Text.Trim();
            // Index 0 of both picture lists is the placeholder row, so it is stored as an empty
            // name.
            r.Img = (_rimg.SelectedItem != null && _rimg.SelectedIndex > 0) ? _rimg.SelectedItem.ToString() : "";
            r.Img2 = (_rimg2.SelectedItem != null && _rimg2.SelectedIndex > 0) ? _rimg2.SelectedItem.ToString() : "";

            if (kind == "item")
            {
                // Group 0-127 and Type 0-511 keep the code inside the group * 512 + type layout.
                // Type 512 would already read back as the next group.
                if (g < 0 || g > 127) { SetStatus(AdminText.T("Group must be 0-127", "Групата е 0-127"), Accent); return null; }
                if (t < 0 || t > 511) { SetStatus(AdminText.T("Type must be 0-511", "Номерът е 0-511"), Accent); return null; }
                int code = g * 512 + t;
                r.Code = code;
                // Level is clamped to 0-15 and Qty to 1-99; a typed Qty of 250 is stored as 99
                // before the stack check below.
                r.Level = Math.Max(0, Math.Min(15, lvl));
                r.Qty = Math.Max(1, Math.Min(99, qty));
                int boxDur;
                // Separators are stripped first, so "1,000" parses as 1000. It is then clamped to
                // 255.
                int.TryParse(System.Text.RegularExpressions.Regex.Replace(_rdur.Text ?? "", @"[\s,.']", ""), out boxDur);
                r.ItemDur = Math.Max(0, Math.Min(255, boxDur));
                // Amount and stack size are checked against the stack rules together.
                int cq = r.Qty, cdsz = r.ItemDur;
                // Stack.Apply gets the raw typed Qty alongside the clamped copies. A non-null
                // result is an error message and rejects the reward; otherwise it may have changed
                // both values.
                string stackErr = Stack.Apply(code, qty, ref cq, ref cdsz);
                if (stackErr != null) { SetStatus(stackErr, Accent); return null; }
                r.Qty = cq; r.ItemDur = cdsz;
                // For special items the Bundle box means something else. FromDurBox converts the
                // raw box value into the stored Level and ItemDur.
                if (SpecialItems.IsSpecial(code))
                {
                    int likv = r.Level, dsz = r.ItemDur;
                    SpecialItems.FromDurBox(code, boxDur, ref likv, ref dsz);
                    r.Level = likv; r.ItemDur = dsz;
                }
                r.Icon = "gem";
                int optV, ancV;
                int.TryParse(_ropt.Text.Trim(), out optV);
                int.TryParse(_ranc.Text.Trim(), out ancV);
                r.Skill = _rskill.Checked ? 1 : 0;
                r.Luck = _rluck.Checked ? 1 : 0;
                r.Bind = _rbind.Checked ? 1 : 0;
                r.Opt = Math.Max(0, Math.Min(7, optV));
                r.Exc = 0;
                // Each ticked bonus box adds its bit. Boxes 0, 1 and 5 give 1 + 2 + 32 = 35, and
                // all six give 63.
                for (int i = 0; i < 6; i++) if (_rexcC[i].Checked) r.Exc |= 1 << i;
                r.Anc = Math.Max(0, Math.Min(31, ancV));
            }
            else
            {
                // Currency rewards have no item code (-1) and no level. Qty is the amount, and it
                // is not capped at 99.
                if (qty < 1) { SetStatus(AdminText.T("Coin amount must be >= 1", "Сумата е поне 1"), Accent); return null; }
                r.Code = -1; r.Level = 0; r.Qty = qty;
                // Icon follows the kind: wcoinc uses wcoin, wcoinp uses wcoinp, and goblin uses
                // coin.
                r.Icon = kind == "wcoinc" ? "wcoin" : (kind == "wcoinp" ? "wcoinp" : "coin");
            }
            return r;
        }

        /// <summary>
        /// The twelve-reward limit is enforced only here; UpdateReward replaces in place and never
        /// grows the list. Selecting the new row reloads it into the composer through
        /// LoadRewardToFields.
        /// </summary>
        void AddReward()
        {
            if (_cur.Rewards.Count >= 12) { SetStatus(AdminText.T("At most 12 rewards", "Най-много 12 награди"), Accent); return; }
            ShopReward r = BuildRewardFromFields();
            if (r == null) return;
            _cur.Rewards.Add(r);
            RefreshRewardList();
            _rlist.SelectedIndex = _cur.Rewards.Count - 1;
            SetStatus(AdminText.T("Reward added. Don't forget SAVE PACKAGE.", "Добавена. Не забравяй ЗАПИШИ ПАКЕТА."), Gold);
        }

        /// <summary>
        /// Replaces the selected reward with one rebuilt from the composer, then reselects the same
        /// row.
        /// </summary>
        void UpdateReward()
        {
            int i = _rlist.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) { SetStatus(AdminText.T("Pick a reward from the list first", "Първо избери награда от списъка"), Accent); return; }
            ShopReward r = BuildRewardFromFields();
            if (r == null) return;
            _cur.Rewards[i] = r;
            RefreshRewardList();
            _rlist.SelectedIndex = i;
            SetStatus(AdminText.T("Reward updated. Don't forget SAVE PACKAGE.", "Обновена. Не забравяй ЗАПИШИ ПАКЕТА."), Gold);
        }

        /// <summary>
        /// Removes the selected reward from the draft only. Rebuilding the list clears its
        /// selection.
        /// </summary>
        void RemoveReward()
        {
            int i = _rlist.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) return;
            _cur.Rewards.RemoveAt(i);
            RefreshRewardList();
        }

        /// <summary>
        /// Writes a saved reward back into the composer. _loadingRow stays true meanwhile, so
        /// FillExample, UpdatePreview and the TextChanged ApplyExcCaps calls skip their work until
        /// every field holds the saved values.
        /// </summary>
        void LoadRewardToFields()
        {
            int i = _rlist.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) return;
            ShopReward r = _cur.Rewards[i];
            _loadingRow = true;
            _rkind.SelectedItem = r.Kind;
            if (_rkind.SelectedIndex < 0) _rkind.SelectedIndex = 0;
            // Only item rewards with a real code fill Group and Type. Currency rewards leave them
            // blank, which PkSync and the preview treat as no item.
            if (r.Kind == "item" && r.Code >= 0) { _rgroup.Text = (r.Code / 512).ToString(); _rtype.Text = (r.Code % 512).ToString(); }
            else { _rgroup.Text = ""; _rtype.Text = ""; }
            _rlevel.Text = r.Level.ToString();
            _rqty.Text = r.Qty.ToString();
            // DurBoxValue converts the stored Level and ItemDur back into what the box showed, so
            // a special item reloads the same box value it was saved from.
            _rdur.Text = SpecialItems.DurBoxValue(r.Code, r.Level, r.ItemDur).ToString();
            // Called explicitly after Lvl is written, so the bundle dropdown reads the reloaded
            // level, before Stack.Load gets the saved amount and size.
            ShopDurLabel();
            Stack.Load(r.Kind == "item" ? r.Code : -1, r.Qty, r.ItemDur);
            _rskill.Checked = r.Skill == 1;
            _rluck.Checked = r.Luck == 1;
            _rbind.Checked = r.Bind == 1;
            _ropt.Text = r.Opt.ToString();
            _ranc.Text = r.Anc.ToString();
            for (int k = 0; k < 6; k++) _rexcC[k].Checked = (r.Exc & (1 << k)) != 0;
            _rlabel.Text = r.Label;
            // the saved image may not be in the current picture list yet - it still shows,
            // and will be correct once the list is refreshed.
            if (!string.IsNullOrEmpty(r.Img))
            {
                // A picture missing from the current list is appended, so the reward keeps its
                // name even before the list is reloaded.
                if (!_rimg.Items.Contains(r.Img)) _rimg.Items.Add(r.Img);
                _rimg.SelectedItem = r.Img;
            }
            else if (_rimg.Items.Count > 0) _rimg.SelectedIndex = 0;
            if (!string.IsNullOrEmpty(r.Img2))
            {
                if (!_rimg2.Items.Contains(r.Img2)) _rimg2.Items.Add(r.Img2);
                _rimg2.SelectedItem = r.Img2;
            }
            else if (_rimg2.Items.Count > 0) _rimg2.SelectedIndex = 0;
            // Runs once with all values in place. Options the item cannot have are disabled and
            // cleared, just as when the item is picked by hand.
            ApplyExcCaps();
            _loadingRow = false;
            UpdatePreview();
        }

        // ---- Items by category: the catalog split by item group ----

        void PkLoadCatalog()
        {
            // The catalog is fetched only when it is still empty. Later calls, and calls without
            // an API, just refill the category picker.
            if (_api == null || _pkCatalog.Count > 0) { PkFillCats(); return; }
            _api.BpAdminListAsync(0).ContinueWith(delegate(Task<BpAdminData> t)
            {
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        // A failed or empty answer leaves the old catalog in place, and the picker
                        // still gets its currency rows.
                        if (!t.IsFaulted && t.Result != null && t.Result.Catalog != null)
                            _pkCatalog = t.Result.Catalog;
                        PkFillCats();
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// These two arrays are parallel, and their order matches _rkind rows 1-3 and the first
        /// rows of _pkCat.
        /// </summary>
        static readonly string[] PkCoins = { "wcoinc", "wcoinp", "goblin" };
        static readonly string[] PkCoinNames = { "WCoinC", "WCoinP", "Goblin Points" };

        /// <summary>Two dropdowns - category, then the item. A pick fills the Group / Type /
        /// Caption boxes above.</summary>
        void PkFillCats()
        {
            // _pkBusy stays up while the picker is rebuilt, so the index changes caused by
            // Items.Clear do not run PkCatChanged.
            _pkBusy = true;
            _pkCat.BeginUpdate();
            _pkCat.Items.Clear();
            foreach (string n in PkCoinNames) _pkCat.Items.Add(n);
            foreach (BpCatType t in _pkCatalog) _pkCat.Items.Add(t.Label);
            _pkCat.EndUpdate();
            _pkBusy = false;
            // Runs after the rebuild so a code already in the boxes selects its category.
            PkSync();   // an already-entered code decides what is on the picker when the page opens
        }

        /// <summary>A code typed in the boxes decides what the two pickers show: currency lands
        /// in its coin category, an item in its own group with the item highlighted. A code
        /// that is not in the catalog leaves the picker where it is.</summary>
        void PkSync()
        {
            // Runs on every Kind, Group or Type change. It returns while a picker handler holds
            // _pkBusy, and before the categories exist.
            if (_pkBusy || _pkCat.Items.Count == 0) return;
            _pkBusy = true;
            try
            {
                string kind = _rkind.SelectedItem != null ? _rkind.SelectedItem.ToString() : "item";
                int coin = Array.IndexOf(PkCoins, kind);
                // A currency kind selects its own row (wcoinp is row 1) and empties and disables
                // the item picker.
                if (coin >= 0) { _pkCat.SelectedIndex = coin; _pkItem.Items.Clear(); _pkItem.Enabled = false; return; }
                _pkItem.Enabled = true;
                int g, t;
                // A blank or non-numeric Group or Type leaves the pickers unchanged.
                if (!int.TryParse((_rgroup.Text ?? "").Trim(), out g)) return;
                if (!int.TryParse((_rtype.Text ?? "").Trim(), out t)) return;
                int catIdx = -1;
                // Finds the category whose Type equals the typed group. A group that is not in the
                // catalog leaves the pickers where they are.
                for (int i = 0; i < _pkCatalog.Count; i++) if (_pkCatalog[i].Type == g) { catIdx = i; break; }
                if (catIdx < 0) return;
                // Category k sits at row 3 + k, so catalog entry 2 is row 5. _pkBusy blocks
                // PkCatChanged here, so the item rows are filled directly.
                if (_pkCat.SelectedIndex != PkCoins.Length + catIdx) { _pkCat.SelectedIndex = PkCoins.Length + catIdx; PkFillItems(catIdx); }
                else if (_pkItem.Items.Count == 0) PkFillItems(catIdx);
                List<BpCatItem> items = _pkCatalog[catIdx].Items;
                // Highlights the row whose Idx equals the typed type. If no row matches, the
                // previous item selection stays.
                for (int k = 0; k < items.Count; k++) if (items[k].Idx == t) { _pkItem.SelectedIndex = k; break; }
            }
            finally { _pkBusy = false; }
        }

        /// <summary>
        /// Rows follow the category's Items order, so an item row index is also an index into
        /// Items.
        /// </summary>
        void PkFillItems(int cat)
        {
            _pkItem.BeginUpdate();
            _pkItem.Items.Clear();
            foreach (BpCatItem it in _pkCatalog[cat].Items)
                _pkItem.Items.Add(it.Idx + " - " + it.Name);   // index + name
            _pkItem.EndUpdate();
        }

        /// <summary>
        /// Guards the two pickers and PkSync against each other. Each of them sets it while
        /// changing controls whose events would otherwise call back into the others.
        /// </summary>
        bool _pkBusy;

        /// <summary>
        /// Picking a currency switches the reward kind. Picking an item category fills the item
        /// rows and then picks the first item.
        /// </summary>
        void PkCatChanged()
        {
            if (_pkBusy) return;
            int c = _pkCat.SelectedIndex;
            if (c < 0) return;
            _pkBusy = true;
            try
            {
                if (c < PkCoins.Length)       // wcoinc / wcoinp / goblin
                {
                    _pkItem.Items.Clear(); _pkItem.Enabled = false;
                    // Changing the kind runs FillExample and PkSync. PkSync returns because
                    // _pkBusy is still set.
                    _rkind.SelectedItem = PkCoins[c];
                    return;
                }
                _pkItem.Enabled = true;
                PkFillItems(c - PkCoins.Length);
            }
            finally { _pkBusy = false; }
            // Runs after _pkBusy is released, so selecting item 0 reaches PkItemChanged and fills
            // Group, Type and the caption.
            if (_pkItem.Items.Count > 0) _pkItem.SelectedIndex = 0;   // the click -> fill below
        }

        /// <summary>
        /// Writes the picked item into the composer. The kind is switched to item first, so an
        /// example fill triggered by that switch is overwritten.
        /// </summary>
        void PkItemChanged()
        {
            if (_pkBusy) return;
            // The Group written is the category's own Type, exactly as displayed.
            int c = _pkCat.SelectedIndex - PkCoins.Length;
            int i = _pkItem.SelectedIndex;
            if (c < 0 || c >= _pkCatalog.Count || i < 0 || i >= _pkCatalog[c].Items.Count) return;
            BpCatItem it = _pkCatalog[c].Items[i];
            _pkBusy = true;
            try
            {
                if (_rkind.SelectedIndex != 0) _rkind.SelectedIndex = 0;
                _rgroup.Text = _pkCatalog[c].Type.ToString();
                _rtype.Text = it.Idx.ToString();
                // Unlike PickFound, which keeps a typed caption, this always replaces the caption
                // with the catalog name.
                _rlabel.Text = it.Name;
            }
            finally { _pkBusy = false; }
        }

        // An empty reward form starts from a good example.
        bool _loadingRow;

        /// <summary>
        /// Resets the composer to a ready-made example whenever the kind changes, except while a
        /// saved reward is being loaded.
        /// </summary>
        void FillExample()
        {
            if (_loadingRow) return;
            string k = _rkind.SelectedItem != null ? _rkind.SelectedItem.ToString() : "item";
            // The item example enables everything: level 15, Skill, Luck, option 7 and all six
            // bonuses. ApplyExcCaps then clears whatever this item cannot have.
            if (k == "item") { _rgroup.Text = "0"; _rtype.Text = "0"; _rlevel.Text = "15"; _rqty.Text = "1"; _rdur.Text = "0"; _rskill.Checked = true; _rluck.Checked = true; _ropt.Text = "7"; _ranc.Text = "0"; for (int i = 0; i < 6; i++) _rexcC[i].Checked = true; _rlabel.Text = "Kris Full +15"; ApplyExcCaps(); }
            else { _rgroup.Text = ""; _rtype.Text = ""; _rlevel.Text = "0"; _rqty.Text = "500"; _rdur.Text = "0"; _rskill.Checked = false; _rluck.Checked = false; _rbind.Checked = false; _ropt.Text = "0"; _ranc.Text = "0"; for (int i = 0; i < 6; i++) _rexcC[i].Checked = false; _rlabel.Text = k == "wcoinc" ? "WCoinC" : (k == "wcoinp" ? "WCoinP" : "Goblin Points"); ApplyExcCaps(); }
            // Both picture lists go back to the placeholder row, so the example carries no
            // picture.
            _rimg.SelectedIndex = 0; _rimg2.SelectedIndex = 0;
            SetStatus(AdminText.T("Example filled - edit it, then Add reward.", "Попълнен пример - промени го и Добави награда."), InkSoft);
        }

        /// <summary>The option boxes follow the picked item: only the boxes that actually
        /// do something get lit. The server's item caps decide; until they arrive, only a
        /// weapon-range group (0-13) gets the boxes.</summary>
        void ApplyExcCaps()
        {
            // Kind comparison ignores case; for any kind other than item every option box is
            // disabled.
            bool item = string.Equals(_rkind.SelectedItem != null ? _rkind.SelectedItem.ToString() : "", "item",
                                      StringComparison.OrdinalIgnoreCase);
            int g, t;
            int.TryParse((_rgroup.Text ?? "").Trim(), out g);
            int.TryParse((_rtype.Text ?? "").Trim(), out t);
            ItemCaps caps = null;
            // Server caps are looked up by group * 512 + type. A missing entry leaves caps null,
            // which switches to the fallback below.
            if (item && _api != null && g >= 0 && t >= 0) _api.ShopCaps.TryGetValue(g * 512 + t, out caps);
            // Unknown until the catalog arrives: only offer boxes to a weapon group, no more.
            bool weapon = item && g >= 0 && g <= 13;
            // Section picks the bonus captions below. Without caps the typed group stands in for
            // it.
            int sec = caps != null ? caps.Section : g;
            bool skillOk = caps != null ? caps.CanSkill : weapon;
            bool luckOk = caps != null ? caps.CanLuck : weapon;
            bool optOk = caps != null ? caps.CanOption : weapon;
            bool excOk = caps != null ? caps.CanExc : weapon;
            // For example, group 12 without caps gives the wing captions; group 7 gives the
            // defense captions.
            string[] capsAll = !item ? DefenseExc
                : (sec <= 5 ? WeaponExc : (sec == 12 ? WingExc : DefenseExc));
            // Only the six options that THIS item really offers (ItemOptionCaps).
            int itemPackKey = item ? g * 512 + t : -1;
            if (item) capsAll = ItemOptionCaps.ExcLabels(itemPackKey, capsAll);
            for (int i = 0; i < 6; i++)
            {
                _rexcC[i].Text = capsAll[i];
                // A box is enabled only when bonuses are allowed for the item and ItemOptionCaps
                // allows that bit. A disabled box is unchecked, so its bit cannot reach Exc.
                _rexcC[i].Enabled = excOk && ItemOptionCaps.ExcBitAllowed(itemPackKey, i);
                if (!_rexcC[i].Enabled) _rexcC[i].Checked = false;
            }
            // Ancient SET: one named checkbox per real set (ItemOptionCaps.SetNames).
            string[] sets = item ? ItemOptionCaps.SetNames(itemPackKey) : null;
            // The ancient fields open when the item has named sets. An item that ItemOptionCaps
            // does not know falls back to whether bonuses are allowed.
            bool ancOk = item && (sets != null || (ItemOptionCaps.Get(itemPackKey) == null && excOk));
            _rancA.Text = "⚜ " + (sets != null ? sets[0] : "Alpha");
            _rancO.Text = "⚜ " + (sets != null ? sets[1] : "Omega");
            _ranc.Enabled = ancOk;
            // Each disabled option is reset to 0 or unchecked here, so BuildRewardFromFields never
            // saves a value the admin can no longer see or change.
            if (!ancOk) _ranc.Text = "0";
            _ropt.Enabled = optOk;
            if (!optOk) _ropt.Text = "0";
            _rskill.Enabled = skillOk;
            if (!skillOk) _rskill.Checked = false;
            _rluck.Enabled = luckOk;
            if (!luckOk) _rluck.Checked = false;
            // The Bundle box only applies to items; currency kinds disable it.
            _rdur.Enabled = item;   // stack size is meaningless for the other reward kinds
            _rancA.Enabled = ancOk; _rancO.Enabled = ancOk;
            // The guard stops the unchecking from running AncSetToggle, which would otherwise
            // write 0 into the set number a second time.
            if (!ancOk) { _rancGuard = true; _rancA.Checked = false; _rancO.Checked = false; _rancGuard = false; }
            else SyncAncSet();
            // the real, built-in bonuses for THIS item
            if (caps != null && caps.Tips != null && caps.Tips.Count > 0) _rtips.Text = string.Join("\r\n", caps.Tips.ToArray());
            else _rtips.Text = item ? "(no built-in bonuses)" : "";
        }

        /// <summary>
        /// Set while code changes the two set boxes, so their CheckedChanged handlers do not react
        /// to each other.
        /// </summary>
        bool _rancGuard;

        /// <summary>Tick one Ancient of the pair and the number follows it (5 / 6 / 0);
        /// the two boxes exclude each other.</summary>
        void AncSetToggle(bool alpha)
        {
            // Checking one box unchecks the other, and the guard keeps that second change from
            // running this method again.
            if (_rancGuard) return;
            _rancGuard = true;
            if (alpha) { if (_rancA.Checked) _rancO.Checked = false; }
            else if (_rancO.Checked) _rancA.Checked = false;
            // The set number follows the boxes: Alpha writes 5, Omega writes 6, and neither writes
            // 0. It is only written while the number box is enabled.
            if (_ranc.Enabled) _ranc.Text = _rancA.Checked ? "5" : (_rancO.Checked ? "6" : "0");
            _rancGuard = false;
        }

        /// <summary>
        /// The reverse of AncSetToggle: 5 checks the first box, 6 checks the second, and any other
        /// value clears both.
        /// </summary>
        void SyncAncSet()
        {
            _rancGuard = true;
            int set; int.TryParse((_ranc.Text ?? "").Trim(), out set);
            _rancA.Checked = (set == 5); _rancO.Checked = (set == 6);
            _rancGuard = false;
        }

        // ---- Paste a /make option block instead of filling the boxes by hand ----

        void ApplyMakeString()
        {
            // The option block is Level, then Skill, Luck, Option, Exc, Set.
            List<int> nums = new List<int>();
            // Collects every signed integer in the pasted text, in order, whatever separates them.
            foreach (Match m in Regex.Matches(_rmakeStr.Text ?? "", @"-?\d+"))
            { int v; if (int.TryParse(m.Value, out v)) nums.Add(v); }
            // A leading Group/Number pair (values that cannot be Skill/Luck 0-1) is skipped.
            int off = (nums.Count >= 3 && (nums[1] > 1 || nums[2] > 1)) ? 2 : 0;
            // Skips two leading numbers when the second or third value cannot be a 0/1 flag. "14
            // 13 15 1 1 7 63 5" starts at 15 (off = 2), while "15 1 1 7 63" starts at once (off =
            // 0). Missing trailing values read as 0.
            Func<int, int> val = delegate(int i) { return (off + i) < nums.Count ? nums[off + i] : 0; };
            // At least five values are needed after the offset: level, skill, luck, option and
            // bonus mask. The set number is optional.
            if (nums.Count - off < 5) { _status.Text = "Need at least: Level Skill Luck Opt Exc"; _status.ForeColor = Accent; return; }
            // Only enabled boxes are filled, so options the current item cannot have keep their
            // cleared values.
            if (_rlevel.Enabled) _rlevel.Text = Math.Max(0, Math.Min(15, val(0))).ToString();
            if (_rskill.Enabled) _rskill.Checked = val(1) != 0;
            if (_rluck.Enabled) _rluck.Checked = val(2) != 0;
            if (_ropt.Enabled) _ropt.Text = Math.Max(0, Math.Min(7, val(3))).ToString();
            int exc = val(4);
            // The fifth number is a bitmask read the same way the boxes build Exc. 63 ticks all
            // six boxes, and 5 ticks boxes 0 and 2.
            for (int i = 0; i < 6; i++) if (_rexcC[i].Enabled) _rexcC[i].Checked = (exc & (1 << i)) != 0;
            // The set number is clamped to 0-31 and then mirrored onto the Alpha and Omega boxes.
            if (_ranc.Enabled) { _ranc.Text = Math.Max(0, Math.Min(31, val(5))).ToString(); SyncAncSet(); }
            _status.Text = "Options filled from /make - check, then Add/Update.";
            _status.ForeColor = Gold;
        }

        // ---- Pictures ----

        void LoadImages()
        {
            // Both picture lists are rebuilt from one server answer. A failed request leaves only
            // the placeholder rows.
            if (_api == null) return;
            _api.ShopListImagesAsync().ContinueWith(delegate(Task<List<string>> t)
            {
                List<string> imgs;
                try { imgs = (t.IsFaulted || t.Result == null) ? new List<string>() : t.Result; }
                catch { imgs = new List<string>(); }
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        string keepImg = _rimg.SelectedItem != null ? _rimg.SelectedItem.ToString() : "";
                        _rimg.BeginUpdate();
                        _rimg.Items.Clear();
                        _rimg.Items.Add("(built-in icon)");
                        foreach (string f in imgs) _rimg.Items.Add(f);
                        _rimg.EndUpdate();
                        // Keeps the current choice by name. A name that is no longer listed falls
                        // back to the placeholder row.
                        int keep = keepImg != "" ? _rimg.Items.IndexOf(keepImg) : 0;
                        _rimg.SelectedIndex = keep >= 0 ? keep : 0;

                        string keepImg2 = _rimg2.SelectedItem != null ? _rimg2.SelectedItem.ToString() : "";
                        _rimg2.BeginUpdate();
                        _rimg2.Items.Clear();
                        _rimg2.Items.Add("(none)");
                        foreach (string f in imgs) _rimg2.Items.Add(f);
                        _rimg2.EndUpdate();
                        int keep2 = keepImg2 != "" ? _rimg2.Items.IndexOf(keepImg2) : 0;
                        _rimg2.SelectedIndex = keep2 >= 0 ? keep2 : 0;
                    });
                }
                catch { }
            });
        }

        /// <summary>Second reward image - opens BIGGER in a popup when clicked.</summary>
        void UploadImage2()
        {
            // Uploads a picture chosen on disk and selects the returned name in the second list.
            // The file dialog is disposed when the block ends.
            if (_api == null) return;
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                string path = ofd.FileName;
                SetStatus("Uploading...", InkSoft);
                // The button stays disabled until the upload finishes, successfully or not, which
                // stops a second upload from starting meanwhile.
                _rup2.Enabled = false;
                _api.ShopUploadImageAsync(path).ContinueWith(delegate(Task<string> t)
                {
                    try
                    {
                        BeginInvoke((Action)delegate
                        {
                            _rup2.Enabled = true;
                            if (t.IsFaulted) { SetStatus("Upload failed: " + FaultMsg(t), Accent); return; }
                            // An empty or missing name counts as a failure even when the task
                            // itself succeeded.
                            string res = null; try { res = t.Result; } catch { }
                            if (string.IsNullOrEmpty(res)) { SetStatus("Upload failed", Accent); return; }
                            // The returned name is appended when missing, so it can be chosen
                            // before the next full reload.
                            if (!_rimg2.Items.Contains(res)) _rimg2.Items.Add(res);
                            _rimg2.SelectedItem = res;
                            SetStatus("Uploaded (Option Image): " + res, Gold);
                        });
                    }
                    catch { }
                });
            }
        }

        void UploadImage()
        {
            // Same flow as UploadImage2, but the returned name goes into the item picture list.
            if (_api == null) return;
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp";
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                string path = ofd.FileName;
                SetStatus("Uploading...", InkSoft);
                _rup.Enabled = false;
                _api.ShopUploadImageAsync(path).ContinueWith(delegate(Task<string> t)
                {
                    try
                    {
                        BeginInvoke((Action)delegate
                        {
                            _rup.Enabled = true;
                            if (t.IsFaulted) { SetStatus("Upload failed: " + FaultMsg(t), Accent); return; }
                            string res = null; try { res = t.Result; } catch { }
                            if (string.IsNullOrEmpty(res)) { SetStatus("Upload failed", Accent); return; }
                            if (!_rimg.Items.Contains(res)) _rimg.Items.Add(res);
                            _rimg.SelectedItem = res;
                            SetStatus("Uploaded: " + res, Gold);
                        });
                    }
                    catch { }
                });
            }
        }

        void SavePackage()
        {
            // Copies the package fields into _cur before checking the title. _cur goes to the
            // server together with all of its rewards.
            if (_api == null) return;
            // The package fields go into the model; its rewards list is saved with it.
            _cur.Title = _fTitle.Text.Trim();
            _cur.Subtitle = _fSubtitle.Text.Trim();
            _cur.Highlight = _fHighlight.Text.Trim();
            _cur.Price = (int)_fPrice.Value;
            _cur.DailyLimit = (int)_fLimit.Value;
            _cur.Sort = (int)_fSort.Value;
            _cur.Period = PeriodValue(_fReset.SelectedIndex);
            // The VIP picker's index is the level itself, kept within 0-100.
            _cur.MinVip = Math.Max(0, Math.Min(100, _fMinVip.SelectedIndex));
            _cur.Enabled = _fEnabled.Checked;
            // The only check made here is for an empty title. Price, limit and sort are already
            // limited by their NumericUpDown ranges.
            if (_cur.Title == "") { SetStatus("Title is required", Accent); return; }
            SetStatus("Saving...", InkSoft);
            // Disabled until the answer arrives, so one click sends one save.
            _save.Enabled = false;
            _api.ShopAdminSaveAsync(_cur).ContinueWith(delegate(Task<List<ShopPackage>> t)
            {
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        _save.Enabled = true;
                        if (t.IsFaulted) { SetStatus("Save failed: " + FaultMsg(t), Accent); return; }
                        // The server answers with the full pack list, which then replaces the
                        // local one.
                        List<ShopPackage> fresh = SafeResult(t);
                        // New pack: the server assigned its Id - find it by title so
                        // further edits update instead of duplicating.
                        if (_cur.Id == 0)
                            for (int i = fresh.Count - 1; i >= 0; i--)
                                if (fresh[i].Title == _cur.Title) { _cur.Id = fresh[i].Id; break; }
                        // After a new pack has taken its Id from the newest pack with the same
                        // title, ApplyList selects it by that Id, so further saves update it
                        // instead of adding a copy.
                        ApplyList(fresh);
                        SetStatus("Saved.", Gold);
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Deletes the pack selected on the left, or the one being edited when nothing is selected.
        /// A draft with Id 0 or below cannot be deleted.
        /// </summary>
        void DeletePackage()
        {
            if (_api == null) return;
            int i = _list.SelectedIndex;
            ShopPackage target = (i >= 0 && i < _packages.Count) ? _packages[i] : _cur;
            if (target == null || target.Id <= 0)
            {
                SetStatus("Pick a package from the left list first, then Delete.", Accent);
                return;
            }
            // The question is shown in both languages, and only Yes continues.
            if (MessageBox.Show("Delete package \"" + target.Title + "\"?\n\nДа изтрия ли пакета \"" + target.Title + "\"?",
                "AlnoVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            SetStatus("Deleting...", InkSoft);
            // The Id is read before the async call so the request does not depend on later
            // selection changes.
            int id = target.Id;
            _api.ShopAdminDeleteAsync(id).ContinueWith(delegate(Task<List<ShopPackage>> t)
            {
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (t.IsFaulted) { SetStatus("Delete failed: " + FaultMsg(t), Accent); return; }
                        // Resetting _cur makes ApplyList find no matching Id, so it falls back to
                        // the first remaining pack or a new draft.
                        _cur = new ShopPackage();
                        ApplyList(SafeResult(t));
                        SetStatus("Deleted.", InkSoft);
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Uses the innermost exception's message, which is more specific than the wrapper a
        /// faulted task carries. Anything else returns "error".
        /// </summary>
        static string FaultMsg(Task t)
        {
            try { Exception e = t.Exception != null ? t.Exception.GetBaseException() : null; return e != null ? e.Message : "error"; }
            catch { return "error"; }
        }

        void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }

        /// <summary>Catalog item name for the preview - from the search catalog, with a plain
        /// "item group,type" fallback while it hasn't arrived.</summary>
        string ItemNameOf(int code)
        {
            // Linear search of the search catalog. Until the catalog arrives, the name reads like
            // "item 14,13".
            foreach (RcItem it in _catalog)
                if (it.Code == code) return it.Name;
            return "item " + (code / 512) + "," + (code % 512);
        }

        /// <summary>Re-reads the composer fields and writes the "Player gets: ..." line.
        /// Runs whenever any field changes; never throws (shown under half-typed values too).</summary>
        void UpdatePreview()
        {
            // Skipped while a saved reward is being loaded. It also asks for the catalog, so item
            // names appear once it arrives.
            if (_loadingRow) return;
            AskCatalog();
            string kind = _rkind.SelectedItem != null ? _rkind.SelectedItem.ToString() : "item";
            int g; int.TryParse(_rgroup.Text.Trim(), out g);
            int t; int.TryParse(_rtype.Text.Trim(), out t);
            int lvl; int.TryParse(_rlevel.Text.Trim(), out lvl);
            // A blank, non-numeric or zero Qty is shown as 1.
            int qty; if (!int.TryParse(_rqty.Text.Trim(), out qty) || qty < 1) qty = 1;
            int dsz; int.TryParse(System.Text.RegularExpressions.Regex.Replace(_rdur.Text ?? "", @"[\s,.']", ""), out dsz);   // may be a multi-group ("1,000,000"), which int.TryParse refuses outright
            string pre = AdminText.T("Player gets: ", "Играчът получава: ");
            // Currency preview: the amount uses the current culture's digit grouping, followed by
            // the kind name.
            if (kind != "item") { _rPreview.Text = pre + qty.ToString("N0") + " " + kind; return; }
            // No item is named until both Group and Type are filled, so a half-typed code shows an
            // empty line.
            if (_rgroup.Text.Trim() == "" || _rtype.Text.Trim() == "") { _rPreview.Text = ""; return; }
            int code = g * 512 + t;
            string name = ItemNameOf(code);
            if (SpecialItems.IsSpecial(code))
                _rPreview.Text = (pre + (qty > 1 ? qty + " × " : "") + name);
            else if (ShopCard.IsBundleCode(code))
            {
                // Bundle size comes from the Lvl index: index 2 gives (2 + 1) * 10 = 30 jewels, so
                // 3 bundles read "3 bundles × 30 jewels = 90".
                int per = (Math.Max(0, lvl) + 1) * 10;
                _rPreview.Text = (pre + qty + (qty == 1 ? AdminText.T(" bundle", " сноп") : AdminText.T(" bundles", " снопа")) + " × " + per + AdminText.T(" jewels", " камъка") + " = " + (qty * per) + " " + name.Replace("Bundle of ", "") + "\n" + AdminText.T("The tile shows it as ", "На плочката се вижда ") + qty + "×" + per);
            }
            else
            {
                string shown = ItemOptionCaps.NameWithLevel(code, name, lvl);
                // A stack size above 1 shows the total, for example 2 × 50 = 100.
                if (dsz > 1)
                    _rPreview.Text = (pre + qty + " × " + shown + " (" + dsz + AdminText.T(" in one slot", " в едно място") + ") = " + (qty * dsz));
                else
                    _rPreview.Text = (pre + (qty > 1 ? qty + " × " : "") + shown);
            }
        }

        /// <summary>
        /// Creates the caption label for a text box and records it in _fieldLabels. The box's Tag
        /// points to the label so PlaceField can move both together.
        /// </summary>
        void AddField(string caption, TextBox tb, int max)
        {
            Label l = new Label();
            l.Text = caption;
            l.ForeColor = InkSoft;
            l.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            l.AutoSize = true;
            _fieldLabels.Add(l);
            Controls.Add(l);
            StyleField(tb);
            tb.MaxLength = max;
            tb.Tag = l;        // remember the caption so layout can position both
            Controls.Add(tb);
        }

        void StyleField(TextBox tb)
        {
            tb.BackColor = Field;
            tb.ForeColor = Ink;
            tb.BorderStyle = BorderStyle.FixedSingle;
            tb.Font = new Font("Segoe UI", 9.5f);
        }

        /// <summary>
        /// Applies the shared colours and font, and sets the allowed range before any value is
        /// written.
        /// </summary>
        void StyleNum(NumericUpDown n, int min, int max)
        {
            n.BackColor = Field;
            n.ForeColor = Ink;
            n.BorderStyle = BorderStyle.FixedSingle;
            n.Minimum = min;
            n.Maximum = max;
            n.Font = new Font("Segoe UI", 9.5f);
        }

        /// <summary>
        /// Every styled button starts at 96 × 30. Callers that need a different size set it after
        /// this call.
        /// </summary>
        static void StyleBtn(FlatButton b, Color normal, Color hover, Color fore)
        {
            b.Normal = normal;
            b.Hover = hover;
            b.ForeColor = fore;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.Size = new Size(96, 30);
        }

        void MiniHdr(Label l, string t) { l.Text = t; l.ForeColor = Gold; l.Font = new Font("Segoe UI", 9f, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }
        void MiniCap(Label l, string t) { l.Text = t; l.ForeColor = InkSoft; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }

        /// <summary>
        /// A null or unknown period means daily, matching row 0 of the reset picker.
        /// </summary>
        static int PeriodIndex(string p) { switch ((p ?? "day").ToLowerInvariant()) { case "week": return 1; case "month": return 2; default: return 0; } }
        /// <summary>
        /// The inverse of PeriodIndex; any index other than 1 or 2 saves as day.
        /// </summary>
        static string PeriodValue(int i) { switch (i) { case 2: return "month"; case 1: return "week"; default: return "day"; } }

        /// <summary>
        /// Opens a separate read-only window with suggested names for copying. It is shown
        /// modelessly, so the editor stays usable while it is open.
        /// </summary>
        void ShowIdeas()
        {
            Form f = new Form();
            f.Text = "Package name ideas - маркирай текст и Ctrl+C (затвори с X)";
            f.StartPosition = FormStartPosition.CenterParent;
            f.Size = new Size(760, 640);
            f.BackColor = Dark;
            f.ShowInTaskbar = false;
            f.MinimizeBox = false;
            TextBox t = new TextBox();
            // Line ends are first collapsed to \n and then expanded to \r\n, because a multiline
            // TextBox only breaks lines on \r\n, whatever line endings the literal has.
            t.Text =
@"========================================================
  MU ONLINE DONATION / VIP PACKAGES - FULL CONFIG TEXT
  (Package name / Subtitle / Description / Example Price)
========================================================

--------------------------------------------------------
  PAID PACKAGES
--------------------------------------------------------

### 5 USD  (Starter Tier)
--------------------------------------------------------
1) Package name: Starter Pack
   Subtitle: The first step of your Mu journey
   Description: Basic starter kit for new characters. Includes WCoin, small jewels and starter gear.
   Price: ~5 USD

2) Package name: Beginner Boost
   Subtitle: Everything you need to begin
   Description: Perfect for fresh accounts. Get your first Jewel of Bless and start leveling faster.
   Price: ~5 USD

3) Package name: First Step Pack
   Subtitle: Your adventure in Lorencia starts here
   Description: A tiny push to get you going. Includes WCoin and a few consumables.
   Price: ~5 USD

4) Package name: Novice Box
   Subtitle: A small gift from the Mu Gods
   Description: Contains low-tier jewels and a small amount of Zen.
   Price: ~5 USD

5) Package name: Lorencia Starter
   Subtitle: Begin your journey in the old lands
   Description: Basic gear, potions and a small WCoin bonus.
   Price: ~5 USD

--------------------------------------------------------

### 10 USD  (Starter Plus Tier)
--------------------------------------------------------
1) Package name: Ultra Special Pack
   Subtitle: A solid boost for every Mu warrior
   Description: Faster start with more jewels, WCoin and your first Excellent item.
   Price: ~10 USD

2) Package name: Adventurer Pack
   Subtitle: Gear up and move forward
   Description: Balanced package for players who already left Lorencia.
   Price: ~10 USD

3) Package name: Quick Start Pack
   Subtitle: Skip the slow grind
   Description: Extra WCoin and useful items to speed up your early progression.
   Price: ~10 USD

4) Package name: Noria Supply Box
   Subtitle: Supplies from the fairy forest
   Description: Contains jewels, potions and a small Zen bonus.
   Price: ~10 USD

5) Package name: Elbeland Pack
   Subtitle: A gift from the land of elves
   Description: Starter jewels and WCoin for new adventurers.
   Price: ~10 USD

--------------------------------------------------------

### 15 USD  (Early Game Tier)
--------------------------------------------------------
1) Package name: Warrior Pack
   Subtitle: Stronger with every battle
   Description: Combat-focused package with jewels, potions and small stat bonuses.
   Price: ~15 USD

2) Package name: Explorer Pack
   Subtitle: Discover more, earn more
   Description: Great for farmers. Includes extra WCoin, Zen and utility items.
   Price: ~15 USD

3) Package name: Daily Grinder Pack
   Subtitle: Rewards for active Mu players
   Description: Designed for players who log in every day and want steady income.
   Price: ~15 USD

4) Package name: Devias Supply Pack
   Subtitle: Supplies from the snowy city
   Description: Jewels, WCoin and potions for mid-early game players.
   Price: ~15 USD

5) Package name: Dungeon Starter Pack
   Subtitle: Prepare for your first dungeon
   Description: Includes potions, jewels and a small WCoin boost.
   Price: ~15 USD

--------------------------------------------------------

### 20 USD  (VIP Trial Tier)
--------------------------------------------------------
1) Package name: Test VIP
   Subtitle: Try the VIP experience
   Description: Short-term VIP access plus jewels and WCoin. Perfect to test VIP benefits.
   Price: ~20 USD

2) Package name: VIP Trial Pack
   Subtitle: See what VIP feels like
   Description: A one-time VIP trial with bonus WCoin and jewels.
   Price: ~20 USD

3) Package name: Premium Starter
   Subtitle: Upgrade your account today
   Description: A step above the basic packs. More WCoin, more jewels, more value.
   Price: ~20 USD

4) Package name: Kundun Box Starter
   Subtitle: A taste of Kundun's treasure
   Description: Small Box of Kundun +5 and bonus WCoin.
   Price: ~20 USD

5) Package name: Atlans Pack
   Subtitle: Treasures from the sunken city
   Description: Jewels, WCoin and water-themed consumables.
   Price: ~20 USD

--------------------------------------------------------

### 25 USD  (Core Player Tier)
--------------------------------------------------------
1) Package name: Mega Support Pack
   Subtitle: For the dedicated Mu warrior
   Description: Serious support for active players. Includes WCoin, Jewel of Bless and bonus items.
   Price: ~25 USD

2) Package name: Elite Support Pack
   Subtitle: Power up your progression
   Description: Strong mid-tier package with balanced rewards for daily players.
   Price: ~25 USD

3) Package name: Core Player Pack
   Subtitle: Built for consistency
   Description: Best value for players who play every day and want steady growth.
   Price: ~25 USD

4) Package name: Tarkan Supply Box
   Subtitle: Supplies from the burning land
   Description: Jewels, WCoin and a chance for an Excellent item.
   Price: ~25 USD

5) Package name: Icarus Pack
   Subtitle: Rise above the clouds
   Description: Includes Wings materials and bonus WCoin.
   Price: ~25 USD

--------------------------------------------------------

### 30 USD  (Elite Tier)
--------------------------------------------------------
1) Package name: Elite Warrior Pack
   Subtitle: Power up your progression
   Description: For players who want stable progress. Good balance between price and value.
   Price: ~30 USD

2) Package name: Battle Ready Pack
   Subtitle: Prepare for the fight
   Description: Includes combat consumables, WCoin and upgrade materials.
   Price: ~30 USD

3) Package name: Rising Star Pack
   Subtitle: Climb the ranks faster
   Description: For players aiming for the top. Extra rewards to accelerate growth.
   Price: ~30 USD

4) Package name: Kalima Pack
   Subtitle: Enter the lost dimension
   Description: Includes Lost Map pieces and bonus jewels.
   Price: ~30 USD

5) Package name: Blood Castle Pack
   Subtitle: Rewards from the castle
   Description: Jewels, WCoin and Blood Castle entry items.
   Price: ~30 USD

--------------------------------------------------------

### 40 USD  (Champion Tier)
--------------------------------------------------------
1) Package name: Champion Pack
   Subtitle: Built for competitors
   Description: For those aiming for high rankings. More jewels and rare items.
   Price: ~40 USD

2) Package name: Veteran Pack
   Subtitle: Experience pays off
   Description: A reward package for loyal players. High-value items and bonus WCoin.
   Price: ~40 USD

3) Package name: Power Spike Pack
   Subtitle: Make a leap forward
   Description: A significant boost in jewels and gear to push your character ahead.
   Price: ~40 USD

4) Package name: Chaos Machine Pack
   Subtitle: Upgrade with confidence
   Description: Includes Jewel of Chaos, Jewel of Soul and bonus WCoin.
   Price: ~40 USD

5) Package name: Devil Square Pack
   Subtitle: Survive the square
   Description: Jewels, WCoin and Devil Square entry tickets.
   Price: ~40 USD

--------------------------------------------------------

### 50 USD  (Legendary Tier)
--------------------------------------------------------
1) Package name: Legendary Pack
   Subtitle: The path to greatness
   Description: A serious package for serious players. Big bonuses and exclusive rewards.
   Price: ~50 USD

2) Package name: Hero Pack
   Subtitle: Become the one they fear
   Description: High-tier rewards including rare jewels, WCoin and exclusive items.
   Price: ~50 USD

3) Package name: Best Value Pack
   Subtitle: Maximum rewards for your money
   Description: The most popular choice. Best ratio of price to rewards on the server.
   Price: ~50 USD

4) Package name: Ancient Item Pack
   Subtitle: Power from the old world
   Description: Includes a random Ancient item and bonus jewels.
   Price: ~50 USD

5) Package name: Golden Fenrir Pack
   Subtitle: Ride in style
   Description: Includes Fenrir materials, jewels and bonus WCoin.
   Price: ~50 USD

--------------------------------------------------------

### 100 USD  (Heroic Tier)
--------------------------------------------------------
1) Package name: Heroic Pack
   Subtitle: For those who lead the battle
   Description: Top-tier package. Maximum value for players who want to dominate.
   Price: ~100 USD

2) Package name: Warlord Pack
   Subtitle: Command the battlefield
   Description: Includes large amounts of WCoin, rare jewels and exclusive bonuses.
   Price: ~100 USD

3) Package name: Titan Pack
   Subtitle: Unstoppable power
   Description: For players who want the strongest possible start or boost.
   Price: ~100 USD

4) Package name: Excellent Full Set Pack
   Subtitle: Gear worthy of a champion
   Description: A full Excellent set + jewels and bonus WCoin.
   Price: ~100 USD

5) Package name: Wing Level 3 Pack
   Subtitle: Fly beyond limits
   Description: Includes materials for Wings Level 3 and bonus jewels.
   Price: ~100 USD

--------------------------------------------------------

### 200 USD  (Mythic Tier)
--------------------------------------------------------
1) Package name: Mythic Pack
   Subtitle: The ultimate power awaits
   Description: The highest-tier package. Massive jewels, rare items and maximum bonuses.
   Price: ~200 USD

2) Package name: Godslayer Pack
   Subtitle: Only for the strongest
   Description: An exclusive package for top spenders. Includes everything a top player needs.
   Price: ~200 USD

3) Package name: Eternal Pack
   Subtitle: Legacy of the chosen few
   Description: The most valuable package on the server. Limited and extremely powerful.
   Price: ~200 USD

4) Package name: Kundun Lord Pack
   Subtitle: Power of the dark lord
   Description: Includes high-tier Excellent items, jewels and huge WCoin bonus.
   Price: ~200 USD

5) Package name: Castle Siege Pack
   Subtitle: For future castle lords
   Description: Includes siege-ready gear, jewels and bonus WCoin.
   Price: ~200 USD

--------------------------------------------------------
  EXTRA PAID VARIANTS (MIXED PRICES)
--------------------------------------------------------

6) Package name: Seasonal Pack
   Subtitle: Limited-time Mu offer
   Description: Available only during seasonal events. Contains exclusive event rewards.
   Price: ~35 USD

7) Package name: Weekend Special
   Subtitle: Only on weekends
   Description: A short-term discounted package available Saturday and Sunday.
   Price: ~45 USD

8) Package name: Anniversary Pack
   Subtitle: Celebrating our Mu server
   Description: A special package released for server anniversaries. Rare and valuable.
   Price: ~75 USD

9) Package name: Founder Pack
   Subtitle: For the first Mu supporters
   Description: A one-time package for early supporters. Includes a unique title and items.
   Price: ~120 USD

10) Package name: Collector Pack
    Subtitle: For those who want it all
    Description: A premium bundle with a wide variety of jewels, Excellent items and WCoin.
    Price: ~150 USD

11) Package name: Overlord Pack
    Subtitle: Rule the Mu world
    Description: A very high-tier package for players who want total dominance.
    Price: ~250 USD

12) Package name: Dynasty Pack
    Subtitle: Build your Mu legacy
    Description: The most exclusive package. Limited quantity, maximum rewards.
    Price: ~300 USD

13) Package name: Guild Master Pack
    Subtitle: Lead your guild to victory
    Description: Includes guild-focused rewards, jewels and bonus WCoin.
    Price: ~80 USD

14) Package name: PK King Pack
    Subtitle: Rule the PvP scene
    Description: PvP-focused package with combat jewels, potions and WCoin.
    Price: ~60 USD

15) Package name: Support Class Pack
    Subtitle: For those who heal and protect
    Description: Elf / support-focused package with mana potions, jewels and WCoin.
    Price: ~35 USD

========================================================
  0 USD (FREE) PACKAGES
========================================================

1) Package name: Free Daily Pack
   Subtitle: A small gift every day
   Description: Claim free WCoin and basic jewels once per day. No payment required.
   Price: 0 USD (Daily)

2) Package name: Welcome Pack
   Subtitle: A gift for new Mu players
   Description: One-time free package for new accounts. Includes starter resources.
   Price: 0 USD (Once per account)

3) Package name: Loyalty Free Pack
   Subtitle: Reward for staying with us
   Description: Free daily reward for active players. Small but consistent.
   Price: 0 USD (Daily)

4) Package name: Event Free Pack
   Subtitle: Limited-time free rewards
   Description: Available only during events. Grab it before it's gone.
   Price: 0 USD (Event only)

5) Package name: Community Pack
   Subtitle: Thanks for being part of us
   Description: Free package for Discord / forum members. Small bonus for participation.
   Price: 0 USD (Discord / Forum)

6) Package name: Newbie Support Pack
   Subtitle: We help you get started
   Description: Free starter kit for brand new characters in Lorencia.
   Price: 0 USD (Once per character)

7) Package name: Login Streak Pack
   Subtitle: Log in every day to earn more
   Description: Free rewards that improve the longer your login streak is.
   Price: 0 USD (Daily streak)

8) Package name: Social Media Pack
   Subtitle: Follow us and get free rewards
   Description: Free package for players who follow the server on social media.
   Price: 0 USD (One-time)

9) Package name: Bug Hunter Pack
   Subtitle: Thanks for helping the server
   Description: Free reward for players who report valid bugs.
   Price: 0 USD (Manual)

10) Package name: Returner Pack
    Subtitle: Welcome back to Mu
    Description: Free package for players returning after a long break.
    Price: 0 USD (One-time)

11) Package name: Referral Pack
    Subtitle: Invite a friend, get rewards
    Description: Free package for players who invite new users to the server.
    Price: 0 USD (Manual)

12) Package name: Guild Recruit Pack
    Subtitle: Join a guild, get a gift
    Description: Free starter package for players who join a guild.
    Price: 0 USD (Once per character)

13) Package name: Discord Booster Pack
    Subtitle: Thanks for boosting our Discord
    Description: Free package for Discord boosters.
    Price: 0 USD (Monthly)

14) Package name: Streamer Pack
    Subtitle: For those who promote the server
    Description: Free package for streamers and content creators.
    Price: 0 USD (Manual)

15) Package name: Beta Tester Pack
    Subtitle: Thanks for testing our server
    Description: Free reward for players who participated in beta tests.
    Price: 0 USD (One-time)

========================================================
  VIP ONLY PACKAGES
========================================================

1) Package name: VIP Bronze Pack
   Subtitle: Entry-level VIP rewards
   Description: Available only to VIP members. Includes daily WCoin and small jewels.
   Price: VIP Only (Bronze tier)

2) Package name: VIP Silver Pack
   Subtitle: More rewards, more power
   Description: For Silver VIPs. Better rewards and exclusive items.
   Price: VIP Only (Silver tier)

3) Package name: VIP Gold Pack
   Subtitle: The golden standard
   Description: For Gold VIPs. High-tier rewards and exclusive access.
   Price: VIP Only (Gold tier)

4) Package name: VIP Platinum Pack
   Subtitle: Elite privileges
   Description: For Platinum VIPs. Rare jewels and maximum daily rewards.
   Price: VIP Only (Platinum tier)

5) Package name: VIP Diamond Pack
   Subtitle: Only for the chosen
   Description: The highest VIP tier. Exclusive rewards, rare jewels and huge bonuses.
   Price: VIP Only (Diamond tier)

6) Package name: VIP Daily Support
   Subtitle: Your daily VIP allowance
   Description: Claim free VIP-only resources once per day.
   Price: VIP Only (Daily)

7) Package name: VIP Exclusive Pack
   Subtitle: Not available to regular players
   Description: A special package only VIP members can purchase or claim.
   Price: VIP Only

8) Package name: VIP Lifetime Pack
   Subtitle: One-time reward for true supporters
   Description: A special one-time package for long-term VIP members.
   Price: VIP Only (One-time)

9) Package name: VIP Monthly Box
   Subtitle: A monthly gift for VIPs
   Description: Claim once per month. Contains rare jewels and bonus WCoin.
   Price: VIP Only (Monthly)

10) Package name: VIP Weekend Pack
    Subtitle: Extra rewards for the weekend
    Description: VIP-only package available only on weekends.
    Price: VIP Only (Weekend)

11) Package name: VIP Kundun Box
    Subtitle: A dark gift for VIPs
    Description: VIP-only Box of Kundun +5 and bonus WCoin.
    Price: VIP Only

12) Package name: VIP Excellent Item Pack
    Subtitle: Gear only VIPs can get
    Description: VIP-only Excellent item and bonus jewels.
    Price: VIP Only

13) Package name: VIP Wings Pack
    Subtitle: Fly higher than the rest
    Description: VIP-only Wings materials and bonus WCoin.
    Price: VIP Only

14) Package name: VIP Event Pass
    Subtitle: Access to VIP-only events
    Description: Grants access to special VIP events and rewards.
    Price: VIP Only

15) Package name: VIP Master Reset Pack
    Subtitle: For those who reset with style
    Description: VIP-only package with reset bonuses and jewels.
    Price: VIP Only

========================================================
  QUICK PRICE REFERENCE (LOW / MID / HIGH)
========================================================

Starter Tier:     5 USD  - 15 USD
VIP Trial Tier:   20 USD
Core Player Tier: 25 USD - 50 USD
High Tier:        100 USD - 200 USD
Top Tier:         250 USD - 300 USD
Free:             0 USD
VIP Only:         No direct price (requires VIP status)".Replace("\r\n", "\n").Replace("\n", "\r\n");
            t.Multiline = true; t.ReadOnly = true; t.WordWrap = true;
            t.ScrollBars = ScrollBars.Vertical;
            t.Dock = DockStyle.Fill;
            t.BackColor = Color.FromArgb(18, 20, 27); t.ForeColor = Ink;
            t.Font = new Font("Consolas", 9.5f);
            t.BorderStyle = BorderStyle.None;
            // A zero-length selection at the start keeps the whole text from showing as selected
            // when the window opens.
            t.Select(0, 0);
            f.Controls.Add(t);
            // Shown with the parent form as owner, so the window stays above the editor without
            // blocking it.
            f.Show(this.FindForm());
        }

        void DoLayout()
        {
            // Places every control from the current size: a fixed 250-pixel pack list on the left
            // and one form column to its right, with y growing downward step by step.
            int w = Width, h = Height, gap = 8;
            _close.Location = new Point(w - _close.Width - 14, 14);
            _ideas.Location = new Point(_close.Left - _ideas.Width - 10, 15);

            int top = 64, pad = 24;
            int listW = 250;
            // New and Delete are pinned 62 pixels above the bottom edge, and the list ends just
            // above them.
            int btnRow = h - 62;               // New / Delete sit low on the left
            int listBottom = btnRow - 34;
            // The list keeps a height of at least 80 pixels even in a very short panel.
            _list.Bounds = new Rectangle(pad, top, listW, Math.Max(80, listBottom - 8 - top));
            _new.Location = new Point(pad, listBottom);
            _del.Location = new Point(pad + 104, listBottom);

            int x = pad + listW + 24;
            // The form column takes the rest of the width but never less than 220 pixels. In
            // narrow panels the right side then scrolls through AutoScroll.
            int rw = Math.Max(220, w - x - pad);
            int y = top - 10;

            _hdrPkg.Location = new Point(x, y);
            y += 18;
            y = PlaceField(_fTitle, x, y, rw);
            y = PlaceField(_fSubtitle, x, y, rw);
            y = PlaceField(_fHighlight, x, y, rw);
            // Price, Limit, Reset and Sort share one row as four equal columns, each narrowed by
            // the gap.
            int colW = rw / 4;
            PlaceNum("Price USD", _fPrice, x, y, colW - gap);
            PlaceNum("Limit (0=∞)", _fLimit, x + colW, y, colW - gap);
            PlaceCombo(_lReset, _fReset, x + 2 * colW, y, colW - gap);
            PlaceNum("Sort", _fSort, x + 3 * colW, y, colW - gap);
            y += 44;
            PlaceCombo(_lMinVip, _fMinVip, x, y, rw / 2 - gap);
            y += 44;
            _fEnabled.Location = new Point(x, y);
            y += 24;

            _hdrRewards.Location = new Point(x, y);
            y += 17;
            Rectangle lr = new Rectangle(x, y, rw, 74);
            _rlist.Bounds = lr;
            y = lr.Bottom + 6;

            _hdrAdd.Location = new Point(x, y);
            y += 17;
            _rsearch.Bounds = new Rectangle(x, y, Math.Min(rw, 340), 24);
            y += 28;
            _lPkCat.Location = new Point(x, y);
            _lPkItem.Location = new Point(x + 176, y);
            y += 14;
            _pkCat.Bounds = new Rectangle(x, y, 170, 24);
            _pkItem.Bounds = new Rectangle(x + 176, y, Math.Max(160, Math.Min(320, rw - 176)), 24);
            y += 28;

            // Kind / Group / Type stay hidden: the search and the pickers drive them.
            foreach (Control c in new Control[] { _rkind, _rgroup, _rtype, _lKind, _lGroup, _lType }) c.Visible = false;
            _lLvl.Location = new Point(x, y);
            _lQty.Location = new Point(x + 48, y);
            _lLbl.Location = new Point(x + 104, y);
            y += 14;
            // These controls still get bounds even though they stay hidden, so showing them again
            // would put them in a sensible spot.
            _rkind.Bounds = new Rectangle(x, y, 84, 24);
            _rgroup.Bounds = new Rectangle(x + 90, y, 50, 24);
            _rtype.Bounds = new Rectangle(x + 146, y, 60, 24);
            // The Lvl box and the bundle dropdown share one spot. ShopDurLabel decides which one
            // is visible.
            _rlevel.Bounds = new Rectangle(x, y, 40, 24);
            // the bundle dropdown covers the same spot while a bundle item is picked - see ShopDurLabel.
            _rbundle.Bounds = new Rectangle(x, y, 42, 24);
            _rqty.Bounds = new Rectangle(x + 48, y, 50, 24);
            _rlabel.Bounds = new Rectangle(x + 104, y, Math.Max(80, rw - 104), 24);
            y += 28;

            // The preview line under the inputs. Height 32 = two lines.
            _rPreview.Bounds = new Rectangle(x, y, Math.Max(200, rw), 32);
            y += 34;
            _lOpt.Location = new Point(x + 128, y);
            _lAnc.Location = new Point(x + 236, y);
            _lDur.Location = new Point(x + 290, y);
            y += 14;
            _rskill.Location = new Point(x, y + 3);
            _rluck.Location = new Point(x + 64, y + 3);
            _ropt.Bounds = new Rectangle(x + 128, y, 100, 24);
            _ranc.Bounds = new Rectangle(x + 236, y, 44, 24);
            _rdur.Bounds = new Rectangle(x + 290, y, 50, 24);
            y += 30;

            _lExc.Location = new Point(x, y);
            y += 16;
            // The six bonus boxes form two columns of three rows: box i goes to column i % 2 and
            // row i / 2, 18 pixels apart. The y += 60 below clears all three rows.
            int excColW = Math.Max(150, rw / 2);
            for (int i = 0; i < 6; i++)
                _rexcC[i].Location = new Point(x + (i % 2) * excColW, y + (i / 2) * 18);
            y += 60;

            // Ancient SET: the two named checkboxes.
            _rancA.Location = new Point(x, y);
            _rancO.Location = new Point(x + 90, y);
            y += 24;

            _rTipsLbl.Location = new Point(x, y);
            y += 15;
            _rtips.Bounds = new Rectangle(x, y, Math.Max(200, rw), 56);
            y += 60;

            _rMakeLbl.Location = new Point(x, y);
            y += 15;
            _rmakeStr.Bounds = new Rectangle(x, y, Math.Max(140, rw - 64), 24);
            // The Apply button sits right after the paste box, whose width is reused here.
            _rmakeApply.Location = new Point(x + Math.Max(140, rw - 64) + 6, y);
            y += 30;

            _rbind.Location = new Point(x, y);
            y += 24;

            _lImg.Location = new Point(x, y);
            y += 14;
            _rimg.Bounds = new Rectangle(x, y, Math.Max(120, rw - 116), 24);
            // Refresh and Upload follow the picture list. The second list has no refresh button,
            // because one reload fills both lists.
            _rref.Location = new Point(_rimg.Right + 4, y);
            _rup.Location = new Point(_rimg.Right + 38, y);
            y += 30;
            _lImg2.Location = new Point(x, y);
            y += 14;
            _rimg2.Bounds = new Rectangle(x, y, Math.Max(120, rw - 116), 24);
            _rup2.Location = new Point(_rimg2.Right + 38, y);
            y += 30;

            _radd.Location = new Point(x, y);
            _rupd.Location = new Point(x + 104, y);
            _rdel.Location = new Point(x + 192, y);
            y += 36;

            _save.Bounds = new Rectangle(x, y, 180, 34);
            _status.Location = new Point(x + 190, y + 8);
            y += 44;

            // The info text sits below whichever column ends lower.
            int formBottom = Math.Max(btnRow, y);
            // The info text goes under whichever is lower, the button row on the left or the end
            // of the form, so it never covers either.
            _info.Bounds = new Rectangle(pad, formBottom, Width - pad * 2, 56);
        }

        /// <summary>
        /// Places the caption above the box and returns the y for the next field, 42 pixels lower.
        /// </summary>
        int PlaceField(TextBox tb, int x, int y, int w)
        {
            Label l = tb.Tag as Label;
            if (l != null) l.Location = new Point(x, y);
            tb.Bounds = new Rectangle(x, y + 16, w, 23);
            return y + 42;
        }

        /// <summary>
        /// Places the caption 18 pixels above the combo box. It returns nothing, so the caller
        /// moves y itself.
        /// </summary>
        void PlaceCombo(Label cap, ComboBox cb, int x, int y, int w)
        {
            cap.Location = new Point(x, y);
            cb.Bounds = new Rectangle(x, y + 18, w, 24);
        }

        /// <summary>
        /// Creates the caption label on the first layout and keeps it in the control's Tag, so
        /// later resizes move that same label instead of adding new ones.
        /// </summary>
        void PlaceNum(string caption, NumericUpDown n, int x, int y, int w)
        {
            Label l = n.Tag as Label;
            if (l == null)
            {
                l = new Label();
                l.ForeColor = InkSoft;
                l.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                l.AutoSize = true;
                n.Tag = l;
                Controls.Add(l);
            }
            l.Text = caption;
            l.Location = new Point(x, y);
            n.Bounds = new Rectangle(x, y + 18, w, 24);
        }
    }
}
