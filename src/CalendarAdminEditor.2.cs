/*
 * Builds a scrolling WinForms panel for editing one calendar day's rewards, split into four tiers
 * (tier 0 for everyone, tiers 1 to 3 for VIP groups), with the row list on the left and an add-row
 * form on the right. Open resets the state, loads the item catalog once through the launcher API
 * when needed, then LoadDay fetches the day and RenderTier shows the active tier. ApplyKind and
 * ApplyItemCaps enable and clamp the form for the chosen reward kind and picked item. BuildReward
 * turns the form into a CalAdminReward, which AddReward appends or UpdateSelected swaps in. A
 * dirty flag, checked by ConfirmLeave before closing or changing day, tracks unsaved edits, and
 * SaveDay sends every tier back; async results return to the UI thread through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Update
{
    /// <summary>
    /// In-shell calendar editor (no popup window).
    /// Pick a day at the top, edit its rewards below. One reward = one
    /// row = one delivery code + quantity. Rows are grouped by VIP tier: a row
    /// tagged "VIP group 2" is only given to members in that group, so one day
    /// can run several competing progressions at the same time.
    /// </summary>
    internal sealed class CalendarAdminEditor : Panel
    {
        /// <summary>
        /// Local aliases for CalendarPanel's static palette, so this editor draws with the same
        /// colours as that panel.
        /// </summary>
        private static readonly Color Bg = CalendarPanel.Bg, Card = CalendarPanel.PanelBg,
            Field = CalendarPanel.Panel2, Ink = CalendarPanel.Ink, Muted = CalendarPanel.Muted, Edge = CalendarPanel.Edge,
            Gold = CalendarPanel.Gold, Good = CalendarPanel.Good, Bad = CalendarPanel.Bad, Accent = CalendarPanel.Accent;

        // Excellent option labels for the row picker; ItemOptionCaps.ExcLabels
        // may override them per item.
        private static readonly string[] WeaponExc = {
            "Mana after kill +Mana/8", "Life after kill +HP/8", "Attack speed +7", "Damage +2%", "Damage +level/20", "Excellent damage rate +10%"
        };
        /// <summary>
        /// Each label array holds six entries, and index i labels excellent bit 1 &lt;&lt; i in
        /// BuildReward and LoadSelectedRow, so the order decides which bit a checkbox sets.
        /// </summary>
        private static readonly string[] DefenseExc = {
            "Zen +30%", "Defense success +10%", "Reflect +5%", "Damage decrease +4%", "Max Mana +4%", "Max HP +4%"
        };
        private static readonly string[] WingExc = {
            "Reflect damage", "Full AG recovery", "Full HP recovery", "Ignore defense", "Add-opt (defense)", "Add-opt (special)"
        };

        /// <summary>
        /// Stays null until Bind is called; Open, LoadDay and SaveDay check it and skip all server
        /// work while it is null.
        /// </summary>
        private LauncherApi _api;
        /// <summary>
        /// Working copy of the open day, with Tiers indexed 0..3; Open replaces it with an empty
        /// day, then LoadDay replaces it with the server result.
        /// </summary>
        private CalAdminDay _day = new CalAdminDay();
        /// <summary>
        /// Selects which of _day.Tiers the list, Add, Update, Remove and Clear tier act on.
        /// </summary>
        private int _tier;                       // viewed tab: 0..3
        private readonly List<RcItem> _items = new List<RcItem>();   // full item catalog
        /// <summary>
        /// Kept parallel to _pick.Items, so picker index i is the item at _shown[i]; SelItem
        /// depends on this alignment.
        /// </summary>
        private readonly List<RcItem> _shown = new List<RcItem>();   // currently filtered
        /// <summary>
        /// Set only after a successful catalog fetch, so a failed fetch is tried again on the next
        /// Open.
        /// </summary>
        private bool _catalogLoaded;
        /// <summary>
        /// Set by edits to rows, note, special flag and double-XP level; cleared after a load or a
        /// successful save.
        /// </summary>
        private bool _dirty;                     // unsaved changes in _day
        /// <summary>
        /// True while code itself assigns _pickDate.Value, so that ValueChanged does not call GoDay
        /// back into Open.
        /// </summary>
        private bool _loadingDate;               // picker sync guard

        /// <summary>
        /// Raised only after ConfirmLeave agrees, so unsaved edits are either saved or discarded
        /// before the host closes the editor.
        /// </summary>
        public event EventHandler CloseRequested;
        /// <summary>
        /// Raised after the server reports a successful save.
        /// </summary>
        public event EventHandler Saved;

        private readonly Label _hdr = new Label();
        private readonly FlatButton _close = new FlatButton();
        private readonly FlatButton _prevDay = new FlatButton(), _nextDay = new FlatButton();
        private readonly DateTimePicker _pickDate = new DateTimePicker();
        private readonly CheckBox _special = new CheckBox();
        private readonly Label _lNote = new Label();
        private readonly TextBox _note = new TextBox();
        private readonly Label _lDvip = new Label();
        private readonly TextBox _dvip = new TextBox();   // double-XP from VIP level X of this day's tier (0 = off)
        /// <summary>
        /// One button per tier; the array index is the tier number.
        /// </summary>
        private readonly FlatButton[] _tabs = new FlatButton[4];
        private readonly ListBox _list = new ListBox();
        private readonly FlatButton _remove = new FlatButton(), _update = new FlatButton(), _clear = new FlatButton();

        private readonly Label _lKind = new Label();
        private readonly ComboBox _kind = new ComboBox();
        private readonly TextBox _search = new TextBox();
        private readonly ListBox _pick = new ListBox();      // item catalog picker
        private readonly Label _lLevel = new Label(), _lAdd = new Label(), _lDur = new Label();
        private readonly ComboBox _level = new ComboBox();
        private readonly ComboBox _addopt = new ComboBox();
        private readonly TextBox _dur = new TextBox();
        private readonly CheckBox _skill = new CheckBox(), _luck = new CheckBox(), _bind = new CheckBox();
        private readonly Label _lExc = new Label();
        private readonly CheckBox[] _exc = new CheckBox[6];
        private readonly Label _lAnc = new Label(), _lHarm = new Label();
        private readonly TextBox _anc = new TextBox(), _harm = new TextBox();
        private readonly Label _lQty = new Label(), _lLabel = new Label(), _lVipT = new Label();
        private readonly TextBox _qty = new TextBox();        // also WCoin/Goblin amount
        private readonly TextBox _label = new TextBox();       // fallback text when item misses from the catalog
        private readonly ComboBox _vipT = new ComboBox();      // VIP tier 1..3 for vip rows
        private readonly FlatButton _add = new FlatButton();
        private readonly FlatButton _save = new FlatButton();
        private readonly Label _status = new Label();

        public CalendarAdminEditor()
        {
            // Builds and styles every control once; the data is filled in later by Open and
            // LoadDay.
            DoubleBuffered = true; BackColor = Bg;
            AutoScroll = true;            // forms taller than the window scroll
            AutoScrollMargin = new Size(0, 12);

            _hdr.Font = new Font("Segoe UI", 13f, FontStyle.Bold); _hdr.ForeColor = Gold; _hdr.AutoSize = false;
            Controls.Add(_hdr);

            _close.Text = "✕"; _close.Normal = Edge; _close.Hover = Bad; _close.ForeColor = Ink;
            _close.Font = new Font("Segoe UI", 11f); _close.Size = new Size(34, 28);
            // The handler is copied to a local before the null check and the call.
            _close.Click += delegate { if (ConfirmLeave()) { var h = CloseRequested; if (h != null) h(this, EventArgs.Empty); } };
            Controls.Add(_close);

            // date navigator — each day is its own reward table
            Btn(_prevDay, "◀", Field, Accent, Ink); _prevDay.Size = new Size(34, 28);
            Btn(_nextDay, "▶", Field, Accent, Ink); _nextDay.Size = new Size(34, 28);
            // Prev and next shift the picker's date by one day; GoDay ignores a target equal to
            // the open date and asks before leaving unsaved edits.
            _prevDay.Click += delegate { GoDay(_pickDate.Value.AddDays(-1)); };
            _nextDay.Click += delegate { GoDay(_pickDate.Value.AddDays(1)); };
            _pickDate.Format = DateTimePickerFormat.Custom; _pickDate.CustomFormat = "yyyy-MM-dd  ddd";
            _pickDate.Font = new Font("Segoe UI", 10f, FontStyle.Bold); _pickDate.Width = 150;
            // Only user changes reach GoDay; code-driven changes run under the _loadingDate guard.
            _pickDate.ValueChanged += delegate { if (!_loadingDate) GoDay(_pickDate.Value); };
            Controls.Add(_prevDay); Controls.Add(_pickDate); Controls.Add(_nextDay);

            Chk(_special, "Special day");
            _lNote.Text = "Note"; _lNote.ForeColor = Muted; _lNote.Font = new Font("Segoe UI", 8f, FontStyle.Bold); _lNote.AutoSize = true;
            Fld(_note); _note.MaxLength = 100;
            Controls.Add(_special); Controls.Add(_lNote); Controls.Add(_note);

            // Double-XP rule for this day: everyone in its tier at or above this
            // level gets x2 XP. 0 disables it.
            _lDvip.Text = "VIP x2 from level (0 = off)"; _lDvip.ForeColor = Muted;
            _lDvip.Font = new Font("Segoe UI", 8f, FontStyle.Bold); _lDvip.AutoSize = true;
            Fld(_dvip); _dvip.MaxLength = 3; _dvip.Text = "0";
            // Any edit to the double-XP box counts as an unsaved change.
            _dvip.TextChanged += delegate { _dirty = true; };
            Controls.Add(_lDvip); Controls.Add(_dvip);

            string[] tierNames = { "All (no VIP)", "VIP group 1", "VIP group 2", "VIP group 3" };
            for (int i = 0; i < 4; i++)
            {
                // The loop variable is copied because a for-loop variable is shared by every
                // lambda, so without t every tab would see the final value 4.
                int t = i;
                _tabs[i] = new FlatButton { Text = tierNames[i], Font = new Font("Segoe UI", 9f, FontStyle.Bold), Size = new Size(116, 28) };
                _tabs[i].Click += delegate { _tier = t; RenderTier(); };
                Controls.Add(_tabs[i]);
            }

            _list.BackColor = Field; _list.ForeColor = Ink; _list.BorderStyle = BorderStyle.FixedSingle;
            _list.Font = new Font("Consolas", 9f); _list.IntegralHeight = false;
            // Picking a row copies it back into the form so it can be changed and applied with
            // Update sel.
            _list.SelectedIndexChanged += delegate { LoadSelectedRow(); };
            Controls.Add(_list);
            Btn(_remove, "Remove", Edge, Bad, Ink); _remove.Click += delegate { RemoveSel(); };
            Btn(_update, "Update sel.", Field, Accent, Ink); _update.Click += delegate { UpdateSelected(); };
            // Empties only the active tier and asks nothing; the loss stays local until SAVE DAY.
            Btn(_clear, "Clear tier", Edge, Bad, Ink); _clear.Click += delegate { _day.Tiers[_tier].Clear(); _dirty = true; RenderTier(); };
            _special.CheckedChanged += delegate { _dirty = true; };
            _note.TextChanged += delegate { _dirty = true; };
            Controls.Add(_remove); Controls.Add(_update); Controls.Add(_clear);

            // add-row form for the selected tab's tier
            _lKind.Text = "Reward"; _lKind.ForeColor = Muted; _lKind.Font = new Font("Segoe UI", 8f, FontStyle.Bold); _lKind.AutoSize = true;
            _kind.DropDownStyle = ComboBoxStyle.DropDownList; _kind.BackColor = Field; _kind.ForeColor = Ink; _kind.Font = new Font("Segoe UI", 9f);
            // The index order here must match KindKey and the switch in LoadSelectedRow, which map
            // indices 0..4 to item, wcoinc, wcoinp, goblin and vip.
            _kind.Items.AddRange(new object[] { "Item", "WCoinC", "WCoinP", "Goblin", "VIP (removed)" }); _kind.SelectedIndex = 0;
            _kind.SelectedIndexChanged += delegate { ApplyKind(); };
            Controls.Add(_lKind); Controls.Add(_kind);

            Fld(_search); SetPh(_search, "search item...");
            _search.TextChanged += delegate { FilterItems(); };
            _pick.BackColor = Field; _pick.ForeColor = Ink; _pick.BorderStyle = BorderStyle.FixedSingle;
            _pick.Font = new Font("Segoe UI", 9f); _pick.IntegralHeight = false;
            _pick.SelectedIndexChanged += delegate { ApplyItemCaps(); };  // caps follow the picked item
            Controls.Add(_search); Controls.Add(_pick);

            _lLevel.Text = "Level"; _lAdd.Text = "Extra opt"; _lDur.Text = "Stack/dur";
            foreach (Label l in new[] { _lLevel, _lAdd, _lDur }) { l.ForeColor = Muted; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }
            _level.DropDownStyle = ComboBoxStyle.DropDownList; _level.BackColor = Field; _level.ForeColor = Ink; _level.Font = new Font("Segoe UI", 9f);
            for (int i = 0; i <= 15; i++) _level.Items.Add("+" + i);   // per-item cap applied by ApplyItemCaps on pick
            _level.SelectedIndex = 0;
            _addopt.DropDownStyle = ComboBoxStyle.DropDownList; _addopt.BackColor = Field; _addopt.ForeColor = Ink; _addopt.Font = new Font("Segoe UI", 9f);
            // Index i shows +i*4, e.g. index 3 shows "+12"; the stored Opt is the index, not the
            // shown number.
            for (int i = 0; i <= 7; i++) _addopt.Items.Add(i == 0 ? "none" : "+" + (i * 4));
            _addopt.SelectedIndex = 0;
            Fld(_dur); _dur.Text = "0";
            SpecialItems.Thousands(_dur);   // amount inputs show thousands markers as you type
            Controls.Add(_level); Controls.Add(_addopt); Controls.Add(_dur);

            Chk(_skill, "+Skill"); Chk(_luck, "+Luck"); Chk(_bind, "Bound");
            Controls.Add(_skill); Controls.Add(_luck); Controls.Add(_bind);

            _lExc.Text = "Excellent"; _lExc.ForeColor = Muted; _lExc.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); _lExc.AutoSize = true;
            Controls.Add(_lExc);
            // Each box starts with the weapon label and is relabelled per item by ApplyItemCaps.
            for (int i = 0; i < 6; i++) { _exc[i] = new CheckBox(); Chk(_exc[i], WeaponExc[i]); _exc[i].Font = new Font("Segoe UI", 7.5f); Controls.Add(_exc[i]); }

            _lAnc.Text = "Ancient"; _lHarm.Text = "Harmony";
            foreach (Label l in new[] { _lAnc, _lHarm }) { l.ForeColor = Muted; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }
            Fld(_anc); _anc.Text = "0";
            Fld(_harm); _harm.Text = "0";
            Controls.Add(_anc); Controls.Add(_harm);

            _lQty.Text = "Qty / amount"; _lLabel.Text = "Label"; _lVipT.Text = "VIP tier";
            foreach (Label l in new[] { _lQty, _lLabel, _lVipT }) { l.ForeColor = Muted; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }
            Fld(_qty); _qty.Text = "1";
            SpecialItems.Thousands(_qty);   // amount inputs show thousands markers as you type
            Fld(_label); _label.MaxLength = 40;
            _vipT.DropDownStyle = ComboBoxStyle.DropDownList; _vipT.BackColor = Field; _vipT.ForeColor = Ink; _vipT.Font = new Font("Segoe UI", 9f);
            // LoadSelectedRow maps entry index i to VIP level i + 1.
            _vipT.Items.AddRange(new object[] { "-", "-", "-" }); _vipT.SelectedIndex = 0;
            Controls.Add(_qty); Controls.Add(_label); Controls.Add(_vipT);

            Btn(_add, "+ Add to tier", Field, Accent, Ink); _add.Size = new Size(130, 30);
            _add.Click += delegate { AddReward(); };
            Btn(_save, "SAVE DAY", Good, Color.FromArgb(94, 217, 126), Color.FromArgb(12, 34, 18));
            _save.Size = new Size(150, 34); _save.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _save.Click += delegate { SaveDay(); };
            Controls.Add(_add); Controls.Add(_save);

            _status.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _status.ForeColor = Muted; _status.AutoSize = false;
            Controls.Add(_status);

            // The layout is recomputed on every size change because all bounds derive from Width
            // and Height.
            Resize += delegate { DoLayout(); };
        }

        /// <summary>Bind the launcher API (used to pull the catalog + save).</summary>
        public void Bind(LauncherApi api) { _api = api; }

        /// <summary>Open the editor for one day's table.</summary>
        public void Open(string date)
        {
            // Open always starts from a blank day; rows, flags and tier are reset before the
            // server data arrives.
            _hdr.Text = "Calendar Admin";
            DateTime d;
            // The picker moves under the guard; a date that does not parse leaves the picker where
            // it was.
            if (DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            { _loadingDate = true; _pickDate.Value = d; _loadingDate = false; }
            _dirty = false;
            _tier = 0;
            // The blank day carries the requested Date, which LoadDay compares against to drop
            // late answers for other days.
            _day = new CalAdminDay { Date = date };
            _special.Checked = false; _note.Text = ""; _dvip.Text = "0";
            // Cleared again because resetting the special box, note and double-XP box above fires
            // their change handlers, which set the flag.
            _dirty = false;
            SetStatus("Loading...", Muted);
            RenderTier();
            // The catalog is fetched only once; the picker rebuild and day load wait for it, so
            // the item picker is filled before rows are shown.
            if (!_catalogLoaded && _api != null)
            {
                _api.RewardCpInfoAsync().ContinueWith(t =>
                {
                    // BeginInvoke runs the block on the UI thread; the empty catch drops the
                    // exception BeginInvoke throws when the panel has no window handle any more.
                    try { BeginInvoke((Action)delegate
                    {
                        // On failure _items keeps its earlier contents and _catalogLoaded stays
                        // false, but the picker is still rebuilt and the day still loaded.
                        if (!t.IsFaulted && t.Result != null) { _items.Clear(); _items.AddRange(t.Result.Items); _catalogLoaded = true; }
                        RebuildPick("");
                        LoadDay(date);
                    }); } catch { }
                });
            }
            else { RebuildPick(""); LoadDay(date); }
        }

        /// <summary>Jump to another day; unsaved edits are confirmed first.</summary>
        private void GoDay(DateTime dt)
        {
            // Invariant culture keeps the date key as digits in yyyy-MM-dd whatever the machine's
            // locale.
            string next = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Choosing the date already open does nothing, so no confirmation or reload happens.
            if (next == _day.Date) return;
            // When the admin keeps the edits, the picker is put back on the open day under the
            // guard so it does not re-enter GoDay.
            if (!ConfirmLeave())
            {
                DateTime back;
                if (DateTime.TryParseExact(_day.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out back))
                { _loadingDate = true; _pickDate.Value = back; _loadingDate = false; }
                return;
            }
            Open(next);
        }

        /// <summary>True if there is nothing unsaved or the admin says go.</summary>
        private bool ConfirmLeave()
        {
            // With no unsaved edits the move is allowed without a prompt.
            if (!_dirty) return true;
            return MessageBox.Show(this.FindForm(),
                "You have unsaved changes for " + _day.Date + ".\nDiscard them?",
                "Calendar Admin", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        private void LoadDay(string date)
        {
            if (_api == null) return;
            // Fetches the day off the UI thread; the callback applies it only if that day is still
            // the one open.
            _api.CalendarAdminDayAsync(date).ContinueWith(t =>
            {
                try { BeginInvoke((Action)delegate
                {
                    if (date != _day.Date) return;   // a newer day was opened meanwhile
                    if (t.IsFaulted) { SetStatus("Load failed", Bad); return; }
                    // A null result is treated as an empty day for that date, so new days start
                    // with no rows.
                    _day = t.Result ?? new CalAdminDay { Date = date };
                    _special.Checked = _day.Special;
                    _note.Text = _day.Note ?? "";
                    _dvip.Text = _day.DoubleVip.ToString();
                    _tier = 0;
                    RenderTier();
                    // Reset after the fields are filled, because their change handlers marked the
                    // day dirty while loading.
                    _dirty = false;
                    SetStatus("", Muted);
                }); } catch { }
            });
        }

        /// <summary>Redraw tabs + the active tier rows.</summary>
        private void RenderTier()
        {
            // Same names as the constructor's tabs and TierName; a tab with rows shows its count.
            string[] names = { "All (no VIP)", "VIP group 1", "VIP group 2", "VIP group 3" };
            for (int i = 0; i < 4; i++)
            {
                bool cur = i == _tier;
                int n = _day.Tiers[i].Count;
                // A tier with 3 rows shows, for example, "VIP group 2 (3)".
                _tabs[i].Text = n > 0 ? names[i] + " (" + n + ")" : names[i];
                _tabs[i].Normal = cur ? Accent : Field;
                _tabs[i].Hover = Accent;
                _tabs[i].ForeColor = cur ? Color.White : Ink;
                _tabs[i].Invalidate();
            }
            _list.BeginUpdate();
            _list.Items.Clear();
            // List rows follow the tier list's order, so SelectedIndex doubles as the index into
            // _day.Tiers[_tier].
            foreach (var r in _day.Tiers[_tier]) _list.Items.Add(RowText(r));
            _list.EndUpdate();
        }

        /// <summary>
        /// Formats one row for the list; currency kinds show only the amount, item rows show code,
        /// name, level or special text, stack, quantity and flags.
        /// </summary>
        private static string RowText(CalAdminReward r)
        {
            string name;
            // A null kind falls through to the item branch.
            switch ((r.Kind ?? "").ToLowerInvariant())
            {
                case "wcoinc": return "WCoinC  x" + r.Qty;
                case "wcoinp": return "WCoinP  x" + r.Qty;
                case "goblin": return "Goblin  x" + r.Qty;
                case "vip": return "VIP (old timed reward - NOT given any more, delete it)";
                // Name is taken from the catalog name, then the admin label, then "item" plus the
                // code.
                default: name = !string.IsNullOrEmpty(r.Name) ? r.Name : (!string.IsNullOrEmpty(r.Label) ? r.Label : "item " + r.Code); break;
            }
            // When SpecialItems.Describe returns text, it replaces both the "+level" suffix and
            // the stack note; e.g. code 123 named Sword, Level 7, Dur 0, Qty 2, Skill 1, Exc 5,
            // with no special text, gives "123  Sword +7  x2  [Sk,Exc5]".
            string spec = SpecialItems.Describe(r.Code, r.Level, r.Dur);
            string item = r.Code + "  " + name + (spec != null ? "  " + spec : (r.Level > 0 ? " +" + r.Level : ""));
            if (spec == null && r.Dur > 1) item += " (stack " + r.Dur + ")";
            if (r.Qty > 1) item += "  x" + r.Qty;
            var opts = new List<string>();
            if (r.Skill != 0) opts.Add("Sk");
            if (r.Luck != 0) opts.Add("Lk");
            if (r.Exc != 0) opts.Add("Exc" + r.Exc);
            if (r.Anc != 0) opts.Add("Anc" + r.Anc);
            if (r.Harmony != 0) opts.Add("H" + r.Harmony);
            if (r.Bind != 0) opts.Add("Bound");
            if (opts.Count > 0) item += "  [" + string.Join(",", opts.ToArray()) + "]";
            return item;
        }

        /// <summary>
        /// Removes the selected row of the active tier; with nothing selected the index is -1 and
        /// nothing changes.
        /// </summary>
        private void RemoveSel() { int i = _list.SelectedIndex; if (i >= 0 && i < _day.Tiers[_tier].Count) { _day.Tiers[_tier].RemoveAt(i); _dirty = true; RenderTier(); } }

        // ---------------------------------------------------------------- items

        private void FilterItems() { RebuildPick((_search.Text ?? "").Trim().ToLowerInvariant()); }

        /// <summary>
        /// Rebuilds the picker and _shown together, keeping items whose lowercased name contains q
        /// or whose code's digits contain q, e.g. "12" matches codes 12, 120 and 512.
        /// </summary>
        private void RebuildPick(string q)
        {
            // FilterItems lowercases the box text, so the placeholder arrives in this exact form
            // and is treated as an empty search.
            if (q == "search item...") q = "";
            _pick.BeginUpdate();
            _pick.Items.Clear();
            _shown.Clear();
            foreach (var it in _items)
            {
                if (q == "" || it.Name.ToLowerInvariant().Contains(q) || it.Code.ToString().Contains(q))
                {
                    _pick.Items.Add(it.Code + " · " + it.Name);
                    _shown.Add(it);
                }
            }
            _pick.EndUpdate();
            // Selecting the first match fires SelectedIndexChanged, so ApplyItemCaps runs for it.
            if (_pick.Items.Count > 0) _pick.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns null when nothing is selected or the index is outside _shown.
        /// </summary>
        private RcItem SelItem()
        {
            int i = _pick.SelectedIndex;
            return (i >= 0 && i < _shown.Count) ? _shown[i] : null;
        }

        /// <summary>Enable only the fields that apply to the chosen reward kind.</summary>
        private void ApplyKind()
        {
            // Item fields are enabled only for item rows, and the VIP tier box only for vip rows;
            // currency rows use just the amount and label.
            string k = KindKey();
            bool isItem = k == "item";
            bool isVip = k == "vip";
            _search.Enabled = _pick.Enabled = isItem;
            _level.Enabled = _addopt.Enabled = _dur.Enabled = _skill.Enabled = _luck.Enabled = _bind.Enabled = isItem;
            _anc.Enabled = _harm.Enabled = isItem;
            foreach (var c in _exc) c.Enabled = isItem;
            _vipT.Enabled = isVip;
            _lVipT.ForeColor = isVip ? Gold : Muted;
            // For items, ApplyItemCaps narrows the broad enabling above to what the picked item
            // allows.
            if (isItem) ApplyItemCaps();
        }

        /// <summary>Clamp the row form to the PICKED item's client limits, so the
        /// admin can't compose something the item does not support.</summary>
        private void ApplyItemCaps()
        {
            // base_ is true only for the item kind with an item picked; every field below is
            // disabled or reset when it is false.
            RcItem it = SelItem();
            bool base_ = it != null && KindKey() == "item";
            // A MaxLevel of 9 gives the ten entries +0..+9; a negative MaxLevel is raised to 0.
            int lvMax = base_ ? Math.Max(0, it.MaxLevel) : 0;
            _level.BeginUpdate();
            _level.Items.Clear();
            for (int i = 0; i <= lvMax; i++) _level.Items.Add("+" + i);
            // The list is never empty, so SelectedIndex 0 is always valid.
            if (_level.Items.Count == 0) _level.Items.Add("+0");
            _level.SelectedIndex = 0;
            _level.EndUpdate();
            // With only +0 available the level box is disabled.
            _level.Enabled = base_ && lvMax > 0;

            _skill.Enabled = base_ && it != null && it.CanSkill; if (!_skill.Enabled) _skill.Checked = false;
            _luck.Enabled = base_ && it != null && it.CanLuck; if (!_luck.Enabled) _luck.Checked = false;
            _addopt.Enabled = base_ && it != null && it.CanOption; if (!_addopt.Enabled) _addopt.SelectedIndex = 0;

            bool hasExc = base_ && it != null && it.CanExc;
            // Sections up to 5 take weapon labels, section 12 wing labels, and all others defense
            // labels; ItemOptionCaps.ExcLabels may then swap labels for this code.
            string[] baseLabels = it != null && it.Section <= 5 ? WeaponExc
                : (it != null && it.Section == 12 ? WingExc : DefenseExc);
            string[] labels = it != null ? ItemOptionCaps.ExcLabels(it.Code, baseLabels) : baseLabels;
            for (int i = 0; i < 6; i++)
            {
                _exc[i].Text = labels[i];
                // Each bit is allowed per item code; a disabled box is unchecked, so BuildReward
                // can never set its bit.
                _exc[i].Enabled = hasExc && ItemOptionCaps.ExcBitAllowed(it.Code, i);
                if (!_exc[i].Enabled) _exc[i].Checked = false;
            }
            // Ancient and harmony follow the excellent capability; when it is off the values are
            // forced to 0.
            _anc.Enabled = hasExc; if (!hasExc) _anc.Text = "0";
            _harm.Enabled = hasExc; if (!hasExc) _harm.Text = "0";
            _bind.Enabled = base_;

            // special items take their amount through Stack/dur, so that field
            // stays enabled and relabelled for them
            string durTag = base_ && it != null ? SpecialItems.DurLabel(it.Code) : null;
            // Special items relabel the stack/dur field, because that box then holds their amount.
            _lDur.Text = durTag ?? "Stack/dur";
            if (durTag != null)
            {
                _level.Enabled = false;
                _dur.Enabled = true;
                // Special items need an amount of at least 1, so an empty or zero box becomes "1".
                if (IntOf(_dur, 0) <= 0) _dur.Text = "1";
            }
            if (base_ && it != null && SpecialItems.IsZenBag(it.Code))
                SetStatus("WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.", Color.Orange);
        }

        /// <summary>Build a reward object from the form, or null + error.</summary>
        private CalAdminReward BuildReward()
        {
            // Returns null after writing an error to the status line; callers add or replace
            // nothing in that case.
            string kind = KindKey();
            var r = new CalAdminReward { Tier = _tier, Kind = kind };
            if (kind == "wcoinc" || kind == "wcoinp" || kind == "goblin")
            {
                r.Qty = Math.Max(1, IntOf(_qty, 1));
                // Currency rows have no item, marked with code -1, and keep only the amount and
                // label.
                r.Code = -1;
                r.Label = _label.Text.Trim();
            }
            else if (kind == "vip")
            {
                SetStatus("VIP cannot be a reward any more - it comes only from real-money purchases.", Bad);
                return null;
            }
            else
            {
                RcItem it = SelItem();
                if (it == null) { SetStatus("Pick an item first.", Bad); return null; }
                r.Code = it.Code;
                // The level entries are "+0".."+N" in order, so the selected index is the level
                // itself.
                r.Level = Math.Max(0, _level.SelectedIndex);
                // Opt stores the picker index 0..7, shown as +0 to +28 in steps of 4.
                r.Opt = Math.Max(0, _addopt.SelectedIndex);
                r.Dur = Math.Max(0, IntOf(_dur, 0));
                if (SpecialItems.IsSpecial(it.Code))
                {
                    // convert the typed amount into the stored level/dur
                    int lvl = r.Level, dur = r.Dur;
                    // For special items the typed amount is converted into the stored level and
                    // dur; LoadSelectedRow undoes this with DurBoxValue.
                    SpecialItems.FromDurBox(it.Code, r.Dur, ref lvl, ref dur);
                    r.Level = lvl; r.Dur = dur;
                }
                r.Qty = Math.Max(1, IntOf(_qty, 1));
                r.Skill = _skill.Checked ? 1 : 0;
                r.Luck = _luck.Checked ? 1 : 0;
                int ex = 0;
                // Box i sets bit 1 << i, e.g. boxes 0 and 2 checked give 1 | 4 = 5.
                for (int i = 0; i < 6; i++) if (_exc[i].Checked) ex |= (1 << i);
                r.Exc = ex;
                // IntOf strips separators first; text that still does not parse gives 0.
                r.Anc = IntOf(_anc, 0);
                r.Harmony = IntOf(_harm, 0);
                r.Bind = _bind.Checked ? 1 : 0;
                r.Label = _label.Text.Trim();   // optional display-name override
                r.Name = it.Name;
            }
            return r;
        }

        private void AddReward()
        {
            var r = BuildReward(); if (r == null) return;
            // Sort is the row's position when it is added, e.g. a tier with 3 rows gives the new
            // row Sort 3.
            r.Sort = _day.Tiers[_tier].Count;
            _day.Tiers[_tier].Add(r);
            _dirty = true;
            RenderTier();
            // Selecting the new row runs LoadSelectedRow, which reloads the form from the row just
            // added.
            _list.SelectedIndex = _day.Tiers[_tier].Count - 1;
            SetStatus("Added to " + TierName(_tier) + ".", Good);
        }

        /// <summary>Replace the selected row with the form contents.</summary>
        private void UpdateSelected()
        {
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _day.Tiers[_tier].Count) { SetStatus("Select a reward to update.", Bad); return; }
            var r = BuildReward(); if (r == null) return;
            // The replaced row keeps its Sort, so its position does not change.
            r.Sort = _day.Tiers[_tier][i].Sort;
            _day.Tiers[_tier][i] = r;
            _dirty = true;
            RenderTier();
            // RenderTier cleared the list, so the row is selected again here.
            _list.SelectedIndex = i;
            SetStatus("Updated reward #" + (i + 1) + " in " + TierName(_tier) + ".", Good);
        }

        /// <summary>Load the selected row back into the form.</summary>
        private void LoadSelectedRow()
        {
            // The kind is set first, and ApplyKind and ApplyItemCaps run before any values are
            // filled, because values are written only into the fields they leave enabled.
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _day.Tiers[_tier].Count) return;
            var r = _day.Tiers[_tier][i];
            int kindIdx = 0;
            // A null kind loads as an item row.
            switch ((r.Kind ?? "item").ToLowerInvariant())
            {
                case "wcoinc": kindIdx = 1; break;
                case "wcoinp": kindIdx = 2; break;
                case "goblin": kindIdx = 3; break;
                case "vip": kindIdx = 4; break;
                default: kindIdx = 0; break;
            }
            _kind.SelectedIndex = kindIdx;
            ApplyKind();
            _qty.Text = r.Qty.ToString();
            _label.Text = r.Label ?? "";
            // VIP rows keep their tier in Level; levels 1..3 map to entries 0..2, and anything
            // outside that is clamped.
            if (kindIdx == 4) _vipT.SelectedIndex = Math.Max(0, Math.Min(2, r.Level - 1));
            else if (kindIdx == 0)
            {
                _search.Text = "";
                // The search is cleared so the row's item can be found in the full catalog.
                RebuildPick("");
                int sel = -1;
                for (int k = 0; k < _shown.Count; k++) if (_shown[k].Code == r.Code) { sel = k; break; }
                // If the code is not in the catalog, the picker keeps the first item that
                // RebuildPick selected.
                if (sel >= 0) { _pick.SelectedIndex = sel; ApplyItemCaps(); }
                // The stored level is applied only if it fits the picked item's level list.
                if (_level.Enabled && r.Level < _level.Items.Count) _level.SelectedIndex = Math.Max(0, r.Level);
                if (_addopt.Enabled) _addopt.SelectedIndex = Math.Max(0, Math.Min(7, r.Opt));
                // DurBoxValue turns the stored level and dur back into the amount the admin typed,
                // the reverse of FromDurBox in BuildReward.
                _dur.Text = SpecialItems.DurBoxValue(r.Code, r.Level, r.Dur).ToString();
                if (_skill.Enabled) _skill.Checked = r.Skill != 0;
                if (_luck.Enabled) _luck.Checked = r.Luck != 0;
                for (int b = 0; b < 6; b++) if (_exc[b].Enabled) _exc[b].Checked = (r.Exc & (1 << b)) != 0;
                if (_anc.Enabled) _anc.Text = r.Anc.ToString();
                if (_harm.Enabled) _harm.Text = r.Harmony.ToString();
                _bind.Checked = r.Bind != 0;
            }
            SetStatus("Editing reward #" + (i + 1) + " — change fields, then Update.", Muted);
        }

        /// <summary>
        /// Sends the whole day; the double-XP level is read and clamped here rather than kept in
        /// _day.
        /// </summary>
        private void SaveDay()
        {
            if (_api == null) return;
            SetStatus("Saving...", Muted);
            // The button stays disabled until the callback runs, so a second click cannot start a
            // parallel save.
            _save.Enabled = false;
            int dvip = 0;
            // Text that does not parse leaves 0, and the value is clamped to 0..100, e.g. "250"
            // saves as 100.
            int.TryParse(_dvip.Text.Trim(), out dvip);
            if (dvip < 0) dvip = 0;
            if (dvip > 100) dvip = 100;
            // _day.All() supplies the rows of the tiers together with the date, special flag and
            // trimmed note.
            _api.CalendarAdminSaveAsync(_day.Date, _special.Checked, _note.Text.Trim(), _day.All(), dvip).ContinueWith(t =>
            {
                try { BeginInvoke((Action)delegate
                {
                    _save.Enabled = true;
                    if (t.IsFaulted) { SetStatus("Save failed", Bad); return; }
                    _dirty = false;
                    // The server's result is shown as the number of rewards saved.
                    SetStatus("Saved " + t.Result + " reward(s) for " + _day.Date, Good);
                    var h = Saved; if (h != null) h(this, EventArgs.Empty);
                }); } catch { }
            });
        }

        private string KindKey()
        {
            // The reverse of the index mapping used in LoadSelectedRow; any other index, including
            // -1, means item.
            switch (_kind.SelectedIndex) { case 1: return "wcoinc"; case 2: return "wcoinp"; case 3: return "goblin"; case 4: return "vip"; default: return "item"; }
        }

        /// <summary>
        /// Returns the tab names used in status messages; any value other than 1..3 is "All".
        /// </summary>
        private static string TierName(int t)
        {
            switch (t) { case 1: return "VIP group 1"; case 2: return "VIP group 2"; case 3: return "VIP group 3"; default: return "All"; }
        }

        private void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }

        /// <summary>Amount boxes may show thousands markers (2,000,000) or
        /// spaces (1 500) - strip separators before reading, so a shown amount
        /// round-trips as typed instead of silently reverting to the default.</summary>
        private static int IntOf(TextBox t, int def)
        {
            int v;
            // Spaces, commas, dots and apostrophes are removed before parsing, so "2,000,000"
            // reads 2000000 and "1 500" reads 1500; text that still fails, or overflows int,
            // returns def.
            return int.TryParse(Regex.Replace(t.Text ?? "", @"[\s,.']", ""), out v) ? v : def;
        }
        #region design helpers
        private void Chk(CheckBox c, string t) { c.Text = t; c.ForeColor = Ink; c.Font = new Font("Segoe UI", 8.5f); c.AutoSize = true; }
        private void Fld(TextBox t) { t.BackColor = Field; t.ForeColor = Ink; t.BorderStyle = BorderStyle.FixedSingle; t.Font = new Font("Segoe UI", 9.5f); }
        private static void Btn(FlatButton b, string t, Color n, Color h, Color f) { b.Text = t; b.Normal = n; b.Hover = h; b.ForeColor = f; b.Font = new Font("Segoe UI", 9f, FontStyle.Bold); b.Size = new Size(96, 28); }
        private static void SetPh(TextBox tb, string ph)
        {
            // The placeholder is stored as the real text in a dim colour; RebuildPick must treat
            // that text as an empty search.
            tb.Tag = ph; tb.ForeColor = Color.FromArgb(107, 116, 128); tb.Text = ph;
            // On focus the placeholder is cleared, and on leaving an empty box it comes back.
            tb.GotFocus += delegate { if (tb.Text == ph) { tb.Text = ""; tb.ForeColor = Color.White; } };
            tb.LostFocus += delegate { if (tb.Text == "") { tb.Text = ph; tb.ForeColor = Color.FromArgb(107, 116, 128); } };
        }
        #endregion

        /// <summary>
        /// Layout also runs from the Resize handler added in the constructor.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

        private void DoLayout()
        {
            // Positions are absolute: the header row, then note and double-XP, then tabs, then two
            // columns with the list left and the form right.
            const int p = 24, gap = 20;
            _hdr.Bounds = new Rectangle(p, 16, 160, 28);
            _prevDay.Location = new Point(190, 14);
            _pickDate.Location = new Point(_prevDay.Right + 6, 16);
            _nextDay.Location = new Point(_pickDate.Right + 6, 14);
            _close.Location = new Point(Width - _close.Width - 14, 14);
            int y = 52;
            _special.Location = new Point(p, y + 4);
            // The note box is at most 360 wide and shrinks to leave room for the double-XP field
            // to its right.
            _lNote.Location = new Point(p + 130, y); _note.Bounds = new Rectangle(p + 130, y + 14, Math.Min(360, Width - p - 130 - p - 190), 24);
            _lDvip.Location = new Point(_note.Right + 14, y); _dvip.Bounds = new Rectangle(_note.Right + 14, y + 14, 60, 24);
            y += 48;
            for (int i = 0; i < 4; i++) _tabs[i].Location = new Point(p + i * 120, y);
            y += 36;

            // With Width 1000 the list gets (1000 - 48 - 20) * 2 / 5 = 372 pixels, and never less
            // than 240.
            int half = Math.Max(240, (Width - p * 2 - gap) * 2 / 5);   // ~40% rows table / 60% form
            int lx = p, rx = p + half + gap, rw = Width - rx - p;
            // The list keeps 120 pixels below it for the action buttons, SAVE DAY and status, and
            // is never shorter than 180.
            _list.Bounds = new Rectangle(lx, y, half, Math.Max(180, Height - y - 120));
            _remove.Location = new Point(lx, _list.Bottom + 8);
            _update.Location = new Point(lx + 104, _list.Bottom + 8);
            _clear.Location = new Point(lx + 208, _list.Bottom + 8);
            _save.Location = new Point(lx, _list.Bottom + 46);
            _status.Bounds = new Rectangle(lx + 160, _list.Bottom + 52, half - 160, 40);

            int fy = y;
            _lKind.Location = new Point(rx, fy); fy += 14;
            _kind.Bounds = new Rectangle(rx, fy, 120, 24); fy += 30;
            _search.Bounds = new Rectangle(rx, fy, rw, 24); fy += 28;
            _pick.Bounds = new Rectangle(rx, fy, rw, 96); fy += 102;
            // Three equal columns with 8-pixel gaps share the form width.
            int colW = (rw - 16) / 3;
            _lLevel.Location = new Point(rx, fy); _lAdd.Location = new Point(rx + colW + 8, fy); _lDur.Location = new Point(rx + (colW + 8) * 2, fy); fy += 14;
            _level.Bounds = new Rectangle(rx, fy, colW, 24); _addopt.Bounds = new Rectangle(rx + colW + 8, fy, colW, 24); _dur.Bounds = new Rectangle(rx + (colW + 8) * 2, fy, colW, 24); fy += 30;
            _skill.Location = new Point(rx, fy); _luck.Location = new Point(rx + 70, fy); _bind.Location = new Point(rx + 140, fy); fy += 22;
            _lExc.Location = new Point(rx, fy); fy += 15;
            // The six excellent boxes sit in two columns and three rows 17 pixels apart; the 57
            // below clears them.
            for (int i = 0; i < 6; i++) _exc[i].Location = new Point(rx + (i % 2) * (rw / 2), fy + (i / 2) * 17);
            fy += 57;
            int half2 = (rw - 8) / 2;
            _lAnc.Location = new Point(rx, fy); _lHarm.Location = new Point(rx + half2 + 8, fy); fy += 14;
            _anc.Bounds = new Rectangle(rx, fy, half2, 24); _harm.Bounds = new Rectangle(rx + half2 + 8, fy, half2, 24); fy += 30;
            int third = (rw - 16) / 3;
            _lQty.Location = new Point(rx, fy); _lLabel.Location = new Point(rx + third + 8, fy); _lVipT.Location = new Point(rx + (third + 8) * 2, fy); fy += 14;
            _qty.Bounds = new Rectangle(rx, fy, third, 24); _label.Bounds = new Rectangle(rx + third + 8, fy, third, 24); _vipT.Bounds = new Rectangle(rx + (third + 8) * 2, fy, third, 24); fy += 32;
            // The add button closes the form column, below the quantity row.
            _add.Location = new Point(rx, fy);
        }
    }
}
