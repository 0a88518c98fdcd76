/*
 * Edits one calendar day of login rewards in memory and sends it to the server only when the day
 * is saved. Open resets the editor, fetches the item catalog once through LauncherApi, then loads
 * the day; every async callback goes back through BeginInvoke before it touches a control. The
 * day's rewards sit in _day.Tiers, four lists indexed by _tier, and RenderTier mirrors the current
 * one into _list row for row. The builder on the right turns its inputs into a CalAdminReward
 * through BuildReward, which AddReward appends and UpdateSelected swaps in, and LoadSelectedRow
 * copies a stored reward back into the builder. The _dirty flag gates every way of leaving a day
 * through ConfirmLeave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    // The calendar editor. One day at a time.
    internal sealed class CalendarAdminEditor : Panel
    {
        /// <summary>
        /// Null until Bind is called; while it is null Open only resets the screen, LoadDay returns
        /// at once and SaveDay does nothing.
        /// </summary>
        private LauncherApi _api;
        /// <summary>
        /// Index of the tier being edited, 0 for all players and 1 to 3 for the VIP groups; it
        /// indexes both _tabs and _day.Tiers, so it must stay within 0..3.
        /// </summary>
        private int _tier;
        /// <summary>
        /// Set only after a catalog fetch succeeds, so a failed fetch is tried again on the next
        /// Open, while a loaded catalog is fetched only once for the life of this editor.
        /// </summary>
        private bool _catalogLoaded;
        /// <summary>
        /// Raised by every edit handler and by each list change, cleared after a load or when a
        /// save is sent and raised again if that save fails; ConfirmLeave asks before discarding
        /// only while it is set or a save is in flight.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Guards code that writes _pickDate.Value, so the picker's ValueChanged handler does not
        /// call GoDay and start another load in the middle of one.
        /// </summary>
        private bool _loadingDate;

        public event EventHandler CloseRequested;
        public event EventHandler Saved;

        /// <summary>
        /// The day being edited; Open and LoadDay replace the whole object and never merge into it,
        /// so edits held in the old object are gone once it is swapped.
        /// </summary>
        private CalAdminDay _day = new CalAdminDay();
        /// <summary>
        /// Full catalog from RewardCpInfoAsync, in server order; RebuildPick filters it on every
        /// search keystroke.
        /// </summary>
        private readonly List<RcItem> _items = new List<RcItem>();
        /// <summary>
        /// The filtered subset in the same order as the rows of _pick, so a _pick index is also a
        /// _shown index; SelItem depends on that.
        /// </summary>
        private readonly List<RcItem> _shown = new List<RcItem>();

        private readonly Label _hdr = new Label();
        private readonly Label _help = AdminText.Help(
            "The rewards of ONE calendar day. A player who logs in that day claims them in the launcher (DAILY) - they go to the mailbox.",
            "\u041d\u0430\u0433\u0440\u0430\u0434\u0438\u0442\u0435 \u0437\u0430 \u0415\u0414\u0418\u041d \u0434\u0435\u043d \u043e\u0442 \u043a\u0430\u043b\u0435\u043d\u0434\u0430\u0440\u0430. \u0418\u0433\u0440\u0430\u0447, \u0432\u043b\u044f\u0437\u044a\u043b \u0442\u043e\u0437\u0438 \u0434\u0435\u043d, \u0433\u0438 \u0432\u0437\u0438\u043c\u0430 \u043e\u0442 \u043b\u0430\u0443\u043d\u0447\u044a\u0440\u0430 (DAILY) - \u043e\u0442\u0438\u0432\u0430\u0442 \u0432 \u043f\u043e\u0449\u0430\u0442\u0430.");
        private readonly FlatButton _close = new FlatButton();
        private readonly FlatButton _prevDay = new FlatButton();
        private readonly FlatButton _nextDay = new FlatButton();
        private readonly DateTimePicker _pickDate = new DateTimePicker();

        private readonly CheckBox _special = new CheckBox();
        private readonly Label _lNote = new Label();
        private readonly TextBox _note = new TextBox();
        private readonly Label _lDvip = new Label();
        private readonly TextBox _dvip = new TextBox();

        private readonly FlatButton[] _tabs = new FlatButton[4];
        private readonly ListBox _list = new ListBox();
        private readonly FlatButton _remove = new FlatButton();
        private readonly FlatButton _update = new FlatButton();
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
        /// Six excellent-option boxes; box i stands for bit i of a reward's Exc mask, both in
        /// BuildReward and in LoadSelectedRow.
        /// </summary>
        private readonly CheckBox[] _exc = new CheckBox[6];
        private readonly Label _lAnc = new Label();
        private readonly Label _lHarm = new Label();
        private readonly TextBox _anc = new TextBox();
        private readonly TextBox _harm = new TextBox();
        private readonly Label _lQty = new Label();
        private readonly Label _lLabel = new Label();
        private readonly TextBox _qty = new TextBox();
        private readonly TextBox _label = new TextBox();

        private readonly FlatButton _add = new FlatButton();
        private readonly FlatButton _save = new FlatButton();
        private readonly Label _status = new Label();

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

        /// <summary>
        /// Default excellent labels for weapons; ApplyItemCaps chooses this, DefenseExc or WingExc
        /// by item section and may replace them per item, so each array needs exactly six entries,
        /// one per _exc box.
        /// </summary>
        private static readonly string[] WeaponExc = {
            "Mana after kill +Mana/8","Life after kill +HP/8","Attack speed +7","Damage +2%","Damage +level/20","Excellent damage rate +10%"
        };
        private static readonly string[] DefenseExc = {
            "Zen +30%","Defense success +10%","Reflect +5%","Damage decrease +4%","Max Mana +4%","Max HP +4%"
        };
        private static readonly string[] WingExc = {
            "Reflect damage","Full AG recovery","Full HP recovery","Ignore defense","Add-opt (defense)","Add-opt (special)"
        };
        // Tier 0 = ALL players; 1/2/3 = VIP group. Read on each use, so the tabs follow the EN|BG switch.
        private static string[] TierTabs { get { return new[] {
            AdminText.B("All (no VIP)", "\u0412\u0441\u0438\u0447\u043a\u0438 (\u0431\u0435\u0437 VIP)"),
            AdminText.B("VIP group 1", "VIP \u0433\u0440\u0443\u043f\u0430 1"),
            AdminText.B("VIP group 2", "VIP \u0433\u0440\u0443\u043f\u0430 2"),
            AdminText.B("VIP group 3", "VIP \u0433\u0440\u0443\u043f\u0430 3")
        }; } }

        /// <summary>
        /// Builds and styles every control, wires handlers and leaves all placement to DoLayout.
        /// Several handlers are attached only after an initial value is set, so those first
        /// assignments do not fire them.
        /// </summary>
        public CalendarAdminEditor()
        {
            AdminText.AttachSwitch(this);
            // Double buffering keeps the panel from flickering while DoLayout moves many controls
            // at once.
            DoubleBuffered = true;
            BackColor = Bg;
            // Scrolling lets a small window still reach the builder and buttons; the margin leaves
            // 12 pixels below the lowest control.
            AutoScroll = true;
            AutoScrollMargin = new Size(0, 12);

            _hdr.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            _hdr.ForeColor = Gold;
            _hdr.AutoSize = false;
            Controls.Add(_hdr);
            Controls.Add(_help);

            _close.Text = "\u2715"; _close.Normal = Edge; _close.Hover = Bad; _close.ForeColor = Ink;
            _close.Font = new Font("Segoe UI", 11f); _close.Size = new Size(34, 28);
            // Closing goes through ConfirmLeave first, so the owner only receives CloseRequested
            // once nothing has changed or the user agreed to discard the edits.
            _close.Click += delegate { if (!ConfirmLeave()) return; if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            Controls.Add(_close);

            Btn(_prevDay, "\u25c0", Field, Accent, Ink);
            _prevDay.Size = new Size(34, 28);
            Btn(_nextDay, "\u25b6", Field, Accent, Ink);
            _nextDay.Size = new Size(34, 28);
            // Both arrows step one day from the picker's current value and go through GoDay, which
            // runs the unsaved-changes prompt and ignores a move to the day already shown.
            _prevDay.Click += delegate { GoDay(_pickDate.Value.AddDays(-1)); };
            _nextDay.Click += delegate { GoDay(_pickDate.Value.AddDays(1)); };
            // A real calendar control instead of a typed text box: pick the month on
            // screen and click the day.
            _pickDate.Format = DateTimePickerFormat.Custom;
            // Shows the date followed by the short weekday name; GoDay reads Value and formats it
            // itself, so this display format affects nothing else.
            _pickDate.CustomFormat = "yyyy-MM-dd  ddd";
            _pickDate.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _pickDate.Width = 150;
            // Skipped while _loadingDate is set, so Open and GoDay can move the picker without
            // re-entering GoDay.
            _pickDate.ValueChanged += delegate { if (!_loadingDate) GoDay(_pickDate.Value); };
            Controls.Add(_prevDay);
            Controls.Add(_pickDate);
            Controls.Add(_nextDay);

            Chk(_special, AdminText.T("Special day", "\u0421\u043f\u0435\u0446\u0438\u0430\u043b\u0435\u043d \u0434\u0435\u043d"));
            _lNote.Text = AdminText.T("Note", "\u0411\u0435\u043b\u0435\u0436\u043a\u0430");
            _lNote.ForeColor = Muted; _lNote.Font = new Font("Segoe UI", 8f, FontStyle.Bold); _lNote.AutoSize = true;
            Fld(_note); _note.MaxLength = 100;
            Controls.Add(_special); Controls.Add(_lNote); Controls.Add(_note);

            _lDvip.Text = AdminText.T("VIP x2 from level (0 = off)", "VIP x2 \u043e\u0442 \u043d\u0438\u0432\u043e (0 = \u0438\u0437\u043a\u043b.)");
            _lDvip.ForeColor = Muted; _lDvip.Font = new Font("Segoe UI", 8f, FontStyle.Bold); _lDvip.AutoSize = true;
            // Three characters allow up to 999, but SaveDay clamps the value to 0..100 before
            // sending it.
            Fld(_dvip); _dvip.MaxLength = 3; _dvip.Text = "0";
            // Any write marks the day dirty, including the one LoadDay makes, which is why LoadDay
            // clears _dirty after filling the fields.
            _dvip.TextChanged += delegate { _dirty = true; };
            Controls.Add(_lDvip); Controls.Add(_dvip);

            AdminText.Tip(_pickDate, "Which day you are editing. \u25c0 \u25b6 = the day before / after.", "\u041a\u043e\u0439 \u0434\u0435\u043d \u0440\u0435\u0434\u0430\u043a\u0442\u0438\u0440\u0430\u0448. \u25c0 \u25b6 = \u043f\u0440\u0435\u0434\u043d\u0438\u044f / \u0441\u043b\u0435\u0434\u0432\u0430\u0449\u0438\u044f \u0434\u0435\u043d.");
            AdminText.Tip(_special, "Marks the day as special (it is highlighted in the players' calendar).", "\u041e\u0442\u0431\u0435\u043b\u044f\u0437\u0432\u0430 \u0434\u0435\u043d\u044f \u043a\u0430\u0442\u043e \u0441\u043f\u0435\u0446\u0438\u0430\u043b\u0435\u043d (\u043e\u0446\u0432\u0435\u0442\u0435\u043d \u0435 \u0432 \u043a\u0430\u043b\u0435\u043d\u0434\u0430\u0440\u0430 \u043d\u0430 \u0438\u0433\u0440\u0430\u0447\u0438\u0442\u0435).");
            AdminText.Tip(_note, "A short text for that day, shown to players (e.g. 'Weekend bonus').", "\u041a\u0440\u0430\u0442\u044a\u043a \u0442\u0435\u043a\u0441\u0442 \u0437\u0430 \u0434\u0435\u043d\u044f, \u043a\u043e\u0439\u0442\u043e \u0438\u0433\u0440\u0430\u0447\u0438\u0442\u0435 \u0432\u0438\u0436\u0434\u0430\u0442 (\u043d\u043f\u0440. '\u0411\u043e\u043d\u0443\u0441 \u0437\u0430 \u0443\u0438\u043a\u0435\u043d\u0434\u0430').");
            AdminText.Tip(_dvip, "Players with this permanent VIP level or higher get this day's reward TWICE. 0 = nobody.", "\u0418\u0433\u0440\u0430\u0447\u0438\u0442\u0435 \u0441 \u0442\u043e\u0432\u0430 \u043f\u043e\u0441\u0442\u043e\u044f\u043d\u043d\u043e VIP \u043d\u0438\u0432\u043e \u0438\u043b\u0438 \u043f\u043e-\u0432\u0438\u0441\u043e\u043a\u043e \u0432\u0437\u0435\u043c\u0430\u0442 \u043d\u0430\u0433\u0440\u0430\u0434\u0430\u0442\u0430 \u0437\u0430 \u0434\u0435\u043d\u044f \u0414\u0412\u0410 \u043f\u044a\u0442\u0438. 0 = \u043d\u0438\u043a\u043e\u0439.");

            string[] names = TierTabs;
            // One tab per tier; the Click handler copies the loop index into t because every
            // lambda would otherwise share the single variable i, which ends at 4, and each tab
            // would select a tier beyond the four lists.
            for (int i = 0; i < 4; i++)
            {
                int t = i;
                _tabs[i] = new FlatButton(); _tabs[i].Text = names[i];
                _tabs[i].Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
                _tabs[i].Size = new Size(124, 34);
                AdminText.Tip(_tabs[i], "Rewards per VIP group. A player gets the list of the HIGHEST group up to his own that has rewards that day (not all lists added up). All = no VIP. Group 1 = VIP 1+, group 2 = VIP 10+, group 3 = VIP 30+ (VipLevel.xml). Empty group -> the one below is used.", "\u041d\u0430\u0433\u0440\u0430\u0434\u0438 \u043f\u043e VIP \u0433\u0440\u0443\u043f\u0430. \u0418\u0433\u0440\u0430\u0447\u044a\u0442 \u0432\u0437\u0438\u043c\u0430 \u0441\u043f\u0438\u0441\u044a\u043a\u0430 \u043d\u0430 \u041d\u0410\u0419-\u0412\u0418\u0421\u041e\u041a\u0410\u0422\u0410 \u0433\u0440\u0443\u043f\u0430 \u0434\u043e \u043d\u0435\u0433\u043e\u0432\u0430\u0442\u0430, \u043a\u043e\u044f\u0442\u043e \u0438\u043c\u0430 \u043d\u0430\u0433\u0440\u0430\u0434\u0438 \u0437\u0430 \u0434\u0435\u043d\u044f (\u043d\u0435 \u0432\u0441\u0438\u0447\u043a\u0438 \u0441\u044a\u0431\u0440\u0430\u043d\u0438). \u0412\u0441\u0438\u0447\u043a\u0438 = \u0431\u0435\u0437 VIP. \u0413\u0440\u0443\u043f\u0430 1 = VIP 1+, \u0433\u0440\u0443\u043f\u0430 2 = VIP 10+, \u0433\u0440\u0443\u043f\u0430 3 = VIP 30+ (VipLevel.xml). \u041f\u0440\u0430\u0437\u043d\u0430 \u0433\u0440\u0443\u043f\u0430 -> \u0432\u0437\u0438\u043c\u0430 \u0441\u0435 \u0434\u043e\u043b\u043d\u0430\u0442\u0430.");
                _tabs[i].Click += delegate { _tier = t; RenderTier(); };
                Controls.Add(_tabs[i]);
            }

            _list.BackColor = Field; _list.ForeColor = Ink; _list.BorderStyle = BorderStyle.FixedSingle;
            _list.Font = new Font("Consolas", 9f); _list.IntegralHeight = false;
            // Selecting a row copies that reward back into the builder through LoadSelectedRow; a
            // cleared selection gives index -1, which it ignores.
            _list.SelectedIndexChanged += delegate { LoadSelectedRow(); };
            Controls.Add(_list);
            Btn(_remove, AdminText.B("Remove", "\u041c\u0430\u0445\u043d\u0438"), Edge, Bad, Ink);
            _remove.Click += delegate { RemoveSel(); };
            Btn(_update, AdminText.B("Update sel.", "\u041e\u0431\u043d\u043e\u0432\u0438 \u0438\u0437\u0431\u0440."), Field, Accent, Ink);
            _update.Click += delegate { UpdateSelected(); };
            Btn(_clear, AdminText.B("Clear tier", "\u0418\u0437\u0447\u0438\u0441\u0442\u0438 \u0433\u0440\u0443\u043f\u0430"), Edge, Bad, Ink);
            AdminText.Tip(_list, "The rewards of the selected VIP group for this day. Click one to load it into the builder.", "\u041d\u0430\u0433\u0440\u0430\u0434\u0438\u0442\u0435 \u043d\u0430 \u0438\u0437\u0431\u0440\u0430\u043d\u0430\u0442\u0430 VIP \u0433\u0440\u0443\u043f\u0430 \u0437\u0430 \u0434\u0435\u043d\u044f. \u0426\u044a\u043a\u043d\u0438 \u0435\u0434\u043d\u0430, \u0437\u0430 \u0434\u0430 \u0441\u0435 \u0437\u0430\u0440\u0435\u0434\u0438 \u043e\u0442\u0434\u044f\u0441\u043d\u043e.");
            AdminText.Tip(_remove, "Removes the selected reward (saved only with SAVE DAY).", "\u041c\u0430\u0445\u0430 \u0438\u0437\u0431\u0440\u0430\u043d\u0430\u0442\u0430 \u043d\u0430\u0433\u0440\u0430\u0434\u0430 (\u0437\u0430\u043f\u0438\u0441\u0432\u0430 \u0441\u0435 \u0447\u0430\u043a \u0441\u044a\u0441 SAVE DAY).");
            AdminText.Tip(_update, "Replaces the selected reward with what is set on the right.", "\u0417\u0430\u043c\u0435\u043d\u044f \u0438\u0437\u0431\u0440\u0430\u043d\u0430\u0442\u0430 \u043d\u0430\u0433\u0440\u0430\u0434\u0430 \u0441 \u043d\u0430\u0441\u0442\u0440\u043e\u0435\u043d\u043e\u0442\u043e \u043e\u0442\u0434\u044f\u0441\u043d\u043e.");
            AdminText.Tip(_clear, "Removes all rewards of this VIP group for the day.", "\u041c\u0430\u0445\u0430 \u0432\u0441\u0438\u0447\u043a\u0438 \u043d\u0430\u0433\u0440\u0430\u0434\u0438 \u043d\u0430 \u0442\u0430\u0437\u0438 VIP \u0433\u0440\u0443\u043f\u0430 \u0437\u0430 \u0434\u0435\u043d\u044f.");
            // Empties only the current tier's list in memory, without a prompt; nothing reaches
            // the server until SAVE DAY.
            _clear.Click += delegate { _day.Tiers[_tier].Clear(); _dirty = true; RenderTier(); };
            _special.CheckedChanged += delegate { _dirty = true; };
            _note.TextChanged += delegate { _dirty = true; };
            Controls.Add(_remove); Controls.Add(_update); Controls.Add(_clear);

            _lKind.Text = AdminText.T("Reward type", "\u0412\u0438\u0434 \u043d\u0430\u0433\u0440\u0430\u0434\u0430");
            _lKind.ForeColor = Muted; _lKind.Font = new Font("Segoe UI", 8f, FontStyle.Bold); _lKind.AutoSize = true;
            _kind.DropDownStyle = ComboBoxStyle.DropDownList; _kind.BackColor = Field; _kind.ForeColor = Ink;
            _kind.Font = new Font("Segoe UI", 9f);
            // This order is what KindKey and LoadSelectedRow rely on: 0 item, 1 wcoinc, 2 wcoinp,
            // 3 goblin. Reordering these entries means changing both of them.
            _kind.Items.AddRange(new object[] { AdminText.T("Item", "\u041f\u0440\u0435\u0434\u043c\u0435\u0442"), "WCoinC", "WCoinP", "Goblin Points" });
            AdminText.Tip(_kind, "Item = a real item into the mailbox. WCoinC / WCoinP / Goblin Points = that much currency on the account.", "\u041f\u0440\u0435\u0434\u043c\u0435\u0442 = \u0438\u0441\u0442\u0438\u043d\u0441\u043a\u0438 \u043f\u0440\u0435\u0434\u043c\u0435\u0442 \u0432 \u043f\u043e\u0449\u0430\u0442\u0430. WCoinC / WCoinP / Goblin Points = \u0442\u043e\u043b\u043a\u043e\u0432\u0430 \u0432\u0430\u043b\u0443\u0442\u0430 \u0432 \u0430\u043a\u0430\u0443\u043d\u0442\u0430.");
            // Selected before ApplyKind is subscribed, so building the editor does not run it.
            _kind.SelectedIndex = 0;
            _kind.SelectedIndexChanged += delegate { ApplyKind(); };
            Controls.Add(_lKind); Controls.Add(_kind);
            // The placeholder is set before the TextChanged subscription below, so it does not
            // filter; later placeholder writes do fire FilterItems, and RebuildPick turns that
            // text into an empty query.
            Fld(_search); SetPh(_search, "search item...", "\u0442\u044a\u0440\u0441\u0438 \u043f\u0440\u0435\u0434\u043c\u0435\u0442...");
            _search.TextChanged += delegate { FilterItems(); };
            _pick.BackColor = Field; _pick.ForeColor = Ink; _pick.BorderStyle = BorderStyle.FixedSingle;
            _pick.Font = new Font("Segoe UI", 9f); _pick.IntegralHeight = false;
            // Every pick change, including RebuildPick selecting the first row, works out again
            // which options are unlocked.
            _pick.SelectedIndexChanged += delegate { ApplyItemCaps(); };
            Controls.Add(_search); Controls.Add(_pick);

            _lLevel.Text = AdminText.T("Level", "\u041d\u0438\u0432\u043e");
            _lAdd.Text = AdminText.T("Extra opt", "\u0414\u043e\u043f. \u043e\u043f\u0446\u0438\u044f");
            _lDur.Text = AdminText.T("Stack/dur", "\u0411\u0440\u043e\u0439/\u0438\u0437\u0434\u0440\u044a\u0436\u043b.");
            AdminText.Tip(_search, "Type part of the item name or its number to filter the list below.", "\u041d\u0430\u043f\u0438\u0448\u0438 \u0447\u0430\u0441\u0442 \u043e\u0442 \u0438\u043c\u0435\u0442\u043e \u0438\u043b\u0438 \u043d\u043e\u043c\u0435\u0440\u0430 \u043d\u0430 \u043f\u0440\u0435\u0434\u043c\u0435\u0442\u0430, \u0437\u0430 \u0434\u0430 \u0444\u0438\u043b\u0442\u0440\u0438\u0440\u0430\u0448 \u0441\u043f\u0438\u0441\u044a\u043a\u0430 \u043e\u0442\u0434\u043e\u043b\u0443.");
            AdminText.Tip(_pick, "Pick the item. Only the options this item can really have are unlocked.", "\u0418\u0437\u0431\u0435\u0440\u0438 \u043f\u0440\u0435\u0434\u043c\u0435\u0442\u0430. \u041e\u0442\u043a\u043b\u044e\u0447\u0432\u0430\u0442 \u0441\u0435 \u0441\u0430\u043c\u043e \u043e\u043f\u0446\u0438\u0438\u0442\u0435, \u043a\u043e\u0438\u0442\u043e \u0442\u043e\u0437\u0438 \u043f\u0440\u0435\u0434\u043c\u0435\u0442 \u043d\u0430\u0438\u0441\u0442\u0438\u043d\u0430 \u043c\u043e\u0436\u0435 \u0434\u0430 \u0438\u043c\u0430.");
            AdminText.Tip(_level, "Item level +0..+15 (only up to what this item allows).", "\u041d\u0438\u0432\u043e \u043d\u0430 \u043f\u0440\u0435\u0434\u043c\u0435\u0442\u0430 +0..+15 (\u0441\u0430\u043c\u043e \u0434\u043e \u043a\u043e\u043b\u043a\u043e\u0442\u043e \u043f\u043e\u0437\u0432\u043e\u043b\u044f\u0432\u0430).");
            AdminText.Tip(_addopt, "The additional option (+4 .. +28).", "\u0414\u043e\u043f\u044a\u043b\u043d\u0438\u0442\u0435\u043b\u043d\u0430\u0442\u0430 \u043e\u043f\u0446\u0438\u044f (+4 .. +28).");
            AdminText.Tip(_dur, "Stack size or durability. VIP chest: the VIP level. Zen Bag: the Zen in MILLIONS (1 = 1,000,000).", "\u0411\u0440\u043e\u0439 \u0432 \u043a\u0443\u043f\u0447\u0438\u043d\u0430 \u0438\u043b\u0438 \u0438\u0437\u0434\u0440\u044a\u0436\u043b\u0438\u0432\u043e\u0441\u0442. VIP \u0441\u0430\u043d\u0434\u044a\u043a: VIP \u043d\u0438\u0432\u043e\u0442\u043e. Zen Bag: \u0437\u0435\u043d\u044a\u0442 \u0432 \u041c\u0418\u041b\u0418\u041e\u041d\u0418 (1 = 1 000 000).");
            foreach (Label l in new Label[] { _lLevel, _lAdd, _lDur })
            { l.ForeColor = Muted; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }
            _level.DropDownStyle = ComboBoxStyle.DropDownList; _level.BackColor = Field; _level.ForeColor = Ink;
            _level.Font = new Font("Segoe UI", 9f);
            // This +0..+15 list is only the first fill; ApplyItemCaps replaces it with the picked
            // item's own range, and the entry index is the level stored in a reward.
            for (int i = 0; i <= 15; i++) _level.Items.Add("+" + i);
            _level.SelectedIndex = 0;
            _addopt.DropDownStyle = ComboBoxStyle.DropDownList; _addopt.BackColor = Field; _addopt.ForeColor = Ink;
            _addopt.Font = new Font("Segoe UI", 9f);
            // Entry i shows 4 times i: 0 is none, 3 shows +12, 7 shows +28. A reward stores the
            // index, not the displayed number.
            for (int i = 0; i <= 7; i++) _addopt.Items.Add(i == 0 ? "none" : "+" + (i * 4));
            _addopt.SelectedIndex = 0;
            // IntOf strips separators before parsing, so digit grouping shown in this box still
            // reads back as one number.
            Fld(_dur); _dur.Text = "0"; SpecialItems.Thousands(_dur);
            Controls.Add(_level); Controls.Add(_addopt); Controls.Add(_dur);

            Chk(_skill, "+Skill"); Chk(_luck, AdminText.T("+Luck", "+\u041a\u044a\u0441\u043c\u0435\u0442"));
            Chk(_bind, AdminText.T("Bound", "\u041e\u0431\u0432\u044a\u0440\u0437\u0430\u043d"));
            AdminText.Tip(_bind, "Bound = the player cannot trade, sell or drop it.", "\u041e\u0431\u0432\u044a\u0440\u0437\u0430\u043d = \u0438\u0433\u0440\u0430\u0447\u044a\u0442 \u043d\u0435 \u043c\u043e\u0436\u0435 \u0434\u0430 \u0433\u043e \u0442\u044a\u0440\u0433\u0443\u0432\u0430, \u043f\u0440\u043e\u0434\u0430\u0432\u0430 \u0438\u043b\u0438 \u0445\u0432\u044a\u0440\u043b\u044f.");
            Controls.Add(_skill); Controls.Add(_luck); Controls.Add(_bind);
            _lExc.Text = AdminText.T("Excellent options", "\u0415\u043a\u0441\u0435\u043b\u044a\u043d\u0442 \u043e\u043f\u0446\u0438\u0438");
            _lExc.ForeColor = Muted; _lExc.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); _lExc.AutoSize = true;
            Controls.Add(_lExc);
            for (int i = 0; i < 6; i++)
            {
                // Every box starts with the weapon labels; ApplyItemCaps relabels them for the
                // picked item.
                _exc[i] = new CheckBox(); Chk(_exc[i], WeaponExc[i]); _exc[i].Font = new Font("Segoe UI", 7.5f);
                Controls.Add(_exc[i]);
            }
            _lAnc.Text = AdminText.T("Ancient set (0 = none)", "\u0421\u0435\u0442 (0 = \u043d\u044f\u043c\u0430)");
            _lHarm.Text = AdminText.T("Harmony (0 = none)", "Harmony (0 = \u043d\u044f\u043c\u0430)");
            foreach (Label l in new Label[] { _lAnc, _lHarm })
            { l.ForeColor = Muted; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }
            // Both default to 0, which RowText treats as none; ApplyItemCaps writes 0 back
            // whenever the item cannot carry them.
            Fld(_anc); _anc.Text = "0"; Fld(_harm); _harm.Text = "0";
            Controls.Add(_anc); Controls.Add(_harm);

            _lQty.Text = AdminText.T("Qty / amount", "\u0411\u0440\u043e\u0439 / \u0441\u0443\u043c\u0430");
            _lLabel.Text = AdminText.T("Label (optional)", "\u041d\u0430\u0434\u043f\u0438\u0441 (\u043f\u043e \u0436\u0435\u043b\u0430\u043d\u0438\u0435)");
            foreach (Label l in new Label[] { _lQty, _lLabel })
            { l.ForeColor = Muted; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }
            // Quantity starts at 1; BuildReward raises anything below 1 to 1.
            Fld(_qty); _qty.Text = "1"; SpecialItems.Thousands(_qty);
            Fld(_label); _label.MaxLength = 40;
            Controls.Add(_qty); Controls.Add(_label);
            AdminText.Tip(_qty, "Item: how many separate pieces. WCoinC / WCoinP / Goblin Points: how much.", "\u041f\u0440\u0435\u0434\u043c\u0435\u0442: \u043a\u043e\u043b\u043a\u043e \u043e\u0442\u0434\u0435\u043b\u043d\u0438 \u0431\u0440\u043e\u044f. WCoinC / WCoinP / Goblin Points: \u043a\u043e\u043b\u043a\u043e.");
            AdminText.Tip(_label, "Optional text shown to the player instead of the item name.", "\u041f\u043e \u0436\u0435\u043b\u0430\u043d\u0438\u0435 - \u0442\u0435\u043a\u0441\u0442, \u043a\u043e\u0439\u0442\u043e \u0438\u0433\u0440\u0430\u0447\u044a\u0442 \u0432\u0438\u0436\u0434\u0430 \u0432\u043c\u0435\u0441\u0442\u043e \u0438\u043c\u0435\u0442\u043e \u043d\u0430 \u043f\u0440\u0435\u0434\u043c\u0435\u0442\u0430.");

            Btn(_add, AdminText.B("+ Add to group", "+ \u0414\u043e\u0431\u0430\u0432\u0438 \u0432 \u0433\u0440\u0443\u043f\u0430\u0442\u0430"), Field, Accent, Ink);
            _add.Size = new Size(150, 34); _add.Click += delegate { AddReward(); };
            Btn(_save, AdminText.B("SAVE DAY", "\u0417\u0410\u041f\u0418\u0428\u0418 \u0414\u0415\u041d\u042f"), Good, Color.FromArgb(94, 217, 126), Color.FromArgb(12, 34, 18));
            _save.Size = new Size(150, 34); _save.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            _save.Click += delegate { SaveDay(); };
            Controls.Add(_add); Controls.Add(_save);
            AdminText.Tip(_add, "Adds the reward set above to the selected VIP group.", "\u0414\u043e\u0431\u0430\u0432\u044f \u043d\u0430\u0441\u0442\u0440\u043e\u0435\u043d\u0430\u0442\u0430 \u043d\u0430\u0433\u0440\u0430\u0434\u0430 \u043a\u044a\u043c \u0438\u0437\u0431\u0440\u0430\u043d\u0430\u0442\u0430 VIP \u0433\u0440\u0443\u043f\u0430.");
            AdminText.Tip(_save, "Saves this day with ALL its groups and rewards. Until then nothing is stored.", "\u0417\u0430\u043f\u0438\u0441\u0432\u0430 \u0434\u0435\u043d\u044f \u0441 \u0412\u0421\u0418\u0427\u041a\u0418 \u0433\u0440\u0443\u043f\u0438 \u0438 \u043d\u0430\u0433\u0440\u0430\u0434\u0438. \u0414\u043e\u0442\u043e\u0433\u0430\u0432\u0430 \u043d\u0438\u0449\u043e \u043d\u0435 \u0435 \u0437\u0430\u043f\u0438\u0441\u0430\u043d\u043e.");

            _status.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _status.ForeColor = Muted; _status.AutoSize = false;
            Controls.Add(_status);

            Resize += delegate { DoLayout(); };
        }

        /// <summary>
        /// Must be called before Open for anything to load or save; the editor never creates its
        /// own LauncherApi.
        /// </summary>
        public void Bind(LauncherApi api) { _api = api; }

        /// <summary>
        /// Resets the editor to an empty day for the given date and then fills it from the server.
        /// The picker is moved under _loadingDate so it does not call GoDay back; a date that does
        /// not parse as yyyy-MM-dd leaves the picker where it was but still becomes _day.Date.
        /// </summary>
        public void Open(string date)
        {
            // Staff only: a locked admin enters the code first; a cancelled code closes the editor.
            if (!AdminGate.Ensure(this)) { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); return; }
            _hdr.Text = AdminText.T("Calendar Admin", "\u041a\u0430\u043b\u0435\u043d\u0434\u0430\u0440 \u2014 \u0430\u0434\u043c\u0438\u043d");

            DateTime d;
            if (DateTime.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d))
            {
                _loadingDate = true; _pickDate.Value = d; _loadingDate = false;
            }
            // The previous day's flag, note and double-XP level go too, so a failed load cannot
            // save them under the new date.
            _special.Checked = false; _note.Text = ""; _dvip.Text = "0";
            _dirty = false;
            _tier = 0;
            // A fresh empty day is rendered at once, so the previous day's rewards never appear
            // under the new date while the load is in flight.
            _day = new CalAdminDay();
            _day.Date = date;
            SetStatus("Loading...", Muted);
            RenderTier();

            // The catalog comes before the day so the item picker is filled by the time rows can
            // be loaded into the builder; both paths end in RebuildPick and LoadDay, the async one
            // inside the callback.
            if (!_catalogLoaded && _api != null)
            {
                _api.RewardCpInfoAsync().ContinueWith(delegate(Task<RcInfo> t)
                {
                    try
                    {
                        // The continuation can run off the UI thread, so all control access goes
                        // through BeginInvoke; if that call throws, for example when the panel's
                        // handle no longer exists, the exception is swallowed and the day stays
                        // unloaded.
                        BeginInvoke(new Action(delegate
                        {
                            // On a failed or empty fetch the old catalog is kept and
                            // _catalogLoaded stays false, yet the day is still loaded.
                            if (!t.IsFaulted && t.Result != null)
                            {
                                _items.Clear();
                                _items.AddRange(t.Result.Items);
                                _catalogLoaded = true;
                            }
                            RebuildPick("");
                            LoadDay(date);
                        }));
                    }
                    catch { }
                });
                // Return here because RebuildPick and LoadDay already run inside the callback;
                // falling through would load the day twice.
                return;
            }
            RebuildPick("");
            LoadDay(date);
        }

        // Move to another day, asking first if this one has unsaved changes.
        private void GoDay(DateTime dt)
        {
            // Dates are compared as yyyy-MM-dd strings, so a change in time of day alone counts as
            // the same day and does nothing.
            string d = dt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            if (d == _day.Date) return;
            // When the user keeps the changes, the picker goes back to the current day under
            // _loadingDate; _day.Date is unchanged, so the next arrow press starts from the
            // restored day.
            if (!ConfirmLeave())
            {
                DateTime back;
                if (DateTime.TryParseExact(_day.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out back))
                {
                    _loadingDate = true; _pickDate.Value = back; _loadingDate = false;
                }
                return;
            }
            // Open performs the full reset and reload; the unsaved edits were already given up in
            // ConfirmLeave.
            Open(d);
        }

        // True if it is fine to throw the current day away (nothing changed, or the
        // user agreed to the throw-away).
        private bool ConfirmLeave()
        {
            // With no unsaved edits and no save in flight the caller proceeds without a dialog.
            if (!_dirty && _save.Enabled) return true;
            // The dialog is owned by the containing form; only Yes allows leaving, No keeps the
            // day and its edits.
            DialogResult r = MessageBox.Show(FindForm(),
                "You have unsaved changes for " + _day.Date + ".\nDiscard them?\n\n\u0418\u043c\u0430 \u043d\u0435\u0437\u0430\u043f\u0438\u0441\u0430\u043d\u0438 \u043f\u0440\u043e\u043c\u0435\u043d\u0438 \u0437\u0430 " + _day.Date + ".\n\u0414\u0430 \u0441\u0435 \u0438\u0437\u0445\u0432\u044a\u0440\u043b\u044f\u0442 \u043b\u0438?",
                "Calendar Admin", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            return r == DialogResult.Yes;
        }

        /// <summary>
        /// Fetches one day and copies it into the editor. A null result is treated as a new empty
        /// day for that date, while a failure only sets the status and keeps whatever is shown; a
        /// BeginInvoke exception is swallowed as in Open.
        /// </summary>
        private void LoadDay(string date)
        {
            if (_api == null) return;
            _api.CalendarAdminDayAsync(date).ContinueWith(delegate(Task<CalAdminDay> t)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        // A load for a day that is no longer the one being edited is ignored.
                        if (date != _day.Date) return;
                        if (t.IsFaulted) { SetStatus("Load failed", Bad); return; }
                        CalAdminDay loaded = t.Result;
                        if (loaded == null) { loaded = new CalAdminDay(); loaded.Date = date; }
                        _day = loaded;
                        // These three writes fire the edit handlers, which set _dirty; the reset
                        // to false therefore comes after them, and moving it earlier would make
                        // every freshly loaded day look changed.
                        _special.Checked = _day.Special;
                        _note.Text = _day.Note ?? "";
                        _dvip.Text = _day.DoubleVip.ToString();
                        // Loading always returns to tier 0, so the tab highlight and the list
                        // start from the all-players group.
                        _tier = 0;
                        RenderTier();
                        _dirty = false;
                        SetStatus("", Muted);
                    }));
                }
                catch { }
            });
        }

        /// <summary>
        /// Refreshes tab captions and colours and refills _list from the current tier. Row i of
        /// _list is always reward i of _day.Tiers[_tier], which RemoveSel, UpdateSelected and
        /// LoadSelectedRow all rely on.
        /// </summary>
        private void RenderTier()
        {
            string[] names = TierTabs;
            for (int i = 0; i < 4; i++)
            {
                bool sel = i == _tier;
                int n = _day.Tiers[i].Count;
                // A tier with rewards shows its count, so three rewards in group 1 give the tab
                // name followed by " (3)"; empty tiers show the bare name.
                _tabs[i].Text = (n > 0 ? names[i] + " (" + n + ")" : names[i]);
                _tabs[i].Normal = sel ? Accent : Field;
                _tabs[i].Hover = Accent;
                _tabs[i].ForeColor = sel ? Color.White : Ink;
                // Invalidate forces a repaint because the button colours were changed directly.
                _tabs[i].Invalidate();
            }
            // BeginUpdate and EndUpdate keep the list from redrawing once per added row.
            _list.BeginUpdate();
            _list.Items.Clear();
            List<CalAdminReward> rows = _day.Tiers[_tier];
            for (int i = 0; i < rows.Count; i++) _list.Items.Add(RowText(rows[i]));
            _list.EndUpdate();
        }

        /// <summary>
        /// Formats one reward as a list row. Currency kinds show only their amount. An item with
        /// code 100, level 3, no special description or level name, Dur 1, Qty 2, Skill set and Exc
        /// 5 gives "100  name +3  x2  [Sk,Exc5]".
        /// </summary>
        private static string RowText(CalAdminReward r)
        {
            string kind = (r.Kind ?? "").ToLowerInvariant();
            if (kind == "wcoinc") return "WCoinC  x" + r.Qty;
            if (kind == "wcoinp") return "WCoinP  x" + r.Qty;
            if (kind == "goblin") return "Goblin  x" + r.Qty;
            // Rows of the vip kind get a fixed notice instead of their details; the builder cannot
            // create this kind, since KindKey never returns it.
            if (kind == "vip") return AdminText.T("VIP (old - NOT given any more, delete it)", "VIP (\u0441\u0442\u0430\u0440\u043e - \u0432\u0435\u0447\u0435 \u041d\u0415 \u0441\u0435 \u0434\u0430\u0432\u0430, \u0438\u0437\u0442\u0440\u0438\u0439 \u0433\u043e)");

            // The shown name falls back from the catalog name to the label and then to "item" plus
            // the code.
            string name = !string.IsNullOrEmpty(r.Name) ? r.Name :
                          (!string.IsNullOrEmpty(r.Label) ? r.Label : "item " + r.Code);
            string spec = SpecialItems.Describe(r.Code, r.Level, r.Dur);
            string lvl = ItemOptionCaps.LevelName(r.Code, r.Level);
            // A per-level name from ItemOptionCaps replaces the item name, and the +level suffix
            // is then left off because that name already stands for the level.
            if (lvl != null) name = lvl;
            string s = r.Code + "  " + name + (spec != null ? "  " + spec : (r.Level > 0 && lvl == null ? " +" + r.Level : ""));
            // A special description takes the place of both the level suffix and the stack note.
            if (spec == null && r.Dur > 1) s += " (stack " + r.Dur + ")";
            if (r.Qty > 1) s += "  x" + r.Qty;
            List<string> marks = new List<string>();
            if (r.Skill != 0) marks.Add("Sk");
            if (r.Luck != 0) marks.Add("Lk");
            // Exc is printed as the raw bit mask, so the first and third options appear as Exc5.
            if (r.Exc != 0) marks.Add("Exc" + r.Exc);
            if (r.Anc != 0) marks.Add("Anc" + r.Anc);
            if (r.Harmony != 0) marks.Add("H" + r.Harmony);
            if (r.Bind != 0) marks.Add("Bound");
            if (marks.Count > 0) s += "  [" + string.Join(",", marks.ToArray()) + "]";
            return s;
        }

        private void RemoveSel()
        {
            // The list index matches the tier's row index because RenderTier fills the list in
            // order; without a selection nothing happens.
            int i = _list.SelectedIndex;
            List<CalAdminReward> rows = _day.Tiers[_tier];
            if (i < 0 || i >= rows.Count) return;
            rows.RemoveAt(i);
            _dirty = true;
            RenderTier();
        }

        /// <summary>
        /// Trims and lowercases the query so RebuildPick can compare it against lowercased item
        /// names.
        /// </summary>
        private void FilterItems() { RebuildPick((_search.Text ?? "").Trim().ToLowerInvariant()); }

        /// <summary>
        /// Refills the picker and _shown together so their indexes stay aligned. An item matches
        /// when its lowercased name contains the query or its code's digits do, so "12" matches
        /// codes 12, 120 and 512.
        /// </summary>
        private void RebuildPick(string q)
        {
            // While the search box shows its placeholder, that text arrives here as the query;
            // comparing it with the lowercased placeholder turns it back into an empty query that
            // lists everything.
            if (q == AdminText.T("search item...", "\u0442\u044a\u0440\u0441\u0438 \u043f\u0440\u0435\u0434\u043c\u0435\u0442...").ToLowerInvariant()) q = "";
            _pick.BeginUpdate();
            _pick.Items.Clear();
            _shown.Clear();
            for (int i = 0; i < _items.Count; i++)
            {
                RcItem it = _items[i];
                if (q != "" && !it.Name.ToLowerInvariant().Contains(q) && !it.Code.ToString().Contains(q)) continue;
                _pick.Items.Add(it.Code + " \u00b7 " + it.Name);
                _shown.Add(it);
            }
            _pick.EndUpdate();
            // Selecting the first match fires ApplyItemCaps; with no match nothing is selected and
            // SelItem returns null.
            if (_pick.Items.Count > 0) _pick.SelectedIndex = 0;
        }

        private RcItem SelItem()
        {
            // Maps the picker selection to its catalog entry through _shown, or returns null when
            // nothing is selected.
            int i = _pick.SelectedIndex;
            return (i >= 0 && i < _shown.Count) ? _shown[i] : null;
        }

        // Level/addopt mean nothing for a non-item kind, so lock them accordingly.
        private void ApplyKind()
        {
            // Both helpers receive -1, the code used whenever no item applies, before the controls
            // are switched on or off.
            SpecialItems.LockBadgeCount(-1, _dur, _qty);
            Stack.Refresh(-1);
            // Currency kinds disable every item input; for items this enables them all and
            // ApplyItemCaps then narrows them to what the picked item allows.
            bool item = KindKey() == "item";
            _search.Enabled = _pick.Enabled = item;
            _level.Enabled = _addopt.Enabled = _dur.Enabled = _skill.Enabled = _luck.Enabled = _bind.Enabled = item;
            _anc.Enabled = _harm.Enabled = item;
            foreach (CheckBox x in _exc) x.Enabled = item;
            if (item) ApplyItemCaps();
        }

        // Lock everything this item cannot have, fill in what it really can, reset
        // what it cannot.
        private void ApplyItemCaps()
        {
            RcItem it = SelItem();
            bool isItem = it != null && KindKey() == "item";
            // The level list holds cap+1 entries starting at +0: MaxLevel 9 gives +0..+9, and a
            // negative MaxLevel or no item gives just +0 with the box disabled.
            int cap = isItem ? Math.Max(0, it.MaxLevel) : 0;
            _level.BeginUpdate();
            _level.Items.Clear();
            for (int i = 0; i <= cap; i++) _level.Items.Add(ItemOptionCaps.LevelLabel(isItem ? it.Code : -1, i));
            if (_level.Items.Count == 0) _level.Items.Add("+0");
            _level.SelectedIndex = 0;
            _level.EndUpdate();
            _level.Enabled = isItem && cap > 0;

            // Each option is enabled only when the catalog says the item can have it, and is
            // unchecked or reset when disabled, so BuildReward never picks up a value left over
            // from a previous item.
            _skill.Enabled = isItem && it != null && it.CanSkill;
            if (!_skill.Enabled) _skill.Checked = false;
            _luck.Enabled = isItem && it != null && it.CanLuck;
            if (!_luck.Enabled) _luck.Checked = false;
            _addopt.Enabled = isItem && it != null && it.CanOption;
            if (!_addopt.Enabled) _addopt.SelectedIndex = 0;

            bool ex = isItem && it != null && it.CanExc;
            // Sections up to 5 use the weapon labels, section 12 the wing labels, and everything
            // else, including no item, the defense labels; ItemOptionCaps may then replace them
            // for this code.
            string[] names = it != null && it.Section <= 5 ? WeaponExc : (it != null && it.Section == 12 ? WingExc : DefenseExc);
            if (it != null) names = ItemOptionCaps.ExcLabels(it.Code, names);
            for (int i = 0; i < 6; i++)
            {
                _exc[i].Text = names[i];
                // The ex test comes first, so ExcBitAllowed is reached only when an item is
                // selected.
                _exc[i].Enabled = ex && ItemOptionCaps.ExcBitAllowed(it.Code, i);
                if (!_exc[i].Enabled) _exc[i].Checked = false;
            }
            // Ancient sets are allowed when ItemOptionCaps lists set names for the code, or when
            // it has no entry for the item at all and the item can be excellent.
            bool anc = isItem && it != null && (ItemOptionCaps.SetNames(it.Code) != null || ItemOptionCaps.Get(it.Code) == null && ex);
            _anc.Enabled = anc;
            if (!anc) _anc.Text = "0";
            // Harmony needs both excellent support and an explicit allowance for this code.
            bool har = ex && it != null && ItemOptionCaps.HarmonyAllowed(it.Code);
            _harm.Enabled = har;
            if (!har) _harm.Text = "0";
            _bind.Enabled = isItem;

            // Items with their own meaning for the stack/dur box get a custom caption, a locked
            // level and at least 1 in that box.
            string dlabel = isItem && it != null ? SpecialItems.DurLabel(it.Code) : null;
            _lDur.Text = dlabel ?? "Stack/dur";
            if (dlabel != null)
            {
                _level.Enabled = false;
                _dur.Enabled = true;
                if (IntOf(_dur, 0) <= 0) _dur.Text = "1";
            }
            // The Zen Bag notice goes into the status line and stays until another status message
            // replaces it.
            if (isItem && it != null && SpecialItems.IsZenBag(it.Code))
                SetStatus("WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.", System.Drawing.Color.Orange);

            // These run last so they see the final state of _dur and _qty set above.
            SpecialItems.LockBadgeCount(isItem && it != null ? it.Code : -1, _dur, _qty);
            Stack.Refresh(isItem && it != null ? it.Code : -1);
        }

        // Build a reward from the current inputs.
        private CalAdminReward BuildReward()
        {
            // Returns null after setting a status message when the inputs cannot form a reward;
            // AddReward and UpdateSelected both stop on null.
            string key = KindKey();
            CalAdminReward r = new CalAdminReward();
            r.Tier = _tier;
            r.Kind = key;

            // Currency rewards carry only kind, tier, amount and label; Code -1 marks them as not
            // an item, and amounts below 1 become 1.
            if (key == "wcoinc" || key == "wcoinp" || key == "goblin")
            {
                r.Qty = Math.Max(1, IntOf(_qty, 1));
                r.Code = -1;
                r.Label = _label.Text.Trim();
                return r;
            }
            RcItem it = SelItem();
            if (it == null) { SetStatus(AdminText.T("Pick an item first.", "\u041f\u044a\u0440\u0432\u043e \u0438\u0437\u0431\u0435\u0440\u0438 \u043f\u0440\u0435\u0434\u043c\u0435\u0442."), Bad); return null; }
            r.Code = it.Code;
            // The level index is the level itself because ApplyItemCaps fills the list from +0
            // upward; Opt stores the option index, so +12 is saved as 3.
            r.Level = Math.Max(0, _level.SelectedIndex);
            r.Opt = Math.Max(0, _addopt.SelectedIndex);
            r.Dur = Math.Max(0, IntOf(_dur, 0));
            int kl = r.Level, kd = r.Dur;
            // For special items the number in the dur box is converted by SpecialItems into the
            // level and dur that are actually stored.
            if (SpecialItems.IsSpecial(it.Code)) { SpecialItems.FromDurBox(it.Code, r.Dur, ref kl, ref kd); r.Level = kl; r.Dur = kd; }
            r.Qty = Math.Max(1, IntOf(_qty, 1));
            int aqty = r.Qty, adur = r.Dur;
            // Stack.Apply may rewrite quantity and dur; a returned message means the combination
            // is refused and no reward is built.
            string smsg = Stack.Apply(it.Code, IntOf(_qty, 1), ref aqty, ref adur);
            if (smsg != null) { SetStatus(smsg, Bad); return null; }
            r.Qty = aqty; r.Dur = adur;
            r.Skill = _skill.Checked ? 1 : 0;
            r.Luck = _luck.Checked ? 1 : 0;
            int exc = 0;
            // Checked boxes become bits of one mask: the first and third boxes give 1 | 4 = 5.
            for (int i = 0; i < 6; i++) if (_exc[i].Checked) exc |= (1 << i);
            r.Exc = exc;
            // Text that does not parse stores 0, which RowText shows as no ancient set or harmony.
            r.Anc = IntOf(_anc, 0);
            r.Harmony = IntOf(_harm, 0);
            r.Bind = _bind.Checked ? 1 : 0;
            r.Label = _label.Text.Trim();
            // The catalog name is stored with the reward so RowText can show it without a catalog
            // lookup.
            r.Name = it.Name;
            return r;
        }

        private void AddReward()
        {
            CalAdminReward r = BuildReward();
            if (r == null) return;
            // Sort is the next position at the end of the tier, so a tier already holding two
            // rewards gives the new one 2.
            r.Sort = _day.Tiers[_tier].Count;
            _day.Tiers[_tier].Add(r);
            _dirty = true;
            RenderTier();
            // Selecting the new row fires LoadSelectedRow, which reloads the builder from the
            // reward as stored.
            _list.SelectedIndex = _day.Tiers[_tier].Count - 1;
            SetStatus(AdminText.T("Added to ", "\u0414\u043e\u0431\u0430\u0432\u0435\u043d\u043e \u0432 ") + TierName(_tier) + ".", Good);
        }

        // Replace the selected reward with what the editor now shows - the only way to
        // change a reward without delete + re-create.
        private void UpdateSelected()
        {
            int i = _list.SelectedIndex;
            List<CalAdminReward> rows = _day.Tiers[_tier];
            // Without a selected row there is nothing to replace, so only the status changes.
            if (i < 0 || i >= rows.Count) { SetStatus(AdminText.T("Select a reward to update.", "\u0418\u0437\u0431\u0435\u0440\u0438 \u043d\u0430\u0433\u0440\u0430\u0434\u0430 \u0437\u0430 \u043e\u0431\u043d\u043e\u0432\u044f\u0432\u0430\u043d\u0435."), Bad); return; }
            CalAdminReward r = BuildReward();
            if (r == null) return;
            // The replaced reward keeps its Sort, so updating it does not change its place in the
            // tier's order.
            r.Sort = rows[i].Sort;
            rows[i] = r;
            _dirty = true;
            RenderTier();
            // Reselecting the row reloads the builder from what was actually stored; the status
            // shows the position counted from 1.
            _list.SelectedIndex = i;
            SetStatus(AdminText.T("Updated reward #", "\u041e\u0431\u043d\u043e\u0432\u0435\u043d\u0430 \u043d\u0430\u0433\u0440\u0430\u0434\u0430 #") + (i + 1) + " - " + TierName(_tier), Good);
        }

        // Load the selected row into the builder.
        private void LoadSelectedRow()
        {
            int i = _list.SelectedIndex;
            List<CalAdminReward> rows = _day.Tiers[_tier];
            if (i < 0 || i >= rows.Count) return;
            CalAdminReward r = rows[i];
            // Kinds map back to combo indexes in the order KindKey uses; a null kind and any other
            // kind, vip included, map to 0, the item entry.
            int kindIdx = (r.Kind ?? "item").ToLowerInvariant() == "wcoinc" ? 1 :
                          (r.Kind ?? "").ToLowerInvariant() == "wcoinp" ? 2 :
                          (r.Kind ?? "").ToLowerInvariant() == "goblin" ? 3 : 0;
            _kind.SelectedIndex = kindIdx;
            // Setting the index fires ApplyKind only when it changes, so it is called here to
            // refresh the locks even when the kind stays the same.
            ApplyKind();
            _qty.Text = r.Qty.ToString();
            _label.Text = r.Label ?? "";
            if (kindIdx == 0)
            {
                // Clearing the search lists the whole catalog so the stored code can be found; if
                // the code is not in it, the first listed item stays picked.
                _search.Text = "";
                RebuildPick("");
                int at = -1;
                for (int k = 0; k < _shown.Count; k++) if (_shown[k].Code == r.Code) { at = k; break; }
                // ApplyItemCaps runs after the pick so the locks match this item before any value
                // is written below.
                if (at >= 0) { _pick.SelectedIndex = at; ApplyItemCaps(); }
                // Values go only into enabled controls, while disabled ones keep the cleared state
                // ApplyItemCaps gave them; a level outside this item's list leaves the box at +0.
                if (_level.Enabled && r.Level < _level.Items.Count) _level.SelectedIndex = Math.Max(0, r.Level);
                // The stored option is clamped to 0..7 so it always names one of the eight
                // entries.
                if (_addopt.Enabled) _addopt.SelectedIndex = Math.Max(0, Math.Min(7, r.Opt));
                // DurBoxValue turns the stored level and dur into the number this box shows for
                // the code.
                _dur.Text = SpecialItems.DurBoxValue(r.Code, r.Level, r.Dur).ToString();
                Stack.Load(r.Code, r.Qty, r.Dur);
                if (_skill.Enabled) _skill.Checked = r.Skill != 0;
                if (_luck.Enabled) _luck.Checked = r.Luck != 0;
                for (int k = 0; k < 6; k++) if (_exc[k].Enabled) _exc[k].Checked = (r.Exc & (1 << k)) != 0;
                if (_anc.Enabled) _anc.Text = r.Anc.ToString();
                if (_harm.Enabled) _harm.Text = r.Harmony.ToString();
                // Bound is written without a check because ApplyItemCaps enables it for every
                // picked item.
                _bind.Checked = r.Bind != 0;
            }
            SetStatus(AdminText.T("Editing reward #", "\u0420\u0435\u0434\u0430\u043a\u0446\u0438\u044f \u043d\u0430 \u043d\u0430\u0433\u0440\u0430\u0434\u0430 #") + (i + 1) + AdminText.T(" \u2014 change, then Update.", " \u2014 \u0441\u043c\u0435\u043d\u0438, \u043f\u043e\u0441\u043b\u0435 \u041e\u0431\u043d\u043e\u0432\u0438."), Muted);
        }

        /// <summary>
        /// Sends the whole day, every tier, with the note trimmed, and reports the number the
        /// server returns.
        /// </summary>
        private void SaveDay()
        {
            if (_api == null) return;
            SetStatus("Saving...", Muted);
            // The button stays disabled until the callback runs, so another click cannot start a
            // second save meanwhile; it is re-enabled on success and failure alike.
            _save.Enabled = false;
            int dv;
            // Non-numeric or negative input becomes 0 and anything above 100 becomes 100: "250"
            // saves 100, "abc" saves 0.
            if (!int.TryParse(_dvip.Text.Trim(), out dv) || dv < 0) dv = 0;
            if (dv > 100) dv = 100;
            CalAdminDay saving = _day;
            _dirty = false;
            _api.CalendarAdminSaveAsync(_day.Date, _special.Checked,
                _note.Text.Trim(), _day.All(), dv).ContinueWith(delegate(Task<int> t)
            {
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        _save.Enabled = true;
                        if (t.IsFaulted) { if (_day == saving) _dirty = true; SetStatus(AdminText.T("Save failed", "\u041d\u0435\u0443\u0441\u043f\u0435\u0448\u0435\u043d \u0437\u0430\u043f\u0438\u0441"), Bad); return; }
                        // _dirty was cleared when the request was sent, so after a failure it is
                        // set again and edits made since sending keep it set.
                        SetStatus(AdminText.T("Saved ", "\u0417\u0430\u043f\u0438\u0441\u0430\u043d\u0438 ") + t.Result + AdminText.T(" reward(s) for ", " \u043d\u0430\u0433\u0440\u0430\u0434\u0438 \u0437\u0430 ") + _day.Date, Good);
                        // Saved is raised last, after the status line is updated.
                        if (Saved != null) Saved(this, EventArgs.Empty);
                    }));
                }
                catch { }
            });
        }

        private string KindKey()
        {
            // Reverse of the mapping in LoadSelectedRow; any other index, including -1 with
            // nothing selected, counts as item.
            int i = _kind.SelectedIndex;
            if (i == 1) return "wcoinc";
            if (i == 2) return "wcoinp";
            if (i == 3) return "goblin";
            return "item";
        }

        private static string TierName(int t)
        {
            // Any value other than 1, 2 or 3 gives the all-players name.
            if (t == 1) return AdminText.T("VIP group 1", "VIP \u0433\u0440\u0443\u043f\u0430 1");
            if (t == 2) return AdminText.T("VIP group 2", "VIP \u0433\u0440\u0443\u043f\u0430 2");
            if (t == 3) return AdminText.T("VIP group 3", "VIP \u0433\u0440\u0443\u043f\u0430 3");
            return AdminText.T("All", "\u0412\u0441\u0438\u0447\u043a\u0438");
        }

        private void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }

        private static int IntOf(TextBox t, int def)
        {
            // Strips whitespace, commas, dots and apostrophes before parsing, so "1,000,000" gives
            // 1000000 and "1.5" gives 15; text that still fails, including numbers beyond int
            // range, returns def.
            int v; string d = System.Text.RegularExpressions.Regex.Replace(t.Text ?? "", @"[\s,.']", "");
            return int.TryParse(d, out v) ? v : def;
        }

        private void Chk(CheckBox c, string t) { c.Text = t; c.ForeColor = Ink; c.Font = new Font("Segoe UI", 8.5f); c.AutoSize = true; }
        private void Fld(TextBox t) { t.BackColor = Field; t.ForeColor = Ink; t.BorderStyle = BorderStyle.FixedSingle; t.Font = new Font("Segoe UI", 9.5f); }
        private static void Btn(FlatButton b, string t, Color n, Color h, Color f)
        { b.Text = t; b.Normal = n; b.Hover = h; b.ForeColor = f; b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); b.Size = new Size(96, 32); }

        private static void SetPh(TextBox tb, string en, string bg)
        {
            // The placeholder lives in the box's own text: focus clears it only while it is still
            // the placeholder, and leaving an empty box puts it back in grey. Each of these writes
            // fires TextChanged.
            tb.Tag = AdminText.T(en, bg); tb.ForeColor = Color.FromArgb(107, 116, 128); tb.Text = AdminText.T(en, bg);
            tb.GotFocus += delegate { if (tb.Text == AdminText.T(en, bg)) { tb.Text = ""; tb.ForeColor = Color.White; } };
            tb.LostFocus += delegate { if (tb.Text == "") { tb.Text = AdminText.T(en, bg); tb.ForeColor = Color.FromArgb(107, 116, 128); } };
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

        private StackTick _stackT;
        /// <summary>
        /// Created on first use from the dur label, the quantity box and the dur box, and reused
        /// afterwards.
        /// </summary>
        private StackTick Stack { get { return _stackT ?? (_stackT = new StackTick(_lDur, _qty, _dur)); } }

        /// <summary>
        /// Places every control from the current size and computes nothing else. A panel 1000 wide
        /// gives a left column of max(240, (1000-48-20)*2/5) = 372, the builder at x 416 and a
        /// builder width of 560.
        /// </summary>
        private void DoLayout()
        {
            _hdr.Bounds = new Rectangle(24, 16, 290, 28);
            _prevDay.Location = new Point(320, 14);
            _pickDate.Location = new Point(_prevDay.Right + 6, 16);
            _nextDay.Location = new Point(_pickDate.Right + 6, 14);
            _close.Location = new Point(Width - _close.Width - 14, 14);

            // Two columns: the day's rewards on the left, the reward builder on the right.
            int left = 24, top = 50;
            _help.Bounds = new Rectangle(left, top, Width - left * 2, 32);
            top += 36;
            _special.Location = new Point(left, top + 4);
            _lNote.Location = new Point(left + 200, top);
            // The note is at most 360 wide and narrows on small panels so the VIP box still fits
            // to its right.
            _note.Bounds = new Rectangle(left + 200, top + 14, Math.Min(360, Width - left - 200 - left - 190), 24);
            _lDvip.Location = new Point(_note.Right + 14, top);
            _dvip.Bounds = new Rectangle(_note.Right + 14, top + 14, 60, 24);
            top += 48;
            // Tabs are 124 wide and placed 128 apart, leaving a 4-pixel gap.
            for (int i = 0; i < 4; i++) _tabs[i].Location = new Point(left + i * 128, top);
            top += 42;

            int gap = 20;
            int lw = Math.Max(240, (Width - left * 2 - gap) * 2 / 5);
            int rx = left, cx = left + lw + gap;
            int rw = Width - cx - left;

            // Tabs end at y 176; the list leaves 120 pixels under it for the buttons and status,
            // but never gets shorter than 180.
            _list.Bounds = new Rectangle(rx, top, lw, Math.Max(180, Height - top - 120));
            _remove.Location = new Point(rx, _list.Bottom + 8);
            _update.Location = new Point(rx + 104, _list.Bottom + 8);
            _clear.Location = new Point(rx + 208, _list.Bottom + 8);
            _save.Location = new Point(rx, _list.Bottom + 48);
            _status.Bounds = new Rectangle(rx + 160, _list.Bottom + 52, lw - 160, 40);

            int y = top;
            _lKind.Location = new Point(cx, y); y += 14;
            _kind.Bounds = new Rectangle(cx, y, 160, 24); y += 30;
            _search.Bounds = new Rectangle(cx, y, rw, 24); y += 28;
            _pick.Bounds = new Rectangle(cx, y, rw, 96); y += 102;
            // Three equal fields share the builder width with 8-pixel gaps: a width of 560 gives
            // (560-16)/3 = 181 each.
            int third = (rw - 16) / 3;
            _lLevel.Location = new Point(cx, y); _lAdd.Location = new Point(cx + third + 8, y); _lDur.Location = new Point(cx + (third + 8) * 2, y);
            y += 14;
            _level.Bounds = new Rectangle(cx, y, third, 24);
            _addopt.Bounds = new Rectangle(cx + third + 8, y, third, 24);
            _dur.Bounds = new Rectangle(cx + (third + 8) * 2, y, third, 24);
            y += 30;
            _skill.Location = new Point(cx, y); _luck.Location = new Point(cx + 70, y); _bind.Location = new Point(cx + 200, y);
            y += 22;
            _lExc.Location = new Point(cx, y); y += 15;
            // The six excellent boxes form two columns of three rows, 17 pixels apart.
            for (int i = 0; i < 6; i++) _exc[i].Location = new Point(cx + (i % 2) * (rw / 2), y + (i / 2) * 17);
            y += 3 * 17 + 6;
            int anHalf = (rw - 8) / 2;
            _lAnc.Location = new Point(cx, y); _lHarm.Location = new Point(cx + anHalf + 8, y); y += 14;
            _anc.Bounds = new Rectangle(cx, y, anHalf, 24);
            _harm.Bounds = new Rectangle(cx + anHalf + 8, y, anHalf, 24);
            y += 30;
            int halfW = (rw - 8) / 2;
            _lQty.Location = new Point(cx, y); _lLabel.Location = new Point(cx + halfW + 8, y); y += 14;
            _qty.Bounds = new Rectangle(cx, y, halfW, 24);
            _label.Bounds = new Rectangle(cx + halfW + 8, y, halfW, 24);
            y += 32;
            _add.Location = new Point(cx, y);
        }
    }
}
