/*
 * Builds a scrollable WinForms admin editor for battle pass seasons and their Free/Premium
 * rewards, driven by a LauncherApi that must be given through Bind before Load is called. Every
 * server call runs asynchronously, and its continuation is marshalled back to the UI thread with
 * BeginInvoke. Each season or reward change returns a full BpAdminData snapshot, and Apply
 * rebuilds the category catalog, season list and reward list from it, so panel state is replaced
 * rather than patched. The reward form is enabled per item from catalog capability flags, can be
 * filled from a selected reward or a pasted /make string, and is turned back into a BpRewardAdmin
 * by BuildReward for add or update. Two flags, _loadingSel and _rancGuard, suppress event handlers
 * while the code itself is setting controls.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace Update
{
    /// <summary>
    /// Admin editor панел "Battle Pass": сезони + награди (Free/Premium) с тип/ниво/опции.
    /// </summary>
    internal sealed class BattlePassAdminPanel : Panel
    {
        /// <summary>
        /// Raised only by the close button; the panel does not hide itself, so the host has to
        /// react to it.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Stays null until Bind is called; Load and every action return early or do nothing while
        /// it is null.
        /// </summary>
        private LauncherApi _api;
        /// <summary>
        /// _rancGuard is set while code changes the Alpha/Omega boxes, so AncSetToggle ignores the
        /// CheckedChanged events this causes. _loadingSel is set while LoadRewardIntoForm fills the
        /// form, so the reward list and image combo handlers do not fire halfway through.
        /// </summary>
        private bool _rancGuard; private int _editingId; private bool _loadingSel; // reward in edit (0 = none)
        private readonly Label _title = new Label();
        private readonly FlatButton _close = new FlatButton();

        // --- Seasons column ---
        private readonly ListBox _seasons = new ListBox();
        private readonly FlatButton _newSeason = new FlatButton();
        private readonly FlatButton _delSeason = new FlatButton();

        // --- Selected season editor ---
        private readonly Label _hdrSeason = new Label();
        private readonly TextBox _sName = new TextBox(), _sStart = new TextBox(), _sEnd = new TextBox(), _sMax = new TextBox();
        private readonly CheckBox _sActive = new CheckBox();
        private readonly FlatButton _sSave = new FlatButton();
        private readonly Label _lsName = new Label(), _lsStart = new Label(), _lsEnd = new Label(), _lsMax = new Label();

        // --- Rewards list (for the selected season) ---
        private readonly Label _hdrRewards = new Label(); private readonly ListBox _rlist = new ListBox();
        private readonly FlatButton _rtoggle = new FlatButton(), _rdel = new FlatButton();
        /// <summary>
        /// Id of the season whose rewards are shown; 0 means none is chosen. Load sends it to the
        /// server, and Apply then overwrites it with the CurSeason of the reply.
        /// </summary>
        private int _curSeason;

        // --- Add/Edit reward ---
        private readonly Label _hdrAdd = new Label();
        private readonly ComboBox _rrow = new ComboBox();
        private readonly TextBox _rneed = new TextBox();
        private readonly ComboBox _rkind = new ComboBox();
        private readonly TextBox _ramount = new TextBox();

        private readonly ComboBox _rcat = new ComboBox();
        private readonly ComboBox _ritem = new ComboBox();
        private readonly TextBox _rlevel = new TextBox();
        private readonly TextBox _rdur = new TextBox();
        private readonly CheckBox _rskill = new CheckBox();
        private readonly CheckBox _rluck = new CheckBox();
        private readonly CheckBox _rbind = new CheckBox();
        private readonly TextBox _ropt = new TextBox();
        /// <summary>
        /// One box per excellent-option bit: box i stands for bit 1 &lt;&lt; i of the reward's Exc
        /// mask, so the six boxes together cover 0-63.
        /// </summary>
        private readonly CheckBox[] _rexcC = new CheckBox[6];
        private readonly TextBox _rset = new TextBox();
        private readonly TextBox _rharm = new TextBox();
        private readonly TextBox _rex = new TextBox();
        /// <summary>
        /// Five socket slots; 255 marks an empty slot, matching the caption and the value used to
        /// reset slots when sockets are not allowed.
        /// </summary>
        private readonly TextBox[] _rsock = new TextBox[5];
        private readonly TextBox _rsockb = new TextBox();
        private readonly Label _rTipsLbl = new Label();
        private readonly TextBox _rtips = new TextBox();
        private readonly Label _rMakeLbl = new Label();
        private readonly TextBox _rmakeStr = new TextBox();
        private readonly FlatButton _rmakeApply = new FlatButton();
        /// <summary>
        /// Shortcuts that write set grade 5 (Alpha) or 6 (Omega) into _rset; AncSetToggle keeps
        /// them mutually exclusive.
        /// </summary>
        private readonly CheckBox _rancA = new CheckBox(), _rancO = new CheckBox();

        private readonly FlatButton _rup = new FlatButton(), _rup2 = new FlatButton(), _radd = new FlatButton(), _rupd = new FlatButton();
        private readonly Label _lRow = new Label(), _lNeed = new Label(), _lKind = new Label(), _lAmt = new Label();
        private readonly Label _lCat = new Label(), _lItem = new Label(), _lLvl = new Label(), _lDur = new Label(), _lOpt = new Label();
        private readonly Label _lExc = new Label(), _lSet = new Label(), _lHarm = new Label(), _lEx = new Label(), _lSock = new Label(), _lSockB = new Label();
        private readonly Label _status = new Label();
        private readonly PictureBox _imgPrev = new PictureBox();
        private readonly PictureBox _imgPrev2 = new PictureBox();
        private readonly Label _imgPath = new Label();

        private readonly ComboBox _rimg = new ComboBox();   // packimg selector (Основно лого - Item Image, от лаунчъра)
        private readonly ComboBox _rimg2 = new ComboBox();  // packimg selector (2-ра класка - Option Image)
        private readonly Label _lImgSel = new Label(), _lImg2Sel = new Label();

        private readonly Label _info = new Label();

        /// <summary>
        /// Last snapshot from the server. List box indexes are looked up directly in its Seasons,
        /// Rewards and Catalog lists, so it must only be replaced together with a rebuild of those
        /// controls, as Apply does.
        /// </summary>
        private BpAdminData _data = new BpAdminData();

        /// <summary>
        /// Creates, styles and places every control and wires its events; nothing is fetched from
        /// the server until Bind and Load are called.
        /// </summary>
        public BattlePassAdminPanel()
        {
            DoubleBuffered = true;
            BackColor = Dark; AutoScroll = true;

            _title.Text = "Battle Pass editor"; _title.Font = new Font("Segoe UI", 15, FontStyle.Bold);
            _title.ForeColor = Ink; _title.AutoSize = true; _title.Location = new Point(24, 16);
            Controls.Add(_title);

            _close.Text = "✕"; _close.Font = new Font("Segoe UI", 11); _close.Normal = Line;
            _close.Hover = Accent; _close.ForeColor = Ink; _close.Size = new Size(34, 28);
            // The handler is copied to a local before the null check, so an unsubscribe in between
            // cannot lead to a null invocation.
            _close.Click += (s, e) => { var h = CloseRequested; if (h != null) h(this, EventArgs.Empty); };
            Controls.Add(_close);

            _seasons.BorderStyle = BorderStyle.FixedSingle; _seasons.BackColor = Field; _seasons.ForeColor = Ink;
            _seasons.Font = new Font("Segoe UI", 9.5f); _seasons.IntegralHeight = false;
            // Picking a different season triggers a full reload from the server, through
            // OnSelectSeason.
            _seasons.SelectedIndexChanged += (s, e) => OnSelectSeason(); Controls.Add(_seasons);
            StyleBtn(_newSeason, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _newSeason.Text = "+ Season";
            _newSeason.Click += (s, e) => NewSeason(); Controls.Add(_newSeason);
            StyleBtn(_delSeason, Line, Accent, Ink); _delSeason.Text = "Delete"; _delSeason.Size = new Size(90, 30);
            _delSeason.Click += (s, e) => DeleteSeason(); Controls.Add(_delSeason);

            MiniHdr(_hdrSeason, "SEASON");
            MiniCap(_lsName, "Name"); MiniCap(_lsStart, "Start (YYYY-MM-DD)"); MiniCap(_lsEnd, "End (YYYY-MM-DD)"); MiniCap(_lsMax, "Max points");
            StyleField(_sName); StyleField(_sStart); StyleField(_sEnd); StyleField(_sMax);
            Controls.Add(_sName); Controls.Add(_sStart); Controls.Add(_sEnd); Controls.Add(_sMax);
            _sActive.Text = "Active (only one)"; _sActive.ForeColor = Ink; _sActive.Font = new Font("Segoe UI", 9); _sActive.AutoSize = true; Controls.Add(_sActive);
            StyleBtn(_sSave, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _sSave.Text = "Save season"; _sSave.Size = new Size(110, 30);
            _sSave.Click += (s, e) => SaveSeason(); Controls.Add(_sSave);

            MiniHdr(_hdrRewards, "REWARDS IN THIS SEASON");
            _rlist.BorderStyle = BorderStyle.FixedSingle; _rlist.BackColor = Field; _rlist.ForeColor = Ink;
            _rlist.Font = new Font("Segoe UI", 9); _rlist.IntegralHeight = false;
            _rlist.SelectedIndexChanged += (s, e) => OnSelectReward(); Controls.Add(_rlist);
            StyleBtn(_rtoggle, Line, Gold, Gold); _rtoggle.Text = "Show/Hide"; _rtoggle.Size = new Size(90, 28);
            _rtoggle.Click += (s, e) => ToggleReward(); Controls.Add(_rtoggle);
            StyleBtn(_rdel, Line, Accent, Ink); _rdel.Text = "Remove"; _rdel.Size = new Size(80, 28);
            _rdel.Click += (s, e) => RemoveReward(); Controls.Add(_rdel);

            // add/edit
            MiniHdr(_hdrAdd, "ADD A REWARD");
            MiniCap(_lRow, "Track"); MiniCap(_lNeed, "Points"); MiniCap(_lKind, "Type"); MiniCap(_lAmt, "Qty");
            MiniCap(_lCat, "Category"); MiniCap(_lItem, "Item"); MiniCap(_lLvl, "Level +"); MiniCap(_lDur, "Dur/stack");
            MiniCap(_lOpt, "Opt 0-7"); MiniCap(_lExc, "Excellent options"); MiniCap(_lSet, "Anc"); MiniCap(_lHarm, "Harmony"); MiniCap(_lEx, "380");
            MiniCap(_lSock, "Sockets (255=none)"); MiniCap(_lSockB, "Sock bonus");

            _rrow.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_rrow); _rrow.Items.AddRange(new object[] { "Free", "Premium" }); _rrow.SelectedIndex = 0;
            // Changing the track re-applies the default bind flag, which overwrites any manual
            // Bind choice.
            _rrow.SelectedIndexChanged += (s, e) => AutoBindDefault(); Controls.Add(_rrow);
            StyleField(_rneed); _rneed.Text = "0";
            _rkind.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_rkind); _rkind.Items.AddRange(new object[] { "Item", "WCoinC", "WCoinP", "Goblin" }); _rkind.SelectedIndex = 0;
            // Switching the type enables or disables the whole item block at once.
            _rkind.SelectedIndexChanged += (s, e) => ToggleItemFields(); Controls.Add(_rkind);
            StyleField(_ramount); _ramount.Text = "1";
            SpecialItems.Thousands(_ramount);

            _rcat.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_rcat);
            // Choosing a category refills the item list; that selects the first item and in turn
            // fires ApplyItemCaps.
            _rcat.SelectedIndexChanged += (s, e) => FillItems(); Controls.Add(_rcat);
            _ritem.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_ritem);
            _ritem.SelectedIndexChanged += (s, e) => ApplyItemCaps(); Controls.Add(_ritem);
            StyleField(_rlevel); _rlevel.Text = "0";
            StyleField(_rdur); _rdur.Text = "0";
            SpecialItems.Thousands(_rdur);
            Controls.Add(_rneed); Controls.Add(_ramount); Controls.Add(_rlevel); Controls.Add(_rdur);
            _rskill.Text = "Skill"; _rskill.ForeColor = Ink; _rskill.Font = new Font("Segoe UI", 8.5f); _rskill.AutoSize = true;
            _rluck.Text = "Luck"; _rluck.ForeColor = Ink; _rluck.Font = new Font("Segoe UI", 8.5f); _rluck.AutoSize = true;
            _rbind.Text = "🔒 Bind"; _rbind.ForeColor = Gold; _rbind.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _rbind.AutoSize = true;
            Controls.Add(_rskill); Controls.Add(_rluck); Controls.Add(_rbind);
            StyleField(_ropt); _ropt.Text = "0";
            StyleField(_rset); _rset.Text = "0";
            StyleField(_rharm); _rharm.Text = "0";
            StyleField(_rex); _rex.Text = "0";
            Controls.Add(_ropt); Controls.Add(_rset); Controls.Add(_rharm); Controls.Add(_rex);
            // The box texts start blank; ApplyItemCaps sets the labels for each item.
            for (int i = 0; i < 6; i++) { _rexcC[i] = new CheckBox(); _rexcC[i].ForeColor = Ink; _rexcC[i].Font = new Font("Segoe UI", 8f); _rexcC[i].AutoSize = true; Controls.Add(_rexcC[i]); }
            // 255 in every slot means no sockets by default.
            for (int i = 0; i < 5; i++) { _rsock[i] = new TextBox(); StyleField(_rsock[i]); _rsock[i].Text = "255"; Controls.Add(_rsock[i]); }
            StyleField(_rsockb); _rsockb.Text = "0"; Controls.Add(_rsockb);
            MiniCap(_rTipsLbl, "Real bonuses (built-in)");
            _rtips.Multiline = true; _rtips.ReadOnly = true; _rtips.WordWrap = false; _rtips.ScrollBars = ScrollBars.Vertical; _rtips.BorderStyle = BorderStyle.FixedSingle;
            _rtips.BackColor = Field; _rtips.ForeColor = Ink; _rtips.Font = new Font("Segoe UI", 8f); _rtips.TabStop = false;
            _rtips.Cursor = Cursors.Default;
            Controls.Add(_rTipsLbl); Controls.Add(_rtips);

            MiniCap(_rMakeLbl, "Paste /make options  (Level Skill Luck Opt Exc Set)");
            StyleField(_rmakeStr); _rmakeStr.Text = "";
            StyleBtn(_rmakeApply, Line, Gold, Gold); _rmakeApply.Text = "Apply"; _rmakeApply.Size = new Size(58, 24);
            _rmakeApply.Click += (s, e) => ApplyMakeString();
            Controls.Add(_rMakeLbl); Controls.Add(_rmakeStr); Controls.Add(_rmakeApply);

            _rancA.Text = "⚜ Alpha"; _rancA.ForeColor = Gold; _rancA.Font = new Font("Segoe UI", 8f, FontStyle.Bold); _rancA.AutoSize = true;
            _rancO.Text = "⚜ Omega"; _rancO.ForeColor = Gold; _rancO.Font = new Font("Segoe UI", 8f, FontStyle.Bold); _rancO.AutoSize = true;
            // Both boxes go to one handler; the argument tells it which box changed, so the other
            // one can be cleared.
            _rancA.CheckedChanged += (s, e) => AncSetToggle(true);
            _rancO.CheckedChanged += (s, e) => AncSetToggle(false);
            Controls.Add(_rancA); Controls.Add(_rancO);

            StyleBtn(_rup, Line, Gold, Gold); _rup.Text = "Upload"; _rup.Size = new Size(70, 26);
            _rup.Click += (s, e) => UploadImage(); Controls.Add(_rup);
            StyleBtn(_rup2, Line, Gold, Gold); _rup2.Text = "Upload"; _rup2.Size = new Size(70, 26);
            _rup2.Click += (s, e) => UploadImage2(); Controls.Add(_rup2);
            StyleBtn(_radd, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _radd.Text = "+ Add reward"; _radd.Size = new Size(120, 30);
            _radd.Click += (s, e) => AddReward(); Controls.Add(_radd);
            // Update stays disabled until a reward is picked from the list, because it needs
            // _editingId.
            StyleBtn(_rupd, Line, Gold, Gold); _rupd.Text = "Update"; _rupd.Size = new Size(100, 30); _rupd.Enabled = false;
            _rupd.Click += (s, e) => UpdateReward(); Controls.Add(_rupd);
            _status.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _status.ForeColor = InkSoft; _status.AutoSize = true;
            Controls.Add(_status);
            _imgPrev.BackColor = Field; _imgPrev.BorderStyle = BorderStyle.FixedSingle; _imgPrev.SizeMode = PictureBoxSizeMode.Zoom;
            _imgPrev.Size = new Size(48, 48); Controls.Add(_imgPrev);
            _imgPrev2.BackColor = Field; _imgPrev2.BorderStyle = BorderStyle.FixedSingle; _imgPrev2.SizeMode = PictureBoxSizeMode.Zoom;
            _imgPrev2.Size = new Size(48, 48); Controls.Add(_imgPrev2);
            _imgPath.ForeColor = InkSoft; _imgPath.Font = new Font("Segoe UI", 7.5f); _imgPath.AutoSize = false;
            Controls.Add(_imgPath);

            _lImgSel.Text = "Item Image (логото: визия на плочката + голяма при клик)";
            _lImgSel.ForeColor = InkSoft; _lImgSel.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); _lImgSel.AutoSize = true;
            Controls.Add(_lImgSel);
            _lImg2Sel.Text = "Option Image (2-ра: само при бутон „Option Image“)";
            _lImg2Sel.ForeColor = InkSoft; _lImg2Sel.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); _lImg2Sel.AutoSize = true;
            Controls.Add(_lImg2Sel);

            _rimg.DropDownStyle = ComboBoxStyle.DropDownList; _rimg.BackColor = Field; _rimg.ForeColor = Ink;
            _rimg.Font = new Font("Segoe UI", 9); Controls.Add(_rimg);
            // Ignored while a stored reward is being loaded; LoadRewardIntoForm refreshes both
            // previews itself once all fields are set.
            _rimg.SelectedIndexChanged += (s, e) => { if (!_loadingSel) RefreshImagePreview(); };
            _imgPrev.Paint += (s, e) =>
            {
                // Builds a throwaway reward only so BpTile.Count can compute the number drawn over
                // the preview; an empty or unparsable Qty counts as 1.
                var rwi = new BpReward { Kind = Sel(_rkind) ?? "Item", Amount = Math.Max(1, IntOf(_ramount, 1)) };
                int cnt = BpTile.Count(rwi);
                // Nothing is drawn for a count of 0 or less; the rectangle is shrunk by 2 pixels
                // so the number stays inside the fixed border.
                if (cnt > 0) BpTile.DrawCount(e.Graphics,
                    new Rectangle(0, 0, _imgPrev.Width - 2, _imgPrev.Height - 2), cnt);
            };
            // These three triggers repaint the count overlay whenever the quantity, type or item
            // changes.
            _ramount.TextChanged += (s, e) => _imgPrev.Invalidate();
            _rkind.SelectedIndexChanged += (s, e) => _imgPrev.Invalidate();
            _ritem.SelectedIndexChanged += (s, e) => _imgPrev.Invalidate();
            _rimg2.DropDownStyle = ComboBoxStyle.DropDownList; _rimg2.BackColor = Field; _rimg2.ForeColor = Ink;
            _rimg2.Font = new Font("Segoe UI", 9); Controls.Add(_rimg2);
            _rimg2.SelectedIndexChanged += (s, e) => { if (!_loadingSel) RefreshImage2Preview(); };

            _info.ForeColor = InkSoft; _info.Font = new Font("Segoe UI", 7.5f); _info.AutoSize = false;
            _info.Text = "Админ акаунти: htdocs\\api\\launcher\\_shop.php  (SHOP_ADMIN — за още админ добави в кавичките, разделено със запетая: 'admin1,admin2')\nItem/Option Image (качват се тук): htdocs\\api\\launcher\\packimg\\  (същата папка като packs — Item Image = логото/визията, Option Image = 2-рата при клик)\nДанни: SQL таблици AlnoVio_BattlePassSeason (сезони) и AlnoVio_BattlePassReward (награди).  Достъп: само от лаунчъра/APK, не от браузър.";
            Controls.Add(_info);

            Resize += (s, e) => DoLayout();
            // ToggleItemFields runs once here, so the enabled state matches the default Item type
            // before any data arrives.
            DoLayout(); ToggleItemFields();
        }

        /// <summary>
        /// Must be called before Load; no request is made without an api.
        /// </summary>
        public void Bind(LauncherApi api) { _api = api; }

        /// <summary>
        /// Requests the pack image list and the admin snapshot for _curSeason. The two replies
        /// arrive independently and are applied on the UI thread in whatever order they complete.
        /// </summary>
        public void Load()
        {
            if (_api == null) return;
            SetStatus("Loading...", InkSoft);
            LoadPackImages();
            _api.BpAdminListAsync(_curSeason).ContinueWith(t =>
            {
                // ContinueWith runs off the UI thread, so results are marshalled with BeginInvoke.
                // Any exception from BeginInvoke, such as one thrown when the window handle no
                // longer exists, is swallowed and the reply is dropped.
                try { BeginInvoke((Action)(() =>
                {
                    // On failure the current data stays in place; only the status line shows the
                    // base exception message.
                    if (t.IsFaulted) { SetStatus(FaultMsg(t), Accent); return; }
                    Apply(SafeResult(t));
                    SetStatus("", InkSoft);
                })); } catch { }
            });
        }

        /// <summary>Image select-box-овете, попълнени с файловете от packimg.</summary>
        private void LoadPackImages()
        {
            // Without an api nothing is listed, and both combos keep whatever items they already
            // had.
            if (_api == null) return;
            _api.ShopListImagesAsync().ContinueWith(t =>
            {
                List<string> imgs;
                // A failed or null listing becomes an empty list, which leaves only the
                // placeholder entries.
                try { imgs = t.IsFaulted || t.Result == null ? new List<string>() : t.Result; } catch { imgs = new List<string>(); }
                try { BeginInvoke((Action)(() =>
                {
                    // The current file names are remembered, so they can be selected again after
                    // both lists are rebuilt.
                    string curImg = _rimg.SelectedItem != null ? _rimg.SelectedItem.ToString() : "";
                    string curImg2 = _rimg2.SelectedItem != null ? _rimg2.SelectedItem.ToString() : "";
                    _rimg.BeginUpdate();
                    _rimg.Items.Clear();
                    // Index 0 is always the placeholder; elsewhere SelectedIndex > 0 is read as "a
                    // real file is chosen".
                    _rimg.Items.Add("(built-in icon)");
                    foreach (string f in imgs) _rimg.Items.Add(f);
                    _rimg.EndUpdate();
                    _rimg2.BeginUpdate();
                    _rimg2.Items.Clear();
                    _rimg2.Items.Add("(none)");
                    foreach (string f in imgs) _rimg2.Items.Add(f);
                    _rimg2.EndUpdate();
                    // A previously chosen file that is no longer listed gives IndexOf -1, which
                    // falls back to the placeholder.
                    int idx = curImg != "" ? _rimg.Items.IndexOf(curImg) : 0;
                    _rimg.SelectedIndex = idx >= 0 ? idx : 0;
                    int idx2 = curImg2 != "" ? _rimg2.Items.IndexOf(curImg2) : 0;
                    _rimg2.SelectedIndex = idx2 >= 0 ? idx2 : 0;
                })); } catch { }
            });
        }

        /// <summary>
        /// Turns a faulted task, a null result or an exception from Result into an empty snapshot,
        /// so Apply gets no null from here.
        /// </summary>
        private static BpAdminData SafeResult(Task<BpAdminData> t) { try { return t.IsFaulted || t.Result == null ? new BpAdminData() : t.Result; } catch { return new BpAdminData(); } }

        // ---- Data binding ----
        private void Apply(BpAdminData d)
        {
            // Replaces the whole snapshot; _curSeason then follows whatever season the reply
            // reports.
            _data = d ?? new BpAdminData();
            _curSeason = _data.CurSeason;

            // category dropdown
            string curCat = _rcat.SelectedItem != null ? _rcat.SelectedItem.ToString() : null;
            // The category is restored by its label, not its index, so the user's choice survives
            // a reordered catalog; otherwise the first category is taken.
            _rcat.Items.Clear();
            foreach (var c in _data.Catalog) _rcat.Items.Add(c.Label);
            if (curCat != null && _rcat.Items.Contains(curCat)) _rcat.SelectedItem = curCat; else if (_rcat.Items.Count > 0) _rcat.SelectedIndex = 0;
            // Also runs when the catalog is empty and no category gets selected, leaving the item
            // list cleared.
            FillItems();

            // seasons
            _seasons.BeginUpdate(); _seasons.Items.Clear();
            int selIdx = -1;
            for (int i = 0; i < _data.Seasons.Count; i++)
            {
                var s = _data.Seasons[i];
                // Example: an inactive season with id 4 named Spring shows as "#4 Spring
                // (stopped)".
                _seasons.Items.Add("#" + s.Id + " " + s.Name + (s.Active ? "" : " (stopped)"));
                if (s.Id == _curSeason) selIdx = i;
            }
            _seasons.EndUpdate();
            // If the reported season is not in the list, the first one is selected. That index
            // change fires OnSelectSeason, which sees a different id and reloads for that season.
            if (selIdx < 0 && _data.Seasons.Count > 0) selIdx = 0;
            if (selIdx >= 0) _seasons.SelectedIndex = selIdx;

            // Called directly, so the editor and reward list also update when there are no seasons
            // and OnSelectSeason never runs.
            FillSeasonFields();
            RefreshRewardList();
        }

        /// <summary>
        /// Looks up the season by _curSeason and falls back to the first season, so Save and Delete
        /// act on the first season when the id is 0 or unknown. Returns null only when there are no
        /// seasons.
        /// </summary>
        private BpSeasonAdmin CurSeasonObj()
        {
            foreach (var s in _data.Seasons) if (s.Id == _curSeason) return s;
            return _data.Seasons.Count > 0 ? _data.Seasons[0] : null;
        }

        private void OnSelectSeason()
        {
            int i = _seasons.SelectedIndex;
            // Guards against the -1 index that appears while the list is being cleared.
            if (i < 0 || i >= _data.Seasons.Count) return;
            // The same season is selected again: only the editor fields need refreshing, with no
            // round trip.
            if (_data.Seasons[i].Id == _curSeason) { FillSeasonFields(); return; }
            _curSeason = _data.Seasons[i].Id;
            // When the reply reports this season, Apply's reselection matches the id and only
            // refreshes the fields, so this does not loop.
            Load(); // refresh rewards for the chosen season
        }

        /// <summary>
        /// With no season, the fields are cleared and Max points shows 500, the same default
        /// SaveSeason uses for an unparsable value.
        /// </summary>
        private void FillSeasonFields()
        {
            var s = CurSeasonObj();
            if (s == null) { _sName.Text = ""; _sStart.Text = ""; _sEnd.Text = ""; _sMax.Text = "500"; _sActive.Checked = false; return; }
            _sName.Text = s.Name; _sStart.Text = s.Start; _sEnd.Text = s.End; _sMax.Text = s.MaxPoints.ToString(); _sActive.Checked = s.Active;
        }

        private void RefreshRewardList()
        {
            // Adds one entry per reward in _data.Rewards order, so _rlist indexes serve directly
            // as reward indexes for select, toggle and remove.
            _rlist.BeginUpdate(); _rlist.Items.Clear();
            foreach (var r in _data.Rewards)
            {
                string label = "[" + r.Row + "] " + r.Need + " pts  " + r.Name;
                if (string.Equals(r.Kind, "Item", StringComparison.OrdinalIgnoreCase))
                {
                    // Items are keyed as type * 512 + index; for example, type 7 with index 3
                    // gives 3587.
                    string inf = SpecialItems.Describe(r.ItemType * 512 + r.ItemIndex, r.ItemLevel, r.ItemDur);
                    // When Describe returns null, the label falls back to a plain level: type 7,
                    // index 3, level 9 gives " (7-3 +9)", and level 0 gives just " (7-3)".
                    label += " (" + r.ItemType + "-" + r.ItemIndex + (inf != null ? "  " + inf : (r.ItemLevel > 0 ? " +" + r.ItemLevel : "")) + ")";
                }
                if (r.Bind == 1) label += " 🔒";
                if (!r.Enabled) label += "  (off)";
                _rlist.Items.Add(label);
            }
            _rlist.EndUpdate();
        }

        /// <summary>
        /// Rebuilds the entries for the selected category as "Idx - Name" and selects the first
        /// one, which fires ApplyItemCaps; an out-of-range category leaves the list empty.
        /// </summary>
        private void FillItems()
        {
            _ritem.Items.Clear();
            int ci = _rcat.SelectedIndex;
            if (ci < 0 || ci >= _data.Catalog.Count) return;
            foreach (var it in _data.Catalog[ci].Items) _ritem.Items.Add(it.Idx + " - " + it.Name);
            if (_ritem.Items.Count > 0) _ritem.SelectedIndex = 0;
        }

        private void ToggleItemFields()
        {
            bool item = string.Equals(Sel(_rkind), "Item", StringComparison.OrdinalIgnoreCase);
            // Enables the item-only controls as one block; ApplyItemCaps then applies the per-item
            // limits and can disable some of them again.
            Control[] itemCtl = { _rcat, _ritem, _rlevel, _rdur, _rskill, _rluck, _rbind, _ropt, _rset, _rharm, _rex, _rsockb, _lCat, _lItem, _lLvl, _lDur, _lOpt, _lExc, _lSet, _lHarm, _lEx, _lSock, _lSockB };
            foreach (var c in itemCtl) c.Enabled = item;
            foreach (var s in _rsock) s.Enabled = item;
            foreach (var k in _rexcC) k.Enabled = item;
            _rup.Enabled = true; // Upload allowed for both Item and Coin rewards
            // A change of type also resets the bind default.
            AutoBindDefault();
            if (item) ApplyItemCaps(); // refreshes the tips/option-caps block for the picked item
        }

        /// <summary>Разрешава само опциите, които избраният предмет поддържа, и показва вградените му бонуси.</summary>
        private void ApplyItemCaps()
        {
            // Coin rewards have no item options, so nothing is adjusted for them.
            if (!string.Equals(Sel(_rkind), "Item", StringComparison.OrdinalIgnoreCase)) return; // само за Item наградите
            int ci = _rcat.SelectedIndex, ii = _ritem.SelectedIndex;
            BpCatItem cur = null; int curType = 0;
            if (ci >= 0 && ci < _data.Catalog.Count)
            {
                curType = _data.Catalog[ci].Type;
                if (ii >= 0 && ii < _data.Catalog[ci].Items.Count) cur = _data.Catalog[ci].Items[ii];
            }
            // With no valid item, every option control below is disabled and reset to its neutral
            // value.
            bool valid = cur != null;
            // Level is allowed only when the catalog gives a max level above 0; a disabled level
            // is forced to 0, so BuildReward cannot send a stale value.
            _rlevel.Enabled = valid && cur.MaxLevel > 0; if (!_rlevel.Enabled) _rlevel.Text = "0";
            string durLbl = valid ? SpecialItems.DurLabel(curType * 512 + cur.Idx) : null;
            _lDur.Text = durLbl ?? "Dur/stack";
            // A non-null DurLabel marks an item whose box holds a count rather than a durability.
            // Level is locked at 0 and the count is raised to at least 1.
            if (durLbl != null) { _rlevel.Enabled = false; _rlevel.Text = "0"; if (IntOf(_rdur, 0) <= 0) _rdur.Text = "1"; }
            // Only shows a warning in the status line; the amount itself is not changed here.
            if (valid && SpecialItems.IsZenBag(curType * 512 + cur.Idx))
                SetStatus("WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.", Color.Orange);
            // Each unsupported option is unchecked or zeroed as it is disabled, so hidden values
            // cannot leak into BuildReward.
            _rskill.Enabled = valid && cur.CanSkill; if (!_rskill.Enabled) _rskill.Checked = false;
            _rluck.Enabled = valid && cur.CanLuck; if (!_rluck.Enabled) _rluck.Checked = false;
            _ropt.Enabled = valid && cur.CanOption; if (!_ropt.Enabled) _ropt.Text = "0";
            bool canExc = valid && cur.CanExc;
            // Default labels: types 0-5 get weapon options, type 12 gets wing options, and any
            // other type gets defense options. ItemOptionCaps.ExcLabels may then replace them for
            // the specific item.
            string[] lab = !valid ? DefenseExc
                : (curType <= 5 ? WeaponExc // 0-5: оръжия
                    : curType == 12 ? WingExc : DefenseExc); // 12: крила, иначе защитни
            int itemCode = valid ? curType * 512 + cur.Idx : -1;
            if (valid) lab = ItemOptionCaps.ExcLabels(itemCode, lab); // етикетите според предмета
            for (int i = 0; i < 6; i++)
            {
                _rexcC[i].Text = lab[i];
                // A bit box is enabled only when the item has CanExc and ItemOptionCaps also
                // allows that bit index.
                _rexcC[i].Enabled = canExc && ItemOptionCaps.ExcBitAllowed(itemCode, i);
                if (!_rexcC[i].Enabled) _rexcC[i].Checked = false;
            }
            // Set and Harmony are tied to CanExc as well, and are zeroed when it is false.
            _rset.Enabled = canExc; if (!canExc) _rset.Text = "0";
            _rharm.Enabled = canExc; if (!canExc) _rharm.Text = "0";
            _rancA.Enabled = canExc; _rancO.Enabled = canExc;
            // The Alpha/Omega boxes are cleared under the guard, so AncSetToggle does not write
            // into _rset, which was just reset to 0.
            if (!canExc) { _rancGuard = true; _rancA.Checked = false; _rancO.Checked = false; _rancGuard = false; }
            else SyncAncSet();
            // Unsupported sockets go back to 255 (empty) and the socket bonus goes back to 0.
            bool canSock = valid && cur.CanSocket;
            foreach (var s in _rsock) { s.Enabled = canSock; if (!canSock) s.Text = "255"; }
            _rsockb.Enabled = canSock; if (!canSock) _rsockb.Text = "0";
            // Tips are shown one per line. An item with no tips gets a placeholder text, and no
            // item at all gets blank text.
            if (valid && cur.Tips != null && cur.Tips.Count > 0) _rtips.Text = string.Join("\r\n", cur.Tips.ToArray());
            else _rtips.Text = valid ? "(no built-in bonuses)" : "";
            // The built-in preview name depends on the item, so the preview is refreshed on every
            // item change.
            RefreshImagePreview();
        }

        /// <summary>Alpha/Omega (Set 5/6) са взаимно изключващи се; изборът се записва в _rset.</summary>
        private void AncSetToggle(bool alpha)
        {
            // Returns at once for events caused by its own changes or by SyncAncSet.
            if (_rancGuard) return;
            _rancGuard = true;
            // Only a box that became checked clears the other one; unchecking a box leaves its
            // partner alone.
            if (alpha) { if (_rancA.Checked) _rancO.Checked = false; }
            else { if (_rancO.Checked) _rancA.Checked = false; }
            // Alpha alone gives 5, Omega alone gives 6, and neither gives 0. _rset is left
            // untouched while set grades are disabled for the item.
            if (_rset.Enabled) _rset.Text = _rancA.Checked ? "5" : (_rancO.Checked ? "6" : "0");
            _rancGuard = false;
        }

        /// <summary>
        /// Works in the reverse direction: reads the grade from _rset and checks Alpha for 5 or
        /// Omega for 6, under the guard, so nothing is written back.
        /// </summary>
        private void SyncAncSet()
        {
            _rancGuard = true;
            int st = IntOf(_rset, 0);
            _rancA.Checked = st == 5; _rancO.Checked = st == 6;
            _rancGuard = false;
        }


        /// <summary>Fills the fields from a pasted /make string: [Level] [Skill] [Luck] [Opt0-7] [Exc 0-63] [SetGrade] [Harmony].</summary>
        private void ApplyMakeString()
        {
            // Only meaningful for Item rewards; for other types it is silently ignored.
            if (!string.Equals(Sel(_rkind), "Item", StringComparison.OrdinalIgnoreCase)) return;
            int ci = _rcat.SelectedIndex, ii = _ritem.SelectedIndex;
            if (ci < 0 || ci >= _data.Catalog.Count || ii < 0 || ii >= _data.Catalog[ci].Items.Count)
            { SetStatus("Select an item first, then Apply.", Accent); return; }
            var nums = new List<int>();
            // Every signed integer in the text is taken in order, whatever separators surround it.
            foreach (Match m in Regex.Matches(_rmakeStr.Text ?? "", @"-?\d+")) { int v; if (int.TryParse(m.Value, out v)) nums.Add(v); }
            // A second or third number above 1 cannot be a Skill or Luck flag, so the first two
            // are taken as item type and index and skipped. For example, "7 3 13 1 1 4 63 5" gives
            // offset 2, while "13 1 1 4 63" gives offset 0.
            int off = (nums.Count >= 3 && (nums[1] > 1 || nums[2] > 1)) ? 2 : 0; // skip leading item type + index
            // Missing trailing values, such as Set and Harmony, read as 0.
            Func<int, int> P = delegate(int i) { return (off + i < nums.Count) ? nums[off + i] : 0; };
            // Counted after the offset, so "7 3 13 1 1" is rejected: only three values remain.
            if (nums.Count - off < 5) { SetStatus("Need at least: Level Skill Luck Opt Exc", Accent); return; }
            var cur = _data.Catalog[ci].Items[ii];
            // Level is clamped to 0..MaxLevel of the item, so with MaxLevel 0 any pasted level
            // becomes 0.
            int lvl = Math.Max(0, Math.Min(Math.Max(0, cur.MaxLevel), P(0)));
            if (_rlevel.Enabled) _rlevel.Text = lvl.ToString();
            if (_rskill.Enabled) _rskill.Checked = P(1) != 0;
            if (_rluck.Enabled) _rluck.Checked = P(2) != 0;
            if (_ropt.Enabled) _ropt.Text = Math.Max(0, Math.Min(7, P(3))).ToString();
            int ex = P(4);
            // Bit k of the Exc number checks box k, so 63 checks all six boxes and 9 checks boxes
            // 0 and 3. Boxes disabled for this item are left as they are.
            for (int k = 0; k < 6; k++) if (_rexcC[k].Enabled) _rexcC[k].Checked = (ex & (1 << k)) != 0;
            if (_rset.Enabled)
            {
                // The set grade is clamped to 0..31, then Alpha/Omega are synced, so a pasted 5
                // checks Alpha.
                _rset.Text = Math.Max(0, Math.Min(31, P(5))).ToString();
                SyncAncSet();
            }
            if (_rharm.Enabled) _rharm.Text = Math.Max(0, Math.Min(255, P(6))).ToString();
            // Nothing is saved yet; the user still has to press Add or Update.
            SetStatus("Options filled from /make - check, then Add/Update.", Gold);
        }

        /// <summary>Името на вградената картинка: монета според типа или {type}-{idx}.jpg за предмет.</summary>
        private string CurrentImageName()
        {
            // Coin types map to fixed image names, and an item maps to "{type}-{idx}.jpg", such as
            // "7-3.jpg". Null means there is nothing to preview.
            string kind = Sel(_rkind);
            if (string.Equals(kind, "WCoinC", StringComparison.OrdinalIgnoreCase)) return "coin-wc.png";
            if (string.Equals(kind, "WCoinP", StringComparison.OrdinalIgnoreCase)) return "coin-wp.png";
            if (string.Equals(kind, "Goblin", StringComparison.OrdinalIgnoreCase)) return "coin-gp.png";
            int ci = _rcat.SelectedIndex, ii = _ritem.SelectedIndex;
            if (ci >= 0 && ci < _data.Catalog.Count && ii >= 0 && ii < _data.Catalog[ci].Items.Count)
                return _data.Catalog[ci].Type + "-" + _data.Catalog[ci].Items[ii].Idx + ".jpg";
            return null;
        }


        /// <summary>Item Image (_rimg): избран файл от packimg; без избор — builtin по предлагания каталожен път.</summary>
        private void RefreshImagePreview()
        {
            // A real packimg file (any index above the placeholder) takes priority over the
            // built-in image.
            if (_rimg.SelectedIndex > 0 && _rimg.SelectedItem != null && _api != null)
            {
                string f = _rimg.SelectedItem.ToString();
                string url = _api.ShopImageUrl(f);
                _imgPath.Text = "packimg\\" + f;
                // The cache is checked first, so a repeated selection shows at once without a
                // download.
                Image cc = LauncherApi.CachedWebImage(url);
                if (cc != null) { _imgPrev.Image = cc; return; }
                _imgPrev.Image = null;
                LauncherApi.LoadWebImageAsync(url).ContinueWith(t =>
                {
                    try { BeginInvoke((Action)(() =>
                    {
                        // The downloaded image is applied only if the same file is still selected,
                        // so a slow reply cannot overwrite a newer choice.
                        try { if (_rimg.SelectedItem != null && _rimg.SelectedItem.ToString() == f) _imgPrev.Image = t.Result; }
                        catch { }
                    })); } catch { }
                });
                return;
            }
            // With the placeholder chosen, the preview falls back to the built-in reward image
            // named after the type and item.
            string name = CurrentImageName();
            if (string.IsNullOrEmpty(name)) { _imgPrev.Image = null; _imgPath.Text = ""; return; }
            _imgPath.Text = "bpimg\\" + name;
            Image cached = LauncherApi.CachedRewardImage(name);
            if (cached != null) { _imgPrev.Image = cached; return; }
            _imgPrev.Image = null;
            LauncherApi.LoadRewardImageAsync(name).ContinueWith(t =>
            {
                // Uses the same staleness check, comparing the name computed now with the name
                // that was requested.
                try { BeginInvoke((Action)(() => { try { if (string.Equals(CurrentImageName(), name)) _imgPrev.Image = t.Result; } catch { } })); } catch { }
            });
        }

        /// <summary>Option Image (_rimg2): показва избрания packimg файл.</summary>
        private void RefreshImage2Preview()
        {
            // The Option Image has no built-in fallback: the placeholder, or a missing api, clears
            // the preview.
            if (_rimg2.SelectedIndex > 0 && _rimg2.SelectedItem != null && _api != null)
            {
                string f = _rimg2.SelectedItem.ToString();
                string url = _api.ShopImageUrl(f);
                Image cc = LauncherApi.CachedWebImage(url);
                if (cc != null) { _imgPrev2.Image = cc; return; }
                _imgPrev2.Image = null;
                LauncherApi.LoadWebImageAsync(url).ContinueWith(t =>
                {
                    try { BeginInvoke((Action)(() =>
                    {
                        // The image is applied only if that file is still selected when the
                        // download finishes.
                        try { if (_rimg2.SelectedItem != null && _rimg2.SelectedItem.ToString() == f) _imgPrev2.Image = t.Result; }
                        catch { }
                    })); } catch { }
                });
                return;
            }
            _imgPrev2.Image = null;
        }
        /// <summary>
        /// Bind defaults to on only for Item rewards on the Free track; coin rewards and Premium
        /// items start unbound.
        /// </summary>
        private void AutoBindDefault() { bool item = string.Equals(Sel(_rkind), "Item", StringComparison.OrdinalIgnoreCase); _rbind.Checked = item && string.Equals(Sel(_rrow), "Free", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Reads the form into a new reward. Need defaults to 0 and Amount is at least 1. For an
        /// Item reward without a valid category or item, it sets a status message and returns null.
        /// </summary>
        private BpRewardAdmin BuildReward()
        {
            var r = new BpRewardAdmin();
            r.Row = Sel(_rrow); r.Kind = Sel(_rkind); r.Need = IntOf(_rneed, 0);
            r.Amount = Math.Max(1, IntOf(_ramount, 1));
            if (string.Equals(r.Kind, "Item", StringComparison.OrdinalIgnoreCase))
            {
                int ci = _rcat.SelectedIndex; if (ci < 0 || ci >= _data.Catalog.Count) { SetStatus("Pick a category", Accent); return null; }
                r.ItemType = _data.Catalog[ci].Type;
                int ii = _ritem.SelectedIndex; if (ii < 0 || ii >= _data.Catalog[ci].Items.Count) { SetStatus("Pick an item", Accent); return null; }
                r.ItemIndex = _data.Catalog[ci].Items[ii].Idx;
                // Level is clamped to 0..15 here, whatever was typed in the field.
                r.ItemLevel = Clamp(IntOf(_rlevel, 0), 0, 15);
                r.ItemDur = Math.Max(0, IntOf(_rdur, 0));
                // The same type * 512 + index key that the SpecialItems lookups use elsewhere in
                // the panel.
                int spc = r.ItemType * 512 + r.ItemIndex;
                if (SpecialItems.IsSpecial(spc))
                {
                    int lvl = r.ItemLevel, dur = r.ItemDur;
                    // For special items, the Dur/stack box value is converted back into the stored
                    // level and durability pair; LoadRewardIntoForm uses DurBoxValue for the
                    // opposite direction.
                    SpecialItems.FromDurBox(spc, r.ItemDur, ref lvl, ref dur);
                    r.ItemLevel = lvl; r.ItemDur = dur;
                }
                r.Skill = _rskill.Checked ? 1 : 0; r.Luck = _rluck.Checked ? 1 : 0; r.Bind = _rbind.Checked ? 1 : 0;
                r.OptAdd = Clamp(IntOf(_ropt, 0), 0, 7);
                // Builds the bit mask from the checked boxes; for example, boxes 0 and 3 give 1 |
                // 8 = 9.
                r.Exc = 0; for (int i = 0; i < 6; i++) if (_rexcC[i].Checked) r.Exc |= 1 << i;
                // Set is clamped to 0..31; Harmony and the 380 field are passed on as typed,
                // falling back to 0.
                r.OptSet = Clamp(IntOf(_rset, 0), 0, 31); r.OptHarmony = IntOf(_rharm, 0); r.OptEx = IntOf(_rex, 0);
                r.SockBonus = IntOf(_rsockb, 0);
                // An empty or unparsable socket field becomes 255.
                for (int i = 0; i < 5; i++) r.Sock[i] = IntOf(_rsock[i], 255);
            }
            // Index 0 is the placeholder, so it is stored as an empty name.
            r.Img = (_rimg.SelectedItem != null && _rimg.SelectedIndex > 0) ? _rimg.SelectedItem.ToString() : "";
            r.Img2 = (_rimg2.SelectedItem != null && _rimg2.SelectedIndex > 0) ? _rimg2.SelectedItem.ToString() : "";
            return r;
        }

        // ---- Actions ----
        private void AddReward()
        {
            // A positive season id is required; 0 means no season is chosen.
            if (_api == null || _curSeason <= 0) { SetStatus("Pick a season first", Accent); return; }
            var r = BuildReward(); if (r == null) return;
            // The button is disabled until the reply arrives, so a second click cannot send the
            // same reward again; the continuation re-enables it whatever the outcome.
            SetStatus("Adding...", InkSoft); _radd.Enabled = false;
            _api.BpAddRewardAsync(_curSeason, r).ContinueWith(t =>
            {
                try { BeginInvoke((Action)(() => { _radd.Enabled = true; AfterChange(t, "Reward added."); })); } catch { }
            });
        }

        private void OnSelectReward()
        {
            // Ignored while LoadRewardIntoForm is changing the form.
            if (_loadingSel) return;
            int idx = _rlist.SelectedIndex;
            // Deselecting keeps the form contents but drops the edit target, so Update is disabled
            // again.
            if (idx < 0 || idx >= _data.Rewards.Count) { _editingId = 0; _rupd.Enabled = false; return; }
            var r = _data.Rewards[idx]; _editingId = r.Id; _rupd.Enabled = true;
            LoadRewardIntoForm(r);
        }

        /// <summary>Попълва формата с избраната награда.</summary>
        private void LoadRewardIntoForm(BpRewardAdmin r)
        {
            // The flag stays set through every change below, so OnSelectReward and the image combo
            // handlers are not re-entered; the finally block clears it even if a step throws.
            _loadingSel = true;
            try
            {
                // Any row other than Premium loads as Free. Setting the row fires AutoBindDefault;
                // for items, the stored Bind is written afterwards, so the saved value wins.
                _rrow.SelectedItem = string.Equals(r.Row, "Premium", StringComparison.OrdinalIgnoreCase) ? "Premium" : "Free";
                _rneed.Text = r.Need.ToString();
                // An unknown kind falls back to Item.
                string kind = _rkind.Items.Contains(r.Kind) ? r.Kind : "Item";
                // Setting the kind fires ToggleItemFields, which may reset option fields for the
                // item still shown; the stored values are written after that.
                _rkind.SelectedItem = kind;
                _ramount.Text = r.Amount.ToString();
                if (string.Equals(r.Kind, "Item", StringComparison.OrdinalIgnoreCase))
                {
                    int catIdx = -1;
                    // The category is found by item type and the item by Idx; if either is
                    // missing, the previous selection stays.
                    for (int c = 0; c < _data.Catalog.Count; c++) if (_data.Catalog[c].Type == r.ItemType) { catIdx = c; break; }
                    if (catIdx >= 0)
                    {
                        // FillItems is also called directly, because selecting the category that
                        // is already selected raises no event.
                        _rcat.SelectedIndex = catIdx; FillItems();
                        int itIdx = -1;
                        for (int i = 0; i < _data.Catalog[catIdx].Items.Count; i++) if (_data.Catalog[catIdx].Items[i].Idx == r.ItemIndex) { itIdx = i; break; }
                        if (itIdx >= 0) _ritem.SelectedIndex = itIdx;
                    }
                    // The Dur/stack box gets DurBoxValue, the inverse of the FromDurBox conversion
                    // in BuildReward.
                    _rlevel.Text = r.ItemLevel.ToString(); _rdur.Text = SpecialItems.DurBoxValue(r.ItemType * 512 + r.ItemIndex, r.ItemLevel, r.ItemDur).ToString();
                    _rskill.Checked = r.Skill != 0; _rluck.Checked = r.Luck != 0; _rbind.Checked = r.Bind != 0;
                    _ropt.Text = r.OptAdd.ToString(); _rset.Text = r.OptSet.ToString();
                    for (int i = 0; i < 6; i++) _rexcC[i].Checked = (r.Exc & (1 << i)) != 0;
                    _rharm.Text = r.OptHarmony.ToString(); _rex.Text = r.OptEx.ToString(); _rsockb.Text = r.SockBonus.ToString();
                    for (int i = 0; i < 5; i++) _rsock[i].Text = r.Sock[i].ToString();
                    // Runs last, so options the item cannot have are zeroed and Alpha/Omega are
                    // synced from the set grade just loaded.
                    ApplyItemCaps(); // refresh caps/tips to match this item
                }
                // Stored image names are reselected; a name missing from the current listing is
                // added, so it stays visible.
                SelectCombo(_rimg, r.Img, 0);
                SelectCombo(_rimg2, r.Img2, 0);
                RefreshImagePreview(); RefreshImage2Preview();
            }
            finally { _loadingSel = false; }
        }

        /// <summary>
        /// An empty value picks the fallback index; a value missing from the list is appended
        /// first, so the saved name is kept rather than lost.
        /// </summary>
        private static void SelectCombo(ComboBox cb, string val, int fallback)
        {
            if (string.IsNullOrEmpty(val)) { cb.SelectedIndex = fallback; return; }
            if (!cb.Items.Contains(val)) cb.Items.Add(val);
            cb.SelectedItem = val;
        }

        private void UpdateReward()
        {
            // Needs a reward chosen from the list. The reward keeps its id, and the form supplies
            // every other field.
            if (_api == null || _editingId <= 0) { SetStatus("Pick a reward from the list first", Accent); return; }
            var r = BuildReward(); if (r == null) return;
            SetStatus("Updating...", InkSoft); _rupd.Enabled = false;
            _api.BpUpdateRewardAsync(_editingId, r).ContinueWith(t =>
            {
                try { BeginInvoke((Action)(() => { _rupd.Enabled = true; AfterChange(t, "Reward updated."); })); } catch { }
            });
        }

        private void RemoveReward()
        {
            int idx = _rlist.SelectedIndex;
            // The list index is used directly as an index into _data.Rewards, relying on
            // RefreshRewardList keeping the same order.
            if (_api == null || idx < 0 || idx >= _data.Rewards.Count) return;
            int id = _data.Rewards[idx].Id;
            // Asks before removing; any answer other than Yes cancels.
            if (MessageBox.Show("Remove this reward?", "AlnoVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _api.BpDelRewardAsync(id).ContinueWith(t => { try { BeginInvoke((Action)(() => AfterChange(t, "Reward removed."))); } catch { } });
        }

        private void ToggleReward()
        {
            int idx = _rlist.SelectedIndex;
            if (_api == null || idx < 0 || idx >= _data.Rewards.Count) return;
            int id = _data.Rewards[idx].Id;
            // Only the id is sent; the new enabled state comes back in the refreshed snapshot.
            _api.BpToggleRewardAsync(id).ContinueWith(t => { try { BeginInvoke((Action)(() => AfterChange(t, "Reward toggled."))); } catch { } });
        }

        private void NewSeason()
        {
            if (_api == null) return;
            // Creates a season with a fixed placeholder name; it is renamed later through the
            // season editor and Save.
            _api.BpNewSeasonAsync("New Season").ContinueWith(t => { try { BeginInvoke((Action)(() => AfterChange(t, "New season created (inactive)."))); } catch { } });
        }

        private void SaveSeason()
        {
            if (_api == null) return;
            var cur = CurSeasonObj();
            if (cur == null) { SetStatus("No season selected", Accent); return; }
            // Dates are sent as trimmed text, with no format check here. Max points is at least 1,
            // and 500 when the field is not a number.
            var s = new BpSeasonAdmin { Id = cur.Id, Name = _sName.Text.Trim(), Start = _sStart.Text.Trim(), End = _sEnd.Text.Trim(),
                MaxPoints = Math.Max(1, IntOf(_sMax, 500)), Active = _sActive.Checked };
            SetStatus("Saving...", InkSoft); _sSave.Enabled = false;
            _api.BpSaveSeasonAsync(s).ContinueWith(t => { try { BeginInvoke((Action)(() => { _sSave.Enabled = true; AfterChange(t, "Season saved."); })); } catch { } });
        }

        private void DeleteSeason()
        {
            if (_api == null) return;
            var cur = CurSeasonObj();
            if (cur == null) { SetStatus("No season selected", Accent); return; }
            // The confirmation names the season, since the delete also covers all its rewards,
            // points and logs.
            if (MessageBox.Show("Delete season \"" + cur.Name + "\" and ALL its rewards, points and logs?", "AlnoVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _api.BpDelSeasonAsync(cur.Id, cur.Name).ContinueWith(t => { try { BeginInvoke((Action)(() => { if (!t.IsFaulted) _curSeason = 0; AfterChange(t, "Season deleted."); })); } catch { } });
        }

        /// <summary>Качва картинка в packimg и я избира в съответното поле.</summary>
        private void UploadImage() { UploadTo(_rimg, _rup, "Item Image"); }
        private void UploadImage2() { UploadTo(_rimg2, _rup2, "Option Image"); }
        /// <summary>
        /// Shared by both image slots; the target combo and button passed in decide which slot is
        /// filled.
        /// </summary>
        private void UploadTo(ComboBox target, FlatButton btn, string label)
        {
            if (_api == null) return;
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                // Only these image extensions are offered in the file dialog.
                dlg.Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string path = dlg.FileName;
                SetStatus("Uploading...", InkSoft);
                // The button is disabled for the upload and re-enabled when the reply arrives,
                // whether it succeeded or not.
                btn.Enabled = false;
                _api.ShopUploadImageAsync(path).ContinueWith(t =>
                {
                    try { BeginInvoke((Action)(() =>
                    {
                        btn.Enabled = true;
                        if (t.IsFaulted) { SetStatus("Upload failed: " + FaultMsg(t), Accent); return; }
                        string file = null;
                        try { file = t.Result; } catch { }
                        // An empty returned name counts as a failure even when the task did not
                        // fault.
                        if (string.IsNullOrEmpty(file)) { SetStatus("Upload failed", Accent); return; }
                        // The file is added if missing, so it can be selected before the next full
                        // image listing.
                        if (!target.Items.Contains(file)) target.Items.Add(file);
                        target.SelectedItem = file; // triggers RefreshImagePreview/RefreshImage2Preview
                        SetStatus("Uploaded (" + label + "): " + file + " - натисни Add/Update", Gold);
                    })); } catch { }
                });
            }
        }

        /// <summary>
        /// Shared continuation for every change: a fault shows its message and keeps the old data,
        /// otherwise the returned snapshot replaces all lists.
        /// </summary>
        private void AfterChange(Task<BpAdminData> t, string okMsg)
        {
            if (t.IsFaulted) { SetStatus(FaultMsg(t), Accent); return; }
            Apply(SafeResult(t)); SetStatus(okMsg, Gold);
        }

        /// <summary>
        /// Returns "" when nothing is selected, so the string comparisons never see null.
        /// </summary>
        private static string Sel(ComboBox c) { return c.SelectedItem == null ? "" : c.SelectedItem.ToString(); }
        /// <summary>
        /// Strips spaces, commas, dots and apostrophes before parsing, so "1,300,000" and "1 300
        /// 000" both give 1300000; anything still unparsable returns the default.
        /// </summary>
        private static int IntOf(TextBox t, int def) { int v; return int.TryParse(Regex.Replace(t.Text ?? "", @"[\s,.']", ""), out v) ? v : def; }
        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }
        private void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }
        /// <summary>
        /// Shows the innermost exception's message, or "error" when there is none or reading it
        /// throws.
        /// </summary>
        private static string FaultMsg(Task t) { try { var ex = t.Exception != null ? t.Exception.GetBaseException() : null; return ex != null ? ex.Message : "error"; } catch { return "error"; } }

        // ---- styling helpers ----
        private void StyleField(TextBox tb) { tb.BackColor = Field; tb.ForeColor = Ink; tb.BorderStyle = BorderStyle.FixedSingle; tb.Font = new Font("Segoe UI", 9.5f); }
        private void StyleCombo(ComboBox c) { c.BackColor = Field; c.ForeColor = Ink; c.Font = new Font("Segoe UI", 9); }
        private static void StyleBtn(FlatButton b, Color normal, Color hover, Color fore) { b.Normal = normal; b.Hover = hover; b.ForeColor = fore; b.Font = new Font("Segoe UI", 9, FontStyle.Bold); b.Size = new Size(96, 30); }
        private void MiniHdr(Label l, string t) { l.Text = t; l.ForeColor = Gold; l.Font = new Font("Segoe UI", 9, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }
        private void MiniCap(Label l, string t) { l.Text = t; l.ForeColor = InkSoft; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }

        /// <summary>
        /// Places every control by absolute coordinates on each resize: a fixed 230-wide season
        /// column on the left, and the editor column to its right starting at x 278.
        /// </summary>
        private void DoLayout()
        {
            _close.Location = new Point(Width - _close.Width - 14, 14);

            int top = 64, left = 24;
            int colW = 230;
            // left: seasons
            int infoTop = Height - 66;
            int bottom = infoTop - 34; // keep room for buttons under it
            // The season list ends 8px above its buttons but never shrinks below 80px.
            _seasons.Bounds = new Rectangle(left, top, colW, Math.Max(80, bottom - 8 - top));
            _newSeason.Location = new Point(left, bottom);
            _delSeason.Location = new Point(left + 100, bottom);

            // right: season editor + rewards
            int rightX = left + colW + 24;
            // The editor column is at least 300 wide; for example, Width 1000 gives 1000 - 278 -
            // 24 = 698.
            int rightW = Math.Max(300, Width - rightX - left);
            int ry = top - 10;
            _hdrSeason.Location = new Point(rightX, ry); ry += 18;
            // The season fields split the column into four equal slots with 8px gaps; at 698 wide,
            // each slot is 174 and each box 166.
            int cW = rightW / 4;
            PlaceCap(_lsName, _sName, rightX, ry, cW - 8);
            PlaceCap(_lsStart, _sStart, rightX + cW, ry, cW - 8);
            PlaceCap(_lsEnd, _sEnd, rightX + cW * 2, ry, cW - 8);
            PlaceCap(_lsMax, _sMax, rightX + cW * 3, ry, cW - 8);
            ry += 44;
            _sActive.Location = new Point(rightX, ry + 3); _sSave.Location = new Point(rightX + 160, ry); ry += 38;

            _hdrRewards.Location = new Point(rightX, ry); ry += 17;
            // The reward list is a fixed 92px high, and everything below it is placed relative to
            // its bottom.
            _rlist.Bounds = new Rectangle(rightX, ry, rightW, 92); ry = _rlist.Bottom + 6;
            _rtoggle.Location = new Point(rightX, ry); _rdel.Location = new Point(rightX + 100, ry); ry += 36;

            _hdrAdd.Location = new Point(rightX, ry); ry += 17;
            _lRow.Location = new Point(rightX, ry); _lNeed.Location = new Point(rightX + 100, ry); _lKind.Location = new Point(rightX + 170, ry); _lAmt.Location = new Point(rightX + 270, ry); ry += 14;
            _rrow.Bounds = new Rectangle(rightX, ry, 94, 24); _rneed.Bounds = new Rectangle(rightX + 100, ry, 60, 24); _rkind.Bounds = new Rectangle(rightX + 170, ry, 90, 24); _ramount.Bounds = new Rectangle(rightX + 270, ry, 60, 24); ry += 28;

            _lCat.Location = new Point(rightX, ry); _lItem.Location = new Point(rightX + 190, ry); _lLvl.Location = new Point(rightX + 190 + 210, ry); ry += 14;
            _rcat.Bounds = new Rectangle(rightX, ry, 180, 24); _ritem.Bounds = new Rectangle(rightX + 190, ry, 200, 24); _rlevel.Bounds = new Rectangle(rightX + 190 + 210, ry, 44, 24);
            _lDur.Location = new Point(rightX + 190 + 210 + 54, ry - 14); _rdur.Bounds = new Rectangle(rightX + 190 + 210 + 54, ry, 54, 24); ry += 46;

            _rskill.Location = new Point(rightX, ry + 3); _rluck.Location = new Point(rightX + 60, ry + 3); _rbind.Location = new Point(rightX + 120, ry + 3);
            _lOpt.Location = new Point(rightX + 210, ry - 14); _ropt.Bounds = new Rectangle(rightX + 210, ry, 48, 24);
            _lSet.Location = new Point(rightX + 266, ry - 14); _rset.Bounds = new Rectangle(rightX + 266, ry, 44, 24);
            _lHarm.Location = new Point(rightX + 318, ry - 14); _rharm.Bounds = new Rectangle(rightX + 318, ry, 54, 24);
            _lEx.Location = new Point(rightX + 382, ry - 14); _rex.Bounds = new Rectangle(rightX + 382, ry, 44, 24);
            ry += 34;

            _lExc.Location = new Point(rightX, ry); ry += 16;
            int half = Math.Max(150, rightW / 2);
            // The excellent boxes sit two per row in three rows of 18px; the column offset half is
            // at least 150, for example 349 at 698 wide.
            for (int i = 0; i < 6; i++) _rexcC[i].Location = new Point(rightX + (i % 2) * half, ry + (i / 2) * 18);
            ry += 62;
            _rancA.Location = new Point(rightX, ry); _rancO.Location = new Point(rightX + 90, ry); ry += 24;
            _lSock.Location = new Point(rightX, ry); ry += 14;
            for (int i = 0; i < 5; i++) _rsock[i].Bounds = new Rectangle(rightX + i * 54, ry, 48, 24);
            _lSockB.Location = new Point(rightX + 270 + 6, ry - 14); _rsockb.Bounds = new Rectangle(rightX + 270 + 6, ry, 54, 24); ry += 30;
            _rTipsLbl.Location = new Point(rightX, ry); ry += 15;
            _rtips.Bounds = new Rectangle(rightX, ry, Math.Max(200, rightW), 58); ry += 62;
            _rMakeLbl.Location = new Point(rightX, ry); ry += 15;
            _rmakeStr.Bounds = new Rectangle(rightX, ry, Math.Max(140, rightW - 64), 24); _rmakeApply.Location = new Point(rightX + Math.Max(140, rightW - 64) + 6, ry); ry += 30;
            _radd.Location = new Point(rightX, ry); _rupd.Location = new Point(rightX + 128, ry); _status.Location = new Point(rightX + 236, ry + 8); ry += 40;

            // The image area splits into two halves of at least 180; at 698 wide, half2 is 345 and
            // each combo is 269 wide, leaving room for its upload button.
            int ibY = ry, half2 = Math.Max(180, (rightW - 8) / 2), piW = Math.Max(90, half2 - 76);
            _lImgSel.Location = new Point(rightX, ibY); _lImg2Sel.Location = new Point(rightX + half2 + 8, ibY);
            _rimg.Bounds = new Rectangle(rightX, ibY + 15, piW, 24); _rup.Location = new Point(rightX + piW + 6, ibY + 14);
            _rimg2.Bounds = new Rectangle(rightX + half2 + 8, ibY + 15, piW, 24); _rup2.Location = new Point(rightX + half2 + 8 + piW + 6, ibY + 14);
            _imgPrev.Location = new Point(rightX, ibY + 44);
            _imgPath.Bounds = new Rectangle(rightX + 56, ibY + 46, Math.Max(90, half2 - 56), 44);
            _imgPrev2.Location = new Point(rightX + half2 + 8, ibY + 44);

            // The help text sits at the panel bottom unless the form reaches lower; then it
            // follows the form, and AutoScroll lets the panel scroll to it.
            int infoY = Math.Max(infoTop, ibY + 100);
            _info.Bounds = new Rectangle(left, infoY, Width - left * 2, 60);
        }

        /// <summary>
        /// The caption goes at the given point and the box 16px below it, with the given width.
        /// </summary>
        private void PlaceCap(Label cap, TextBox tb, int x, int y, int w) { cap.Location = new Point(x, y); tb.Bounds = new Rectangle(x, y + 16, w, 23); }
        /// <summary>
        /// Shared colour palette for backgrounds, fields, text, buttons and status messages.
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
        /// <summary>
        /// Each label array has six entries, one per excellent bit index, matching the six check
        /// boxes.
        /// </summary>
        private static readonly string[] WeaponExc = { "Mana after kill +Mana/8", "Life after kill +HP/8", "Attack speed +7", "Damage +2%", "Damage +level/20", "Excellent damage rate +10%" };
        private static readonly string[] DefenseExc = { "Zen +30%", "Defense success +10%", "Reflect damage +5%", "Damage decrease +4%", "Max Mana +4%", "Max HP +4%" };
        private static readonly string[] WingExc = { "Reflect damage", "Full AG recovery", "Full HP recovery", "Ignore enemy defense", "Add-opt (defense)", "Add-opt (special)" };
    }
}
