/*
 * Builds an admin editor for shop packages and their rewards: a package list on the left, and on
 * the right the package fields, a reward list and the reward input fields. Load fetches the
 * packages through LauncherApi. Selecting a row copies that package into _cur, and adding,
 * updating or removing rewards edits only that copy until SavePackage sends it and rebuilds the
 * list from the reply. Item rewards are entered as group and type, combined as group*512+type, and
 * ApplyExcCaps enables or clears the option inputs from server capability data or group-based
 * fallbacks. Every request's continuation uses BeginInvoke to reach the UI thread before touching
 * controls, and Bind must run before Load or the requests are skipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    /// <summary>
    /// Admin -> package + reward CRUD за магазина в launcher-а. Чете/записва през LauncherApi.
    /// </summary>
    internal sealed class ShopAdminPanel : Panel
    {
        /// <summary>
        /// Stays null until Bind is called; Load, LoadImages, both uploads, SavePackage and
        /// DeletePackage check it and return at once while it is null, and ApplyExcCaps then skips
        /// the server capability lookup.
        /// </summary>
        private LauncherApi _api;
        /// <summary>
        /// Raised while code sets the Alpha and Omega boxes itself, so their CheckedChanged
        /// handlers return from AncSetToggle at once instead of unchecking the other box or
        /// rewriting _ranc in a loop.
        /// </summary>
        private bool _rancGuard;

        /// <summary>
        /// Win32 SendMessage with a string lParam; within this panel it is used only by SetCue to
        /// send the cue-banner message to text boxes.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// True while LoadRewardToFields copies a stored reward into the inputs; the kind handler
        /// checks it so FillExample does not overwrite the loaded values, and the group and type
        /// handlers skip ApplyExcCaps until all fields are set.
        /// </summary>
        private bool _loadingRow;
        /// <summary>
        /// Set by SetPlaceholders on its first call so the cue banners are assigned only once.
        /// </summary>
        private bool _phSet;

        /// <summary>
        /// The close button's click handler only raises this event; hiding or removing the panel is
        /// left to whoever subscribes.
        /// </summary>
        public event EventHandler CloseRequested;

        #region UI
        /// <summary>
        /// Shared palette: Dark backs the panel, Field the inputs, Ink and InkSoft the text, Accent
        /// marks errors and destructive hover, and Gold and GoldHot mark primary buttons and
        /// success messages.
        /// </summary>
        static readonly Color Dark = Color.FromArgb(25, 27, 36), Card = Color.FromArgb(35, 38, 49),
            Field = Color.FromArgb(48, 53, 69), Ink = Color.White, InkSoft = Color.FromArgb(160, 160, 174),
            Line = Color.FromArgb(44, 47, 60), Accent = Color.FromArgb(224, 52, 63),
            Gold = Color.FromArgb(224, 168, 46), GoldHot = Color.FromArgb(242, 192, 80);

        readonly Label _title = new Label();
        readonly FlatButton _close = new FlatButton();
        readonly FlatButton _ideas = new FlatButton();

        readonly ListBox _list = new ListBox();
        readonly FlatButton _new = new FlatButton();
        readonly FlatButton _del = new FlatButton();

        // пакет
        readonly TextBox _fTitle = new TextBox();
        readonly TextBox _fSubtitle = new TextBox();
        readonly TextBox _fHighlight = new TextBox();
        readonly NumericUpDown _fPrice = new NumericUpDown();
        readonly NumericUpDown _fLimit = new NumericUpDown();
        readonly NumericUpDown _fSort = new NumericUpDown();
        readonly ComboBox _fReset = new ComboBox();
        /// <summary>
        /// The item index equals the stored MinVip value, which both FillFields and SavePackage
        /// rely on when converting between them.
        /// </summary>
        readonly ComboBox _fMinVip = new ComboBox();   // 0 = от всеки; 1-100 = VIP 1-100
        readonly CheckBox _fEnabled = new CheckBox();

        // награди
        readonly Label _hdrPkg = new Label();
        readonly Label _hdrRewards = new Label();
        readonly Label _hdrAdd = new Label();
        readonly Label _lReset = new Label();
        readonly Label _lKind = new Label();
        readonly Label _lMinVip = new Label();
        readonly Label _lGroup = new Label();
        readonly Label _lType = new Label();
        readonly Label _lLvl = new Label();
        readonly Label _lQty = new Label();
        readonly Label _lLbl = new Label();
        readonly Label _lDur = new Label();
        readonly Label _lOpt = new Label();
        readonly Label _lExc = new Label();
        readonly Label _lAnc = new Label();
        readonly Label _lImg = new Label();
        readonly Label _lImg2 = new Label();
        readonly ListBox _rlist = new ListBox();
        readonly ComboBox _rkind = new ComboBox();
        readonly TextBox _rgroup = new TextBox();
        readonly TextBox _rtype = new TextBox();
        readonly TextBox _rlevel = new TextBox();
        readonly TextBox _rqty = new TextBox();
        readonly TextBox _rdur = new TextBox();
        readonly TextBox _rlabel = new TextBox();
        readonly CheckBox _rskill = new CheckBox();
        readonly CheckBox _rluck = new CheckBox();
        readonly CheckBox _rbind = new CheckBox();
        readonly TextBox _ropt = new TextBox();
        /// <summary>
        /// Each label set is indexed by excellent bit: entry i names bit 1&lt;&lt;i of
        /// ShopReward.Exc, so the order must match _rexcC and the mask built in
        /// BuildRewardFromFields.
        /// </summary>
        static readonly string[] WeaponExc = { "Mana after kill +Mana/8", "Life after kill +HP/8", "Attack speed +7", "Damage +2%", "Damage +level/20", "Excellent damage rate +10%" };
        static readonly string[] DefenseExc = { "Zen +30%", "Defense success +10%", "Reflect damage +5%", "Damage decrease +4%", "Max Mana +4%", "Max HP +4%" };
        static readonly string[] WingExc = { "Reflect damage", "Full AG recovery", "Full HP recovery", "Ignore enemy defense", "Add-opt (defense)", "Add-opt (special)" };

        /// <summary>
        /// Box i toggles bit i of the reward's Exc mask; ApplyExcCaps sets its caption and enabled
        /// state from the current item.
        /// </summary>
        readonly CheckBox[] _rexcC = new CheckBox[6];
        readonly TextBox _ranc = new TextBox();
        readonly Label _rTipsLbl = new Label();
        readonly TextBox _rtips = new TextBox();
        readonly Label _rMakeLbl = new Label();
        readonly TextBox _rmakeStr = new TextBox();
        readonly FlatButton _rmakeApply = new FlatButton();
        readonly CheckBox _rancA = new CheckBox();
        readonly CheckBox _rancO = new CheckBox();
        readonly ComboBox _rimg = new ComboBox();
        readonly ComboBox _rimg2 = new ComboBox();
        readonly FlatButton _rref = new FlatButton();
        readonly FlatButton _rup = new FlatButton();
        readonly FlatButton _rup2 = new FlatButton();
        readonly FlatButton _radd = new FlatButton();
        readonly FlatButton _rupd = new FlatButton();
        readonly FlatButton _rdel = new FlatButton();

        readonly FlatButton _save = new FlatButton();
        readonly Label _status = new Label();
        readonly Label _info = new Label();

        /// <summary>
        /// Kept in step with the rows of _list by index, so _list.SelectedIndex indexes straight
        /// into it; ApplyList rebuilds both together.
        /// </summary>
        List<ShopPackage> _packages = new List<ShopPackage>();
        /// <summary>
        /// Id 0 marks a package that is not yet stored on the server; _packages stays untouched by
        /// edits here until a save reply replaces it.
        /// </summary>
        ShopPackage _cur = new ShopPackage();   // редактираният пакет (копие)

        // надписите на полетата на пакета
        readonly List<Label> _fieldLabels = new List<Label>();
        #endregion

        /// <summary>
        /// Creates and styles every control and wires its handlers; positions are left to DoLayout,
        /// which runs once here and again on each Resize.
        /// </summary>
        public ShopAdminPanel()
        {
            DoubleBuffered = true;
            BackColor = Dark;
            AutoScroll = true;

            _title.Text = "Package editor"; _title.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            _title.ForeColor = Ink; _title.AutoSize = true; _title.Location = new Point(24, 16);
            Controls.Add(_title);

            _close.Text = "✕"; _close.Font = new Font("Segoe UI", 11F);
            _close.Normal = Line; _close.Hover = Accent; _close.ForeColor = Ink; _close.Size = new Size(34, 28);
            // The handler is copied to a local before the null check, so an unsubscribe between
            // check and call cannot cause a null invocation.
            _close.Click += delegate { var h = CloseRequested; if (h != null) h(this, EventArgs.Empty); };
            Controls.Add(_close);

            _ideas.Text = "📋  Name ideas"; _ideas.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold);
            _ideas.Normal = Line; _ideas.Hover = Gold; _ideas.ForeColor = Gold; _ideas.Size = new Size(140, 26);
            _ideas.Click += delegate { ShowIdeas(); };
            Controls.Add(_ideas);

            // списък пакети
            _list.BorderStyle = BorderStyle.FixedSingle; _list.BackColor = Field; _list.ForeColor = Ink;
            _list.Font = new Font("Segoe UI", 9.5F); _list.IntegralHeight = false;
            // Picking a package row loads a fresh copy of it into _cur through OnSelect and
            // refills all package fields.
            _list.SelectedIndexChanged += delegate { OnSelect(); };
            Controls.Add(_list);

            StyleBtn(_new, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _new.Text = "+ New";
            _new.Click += delegate { NewPackage(); };
            Controls.Add(_new);
            StyleBtn(_del, Line, Accent, Ink); _del.Text = "Delete pack"; _del.Size = new Size(110, 30);
            _del.Click += delegate { DeletePackage(); };
            Controls.Add(_del);

            // полета за пакета
            AddField("Package name (title)", _fTitle, 60);
            AddField("Subtitle (short description)", _fSubtitle, 90);
            AddField("Ribbon (e.g. BEST VALUE)", _fHighlight, 40);
            // These ranges must cover the values FillFields assigns; it clamps to the same bounds
            // because setting a NumericUpDown.Value outside Minimum and Maximum throws.
            StyleNum(_fPrice, 0, 999); _fPrice.Value = 1;
            StyleNum(_fLimit, 0, 999); _fLimit.Value = 1;
            StyleNum(_fSort, 0, 9999); _fSort.Value = 0;
            Controls.Add(_fPrice); Controls.Add(_fLimit); Controls.Add(_fSort);
            _fReset.DropDownStyle = ComboBoxStyle.DropDownList; _fReset.BackColor = Field; _fReset.ForeColor = Ink;
            _fReset.Font = new Font("Segoe UI", 9.5F);
            _fReset.Items.AddRange(new object[] { "Daily", "Weekly", "Monthly" }); _fReset.SelectedIndex = 0;
            Controls.Add(_fReset);
            _fMinVip.DropDownStyle = ComboBoxStyle.DropDownList; _fMinVip.BackColor = Field; _fMinVip.ForeColor = Ink;
            _fMinVip.Font = new Font("Segoe UI", 9.5F);
            _fMinVip.Items.Add("Everyone");
            // Item index v is VIP level v, so indexes 0 to 100 map straight onto MinVip 0 to 100,
            // with 0 shown as Everyone.
            for (int v = 1; v <= 100; v++) _fMinVip.Items.Add("VIP " + v + "+");
            _fMinVip.SelectedIndex = 0;
            Controls.Add(_fMinVip);
            _fEnabled.Text = "Enabled (visible to players)"; _fEnabled.ForeColor = Ink;
            _fEnabled.Font = new Font("Segoe UI", 9F); _fEnabled.AutoSize = true; _fEnabled.Checked = true;
            Controls.Add(_fEnabled);

            // награди
            MiniHdr(_hdrPkg, "PACKAGE");
            MiniHdr(_hdrRewards, "REWARDS IN THIS PACKAGE");
            MiniHdr(_hdrAdd, "ADD A REWARD");
            MiniCap(_lReset, "Reset period");
            MiniCap(_lMinVip, "VIP required (Price 0 = free claim)");
            MiniCap(_lKind, "Type");
            MiniCap(_lGroup, "Group");
            MiniCap(_lType, "Type (item nr)");
            MiniCap(_lLvl, "Level +");
            MiniCap(_lQty, "Qty");
            MiniCap(_lDur, "Bundle x (0=1)");
            // името му се сменя според избрания item
            _rgroup.TextChanged += delegate { ShopDurLabel(); };
            _rtype.TextChanged += delegate { ShopDurLabel(); };
            MiniCap(_lLbl, "Caption under icon");
            MiniCap(_lOpt, "Opt (0-7 → +4..+28)");
            MiniCap(_lExc, "Excellent options");
            MiniCap(_lAnc, "Anc");
            MiniCap(_lImg, "Item Image (in the slot; empty = built-in icon)");
            MiniCap(_lImg2, "Option Image (2nd; opens in a popup on click)");

            _rlist.BorderStyle = BorderStyle.FixedSingle; _rlist.BackColor = Field; _rlist.ForeColor = Ink;
            _rlist.Font = new Font("Segoe UI", 9F); _rlist.IntegralHeight = false;
            _rlist.SelectedIndexChanged += delegate { LoadRewardToFields(); };
            Controls.Add(_rlist);

            _rkind.DropDownStyle = ComboBoxStyle.DropDownList; _rkind.BackColor = Field; _rkind.ForeColor = Ink;
            _rkind.Font = new Font("Segoe UI", 9F);
            // The kind strings are stored as ShopReward.Kind unchanged; BuildRewardFromFields,
            // RefreshRewardList and FillExample compare against these exact lowercase values.
            _rkind.Items.AddRange(new object[] { "item", "wcoinc", "wcoinp", "goblin", "vip" });
            _rkind.SelectedIndex = 0;
            // Changing the kind refills all inputs with a sample for that kind, except while
            // _loadingRow is set.
            _rkind.SelectedIndexChanged += delegate { FillExample(); };
            Controls.Add(_rkind);
            StyleField(_rgroup); _rgroup.Text = ""; // сочи групата на добавяния елемент
            // Recomputes which options the item allows as the group changes; skipped during
            // LoadRewardToFields, which calls ApplyExcCaps itself once the fields are in place.
            _rgroup.TextChanged += delegate { if (!_loadingRow) ApplyExcCaps(); };
            StyleField(_rtype); _rtype.Text = "";
            StyleField(_rlevel); _rlevel.Text = "0";
            StyleField(_rqty); _rqty.Text = "1";
            StyleField(_rdur); _rdur.Text = "0";
            SpecialItems.Thousands(_rdur);
            StyleField(_rlabel); _rlabel.Text = ""; // caption под иконата; празно = автоматичен
            Controls.Add(_rgroup); Controls.Add(_rtype); Controls.Add(_rlevel);
            Controls.Add(_rqty); Controls.Add(_rdur); Controls.Add(_rlabel);
            _rskill.Text = "Skill"; _rskill.ForeColor = Ink; _rskill.Font = new Font("Segoe UI", 8.5F); _rskill.AutoSize = true;
            _rluck.Text = "Luck"; _rluck.ForeColor = Ink; _rluck.Font = new Font("Segoe UI", 8.5F); _rluck.AutoSize = true;
            _rbind.Text = "🔒 Bind"; _rbind.ForeColor = Gold; _rbind.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold); _rbind.AutoSize = true;
            Controls.Add(_rskill); Controls.Add(_rluck); Controls.Add(_rbind);
            StyleField(_ropt); _ropt.Text = "0";
            StyleField(_ranc); _ranc.Text = "0";
            Controls.Add(_ropt); Controls.Add(_ranc);
            // Six excellent checkboxes with no caption yet; ApplyExcCaps writes their text from
            // the weapon, defense or wing label sets.
            for (int i = 0; i < 6; i++)
            {
                _rexcC[i] = new CheckBox(); _rexcC[i].ForeColor = Ink; _rexcC[i].Font = new Font("Segoe UI", 8F); _rexcC[i].AutoSize = true;
                Controls.Add(_rexcC[i]);
            }
            // смяната на вида (екип/оръжие/крила) сваля невалидните excellent опции
            _rtype.TextChanged += delegate { if (!_loadingRow) ApplyExcCaps(); };
            _rancA.Text = "⚜ Alpha"; _rancA.ForeColor = Gold; _rancA.Font = new Font("Segoe UI", 8F, FontStyle.Bold); _rancA.AutoSize = true;
            _rancO.Text = "⚜ Omega"; _rancO.ForeColor = Gold; _rancO.Font = new Font("Segoe UI", 8F, FontStyle.Bold); _rancO.AutoSize = true;
            // Both boxes go through AncSetToggle, which keeps at most one of them checked and
            // writes the matching set number into _ranc.
            _rancA.CheckedChanged += delegate { AncSetToggle(true); };
            _rancO.CheckedChanged += delegate { AncSetToggle(false); };
            Controls.Add(_rancA); Controls.Add(_rancO);
            MiniCap(_rTipsLbl, "Real bonuses (built-in)");
            // Read-only box that ApplyExcCaps fills with the bonus tips from server capability
            // data.
            _rtips.Multiline = true; _rtips.ReadOnly = true; _rtips.WordWrap = false;
            _rtips.ScrollBars = ScrollBars.Vertical;
            _rtips.BorderStyle = BorderStyle.FixedSingle; _rtips.BackColor = Field; _rtips.ForeColor = Ink;
            _rtips.Font = new Font("Segoe UI", 8F); _rtips.TabStop = false; _rtips.Cursor = Cursors.Default;
            Controls.Add(_rTipsLbl); Controls.Add(_rtips);
            MiniCap(_rMakeLbl, "Paste /make options  (Level Skill Luck Opt Exc Set)");
            StyleField(_rmakeStr); _rmakeStr.Text = "";
            StyleBtn(_rmakeApply, Line, Gold, Gold); _rmakeApply.Text = "Apply"; _rmakeApply.Size = new Size(58, 24);
            // Parses a pasted option string into the reward inputs without adding or saving
            // anything.
            _rmakeApply.Click += delegate { ApplyMakeString(); };
            Controls.Add(_rMakeLbl); Controls.Add(_rmakeStr); Controls.Add(_rmakeApply);
            _rimg.DropDownStyle = ComboBoxStyle.DropDownList; _rimg.BackColor = Field; _rimg.ForeColor = Ink;
            _rimg.Font = new Font("Segoe UI", 8.5F);
            Controls.Add(_rimg);
            StyleBtn(_rref, Line, Gold, Gold); _rref.Text = "↻"; _rref.Size = new Size(30, 26);
            // Re-queries the image list from the server, keeping both current selections when
            // their names still exist.
            _rref.Click += delegate { LoadImages(); };
            Controls.Add(_rref);
            StyleBtn(_rup, Line, Gold, Gold); _rup.Text = "Upload"; _rup.Size = new Size(70, 26);
            _rup.Click += delegate { UploadImage(); };
            Controls.Add(_rup);
            _rimg2.DropDownStyle = ComboBoxStyle.DropDownList; _rimg2.BackColor = Field; _rimg2.ForeColor = Ink;
            _rimg2.Font = new Font("Segoe UI", 8.5F);
            Controls.Add(_rimg2);
            StyleBtn(_rup2, Line, Gold, Gold); _rup2.Text = "Upload"; _rup2.Size = new Size(70, 26);
            _rup2.Click += delegate { UploadImage2(); };
            Controls.Add(_rup2);
            StyleBtn(_radd, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _radd.Text = "Add reward";
            _radd.Click += delegate { AddReward(); };
            Controls.Add(_radd);
            StyleBtn(_rupd, Line, Gold, Gold); _rupd.Text = "Update"; _rupd.Size = new Size(80, 30);
            _rupd.Click += delegate { UpdateReward(); };
            Controls.Add(_rupd);
            StyleBtn(_rdel, Line, Accent, Ink); _rdel.Text = "Remove";
            _rdel.Click += delegate { RemoveReward(); };
            Controls.Add(_rdel);

            StyleBtn(_save, Gold, GoldHot, Color.FromArgb(32, 24, 0));
            _save.Text = "SAVE PACKAGE"; _save.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            _save.Click += delegate { SavePackage(); };
            Controls.Add(_save);
            _status.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold); _status.ForeColor = InkSoft; _status.AutoSize = true;
            Controls.Add(_status);
            _info.ForeColor = InkSoft; _info.Font = new Font("Segoe UI", 7.5F); _info.AutoSize = false;
            // Not auto-sized; DoLayout gives it a fixed 56-pixel band across the panel width.
            _info.Text = "Админ акаунти: htdocs\\api\\launcher\\_shop.php  (SHOP_ADMIN — за още админ добави в кавичките, разделено със запетая: 'admin1,admin2')\n" +
                "Снимки (пакети): htdocs\\api\\launcher\\packimg\\  (избери от списъка „img\" или качи нова с бутона до него)\n" +
                "Данни: SQL AlnoVio_ShopPackage (пакети) и AlnoVio_ShopReward (награди) · покупки: AlnoVio_ShopPurchaseLog.  Достъп: само от лаунчъра/APK, не от браузър.";
            Controls.Add(_info);
            _info.BringToFront(); // не го закрива горната лента

            // Layout is recomputed from scratch on each resize; the only state DoLayout keeps is
            // the numeric captions it creates once.
            Resize += delegate { DoLayout(); };
            DoLayout();
        }

        #region API
        /// <summary>
        /// Stores the API client only; nothing is fetched until Load is called.
        /// </summary>
        public void Bind(LauncherApi api) { _api = api; }

        /// <summary>
        /// Requests the image list and the package list side by side; the status shows Loading
        /// until the package reply arrives and is then cleared or replaced with the failure
        /// message.
        /// </summary>
        public void Load()
        {
            if (_api == null) return;
            SetStatus("Loading...", InkSoft);
            LoadImages();
            _api.ShopAdminListAsync().ContinueWith(t =>
            {
                try
                {
                    // BeginInvoke moves the update onto the UI thread; it throws if the panel's
                    // handle is gone, and the empty catch absorbs that, so a reply arriving after
                    // the panel is closed is dropped.
                    BeginInvoke(new Action(delegate
                    {
                        if (t.IsFaulted || t.IsCanceled) { SetStatus("Load failed: " + FaultMsg(t), Accent); return; }
                        ApplyList(SafeResult(t));
                        SetStatus("", InkSoft);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Returns an empty list instead of throwing when the task faulted, was canceled or
        /// produced null; reading Result on a canceled task throws, and the catch turns that into
        /// an empty list too.
        /// </summary>
        static List<ShopPackage> SafeResult(Task<List<ShopPackage>> t)
        {
            try { return t.IsFaulted || t.Result == null ? new List<ShopPackage>() : t.Result; }
            catch { return new List<ShopPackage>(); }
        }

        /// <summary>
        /// Replaces the package list and reselects the package whose Id matches _cur, so the editor
        /// stays on the same package after a save or refresh. Example: while editing Id 7 at row 3,
        /// a reply that puts Id 7 at row 1 selects row 1 and OnSelect reloads its fresh copy. With
        /// no match the first row is selected, and an empty list starts a blank new package.
        /// </summary>
        void ApplyList(List<ShopPackage> list)
        {
            _packages = list ?? new List<ShopPackage>();
            int keepId = _cur != null ? _cur.Id : 0;
            _list.BeginUpdate(); _list.Items.Clear();
            // Row text is the title and price, with disabled packages prefixed by (off).
            foreach (var p in _packages) _list.Items.Add((p.Enabled ? "" : "(off) ") + p.Title + "  -  " + p.Price + " USD");
            _list.EndUpdate();
            int sel = -1;
            for (int i = 0; i < _packages.Count; i++) if (_packages[i].Id == keepId) { sel = i; break; }
            if (sel < 0 && _packages.Count > 0) sel = 0;
            // After Items.Clear the selection is -1, so setting the index always raises
            // SelectedIndexChanged, and OnSelect replaces _cur with a copy of the server version,
            // dropping unsaved edits.
            if (sel >= 0) { _list.SelectedIndex = sel; }
            else NewPackage();
        }

        // Надписът на Bundle полето според избрания item; при Zen Bag — предупреждение.
        void ShopDurLabel()
        {
            // A failed parse leaves 0, so an empty or non-numeric group or type is treated as 0.
            int sg, st;
            int.TryParse(_rgroup.Text.Trim(), out sg);
            int.TryParse(_rtype.Text.Trim(), out st);
            // The item code is group*512+type, e.g. group 14 type 13 gives 7181; a non-null role
            // replaces the default Bundle caption.
            string role = SpecialItems.DurLabel(sg * 512 + st);
            _lDur.Text = role != null ? role : "Bundle x (0=1)";
            // при специалните предмети level полето е затворено
            _rlevel.Enabled = role == null;
            int zbItem = sg * 512 + st;
            // The warning only writes the status line; it does not change or block the amount
            // typed in the box.
            if (SpecialItems.IsZenBag(zbItem))
                SetStatus("WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.", Color.Orange);
        }

        /// <summary>
        /// Ignores the -1 raised when NewPackage clears the selection, so starting a new package
        /// does not reload the previous one.
        /// </summary>
        void OnSelect()
        {
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _packages.Count) return;
            // The copy is what gets edited, so unsaved changes never reach _packages and are lost
            // when another row is selected.
            _cur = Clone(_packages[i]);
            FillFields();
        }

        /// <summary>
        /// Copies the listed package fields and each reward into new objects, so changes to the
        /// copy and its reward list leave the original untouched. A property not named here keeps
        /// its default value in the copy.
        /// </summary>
        static ShopPackage Clone(ShopPackage p)
        {
            var c = new ShopPackage
            {
                Id = p.Id, Title = p.Title, Subtitle = p.Subtitle, Highlight = p.Highlight, Price = p.Price,
                DailyLimit = p.DailyLimit, BoughtToday = p.BoughtToday, Enabled = p.Enabled,
                Sort = p.Sort, Period = p.Period, MinVip = p.MinVip
            };
            foreach (var r in p.Rewards)
                c.Rewards.Add(new ShopReward { Kind = r.Kind, Code = r.Code, Level = r.Level, Qty = r.Qty, Icon = r.Icon, Label = r.Label, Img = r.Img, Img2 = r.Img2,
                    ItemDur = r.ItemDur, Skill = r.Skill, Luck = r.Luck, Opt = r.Opt, Exc = r.Exc, Anc = r.Anc, Bind = r.Bind });
            return c;
        }

        void NewPackage()
        {
            // Id 0 marks the package as unsaved: SavePackage then looks up the Id the server
            // assigned, and DeletePackage refuses it.
            _cur = new ShopPackage { Id = 0, Title = "New package", Price = 5, DailyLimit = 1, Enabled = true };
            // Clearing the selection raises SelectedIndexChanged with -1, which OnSelect ignores,
            // so the new package stays in _cur.
            _list.ClearSelected();
            FillFields();
        }

        /// <summary>
        /// Copies _cur into the package inputs and rebuilds the reward list; the reward input boxes
        /// keep whatever they held.
        /// </summary>
        void FillFields()
        {
            _fTitle.Text = _cur.Title; _fSubtitle.Text = _cur.Subtitle; _fHighlight.Text = _cur.Highlight;
            // Stored values are clamped to the control ranges, e.g. a Price of 1500 shows as 999,
            // and a later save writes back the clamped value.
            _fPrice.Value = Clamp(_cur.Price, 0, 999); _fLimit.Value = Clamp(_cur.DailyLimit, 0, 999);
            _fSort.Value = Clamp(_cur.Sort, 0, 9999); _fReset.SelectedIndex = PeriodIndex(_cur.Period);
            // A MinVip outside 0-100 shows as Everyone and would be saved as 0.
            _fMinVip.SelectedIndex = (_cur.MinVip >= 0 && _cur.MinVip <= 100) ? _cur.MinVip : 0;
            _fEnabled.Checked = _cur.Enabled;
            RefreshRewardList();
        }

        /// <summary>
        /// Returns decimal because NumericUpDown.Value is decimal, so the result can be assigned
        /// directly.
        /// </summary>
        static decimal Clamp(int v, int lo, int hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }

        /// <summary>
        /// Builds one display line per reward in _cur.Rewards in order, so row i of _rlist always
        /// stands for reward i.
        /// </summary>
        void RefreshRewardList()
        {
            _rlist.BeginUpdate(); _rlist.Items.Clear();
            foreach (var r in _cur.Rewards)
            {
                string txt;
                if (r.Kind == "item")
                {
                    // The code is split back into group and type, e.g. 7181 shows as 14,13; the
                    // level is shown only when above 0.
                    txt = "item " + (r.Code / 512) + "," + (r.Code % 512) + (r.Level > 0 ? " +" + r.Level : "") + " x" + r.Qty;
                    var tags = new List<string>();
                    if (r.Skill == 1) tags.Add("Skill");
                    if (r.Luck == 1) tags.Add("Luck");
                    // Opt is shown as the bonus it stands for, four per step: Opt 7 shows as
                    // +28opt.
                    if (r.Opt > 0) tags.Add("+" + (r.Opt * 4) + "opt");
                    if (r.Exc > 0) tags.Add("Exc" + r.Exc);
                    if (r.Anc > 0) tags.Add("Anc" + r.Anc);
                    if (r.Bind == 1) tags.Add("🔒Bound");
                    // специални предмети: описание по ролята им, иначе bundle
                    string sRole = SpecialItems.Describe(r.Code, r.Level, r.ItemDur);
                    if (sRole != null) tags.Add(sRole);
                    else if (r.ItemDur > 1) tags.Add("Bundle x" + r.ItemDur);
                    if (tags.Count > 0) txt += " [" + string.Join(",", tags.ToArray()) + "]";
                }
                else if (r.Kind == "vip")
                {
                    string[] names = { "?", "Bronze", "Silver", "Gold" };
                    // Levels 1 to 3 map to tier names, e.g. Level 2 with Qty 30 shows VIP Silver ·
                    // 30 days; any other level shows as tier plus the raw number.
                    string tier = (r.Level >= 1 && r.Level <= 3) ? names[r.Level] : "tier " + r.Level;
                    txt = "VIP " + tier + " · " + r.Qty + " days";
                }
                else txt = r.Kind + " " + r.Qty;
                if (!string.IsNullOrEmpty(r.Label)) txt += "  (" + r.Label + ")";
                if (!string.IsNullOrEmpty(r.Img)) txt += "  🖼" + r.Img;
                if (!string.IsNullOrEmpty(r.Img2)) txt += "  🖼2:" + r.Img2;
                _rlist.Items.Add(txt);
            }
            _rlist.EndUpdate();
        }

        // събира награда от полетата; връща null ако е невалидна
        ShopReward BuildRewardFromFields()
        {
            // Reads the kind and raw numbers first: group, type and level become 0 on bad input,
            // and qty becomes 1. Item values are mostly clamped rather than rejected; only a group
            // or type out of range, or a failed VIP or coin check, returns null with a red status.
            string kind = _rkind.SelectedItem != null ? _rkind.SelectedItem.ToString() : "item";
            int g; int.TryParse(_rgroup.Text.Trim(), out g);
            int t; int.TryParse(_rtype.Text.Trim(), out t);
            int level; int.TryParse(_rlevel.Text.Trim(), out level);
            int qty; if (!int.TryParse(_rqty.Text.Trim(), out qty)) qty = 1;
            var r = new ShopReward { Kind = kind, Label = _rlabel.Text.Trim() };
            // Index 0 is the placeholder entry LoadImages puts first, so choosing it stores an
            // empty name and the built-in icon is used.
            r.Img = (_rimg.SelectedItem != null && _rimg.SelectedIndex > 0) ? _rimg.SelectedItem.ToString() : "";
            r.Img2 = (_rimg2.SelectedItem != null && _rimg2.SelectedIndex > 0) ? _rimg2.SelectedItem.ToString() : "";
            if (kind == "item")
            {
                // Group 0-127 and type 0-511 give each pair its own code under group*512+type; the
                // largest is 127*512+511 = 65535.
                if (g < 0 || g > 127) { SetStatus("Group must be 0-127", Accent); return null; }
                if (t < 0 || t > 511) { SetStatus("Type must be 0-511", Accent); return null; }
                int code = g * 512 + t;
                r.Code = code;
                r.Level = Math.Max(0, Math.Min(15, level));
                r.Qty = Math.Max(1, Math.Min(99, qty));
                // Spaces, commas, dots and apostrophes are removed before parsing, so 1,000,000 or
                // 1 000 000 reads as 1000000; ordinary items then clamp the value to 0-255.
                int durV; int.TryParse(System.Text.RegularExpressions.Regex.Replace(_rdur.Text ?? "", @"[\s,.']", ""), out durV);
                r.ItemDur = Math.Max(0, Math.Min(255, durV));
                if (SpecialItems.IsSpecial(code)) // специалните предмети кодират стойността в level + dur
                {
                    int rl = r.Level, rd = r.ItemDur;
                    // FromDurBox gets the unclamped durV, so amounts above 255 typed for special
                    // items reach it intact, and it may rewrite both level and dur.
                    SpecialItems.FromDurBox(code, durV, ref rl, ref rd);
                    r.Level = rl; r.ItemDur = rd;
                }
                r.Icon = "gem";
                int opt; int.TryParse(_ropt.Text.Trim(), out opt);
                int anc; int.TryParse(_ranc.Text.Trim(), out anc);
                r.Skill = _rskill.Checked ? 1 : 0;
                r.Luck = _rluck.Checked ? 1 : 0;
                r.Bind = _rbind.Checked ? 1 : 0;
                r.Opt = Math.Max(0, Math.Min(7, opt));
                r.Exc = 0;
                // Each checked box sets its bit, e.g. boxes 0, 2 and 5 give 1+4+32 = 37; boxes
                // ApplyExcCaps disabled were also unchecked and add nothing.
                for (int i = 0; i < 6; i++) if (_rexcC[i].Checked) r.Exc |= (1 << i);
                // Anc is clamped to 0-31; the Alpha and Omega boxes put 5 or 6 here through
                // AncSetToggle.
                r.Anc = Math.Max(0, Math.Min(31, anc));
            }
            else if (kind == "vip")
            {
                // For VIP, the Level box carries the tier and Qty carries the days; out-of-range
                // values are rejected rather than clamped.
                if (level < 1 || level > 3) { SetStatus("VIP tier must be 1-3 (Level field)", Accent); return null; }
                if (qty < 1 || qty > 3650) { SetStatus("VIP days must be 1-3650 (Qty field)", Accent); return null; }
                // Code -1 marks a non-item reward; LoadRewardToFields blanks group and type when
                // it loads one.
                r.Code = -1; r.Level = level; r.Qty = qty;
                r.Icon = "star";
            }
            else
            {
                // Qty 1 also results from an unreadable amount, because the parse above falls back
                // to 1.
                if (qty < 1) { SetStatus("Coin amount must be >= 1", Accent); return null; }
                r.Code = -1; r.Level = 0; r.Qty = qty;
                // Icon per coin kind: wcoinc uses wcoin, wcoinp uses wcoinp, and any other coin
                // kind such as goblin uses coin.
                r.Icon = kind == "wcoinc" ? "wcoin" : (kind == "wcoinp" ? "wcoinp" : "coin");
            }
            return r;
        }

        /// <summary>
        /// Appends the reward built from the inputs to _cur, up to 12 rewards, and selects the new
        /// row; nothing reaches the server until SAVE PACKAGE.
        /// </summary>
        void AddReward()
        {
            if (_cur.Rewards.Count >= 12) { SetStatus("At most 12 rewards", Accent); return; }
            ShopReward r = BuildRewardFromFields();
            if (r == null) return;
            _cur.Rewards.Add(r);
            RefreshRewardList();
            // Selecting the new row runs LoadRewardToFields, which reloads the inputs from the
            // stored, clamped reward, so a Qty of 150 is shown back as 99.
            _rlist.SelectedIndex = _cur.Rewards.Count - 1;
            SetStatus("Reward added. Don't forget SAVE PACKAGE.", Gold);
        }

        /// <summary>
        /// Replaces the selected reward in place, keeping its position, then reselects it so the
        /// inputs show the stored values.
        /// </summary>
        void UpdateReward()
        {
            int i = _rlist.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) { SetStatus("Pick a reward from the list first", Accent); return; }
            ShopReward r = BuildRewardFromFields();
            if (r == null) return;
            _cur.Rewards[i] = r;
            RefreshRewardList();
            _rlist.SelectedIndex = i;
            SetStatus("Reward updated. Don't forget SAVE PACKAGE.", Gold);
        }

        /// <summary>
        /// Removes the selected reward from the copy only; after the list is rebuilt no row is
        /// selected and no status text is set.
        /// </summary>
        void RemoveReward()
        {
            int i = _rlist.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) return;
            _cur.Rewards.RemoveAt(i);
            RefreshRewardList();
        }

        /// <summary>
        /// Copies reward i into the inputs, the reverse of BuildRewardFromFields.
        /// </summary>
        void LoadRewardToFields()
        {
            int i = _rlist.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) return;
            var r = _cur.Rewards[i];
            // Set before any input changes, so the kind handler skips FillExample and the group
            // and type handlers skip ApplyExcCaps.
            _loadingRow = true;
            _rkind.SelectedItem = r.Kind;
            // Falls back to the first kind when the stored kind does not select one of the listed
            // entries.
            if (_rkind.SelectedIndex < 0) _rkind.SelectedIndex = 0;
            if (r.Kind == "item" && r.Code >= 0) { _rgroup.Text = (r.Code / 512).ToString(); _rtype.Text = (r.Code % 512).ToString(); }
            else { _rgroup.Text = ""; _rtype.Text = ""; }
            _rlevel.Text = r.Level.ToString();
            _rqty.Text = r.Qty.ToString();
            // DurBoxValue turns the stored level and dur into the number shown in the Bundle box,
            // where BuildRewardFromFields uses FromDurBox in the other direction.
            _rdur.Text = SpecialItems.DurBoxValue(r.Code, r.Level, r.ItemDur).ToString();
            ShopDurLabel();
            _rskill.Checked = r.Skill == 1; _rluck.Checked = r.Luck == 1; _rbind.Checked = r.Bind == 1;
            _ropt.Text = r.Opt.ToString(); _ranc.Text = r.Anc.ToString();
            for (int j = 0; j < 6; j++) _rexcC[j].Checked = (r.Exc & (1 << j)) != 0;
            _rlabel.Text = r.Label;
            if (!string.IsNullOrEmpty(r.Img))
            {
                // A stored image name missing from the picker is added first, so it can be
                // selected and a later save keeps it.
                if (!_rimg.Items.Contains(r.Img)) _rimg.Items.Add(r.Img);
                _rimg.SelectedItem = r.Img;
            }
            else _rimg.SelectedIndex = 0;
            if (!string.IsNullOrEmpty(r.Img2))
            {
                if (!_rimg2.Items.Contains(r.Img2)) _rimg2.Items.Add(r.Img2);
                _rimg2.SelectedItem = r.Img2;
            }
            else _rimg2.SelectedIndex = 0;
            // Runs once with every field in place; it may uncheck options the item cannot have and
            // syncs the Alpha and Omega boxes with _ranc.
            ApplyExcCaps();
            _loadingRow = false;
        }

        /// <summary>
        /// Prefills the inputs with a sample for the kind just chosen; skipped while a stored
        /// reward is loading.
        /// </summary>
        void FillExample()
        {
            if (_loadingRow) return;
            string kind = _rkind.SelectedItem != null ? _rkind.SelectedItem.ToString() : "item";
            if (kind == "item")
            {
                _rgroup.Text = "0"; _rtype.Text = "0"; _rlevel.Text = "15"; _rqty.Text = "1"; _rdur.Text = "0"; // пример: меч +15
                _rskill.Checked = true; _rluck.Checked = true; _ropt.Text = "7"; _ranc.Text = "0";
                for (int i = 0; i < 6; i++) _rexcC[i].Checked = true;
                _rlabel.Text = "Kris Full +15";
                ApplyExcCaps();
            }
            else if (kind == "vip")
            {
                _rgroup.Text = ""; _rtype.Text = "";
                _rlevel.Text = "3"; _rqty.Text = "30";      // пример: Gold 30 дни
                _rskill.Checked = false; _rluck.Checked = false; _rbind.Checked = false;
                _ropt.Text = "0"; _ranc.Text = "0";
                for (int i = 0; i < 6; i++) _rexcC[i].Checked = false;
                _rlabel.Text = "VIP Gold 30d";
                ApplyExcCaps();
                _rimg.SelectedIndex = 0; _rimg2.SelectedIndex = 0;
                SetStatus("VIP: Level = tier (1-3), Qty = days. Edit then Add reward.", Gold);
                // Returns early after resetting the image pickers and writing its own hint, so the
                // generic hint at the end is not shown for VIP.
                return;
            }
            else
            {
                _rgroup.Text = ""; _rtype.Text = "";
                _rlevel.Text = "0";
                _rqty.Text = "500";
                _rdur.Text = "0";
                _rskill.Checked = false; _rluck.Checked = false; _rbind.Checked = false;
                _ropt.Text = "0"; _ranc.Text = "0";
                for (int i = 0; i < 6; i++) _rexcC[i].Checked = false;
                _rlabel.Text = kind == "wcoinc" ? "WCoinC" : (kind == "wcoinp" ? "WCoinP" : "Goblin Points");
                ApplyExcCaps();
            }
            _rimg.SelectedIndex = 0; _rimg2.SelectedIndex = 0;
            SetStatus("Example filled - edit it, then Add reward.", InkSoft);
        }

        // По вида (mu/languages/kor/Item.txt): оръжията 0-5, екипите 6-11,
        // крилете 12 (със свои excellent опции). Неприложимите неща се затварят.
        void ApplyExcCaps()
        {
            // For non-item kinds every capability below ends up false, so all excellent, option,
            // skill, luck and ancient inputs are disabled and cleared.
            bool isItem = string.Equals(_rkind.SelectedItem != null ? _rkind.SelectedItem.ToString() : "", "item",
                StringComparison.OrdinalIgnoreCase);
            int grp, tp; int.TryParse((_rgroup.Text ?? "").Trim(), out grp); int.TryParse((_rtype.Text ?? "").Trim(), out tp);
            ItemCaps caps = null;
            // Server capability data takes priority and is looked up by code, e.g. group 7 type 21
            // looks up 3605.
            if (isItem && _api != null && grp >= 0 && tp >= 0)
                _api.ShopCaps.TryGetValue(grp * 512 + tp, out caps); // реални данни от сървъра; иначе резервите по-долу
            // Without server data, groups 0-13 count as items that allow every option, and higher
            // groups allow none.
            bool known = isItem && grp >= 0 && grp <= 13;
            int section = caps != null ? caps.Section : grp;
            bool canSkill = caps != null ? caps.CanSkill : known;
            bool canLuck = caps != null ? caps.CanLuck : known;
            bool canOption = caps != null ? caps.CanOption : known;
            bool canExc = caps != null ? caps.CanExc : known;
            // Sections 0-5 get weapon labels, 12 wing labels and all others defense labels; e.g.
            // group 12 with no server data gives section 12 and the wing set.
            string[] labels = !isItem ? DefenseExc : section <= 5 ? WeaponExc : section == 12 ? WingExc : DefenseExc;
            int code = isItem ? grp * 512 + tp : -1;
            if (isItem) labels = ItemOptionCaps.ExcLabels(code, labels); // раса/клас — по ItemOptionCaps
            for (int i = 0; i < 6; i++)
            {
                _rexcC[i].Text = labels[i];
                // A bit is enabled only when the item allows excellent options and ItemOptionCaps
                // permits that bit; a disabled box is also unchecked, so a disallowed bit is not
                // left in the mask.
                _rexcC[i].Enabled = canExc && (!isItem || ItemOptionCaps.ExcBitAllowed(code, i));
                if (!_rexcC[i].Enabled) _rexcC[i].Checked = false;
            }
            _ranc.Enabled = canExc; if (!canExc) _ranc.Text = "0";
            _ropt.Enabled = canOption; if (!canOption) _ropt.Text = "0";
            _rskill.Enabled = canSkill; if (!canSkill) _rskill.Checked = false;
            _rluck.Enabled = canLuck; if (!canLuck) _rluck.Checked = false;
            // The Bundle box is usable only for items.
            _rdur.Enabled = isItem;
            // Alpha/Omega — само когато предметът има excellent опции
            _rancA.Enabled = canExc; _rancO.Enabled = canExc;
            // The guard stops the unchecking from reaching AncSetToggle, which would otherwise
            // rewrite _ranc.
            if (!canExc) { _rancGuard = true; _rancA.Checked = false; _rancO.Checked = false; _rancGuard = false; }
            else SyncAncSet();
            // Tips come only from server data; without them items show a placeholder and other
            // kinds an empty box.
            if (caps != null && caps.Tips != null && caps.Tips.Count > 0)
                _rtips.Text = string.Join("\r\n", caps.Tips.ToArray()); // истинските бонуси от сървъра
            else _rtips.Text = isItem ? "(no built-in bonuses)" : "";
        }

        // Alpha и Omega не могат заедно — включването сваля другия
        void AncSetToggle(bool alpha)
        {
            // Unchecking the other box below raises its CheckedChanged, which calls back here and
            // returns at once because of the guard.
            if (_rancGuard) return;
            _rancGuard = true;
            if (alpha) { if (_rancA.Checked) _rancO.Checked = false; }
            else { if (_rancO.Checked) _rancA.Checked = false; }
            // Example: checking Alpha writes 5, then checking Omega unchecks Alpha and writes 6,
            // and unchecking both writes 0; nothing is written while _ranc is disabled.
            if (_ranc.Enabled) _ranc.Text = _rancA.Checked ? "5" : (_rancO.Checked ? "6" : "0");
            _rancGuard = false;
        }

        /// <summary>
        /// Mirrors _ranc into the two boxes: 5 checks Alpha, 6 checks Omega, and any other value
        /// checks neither; guarded so the boxes do not write back into _ranc.
        /// </summary>
        void SyncAncSet()
        {
            _rancGuard = true;
            int v; int.TryParse((_ranc.Text ?? "").Trim(), out v);
            _rancA.Checked = v == 5; _rancO.Checked = v == 6;
            _rancGuard = false;
        }

        // разбира низ от /make (левел/скил/лък/опит/exc/сет, разделени с интервал)
        // и попълва полетата. Нищо не се записва — кликни Add/Update.
        void ApplyMakeString()
        {
            // Collects every signed integer in the pasted text, in order, ignoring any other
            // characters.
            var nums = new List<int>();
            foreach (Match m in Regex.Matches(_rmakeStr.Text ?? "", @"-?\d+"))
            {
                int v; if (int.TryParse(m.Value, out v)) nums.Add(v);
            }
            // ако отпред има група и номер (2-рото или 3-тото число е > 1), те се пропускат
            int off = (nums.Count >= 3 && (nums[1] > 1 || nums[2] > 1)) ? 2 : 0;
            // Example: 0 0 15 1 1 7 63 0 has 15 as its third number, so the first two are skipped
            // and the rest read as level 15, skill, luck, opt 7, exc 63, set 0; 15 1 1 7 63 keeps
            // offset 0. f gives 0 for a missing position, so the set value is optional.
            Func<int, int> f = delegate(int i) { return off + i < nums.Count ? nums[off + i] : 0; };
            // Fewer than five values after the offset is rejected before any field changes.
            if (nums.Count - off < 5) { _status.Text = "Need at least: Level Skill Luck Opt Exc"; _status.ForeColor = Accent; return; }
            // Only enabled inputs are written, so options the item cannot have stay cleared; each
            // value is clamped to its input's range.
            if (_rlevel.Enabled) _rlevel.Text = Math.Max(0, Math.Min(15, f(0))).ToString();
            if (_rskill.Enabled) _rskill.Checked = f(1) != 0;
            if (_rluck.Enabled) _rluck.Checked = f(2) != 0;
            if (_ropt.Enabled) _ropt.Text = Math.Max(0, Math.Min(7, f(3))).ToString();
            int exc = f(4);
            // Exc is read as the same bitmask the boxes form, e.g. 63 checks all six allowed
            // boxes.
            for (int i = 0; i < 6; i++) if (_rexcC[i].Enabled) _rexcC[i].Checked = (exc & (1 << i)) != 0;
            // After writing _ranc the Alpha and Omega boxes are resynced, e.g. 5 checks Alpha.
            if (_ranc.Enabled) { _ranc.Text = Math.Max(0, Math.Min(31, f(5))).ToString(); SyncAncSet(); }
            _status.Text = "Options filled from /make - check, then Add/Update."; _status.ForeColor = Gold;
        }

        /// <summary>
        /// Fetches the server's image names and rebuilds both pickers with their placeholder first;
        /// each previous selection is kept by name, or falls back to the placeholder when it no
        /// longer exists.
        /// </summary>
        void LoadImages()
        {
            if (_api == null) return;
            _api.ShopListImagesAsync().ContinueWith(t =>
            {
                List<string> imgs;
                // A faulted or canceled request gives an empty list, leaving only the
                // placeholders.
                try { imgs = t.IsFaulted || t.Result == null ? new List<string>() : t.Result; } catch { imgs = new List<string>(); }
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        string keepP = _rimg.SelectedItem != null ? _rimg.SelectedItem.ToString() : "";
                        _rimg.BeginUpdate(); _rimg.Items.Clear();
                        _rimg.Items.Add("(built-in icon)"); // празно = вградената икона
                        foreach (string im in imgs) _rimg.Items.Add(im);
                        _rimg.EndUpdate();
                        // IndexOf returns -1 for a vanished name, and the next line turns that
                        // into the placeholder.
                        int si = keepP != "" ? _rimg.Items.IndexOf(keepP) : 0;
                        _rimg.SelectedIndex = si >= 0 ? si : 0;
                        // втора снимка — по подразбиране "(none)"
                        string keep2 = _rimg2.SelectedItem != null ? _rimg2.SelectedItem.ToString() : "";
                        _rimg2.BeginUpdate(); _rimg2.Items.Clear();
                        _rimg2.Items.Add("(none)");
                        foreach (string im in imgs) _rimg2.Items.Add(im);
                        _rimg2.EndUpdate();
                        int s2 = keep2 != "" ? _rimg2.Items.IndexOf(keep2) : 0;
                        _rimg2.SelectedIndex = s2 >= 0 ? s2 : 0;
                    }));
                }
                catch { }
            });
        }

        // втора (Option) снимка — качва се като първата, избира се в долния списък
        void UploadImage2()
        {
            // Same flow as UploadImage, but it locks the second Upload button and puts the
            // resulting name into the second picker.
            if (_api == null) return;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string path = dlg.FileName;
                // The button stays disabled until the reply arrives, so this button starts only
                // one upload at a time.
                SetStatus("Uploading...", InkSoft); _rup2.Enabled = false;
                _api.ShopUploadImageAsync(path).ContinueWith(t =>
                {
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            _rup2.Enabled = true;
                            if (t.IsFaulted) { SetStatus("Upload failed: " + FaultMsg(t), Accent); return; }
                            // The server-returned name is what gets selected; an empty or missing
                            // name counts as a failure.
                            string name = null; try { name = t.Result; } catch { }
                            if (string.IsNullOrEmpty(name)) { SetStatus("Upload failed", Accent); return; }
                            if (!_rimg2.Items.Contains(name)) _rimg2.Items.Add(name);
                            _rimg2.SelectedItem = name;
                            SetStatus("Uploaded (Option Image): " + name, Gold);
                        }));
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Lets the user pick a local image, uploads it, and adds and selects the name the server
        /// returns in the first picker, without refetching the whole list.
        /// </summary>
        void UploadImage()
        {
            if (_api == null) return;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string path = dlg.FileName;
                SetStatus("Uploading...", InkSoft); _rup.Enabled = false;
                _api.ShopUploadImageAsync(path).ContinueWith(t =>
                {
                    try
                    {
                        BeginInvoke(new Action(delegate
                        {
                            _rup.Enabled = true;
                            if (t.IsFaulted) { SetStatus("Upload failed: " + FaultMsg(t), Accent); return; }
                            string name = null; try { name = t.Result; } catch { }
                            if (string.IsNullOrEmpty(name)) { SetStatus("Upload failed", Accent); return; }
                            if (!_rimg.Items.Contains(name)) _rimg.Items.Add(name);
                            _rimg.SelectedItem = name;
                            SetStatus("Uploaded: " + name, Gold);
                        }));
                    }
                    catch { }
                });
            }
        }

        /// <summary>
        /// Copies the package inputs into _cur, requires a title, sends _cur, and rebuilds the list
        /// from the package list in the reply.
        /// </summary>
        void SavePackage()
        {
            if (_api == null) return;
            _cur.Title = _fTitle.Text.Trim(); _cur.Subtitle = _fSubtitle.Text.Trim(); _cur.Highlight = _fHighlight.Text.Trim();
            _cur.Price = (int)_fPrice.Value; _cur.DailyLimit = (int)_fLimit.Value; _cur.Sort = (int)_fSort.Value;
            _cur.Period = PeriodValue(_fReset.SelectedIndex);
            // A SelectedIndex of -1 is clamped to 0, meaning open to everyone.
            _cur.MinVip = Math.Max(0, Math.Min(100, _fMinVip.SelectedIndex));
            _cur.Enabled = _fEnabled.Checked;
            // The check runs after the copy, so a rejected save still leaves the trimmed values in
            // _cur.
            if (_cur.Title == "") { SetStatus("Title is required", Accent); return; }
            // The save button stays disabled until the reply arrives.
            SetStatus("Saving...", InkSoft); _save.Enabled = false;
            _api.ShopAdminSaveAsync(_cur).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        _save.Enabled = true;
                        if (t.IsFaulted) { SetStatus("Save failed: " + FaultMsg(t), Accent); return; }
                        var list = SafeResult(t);
                        if (_cur.Id == 0) // намери какъв Id е получил новият пакет
                            for (int i = list.Count - 1; i >= 0; i--)
                                if (list[i].Title == _cur.Title) { _cur.Id = list[i].Id; break; }
                        // ApplyList reselects by _cur.Id, so a new package found above stays
                        // selected; if several share its title the last one in the list wins, and
                        // with no match the first row is selected.
                        ApplyList(list);
                        SetStatus("Saved.", Gold);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Deletes the row selected in the list, or the edited copy when no row is selected, after
        /// a Yes/No confirmation; a package with Id 0 or below has never been saved and is refused.
        /// </summary>
        void DeletePackage()
        {
            if (_api == null) return;
            int i = _list.SelectedIndex;
            var target = (i >= 0 && i < _packages.Count) ? _packages[i] : _cur;
            if (target == null || target.Id <= 0)
            {
                SetStatus("Pick a package from the left list first, then Delete.", Accent);
                return;
            }
            if (MessageBox.Show("Delete package \"" + target.Title + "\"?", "AlnoVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            SetStatus("Deleting...", InkSoft);
            int delId = target.Id;
            _api.ShopAdminDeleteAsync(delId).ContinueWith(t =>
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (t.IsFaulted) { SetStatus("Delete failed: " + FaultMsg(t), Accent); return; }
                        // _cur is reset so ApplyList does not look for the deleted Id and selects
                        // the first remaining package, or starts a new one when none remain.
                        _cur = new ShopPackage();
                        ApplyList(SafeResult(t));
                        SetStatus("Deleted.", InkSoft);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// GetBaseException unwraps the AggregateException that wraps task failures, so the
        /// innermost message is shown; "error" is used when there is none.
        /// </summary>
        static string FaultMsg(Task t) { try { var e = t.Exception != null ? t.Exception.GetBaseException() : null; return e != null ? e.Message : "error"; } catch { return "error"; } }

        void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }
        #endregion

        #region UI helpers
        /// <summary>
        /// Creates a bold caption for a package text box and stores it in the box's Tag, where
        /// PlaceField finds it to place caption and box together; max sets MaxLength, e.g. 40
        /// characters for the ribbon.
        /// </summary>
        void AddField(string caption, TextBox tb, int max)
        {
            Label l = new Label { Text = caption, ForeColor = InkSoft, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), AutoSize = true };
            _fieldLabels.Add(l);
            Controls.Add(l); StyleField(tb); tb.MaxLength = max; tb.Tag = l; Controls.Add(tb);
        }

        void StyleField(TextBox tb)
        {
            tb.BackColor = Field; tb.ForeColor = Ink; tb.BorderStyle = BorderStyle.FixedSingle; tb.Font = new Font("Segoe UI", 9.5F);
        }

        void StyleNum(NumericUpDown n, int min, int max)
        {
            n.BackColor = Field; n.ForeColor = Ink; n.BorderStyle = BorderStyle.FixedSingle;
            // Minimum and Maximum set here bound every later Value assignment on the control.
            n.Minimum = min; n.Maximum = max; n.Font = new Font("Segoe UI", 9.5F);
        }

        static void StyleBtn(FlatButton b, Color normal, Color hover, Color fore)
        {
            b.Normal = normal; b.Hover = hover; b.ForeColor = fore;
            b.Font = new Font("Segoe UI", 9F, FontStyle.Bold); b.Size = new Size(96, 30);
        }

        void MiniHdr(Label l, string t)
        {
            l.Text = t; l.ForeColor = Gold; l.Font = new Font("Segoe UI", 9F, FontStyle.Bold); l.AutoSize = true; Controls.Add(l);
        }

        void MiniCap(Label l, string t)
        {
            l.Text = t; l.ForeColor = InkSoft; l.Font = new Font("Segoe UI", 7.5F, FontStyle.Bold); l.AutoSize = true; Controls.Add(l);
        }

        /// <summary>
        /// Maps stored period text to the reset combo index, ignoring case: week 1, month 2, and
        /// anything else including null 0 for daily. PeriodValue maps back, so an unknown stored
        /// value is saved as day.
        /// </summary>
        static int PeriodIndex(string p)
        {
            switch ((p ?? "day").ToLowerInvariant())
            {
                case "week": return 1;
                case "month": return 2;
                default: return 0;
            }
        }

        /// <summary>
        /// The inverse of PeriodIndex; any index other than 1 or 2, including -1, gives day.
        /// </summary>
        static string PeriodValue(int i)
        {
            switch (i) { case 2: return "month"; case 1: return "week"; default: return "day"; }
        }

        /// <summary>
        /// Opens a separate owned window with read-only sample package names for copying; each call
        /// opens another window.
        /// </summary>
        void ShowIdeas()
        {
            var f = new Form
            {
                Text = "Package name ideas - маркирай текст и Ctrl+C (затвори с X)",
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(760, 640), BackColor = Dark,
                ShowInTaskbar = false, MinimizeBox = false
            };
            // Line endings are first reduced to LF and then expanded to CRLF, which a multiline
            // TextBox needs to break lines; converting CRLF to LF first keeps existing pairs from
            // being doubled.
            var tb = new TextBox
            {
                Multiline = true, ReadOnly = true, WordWrap = true,
                ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(18, 20, 27), ForeColor = Ink,
                Font = new Font("Consolas", 9.5F), BorderStyle = BorderStyle.None,
                Text = @"========================================================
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
VIP Only:         No direct price (requires VIP status)".Replace("\r\n", "\n").Replace("\n", "\r\n")
            };
            // Places the caret at the start with nothing selected.
            tb.Select(0, 0);
            f.Controls.Add(tb);
            // Showing it with the containing form as owner keeps the window above that form
            // without blocking the editor.
            f.Show(FindForm());
        }
        #endregion

        #region layout
        /// <summary>
        /// Places every control by absolute coordinates computed from the current Width and Height.
        /// The left column holds the package list with New and Delete under it; the right column
        /// starts at fx and stacks the package fields, the reward list and the reward inputs,
        /// advancing y by fixed row heights.
        /// </summary>
        void DoLayout()
        {
            _close.Location = new Point(Width - _close.Width - 14, 14);
            _ideas.Location = new Point(_close.Left - _ideas.Width - 10, 15);
            // горната лента е висока ~56, съдържанието започва под нея
            const int TOP = 64;
            int leftW = 24, listW = 250, listTop = TOP;
            int bottom = Height - 62;                    // място за долния бутон + info
            int listBottom = bottom - 34;
            // The package list fills the height down to the button row, with a minimum of 80
            // pixels; e.g. Height 700 gives bottom 638, buttons at 604 and a list height of
            // 604-8-64 = 532.
            _list.Bounds = new Rectangle(leftW, listTop, listW, Math.Max(80, listBottom - 8 - listTop));
            _new.Location = new Point(leftW, listBottom);
            _del.Location = new Point(leftW + 104, listBottom);

            int fx = leftW + listW + 24;
            // Example at Width 1000: fx = 24+250+24 = 298 and fw = 1000-298-24 = 678, so the four
            // numeric columns are 169 apart at 298, 467, 636 and 805, each 161 wide.
            int fw = Math.Max(220, Width - fx - leftW);
            int y = TOP - 10; // хедърите са малко по-горе
            // полетата на пакета — под свой хедър
            _hdrPkg.Location = new Point(fx, y); y += 18;
            y = PlaceField(_fTitle, fx, y, fw);
            y = PlaceField(_fSubtitle, fx, y, fw);
            y = PlaceField(_fHighlight, fx, y, fw);
            int halfW = fw / 4;
            PlaceNum("Price USD", _fPrice, fx + halfW * 0, y, halfW - 8);
            PlaceNum("Limit (0=∞)", _fLimit, fx + halfW * 1, y, halfW - 8);
            PlaceCombo(_lReset, _fReset, fx + halfW * 2, y, halfW - 8);
            PlaceNum("Sort", _fSort, fx + halfW * 3, y, halfW - 8);
            y += 44;
            PlaceCombo(_lMinVip, _fMinVip, fx, y, fw / 2 - 8);
            y += 44;
            _fEnabled.Location = new Point(fx, y); y += 24;

            _hdrRewards.Location = new Point(fx, y); y += 17;
            var listR = new Rectangle(fx, y, fw, 74);
            _rlist.Bounds = listR; y = listR.Bottom + 6;

            _hdrAdd.Location = new Point(fx, y); y += 17;
            _lKind.Location = new Point(fx + 0, y);
            _lGroup.Location = new Point(fx + 90, y);
            _lType.Location = new Point(fx + 146, y);
            _lLvl.Location = new Point(fx + 214, y);
            _lQty.Location = new Point(fx + 258, y);
            _lLbl.Location = new Point(fx + 312, y);
            y += 14;
            _rkind.Bounds = new Rectangle(fx + 0, y, 84, 24);
            _rgroup.Bounds = new Rectangle(fx + 90, y, 50, 24);
            _rtype.Bounds = new Rectangle(fx + 146, y, 60, 24);
            _rlevel.Bounds = new Rectangle(fx + 214, y, 40, 24);
            _rqty.Bounds = new Rectangle(fx + 258, y, 50, 24);
            _rlabel.Bounds = new Rectangle(fx + 312, y, Math.Max(80, fw - 312), 24);
            y += 28;
            _lOpt.Location = new Point(fx + 128, y);
            _lAnc.Location = new Point(fx + 236, y);
            _lDur.Location = new Point(fx + 290, y);
            y += 14;
            _rskill.Location = new Point(fx + 0, y + 3);
            _rluck.Location = new Point(fx + 64, y + 3);
            _ropt.Bounds = new Rectangle(fx + 128, y, 100, 24);
            _ranc.Bounds = new Rectangle(fx + 236, y, 44, 24);
            _rdur.Bounds = new Rectangle(fx + 290, y, 50, 24);
            y += 30;
            _lExc.Location = new Point(fx + 0, y);
            y += 16;
            int colW = Math.Max(150, fw / 2);
            // Excellent boxes go in two columns and three rows: i%2 picks the column and i/2 the
            // row, 18 pixels apart, so box 3 sits in the right column of the second row.
            for (int i = 0; i < 6; i++) _rexcC[i].Location = new Point(fx + (i % 2) * colW, y + (i / 2) * 18);
            // Alpha/Omega — под excellent опциите
            y += 60;
            _rancA.Location = new Point(fx + 0, y);
            _rancO.Location = new Point(fx + 90, y);
            y += 24;
            _rTipsLbl.Location = new Point(fx, y); y += 15;
            _rtips.Bounds = new Rectangle(fx, y, Math.Max(200, fw), 56);
            y += 60;
            // /make низ
            _rMakeLbl.Location = new Point(fx, y); y += 15;
            _rmakeStr.Bounds = new Rectangle(fx, y, Math.Max(140, fw - 64), 24);
            // The Apply button sits 6 pixels right of the text box, using the same minimum width
            // so the two never overlap.
            _rmakeApply.Location = new Point(fx + Math.Max(140, fw - 64) + 6, y);
            y += 30;
            _rbind.Location = new Point(fx + 0, y);
            y += 24;
            // image pickers
            _lImg.Location = new Point(fx + 0, y); y += 14;
            _rimg.Bounds = new Rectangle(fx + 0, y, Math.Max(120, fw - 116), 24);
            // Refresh and Upload sit right of the first picker; the second picker has only Upload,
            // at the same offset, so both Upload buttons line up.
            _rref.Location = new Point(_rimg.Right + 4, y);
            _rup.Location = new Point(_rimg.Right + 38, y);
            y += 30;
            _lImg2.Location = new Point(fx + 0, y); y += 14;
            _rimg2.Bounds = new Rectangle(fx + 0, y, Math.Max(120, fw - 116), 24);
            _rup2.Location = new Point(_rimg2.Right + 38, y);
            y += 30;
            _radd.Location = new Point(fx + 0, y);
            _rupd.Location = new Point(fx + 104, y);
            _rdel.Location = new Point(fx + 192, y);
            y += 36;
            _save.Bounds = new Rectangle(fx, y, 180, 34);
            _status.Location = new Point(fx + 190, y + 8);
            y += 44;
            // The info band goes at the bottom edge or below the last control, whichever is lower;
            // when the window is shorter than the content, AutoScroll lets the panel scroll down
            // to it.
            int infoTop = Math.Max(bottom, y);
            _info.Bounds = new Rectangle(leftW, infoTop, Width - leftW * 2, 56);
        }

        // надпис на y, полето под него; връща къде свършва блокът за следващия ред
        int PlaceField(TextBox tb, int x, int y, int w)
        {
            // Caption at y, box 16 pixels lower, and the next row at y+42; a box without a Tag
            // label is placed without a caption.
            var cap = tb.Tag as Label;
            if (cap != null) cap.Location = new Point(x, y);
            tb.Bounds = new Rectangle(x, y + 16, w, 23);
            return y + 42;
        }

        /// <summary>
        /// Caption at y and combo 18 pixels below; unlike PlaceField it returns nothing, so callers
        /// advance y themselves, 44 per row.
        /// </summary>
        void PlaceCombo(Label cap, ComboBox cb, int x, int y, int w)
        {
            cap.Location = new Point(x, y);
            cb.Bounds = new Rectangle(x, y + 18, w, 24);
        }

        /// <summary>
        /// Creates the caption label on the first layout and keeps it in the control's Tag, so
        /// later resizes only move and retitle the same label.
        /// </summary>
        void PlaceNum(string caption, NumericUpDown n, int x, int y, int w)
        {
            Label l = n.Tag as Label;
            if (l == null) { l = new Label { ForeColor = InkSoft, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), AutoSize = true }; n.Tag = l; Controls.Add(l); }
            l.Text = caption; l.Location = new Point(x, y);
            n.Bounds = new Rectangle(x, y + 18, w, 24);
        }
        #endregion

        // плейсхолдерни подсказки в празните полета
        void SetPlaceholders()
        {
            // The flag is set before the cues, so a later call does nothing, even for boxes that
            // had no handle on the first call.
            if (_phSet) return;
            _phSet = true;
            SetCue(_rgroup, "grp");
            SetCue(_rtype, "type");
            SetCue(_rlevel, "lvl");
            SetCue(_rqty, "qty");
            SetCue(_rlabel, "label shown under icon");
            SetCue(_ropt, "opt");
            SetCue(_ranc, "anc");
        }

        static void SetCue(TextBox tb, string text)
        {
            // 0x1501 is EM_SETCUEBANNER; wParam 1 keeps the grey hint visible while the box has
            // focus, and the hint shows only while the box is empty. The message needs a window
            // handle, so boxes without one are skipped, and any failure is ignored.
            try { if (tb.IsHandleCreated) SendMessage(tb.Handle, 0x1501, (IntPtr)1, text); } catch { }
        }
    }
}
