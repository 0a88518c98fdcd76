/*
 * Builds a WinForms panel for creating and editing redeem codes that bundle item and currency
 * rewards, backed by asynchronous LauncherApi calls. The left column lists saved codes, and
 * picking one loads its full record into `_cur`, the single working record that the fields and
 * reward list edit and that Save sends back. The right side composes rewards: the item catalog is
 * fetched once into `_items`, filtered into `_shown` and `_pick`, and the selected item's
 * capabilities enable or relabel the option controls. Every API continuation hops back to the UI
 * thread with BeginInvoke before touching controls. Bind must supply the API before Open, or
 * nearly every remote action returns early.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Update
{
    /// <summary>
    /// Build a redeemable COMBO PACK of several rewards (item / WCoinC /
    /// WCoinP / Goblin Points) for GMs, with a per-item option editor
    /// (via SpecialItems + ItemOptionCaps). Save/List/Get/Delete/Toggle the
    /// code through the RedeemAdmin* calls of the launcher API.
    /// </summary>
    internal sealed class RedeemAdminEditor : Panel
    {
        /// <summary>
        /// Raised by the ✕ button; the panel does not hide itself, so the host must handle this
        /// event.
        /// </summary>
        public event EventHandler CloseRequested;
        /// <summary>
        /// Set by Bind. While null, LoadList, OnPickCode and SaveCode return silently, Delete and
        /// Toggle show a status, and Open skips the catalog fetch.
        /// </summary>
        private LauncherApi _api;
        /// <summary>
        /// Becomes true only after a catalog fetch succeeds, so a failed fetch is retried on the
        /// next Open.
        /// </summary>
        private bool _catalogLoaded;
        /// <summary>
        /// The palette is shared with CalendarPanel so both admin panels look alike.
        /// </summary>
        private static readonly Color Bg = CalendarPanel.Bg;
        private static readonly Color Card = CalendarPanel.PanelBg;
        private static readonly Color Field = CalendarPanel.Panel2;
        private static readonly Color Ink = CalendarPanel.Ink;
        private static readonly Color Muted = CalendarPanel.Muted;
        private static readonly Color Edge = CalendarPanel.Edge;
        private static readonly Color Gold = CalendarPanel.Gold;
        private static readonly Color Good = CalendarPanel.Good;
        private static readonly Color Bad = CalendarPanel.Bad;
        private static readonly Color Accent = CalendarPanel.Accent;

        // Excellent-option labels, indexed by bit position.
        private static readonly string[] WeaponExc = new string[] {
            "Mana after kill +Mana/8", "Life after kill +HP/8",
            "Attack speed +7", "Damage +2%", "Damage +level/20",
            "Excellent damage rate +10%"
        };
        /// <summary>
        /// Index i labels the checkbox whose state becomes bit 1 &lt;&lt; i of the reward's Exc
        /// mask, the same as WeaponExc.
        /// </summary>
        private static readonly string[] DefenseExc = new string[] {
            "Zen +30%", "Defense success +10%", "Reflect +5%",
            "Damage decrease +4%", "Max Mana +4%", "Max HP +4%"
        };
        /// <summary>
        /// Chosen for section 12 items by ApplyItemCaps; same bit-index rule as the other label
        /// tables.
        /// </summary>
        private static readonly string[] WingExc = new string[] {
            "Reflect damage", "Full AG recovery", "Full HP recovery",
            "Ignore defense", "Add-opt (defense)", "Add-opt (special)"
        };

        // ---------------- state ----------------
        private readonly List<RcItem> _items = new List<RcItem>();
        /// <summary>
        /// Holds exactly the catalog entries shown in `_pick`, in the same order, so
        /// `_pick.SelectedIndex` indexes it directly; RebuildPick refills both together.
        /// </summary>
        private readonly List<RcItem> _shown = new List<RcItem>();
        /// <summary>
        /// Parallel to the rows of `_codeList`, so a list index maps straight to a code id.
        /// </summary>
        private List<RedeemCodeRow> _codes = new List<RedeemCodeRow>();
        /// <summary>
        /// The code being edited: header fields are copied into it only at Save, while reward edits
        /// change its Rewards list immediately.
        /// </summary>
        private RedeemCodeFull _cur = new RedeemCodeFull();

        // ---------------- header ----------------
        private readonly Label _hdr = new Label();
        private readonly FlatButton _close = new FlatButton();

        // ---------------- code list (left) ----------------
        private readonly ListBox _codeList = new ListBox();
        private readonly FlatButton _new = new FlatButton();
        private readonly FlatButton _del = new FlatButton();
        private readonly FlatButton _toggle = new FlatButton();
        private readonly FlatButton _refresh = new FlatButton();

        // ---------------- code fields ----------------
        private readonly Label _lCode = new Label();
        private readonly TextBox _codeStr = new TextBox();
        private readonly FlatButton _gen = new FlatButton();
        private readonly CheckBox _enabled = new CheckBox();
        private readonly Label _lMax = new Label();
        private readonly TextBox _maxUses = new TextBox();
        private readonly Label _lExp = new Label();
        private readonly TextBox _expire = new TextBox();
        private readonly Label _lNote = new Label();
        private readonly TextBox _note = new TextBox();
        private readonly Label _uses = new Label();

        // ---------------- reward list + editor (right) ----------------
        private readonly ListBox _list = new ListBox();
        private readonly FlatButton _remove = new FlatButton();
        private readonly FlatButton _updateBtn = new FlatButton();
        private readonly FlatButton _clear = new FlatButton();
        private readonly Label _lKind = new Label();
        private readonly ComboBox _kind = new ComboBox();
        private readonly TextBox _search = new TextBox();
        private readonly ListBox _pick = new ListBox();
        private readonly Label _lLevel = new Label();
        private readonly Label _lAdd = new Label();
        private readonly Label _lDur = new Label();
        private readonly ComboBox _level = new ComboBox();
        private readonly ComboBox _addopt = new ComboBox();
        private readonly TextBox _dur = new TextBox();
        private readonly CheckBox _skill = new CheckBox();
        private readonly CheckBox _luck = new CheckBox();
        private readonly CheckBox _bind = new CheckBox();
        private readonly Label _lExc = new Label();
        /// <summary>
        /// One checkbox per excellent-option bit, 0 through 5.
        /// </summary>
        private readonly CheckBox[] _exc = new CheckBox[6];
        private readonly Label _lAnc = new Label();
        private readonly Label _lHarm = new Label();
        private readonly TextBox _anc = new TextBox();
        private readonly TextBox _harm = new TextBox();
        private readonly Label _lQty = new Label();
        private readonly Label _lLabel = new Label();
        private readonly Label _lVipT = new Label();
        private readonly TextBox _qty = new TextBox();
        private readonly TextBox _label = new TextBox();
        private readonly ComboBox _vipT = new ComboBox();
        private readonly FlatButton _add = new FlatButton();
        private readonly FlatButton _save = new FlatButton();
        private readonly Label _status = new Label();

        /// <summary>
        /// Creates and styles every control and wires its events. Positions are left to DoLayout,
        /// which runs on each resize.
        /// </summary>
        public RedeemAdminEditor()
        {
            DoubleBuffered = true;
            BackColor = Bg;
            AutoScroll = true;
            AutoScrollMargin = new Size(0, 12);

            _hdr.Text = "Redeem Codes — admin";
            _hdr.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            _hdr.ForeColor = Gold;
            _hdr.AutoSize = false;
            Controls.Add(_hdr);
            _close.Text = "✕"; _close.Normal = Edge; _close.Hover = Bad;
            _close.ForeColor = Ink; _close.Font = new Font("Segoe UI", 11f);
            _close.Size = new Size(34, 28);
            _close.Click += delegate { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            Controls.Add(_close);

            // code list
            _codeList.BackColor = Field; _codeList.ForeColor = Ink;
            _codeList.BorderStyle = BorderStyle.FixedSingle;
            _codeList.Font = new Font("Consolas", 9f);
            _codeList.IntegralHeight = false;
            // Picking a row loads that code from the server, replacing whatever is in the editor.
            _codeList.SelectedIndexChanged += delegate { OnPickCode(); };
            Controls.Add(_codeList);
            Btn(_new, "＋ New", Field, Accent, Ink); _new.Click += delegate { NewCode(); };
            Btn(_del, "Delete", Edge, Bad, Ink); _del.Click += delegate { DeleteCode(); };
            Btn(_toggle, "On/Off", Edge, Gold, Ink); _toggle.Click += delegate { ToggleCode(); };
            Btn(_refresh, "Refresh", Edge, Accent, Ink); _refresh.Click += delegate { LoadList(); };
            Controls.Add(_new); Controls.Add(_del); Controls.Add(_toggle); Controls.Add(_refresh);

            // code fields
            Cap(_lCode, "Code text"); Fld(_codeStr);
            // Uppercasing here is cosmetic; SaveCode uppercases again with invariant culture
            // before sending.
            _codeStr.CharacterCasing = CharacterCasing.Upper; _codeStr.MaxLength = 32;
            Btn(_gen, "Random", Field, Accent, Ink); _gen.Size = new Size(70, 24);
            _gen.Click += delegate { _codeStr.Text = GenCode(); };
            Chk(_enabled, "Enabled"); _enabled.Checked = true;
            // SaveCode clamps this to zero or more, and 0 is stored as unlimited.
            Cap(_lMax, "Max takers (0 = unlimited / eternal)"); Fld(_maxUses); _maxUses.Text = "0";
            Cap(_lExp, "Expires (YYYY-MM-DD HH:MM, empty = never)"); Fld(_expire);
            Cap(_lNote, "Note"); Fld(_note); _note.MaxLength = 100;
            _uses.ForeColor = Muted; _uses.Font = new Font("Segoe UI", 8f); _uses.AutoSize = true;
            Controls.Add(_lCode); Controls.Add(_codeStr); Controls.Add(_gen);
            Controls.Add(_enabled); Controls.Add(_lMax); Controls.Add(_maxUses);
            Controls.Add(_lExp); Controls.Add(_expire); Controls.Add(_lNote);
            Controls.Add(_note); Controls.Add(_uses);

            // reward list
            _list.BackColor = Field; _list.ForeColor = Ink;
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.Font = new Font("Consolas", 9f);
            _list.IntegralHeight = false;
            _list.SelectedIndexChanged += delegate { LoadSelectedRow(); };
            Controls.Add(_list);
            Btn(_remove, "Remove", Edge, Bad, Ink); _remove.Click += delegate { RemoveSel(); };
            Btn(_updateBtn, "Update sel.", Field, Accent, Ink); _updateBtn.Click += delegate { UpdateSelected(); };
            Btn(_clear, "Clear all", Edge, Bad, Ink);
            // Only empties the in-memory list; the server is unchanged until SAVE CODE is pressed.
            _clear.Click += delegate { _cur.Rewards.Clear(); RenderRewards(); };
            Controls.Add(_remove); Controls.Add(_updateBtn); Controls.Add(_clear);

            // reward editor
            Cap(_lKind, "Reward");
            _kind.DropDownStyle = ComboBoxStyle.DropDownList; _kind.BackColor = Field;
            _kind.ForeColor = Ink; _kind.Font = new Font("Segoe UI", 9f);
            // Item order must match the indices in KindKey and LoadSelectedRow (0 item … 4 vip).
            _kind.Items.AddRange(new object[] { "Item", "WCoinC", "WCoinP", "Goblin", "VIP (removed)" });
            _kind.SelectedIndexChanged += delegate { ApplyKind(); };
            Controls.Add(_lKind); Controls.Add(_kind);
            // SetPh keeps the placeholder in Tag, which RebuildPick compares against to ignore it
            // as a filter.
            Fld(_search); SetPh(_search, "search item...");
            _search.TextChanged += delegate { FilterItems(); };
            _pick.BackColor = Field; _pick.ForeColor = Ink;
            _pick.BorderStyle = BorderStyle.FixedSingle;
            _pick.Font = new Font("Segoe UI", 9f);
            _pick.IntegralHeight = false;
            _pick.SelectedIndexChanged += delegate { ApplyItemCaps(); };
            Controls.Add(_search); Controls.Add(_pick);
            Cap(_lLevel, "Level"); Cap(_lAdd, "Extra opt"); Cap(_lDur, "Stack/dur");
            _level.DropDownStyle = ComboBoxStyle.DropDownList; _level.BackColor = Field;
            _level.ForeColor = Ink; _level.Font = new Font("Segoe UI", 9f);
            // A generic +0..+15 start; ApplyItemCaps rebuilds this list from the picked item's
            // MaxLevel.
            for (int i = 0; i <= 15; i++) _level.Items.Add("+" + i);
            _level.SelectedIndex = 0;
            _addopt.DropDownStyle = ComboBoxStyle.DropDownList; _addopt.BackColor = Field;
            _addopt.ForeColor = Ink; _addopt.Font = new Font("Segoe UI", 9f);
            // Index i displays as +4i (index 3 shows "+12"), but BuildReward stores the index
            // itself as Opt.
            for (int i = 0; i <= 7; i++) _addopt.Items.Add(i == 0 ? "none" : "+" + (i * 4));
            _addopt.SelectedIndex = 0;
            Fld(_dur); _dur.Text = "0";
            // Number boxes accept digit grouping; IntOf strips separators before parsing.
            SpecialItems.Thousands(_dur);
            Controls.Add(_level); Controls.Add(_addopt); Controls.Add(_dur);
            Chk(_skill, "+Skill"); Chk(_luck, "+Luck"); Chk(_bind, "Bound");
            Controls.Add(_skill); Controls.Add(_luck); Controls.Add(_bind);
            Cap(_lExc, "Excellent");
            // The labels start as weapon options and are replaced by ApplyItemCaps once an item is
            // picked.
            for (int i = 0; i < 6; i++)
            {
                _exc[i] = new CheckBox();
                Chk(_exc[i], WeaponExc[i]);
                _exc[i].Font = new Font("Segoe UI", 7.5f);
                Controls.Add(_exc[i]);
            }
            Cap(_lAnc, "Ancient"); Cap(_lHarm, "Harmony");
            Fld(_anc); _anc.Text = "0"; Fld(_harm); _harm.Text = "0";
            Controls.Add(_anc); Controls.Add(_harm);
            Cap(_lQty, "Qty / amount"); Cap(_lLabel, "Label"); Cap(_lVipT, "VIP tier");
            Fld(_qty); _qty.Text = "1"; SpecialItems.Thousands(_qty); Fld(_label); _label.MaxLength = 40;
            _vipT.DropDownStyle = ComboBoxStyle.DropDownList; _vipT.BackColor = Field;
            _vipT.ForeColor = Ink; _vipT.Font = new Font("Segoe UI", 9f);
            // Three entries so LoadSelectedRow's clamp to 0..2 always hits a valid index.
            _vipT.Items.AddRange(new object[] { "-", "-", "-" });
            _vipT.SelectedIndex = 0;
            Controls.Add(_qty); Controls.Add(_label); Controls.Add(_vipT);
            Btn(_add, "+ Add reward", Field, Accent, Ink); _add.Size = new Size(120, 28);
            _add.Click += delegate { AddReward(); };
            Btn(_save, "SAVE CODE", Good, Color.FromArgb(94, 217, 126),
                Color.FromArgb(12, 34, 18));
            _save.Size = new Size(150, 34);
            _save.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _save.Click += delegate { SaveCode(); };
            Controls.Add(_add); Controls.Add(_save);

            _status.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _status.ForeColor = Muted; _status.AutoSize = false;
            Controls.Add(_status);
            // DoLayout only assigns bounds, so running it from both this handler and OnResize
            // gives the same result.
            Resize += delegate { DoLayout(); };
        }

        // ============================== open ==============================
        public void Bind(LauncherApi api) { _api = api; }

        /// <summary>Called when the panel slides open.</summary>
        public void Open()
        {
            // Runs each time the panel opens: it resets the editor, loads the catalog if needed,
            // then loads the code list.
            SetStatus("Loading...", Muted);
            // Resetting first leaves a blank new code on screen while the remote loads run.
            NewCode();
            if (!_catalogLoaded && _api != null)
            {
                // The item catalog is fetched once, then cached.
                _api.RewardCpInfoAsync().ContinueWith(delegate(System.Threading.Tasks.Task<RcInfo> t)
                {
                    // BeginInvoke throws if the panel's handle is already gone; the catch drops
                    // the result in that case.
                    try
                    {
                        BeginInvoke((Action)delegate
                        {
                            // On failure `_items` keeps its previous contents, and the pick list
                            // and code list still reload.
                            if (!t.IsFaulted && t.Result != null)
                            {
                                _items.Clear(); _items.AddRange(t.Result.Items);
                                _catalogLoaded = true;
                            }
                            RebuildPick("");
                            LoadList();
                        });
                    }
                    catch { }
                });
                // Returning here defers LoadList to the callback, so the code list loads after the
                // catalog.
                return;
            }
            RebuildPick("");
            LoadList();
        }

        /// <summary>
        /// Fetches all codes, then rebuilds `_codes` and the list rows together on the UI thread so
        /// indices stay aligned.
        /// </summary>
        private void LoadList()
        {
            if (_api == null) return;
            _api.RedeemAdminListAsync().ContinueWith(delegate(System.Threading.Tasks.Task<List<RedeemCodeRow>> t)
            {
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (t.IsFaulted) { SetStatus("List failed", Bad); return; }
                        // A null result counts as an empty list, so `_codes` is never null.
                        _codes = t.Result ?? new List<RedeemCodeRow>();
                        _codeList.BeginUpdate();
                        _codeList.Items.Clear();
                        foreach (RedeemCodeRow c in _codes)
                        {
                            // Uses 3 with MaxUses 10 gives "3/10"; MaxUses 0 gives "3/∞".
                            string lim = c.MaxUses > 0 ? c.Uses + "/" + c.MaxUses : c.Uses + "/∞";
                            string exp = c.Expire != "" ? "  exp " + c.Expire : "";
                            // The filled dot marks enabled codes; a row looks like "● MU-ABCD
                            // [3/10]  2rw".
                            _codeList.Items.Add((c.Enabled ? "● " : "○ ") + c.Code +
                                "   [" + lim + "]  " + c.Rewards + "rw" + exp);
                        }
                        _codeList.EndUpdate();
                        SetStatus(_codes.Count + " code(s)", Muted);
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Loads the full record for the selected row into `_cur` and the header fields, then
        /// redraws its rewards.
        /// </summary>
        private void OnPickCode()
        {
            int i = _codeList.SelectedIndex;
            // NewCode sets SelectedIndex to -1, which raises this handler; the negative index
            // returns here.
            if (i < 0 || i >= _codes.Count || _api == null) return;
            int id = _codes[i].CodeId;
            SetStatus("Loading code...", Muted);
            _api.RedeemAdminCodeAsync(id).ContinueWith(delegate(System.Threading.Tasks.Task<RedeemCodeFull> t)
            {
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (t.IsFaulted) { SetStatus("Load failed", Bad); return; }
                        // Replacing `_cur` drops any unsaved edits to the previously shown code.
                        _cur = t.Result ?? new RedeemCodeFull();
                        _codeStr.Text = _cur.Code; _enabled.Checked = _cur.Enabled;
                        _maxUses.Text = _cur.MaxUses.ToString();
                        _expire.Text = _cur.Expire; _note.Text = _cur.Note;
                        _uses.Text = "Taken: " + _cur.Uses;
                        RenderRewards();
                        SetStatus("Editing " + _cur.Code, Muted);
                    });
                }
                catch { }
            });
        }

        /// <summary>
        /// Starts an unsaved code: a fresh record, a random code text, default fields and an empty
        /// reward list.
        /// </summary>
        private void NewCode()
        {
            _cur = new RedeemCodeFull();
            _cur.Enabled = true; _cur.MaxUses = 0;
            // Clears the list highlight so the form no longer reads as editing a saved row.
            _codeList.SelectedIndex = -1;
            _codeStr.Text = GenCode(); _enabled.Checked = true; _maxUses.Text = "0";
            _expire.Text = ""; _note.Text = ""; _uses.Text = "New code";
            RenderRewards();
            SetStatus("New code — set text, rewards, then Save.", Muted);
        }

        /// <summary>
        /// Deletes the code on the server after a Yes confirmation, then resets to a new code and
        /// reloads the list.
        /// </summary>
        private void DeleteCode()
        {
            // Delete and Toggle treat a CodeId of 0 or less as not yet saved.
            if (_cur.CodeId <= 0 || _api == null) { SetStatus("Pick a saved code first.", Bad); return; }
            if (MessageBox.Show("Delete code '" + _cur.Code + "' and its rewards + claims?",
                "Redeem", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
                return;
            // The id is captured now because `_cur` may be replaced before the async call
            // completes.
            int id = _cur.CodeId;
            _api.RedeemAdminDeleteAsync(id).ContinueWith(delegate(System.Threading.Tasks.Task t)
            {
                // The list is reloaded and "Deleted." is shown only when the delete succeeded.
                try { BeginInvoke((Action)delegate { if (t.IsFaulted || t.IsCanceled) { SetStatus("Delete failed: " + FaultCode(t), Bad); return; } NewCode(); LoadList(); SetStatus("Deleted.", Gold); }); }
                catch { }
            });
        }

        /// <summary>
        /// Flips the saved code's enabled state on the server and shows the state the server
        /// returns.
        /// </summary>
        private void ToggleCode()
        {
            if (_cur.CodeId <= 0 || _api == null) { SetStatus("Pick a saved code first.", Bad); return; }
            int id = _cur.CodeId;
            _api.RedeemAdminToggleAsync(id).ContinueWith(delegate(System.Threading.Tasks.Task<bool> t)
            {
                // A faulted call leaves the box unchecked. `_cur.Enabled` is not touched here;
                // SaveCode reads the checkbox instead.
                try { BeginInvoke((Action)delegate { _enabled.Checked = !t.IsFaulted && t.Result; LoadList(); }); }
                catch { }
            });
        }

        /// <summary>
        /// Copies the header fields into `_cur` and sends the whole record, rewards included, to
        /// the server.
        /// </summary>
        private void SaveCode()
        {
            if (_api == null) return;
            // Trims and uppercases the text, and codes shorter than 3 characters are refused
            // before any call.
            _cur.Code = (_codeStr.Text ?? "").Trim().ToUpperInvariant();
            if (_cur.Code.Length < 3) { SetStatus("Code must be at least 3 chars.", Bad); return; }
            _cur.Enabled = _enabled.Checked;
            // Unparsable text becomes 0 and negatives are clamped: "-5" → 0 (unlimited), "1,000" →
            // 1000.
            _cur.MaxUses = Math.Max(0, IntOf(_maxUses, 0));
            // Expire is sent as typed; no date validation happens on this side.
            _cur.Expire = (_expire.Text ?? "").Trim();
            _cur.Note = (_note.Text ?? "").Trim();
            // Disabling Save blocks a second submit; the callback re-enables it on both success
            // and failure.
            SetStatus("Saving...", Muted); _save.Enabled = false;
            _api.RedeemAdminSaveAsync(_cur).ContinueWith(delegate(System.Threading.Tasks.Task<int> t)
            {
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        _save.Enabled = true;
                        if (t.IsFaulted) { SetStatus("Save failed: " + FaultCode(t), Bad); return; }
                        // The id returned by the server is kept, so later Delete and Toggle act on
                        // it and it travels with the next Save.
                        _cur.CodeId = t.Result;
                        SetStatus("Saved '" + _cur.Code + "'.", Good);
                        LoadList();
                    });
                }
                catch { }
            });
        }

        // ============================= rewards ============================
        private void RenderRewards()
        {
            // Rows are index-aligned with `_cur.Rewards`, which RemoveSel, UpdateSelected and
            // LoadSelectedRow depend on.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (CalAdminReward r in _cur.Rewards) _list.Items.Add(RowText(r));
            _list.EndUpdate();
        }

        /// <summary>
        /// Formats one reward row. Currency kinds show only amounts; items show code, name, level
        /// or special text, stack, quantity and an option tag list.
        /// </summary>
        private static string RowText(CalAdminReward r)
        {
            // The kind match ignores case; null or unknown kinds fall through to the item format.
            switch ((r.Kind ?? "").ToLowerInvariant())
            {
                case "wcoinc": return "WCoinC  x" + r.Qty;
                case "wcoinp": return "WCoinP  x" + r.Qty;
                case "goblin": return "Goblin  x" + r.Qty;
                case "vip": return "VIP (old timed reward - NOT given any more, delete it)";
            }
            // The name comes from Name, then Label, then "item <code>".
            string name = !string.IsNullOrEmpty(r.Name) ? r.Name
                : (!string.IsNullOrEmpty(r.Label) ? r.Label : "item " + r.Code);
            // When Describe returns text, it replaces the "+level" and stack parts. For example,
            // code 100 at level 7, Qty 2, with Skill and Exc 5 gives "100  Name +7  x2
            // [Sk,Exc5]".
            string spl = SpecialItems.Describe(r.Code, r.Level, r.Dur);
            string s = r.Code + "  " + name +
                (spl != null ? "  " + spl : (r.Level > 0 ? " +" + r.Level : ""));
            if (spl == null && r.Dur > 1) s += " (stack " + r.Dur + ")";
            if (r.Qty > 1) s += "  x" + r.Qty;
            List<string> opts = new List<string>();
            if (r.Skill != 0) opts.Add("Sk");
            if (r.Luck != 0) opts.Add("Lk");
            if (r.Exc != 0) opts.Add("Exc" + r.Exc);
            if (r.Anc != 0) opts.Add("Anc" + r.Anc);
            if (r.Harmony != 0) opts.Add("H" + r.Harmony);
            if (r.Bind != 0) opts.Add("Bound");
            if (opts.Count > 0) s += "  [" + string.Join(",", opts.ToArray()) + "]";
            return s;
        }

        /// <summary>
        /// Removes the highlighted reward; the Sort values of the remaining rows are left as they
        /// were.
        /// </summary>
        private void RemoveSel()
        {
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) return;
            _cur.Rewards.RemoveAt(i);
            RenderRewards();
        }

        /// <summary>
        /// Turns the editor state into a reward, or returns null after setting a status when the
        /// kind is vip or no item is picked.
        /// </summary>
        private CalAdminReward BuildReward()
        {
            string kind = KindKey();
            CalAdminReward r = new CalAdminReward();
            // Tier is always 0 for rewards built here.
            r.Tier = 0; r.Kind = kind;
            if (kind == "wcoinc" || kind == "wcoinp" || kind == "goblin")
            {
                r.Qty = Math.Max(1, IntOf(_qty, 1));
                // Currency rewards carry item code -1 and a quantity of at least 1.
                r.Code = -1;
                r.Label = _label.Text.Trim();
                return r;
            }
            if (kind == "vip")
            {
                SetStatus("VIP cannot be a reward any more - it comes only from real-money purchases.", Bad);
                return null;
            }
            RcItem it = SelItem();
            if (it == null) { SetStatus("Pick an item first.", Bad); return null; }
            r.Code = it.Code;
            // The level list runs +0, +1, … in order, so the index equals the level.
            r.Level = Math.Max(0, _level.SelectedIndex);
            // Stores the option index (0–7), not the displayed value: "+12" is saved as 3.
            r.Opt = Math.Max(0, _addopt.SelectedIndex);
            r.Dur = Math.Max(0, IntOf(_dur, 0));
            r.Qty = Math.Max(1, IntOf(_qty, 1));
            // Fold the single friendly number box (Jewel of Life amount /
            // Zen Bag millions) back into the real level/durability values.
            if (SpecialItems.IsSpecial(it.Code))
            {
                int lv = r.Level, dur = r.Dur;
                // FromDurBox rewrites level and durability from the single amount box for special
                // items.
                SpecialItems.FromDurBox(it.Code, r.Dur, ref lv, ref dur);
                r.Level = lv; r.Dur = dur;
            }
            r.Skill = _skill.Checked ? 1 : 0;
            r.Luck = _luck.Checked ? 1 : 0;
            int exc = 0;
            // Builds the option mask: boxes 0 and 3 checked give 1 | 8 = 9.
            for (int i = 0; i < 6; i++) if (_exc[i].Checked) exc |= (1 << i);
            r.Exc = exc;
            // Ancient and harmony values are stored as parsed, without clamping.
            r.Anc = IntOf(_anc, 0);
            r.Harmony = IntOf(_harm, 0);
            r.Bind = _bind.Checked ? 1 : 0;
            r.Label = _label.Text.Trim();
            r.Name = it.Name;
            return r;
        }

        /// <summary>
        /// Appends a built reward and selects it, which loads it back into the editor.
        /// </summary>
        private void AddReward()
        {
            CalAdminReward r = BuildReward();
            if (r == null) return;
            // Sort is the count before adding, so the first reward gets 0.
            r.Sort = _cur.Rewards.Count;
            _cur.Rewards.Add(r);
            RenderRewards();
            // Selecting the new row fires LoadSelectedRow, which reloads the editor from it.
            _list.SelectedIndex = _cur.Rewards.Count - 1;
            SetStatus("Reward added.", Good);
        }

        // Overwrite the SELECTED reward row from the current editor state
        // (same transform as Add; keeps the row's sort position).
        private void UpdateSelected()
        {
            // Replaces the selected reward with a freshly built one and keeps its sort position.
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) { SetStatus("Select a reward to update.", Bad); return; }
            CalAdminReward r = BuildReward();
            if (r == null) return;
            r.Sort = _cur.Rewards[i].Sort;
            _cur.Rewards[i] = r;
            RenderRewards();
            // Reselecting the row refreshes the editor from the stored reward.
            _list.SelectedIndex = i;
            SetStatus("Reward #" + (i + 1) + " updated.", Good);
        }

        // Load the selected row's saved options back into the editor so it
        // can be changed and Updated.
        private void LoadSelectedRow()
        {
            // Puts a stored reward's values back into the editor controls, respecting the picked
            // item's current capabilities.
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) return;
            CalAdminReward r = _cur.Rewards[i];
            int kindIx = 0;
            // A missing kind is treated as item.
            switch ((r.Kind ?? "item").ToLowerInvariant())
            {
                case "wcoinc": kindIx = 1; break;
                case "wcoinp": kindIx = 2; break;
                case "goblin": kindIx = 3; break;
                case "vip": kindIx = 4; break;
                default: kindIx = 0; break;
            }
            // Setting SelectedIndex runs ApplyKind only when the index changes, so the explicit
            // call below covers an unchanged kind.
            _kind.SelectedIndex = kindIx;
            ApplyKind();
            // Quantity and label are restored for every kind.
            _qty.Text = r.Qty.ToString();
            _label.Text = r.Label ?? "";
            if (kindIx == 4)
            {
                // The tier index is Level - 1 clamped to 0..2: Level 0 gives 0 and Level 5 gives
                // 2.
                _vipT.SelectedIndex = Math.Max(0, Math.Min(2, r.Level - 1));
                return;
            }
            if (kindIx == 0)
            {
                // The filter is cleared so the stored item can be found among all catalog entries.
                _search.Text = "";
                RebuildPick("");
                int found = -1;
                // Linear search by code. If the item is absent, the pick stays on row 0 and the
                // fields below follow that item's caps.
                for (int k = 0; k < _shown.Count; k++)
                    if (_shown[k].Code == r.Code) { found = k; break; }
                if (found >= 0)
                {
                    _pick.SelectedIndex = found;
                    // ApplyItemCaps rebuilds the level list and resets options, so it must run
                    // before the saved values are restored.
                    ApplyItemCaps();
                }
                // Levels beyond the rebuilt list are skipped, leaving +0.
                if (_level.Enabled && r.Level < _level.Items.Count)
                    _level.SelectedIndex = Math.Max(0, r.Level);
                if (_addopt.Enabled)
                    _addopt.SelectedIndex = Math.Max(0, Math.Min(7, r.Opt));
                // DurBoxValue converts stored level and durability back to the amount shown in the
                // box.
                _dur.Text = SpecialItems.DurBoxValue(r.Code, r.Level, r.Dur).ToString();
                // Options disabled for this item keep the unchecked state ApplyItemCaps gave them.
                if (_skill.Enabled) _skill.Checked = r.Skill != 0;
                if (_luck.Enabled) _luck.Checked = r.Luck != 0;
                for (int k = 0; k < 6; k++)
                    if (_exc[k].Enabled) _exc[k].Checked = (r.Exc & (1 << k)) != 0;
                if (_anc.Enabled) _anc.Text = r.Anc.ToString();
                if (_harm.Enabled) _harm.Text = r.Harmony.ToString();
                _bind.Checked = r.Bind != 0;
            }
        }

        // ============================== item pick ==========================
        private void FilterItems() { RebuildPick((_search.Text ?? "").Trim().ToLowerInvariant()); }

        /// <summary>
        /// Refills `_pick` and `_shown` with catalog items matching q, then selects the first
        /// match.
        /// </summary>
        private void RebuildPick(string q)
        {
            // The SetPh placeholder holds _search.Text while the box is empty
            // and unfocused; treat the placeholder as an empty filter.
            if (q == (string)_search.Tag) q = "";
            _pick.BeginUpdate();
            _pick.Items.Clear();
            _shown.Clear();
            foreach (RcItem it in _items)
            {
                // Matches by name or code digits: q "12" keeps code 1205 and any name containing
                // "12".
                if (q != "" && !it.Name.ToLowerInvariant().Contains(q)
                    && !it.Code.ToString().Contains(q)) continue;
                _pick.Items.Add(it.Code + " · " + it.Name);
                _shown.Add(it);
            }
            _pick.EndUpdate();
            // Selecting row 0 fires ApplyItemCaps; with no matches nothing is selected and SelItem
            // returns null.
            if (_pick.Items.Count > 0) _pick.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the catalog entry behind the picked row, or null when nothing valid is selected.
        /// </summary>
        private RcItem SelItem()
        {
            int i = _pick.SelectedIndex;
            if (i < 0 || i >= _shown.Count) return null;
            return _shown[i];
        }

        // ============================ kind / caps ==========================
        private void ApplyKind()
        {
            // Enables item controls only for the item kind and the tier box only for vip, then
            // applies the item's caps.
            string k = KindKey();
            bool isItem = (k == "item"), vip = (k == "vip");
            _search.Enabled = _pick.Enabled = isItem;
            _level.Enabled = _addopt.Enabled = _dur.Enabled = _skill.Enabled
                = _luck.Enabled = _bind.Enabled = isItem;
            _anc.Enabled = _harm.Enabled = isItem;
            for (int i = 0; i < 6; i++) _exc[i].Enabled = isItem;
            _vipT.Enabled = vip;
            _lVipT.ForeColor = vip ? Gold : Muted;
            // ApplyItemCaps narrows the blanket enabling above to what the picked item supports.
            if (isItem) ApplyItemCaps();
        }

        /// <summary>
        /// Fits the option controls to the picked item: level range, skill, luck and extra option,
        /// excellent labels and allowed bits, ancient and harmony, and the special amount box.
        /// </summary>
        private void ApplyItemCaps()
        {
            RcItem it = SelItem();
            bool isItem = (it != null && KindKey() == "item");
            // A negative MaxLevel counts as 0, leaving only "+0" with the level box disabled.
            int maxLvl = isItem ? Math.Max(0, it.MaxLevel) : 0;
            _level.BeginUpdate();
            _level.Items.Clear();
            for (int i = 0; i <= maxLvl; i++) _level.Items.Add("+" + i);
            // Guarantees one entry so the SelectedIndex of 0 below is valid.
            if (_level.Items.Count == 0) _level.Items.Add("+0");
            _level.SelectedIndex = 0;
            _level.EndUpdate();
            _level.Enabled = isItem && maxLvl > 0;

            _skill.Enabled = isItem && it != null && it.CanSkill;
            if (!_skill.Enabled) _skill.Checked = false;
            _luck.Enabled = isItem && it != null && it.CanLuck;
            if (!_luck.Enabled) _luck.Checked = false;
            _addopt.Enabled = isItem && it != null && it.CanOption;
            if (!_addopt.Enabled) _addopt.SelectedIndex = 0;

            // Option labels follow the item's section, with per-item
            // overrides from ItemOptionCaps.
            bool canExc = isItem && it != null && it.CanExc;
            // Sections 0–5 take weapon labels, section 12 takes wing labels, and anything else, or
            // no item, takes defense labels.
            string[] cap = (it != null && it.Section <= 5) ? WeaponExc
                : ((it != null && it.Section == 12) ? WingExc : DefenseExc);
            if (it != null) cap = ItemOptionCaps.ExcLabels(it.Code, cap);
            for (int i = 0; i < 6; i++)
            {
                _exc[i].Text = cap[i];
                // When canExc is false, `&&` stops before it.Code is read, so a null item is never
                // dereferenced.
                _exc[i].Enabled = canExc && ItemOptionCaps.ExcBitAllowed(it.Code, i);
                if (!_exc[i].Enabled) _exc[i].Checked = false;
            }
            // Ancient and harmony follow the excellent capability and reset to 0 when it is off.
            _anc.Enabled = canExc;
            if (!canExc) _anc.Text = "0";
            _harm.Enabled = canExc;
            if (!canExc) _harm.Text = "0";
            _bind.Enabled = isItem;

            // Jewel-of-Life amount / Zen-Bag millions ride the Stack/dur box.
            string durLbl = (isItem && it != null) ? SpecialItems.DurLabel(it.Code) : null;
            _lDur.Text = durLbl ?? "Stack/dur";
            if (durLbl != null)
            {
                _level.Enabled = false;
                _dur.Enabled = true;
                // An empty or zero amount becomes 1, so a special item never starts at nothing.
                if (IntOf(_dur, 0) <= 0) _dur.Text = "1";
            }

            // Zen Bag: whole millions only.
            if (isItem && it != null && SpecialItems.IsZenBag(it.Code))
                SetStatus("WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.", Color.Orange);
        }

        /// <summary>
        /// Maps the kind dropdown to the lowercase keys used in rewards; no selection (-1) means
        /// item.
        /// </summary>
        private string KindKey()
        {
            switch (_kind.SelectedIndex)
            {
                case 1: return "wcoinc";
                case 2: return "wcoinp";
                case 3: return "goblin";
                case 4: return "vip";
                default: return "item";
            }
        }

        private void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }

        /// <summary>
        /// Parses a number box after removing spaces, commas, periods and apostrophes: "1 000 000"
        /// or "1'000'000" gives 1000000. Unparsable or out-of-range text returns def.
        /// </summary>
        private static int IntOf(TextBox t, int def)
        {
            int v;
            string t2 = System.Text.RegularExpressions.Regex.Replace(t.Text ?? "", @"[\s,.']", "");
            return int.TryParse(t2, out v) ? v : def;
        }

        /// <summary>
        /// Creates "MU-" plus 10 characters (13 in all) from a 32-symbol pool using a cryptographic
        /// RNG. Since 256 is a multiple of 32, byte % 32 gives each symbol equal odds.
        /// </summary>
        private static string GenCode()
        {
            const string pool = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] rnd = new byte[10];
            using (System.Security.Cryptography.RandomNumberGenerator rng =
                System.Security.Cryptography.RandomNumberGenerator.Create())
                rng.GetBytes(rnd);
            System.Text.StringBuilder sb = new System.Text.StringBuilder("MU-");
            for (int i = 0; i < 10; i++) sb.Append(pool[rnd[i] % pool.Length]);
            return sb.ToString();
        }

        /// <summary>
        /// Unwraps the task's AggregateException with GetBaseException. It returns an
        /// ApiException's Code, else the message, else "error".
        /// </summary>
        private static string FaultCode(System.Threading.Tasks.Task t)
        {
            try
            {
                Exception e = (t.Exception != null) ? t.Exception.GetBaseException() : null;
                LauncherApi.ApiException ax = e as LauncherApi.ApiException;
                return ax != null ? ax.Code : (e != null ? e.Message : "error");
            }
            catch { return "error"; }
        }

        /// <summary>
        /// Styles a checkbox; the caller adds it to Controls.
        /// </summary>
        private void Chk(CheckBox c, string t)
        {
            c.Text = t; c.ForeColor = Ink;
            c.Font = new Font("Segoe UI", 8.5f); c.AutoSize = true;
        }

        /// <summary>
        /// Styles a text box; the caller adds it to Controls.
        /// </summary>
        private void Fld(TextBox t)
        {
            t.BackColor = Field; t.ForeColor = Ink;
            t.BorderStyle = BorderStyle.FixedSingle;
            t.Font = new Font("Segoe UI", 9.5f);
        }

        /// <summary>
        /// Unlike Chk and Fld, this also adds the label to Controls.
        /// </summary>
        private void Cap(Label l, string t)
        {
            l.Text = t; l.ForeColor = Muted;
            l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold);
            l.AutoSize = true;
            Controls.Add(l);
        }

        /// <summary>
        /// Gives every button a 96×28 default; callers override Size after this where needed.
        /// </summary>
        private static void Btn(FlatButton b, string t, Color n, Color h, Color f)
        {
            b.Text = t; b.Normal = n; b.Hover = h; b.ForeColor = f;
            b.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            b.Size = new Size(96, 28);
        }

        /// <summary>
        /// Fakes a placeholder: grey text stored in Tag, removed on focus and restored on blur when
        /// empty. Real text equal to the placeholder is treated as empty.
        /// </summary>
        private static void SetPh(TextBox tb, string ph)
        {
            tb.Tag = ph;
            tb.ForeColor = Color.FromArgb(107, 116, 128);
            tb.Text = ph;
            tb.GotFocus += delegate { if (tb.Text == ph) { tb.Text = ""; tb.ForeColor = Color.White; } };
            tb.LostFocus += delegate { if (tb.Text == "") { tb.Text = ph; tb.ForeColor = Color.FromArgb(107, 116, 128); } };
        }

        /// <summary>
        /// DoLayout also runs from the Resize handler set in the constructor.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

        /// <summary>
        /// Places controls at fixed offsets. The left column is 300 px wide at x 20, and the right
        /// area starts at x 344 with a minimum width of 300; AutoScroll covers narrower panels.
        /// With Width 1000, mw = 1000 - 344 - 20 = 636.
        /// </summary>
        private void DoLayout()
        {
            _hdr.Bounds = new Rectangle(24, 16, Width - 80, 28);
            _close.Location = new Point(Width - _close.Width - 14, 14);
            int gap = 20;
            int top = 54;
            int lw = 300;

            // LEFT column: code list + code fields
            int x = gap;
            _codeList.Bounds = new Rectangle(x, top, lw, 150);
            int y = _codeList.Bottom + 6;
            _new.Location = new Point(x, y);
            _del.Location = new Point(x + 100, y);
            _toggle.Location = new Point(x + 200, y);
            _refresh.Location = new Point(x, y + 32);
            _uses.Location = new Point(x + 104, y + 38);
            y += 68;
            _lCode.Location = new Point(x, y); y += 14;
            _codeStr.Bounds = new Rectangle(x, y, lw - 78, 24);
            _gen.Location = new Point(x + lw - 72, y); y += 30;
            _enabled.Location = new Point(x, y); y += 24;
            _lMax.Location = new Point(x, y); y += 14;
            _maxUses.Bounds = new Rectangle(x, y, lw, 24); y += 30;
            _lExp.Location = new Point(x, y); y += 14;
            _expire.Bounds = new Rectangle(x, y, lw, 24); y += 30;
            _lNote.Location = new Point(x, y); y += 14;
            _note.Bounds = new Rectangle(x, y, lw, 24); y += 30;
            _save.Location = new Point(x, y + 4);
            // The status label sits under SAVE CODE with room for two lines of wrapped text.
            _status.Bounds = new Rectangle(x, _save.Bottom + 8, lw, 40);

            // MIDDLE column: combo rows
            int mx = x + lw + 24;
            int mw = Math.Max(300, Width - mx - gap);
            int my = top;
            _list.Bounds = new Rectangle(mx, my, mw, 130);
            _remove.Location = new Point(mx, _list.Bottom + 6);
            _updateBtn.Location = new Point(mx + 104, _list.Bottom + 6);
            _clear.Location = new Point(mx + 208, _list.Bottom + 6);

            // RIGHT column: reward editor
            int rx = mx;
            int rw = mw;
            int ry = _list.Bottom + 42;
            _lKind.Location = new Point(rx, ry); ry += 14;
            _kind.Bounds = new Rectangle(rx, ry, 120, 24); ry += 30;
            _search.Bounds = new Rectangle(rx, ry, rw, 24); ry += 28;
            _pick.Bounds = new Rectangle(rx, ry, rw, 90); ry += 96;
            // Three cells with 8 px gaps: with rw 636, cw = (636 - 16) / 3 = 206.
            int cw = (rw - 16) / 3;
            _lLevel.Location = new Point(rx, ry);
            _lAdd.Location = new Point(rx + cw + 8, ry);
            _lDur.Location = new Point(rx + 2 * (cw + 8), ry); ry += 14;
            _level.Bounds = new Rectangle(rx, ry, cw, 24);
            _addopt.Bounds = new Rectangle(rx + cw + 8, ry, cw, 24);
            _dur.Bounds = new Rectangle(rx + 2 * (cw + 8), ry, cw, 24); ry += 30;
            _skill.Location = new Point(rx, ry);
            _luck.Location = new Point(rx + 70, ry);
            _bind.Location = new Point(rx + 140, ry); ry += 22;
            _lExc.Location = new Point(rx, ry); ry += 15;
            for (int i = 0; i < 6; i++)
                _exc[i].Location = new Point(rx + (i % 2) * (rw / 2), ry + (i / 2) * 17);
            ry += 57;
            int hw = (rw - 8) / 2;
            _lAnc.Location = new Point(rx, ry);
            _lHarm.Location = new Point(rx + hw + 8, ry); ry += 14;
            _anc.Bounds = new Rectangle(rx, ry, hw, 24);
            _harm.Bounds = new Rectangle(rx + hw + 8, ry, hw, 24); ry += 30;
            int qw = (rw - 16) / 3;
            _lQty.Location = new Point(rx, ry);
            _lLabel.Location = new Point(rx + qw + 8, ry);
            _lVipT.Location = new Point(rx + 2 * (qw + 8), ry); ry += 14;
            _qty.Bounds = new Rectangle(rx, ry, qw, 24);
            _label.Bounds = new Rectangle(rx + qw + 8, ry, qw, 24);
            _vipT.Bounds = new Rectangle(rx + 2 * (qw + 8), ry, qw, 24);
            ry += 32;
            _add.Location = new Point(rx, ry);
        }
    }
}
