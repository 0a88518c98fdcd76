/*
 * Builds the admin panel for gift codes: a list of saved codes with their rules on the left, and
 * on the right the rewards of the code being edited plus a builder that makes one reward at a
 * time. Server calls go through the LauncherApi handed to Bind, and every reply is marshalled back
 * to the UI thread with BeginInvoke before any control is touched. All editing happens on the
 * in-memory _cur object, so adding, updating, removing or clearing rewards changes nothing on the
 * server until SaveCode sends the whole code with all its rewards. Open must run after Bind: it
 * resets the editor, fetches the item catalog once, fills the item picker and then loads the code
 * list. Picking a reward row loads it back into the builder, and the per-item caps decide which
 * options can be set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update {
    // Admin redeem-code builder: code text + rules on the left, a list of its rewards built item-by-item on
    // the right (same picker as the calendar editor).
    internal sealed class RedeemAdminEditor : Panel {
        /// <summary>
        /// Colours are shared with CalendarPanel so both editors look the same.
        /// </summary>
        private static readonly Color Bg = CalendarPanel.Bg, Card = CalendarPanel.PanelBg, Field = CalendarPanel.Panel2,
            Ink = CalendarPanel.Ink, Muted = CalendarPanel.Muted, Edge = CalendarPanel.Edge,
            Gold = CalendarPanel.Gold, Good = CalendarPanel.Good, Bad = CalendarPanel.Bad, Accent = CalendarPanel.Accent;
        /// <summary>
        /// Six excellent-option labels per item family, indexed by bit position 0..5 of the Exc
        /// mask that BuildReward builds; ApplyItemCaps chooses which array labels the checkboxes.
        /// </summary>
        private static readonly string[] WeaponExc = { "Mana after kill +Mana/8", "Life after kill +HP/8", "Attack speed +7", "Damage +2%", "Damage +level/20", "Excellent damage rate +10%" };
        private static readonly string[] DefenseExc = { "Zen +30%", "Defense success +10%", "Reflect +5%", "Damage decrease +4%", "Max Mana +4%", "Max HP +4%" };
        private static readonly string[] WingExc = { "Reflect damage", "Full AG recovery", "Full HP recovery", "Ignore defense", "Add-opt (defense)", "Add-opt (special)" };
        private StackTick _stackT;
        /// <summary>
        /// Created on first access and then reused, so BuildReward, LoadSelectedRow, ApplyKind and
        /// ApplyItemCaps all work on one StackTick bound to the same dur label, quantity box and
        /// dur box.
        /// </summary>
        private StackTick Stack => _stackT ?? (_stackT = new StackTick(_lDur, _qty, _dur));

        public event EventHandler CloseRequested;

        /// <summary>
        /// Stays null until Bind is called; every server action returns early while it is null.
        /// </summary>
        private LauncherApi _api;
        /// <summary>
        /// Full item catalog from RewardCpInfoAsync, filled once by Open.
        /// </summary>
        private readonly List<RcItem> _items = new List<RcItem>();
        /// <summary>
        /// The catalog entries now listed in _pick, in the same order, so _pick row i is _shown[i];
        /// RebuildPick rebuilds both lists together to keep them aligned.
        /// </summary>
        private readonly List<RcItem> _shown = new List<RcItem>();
        /// <summary>
        /// Rows of the last LoadList, parallel to _codeList, so a list index maps straight to a
        /// CodeId.
        /// </summary>
        private List<RedeemCodeRow> _codes = new List<RedeemCodeRow>();
        /// <summary>
        /// The code being edited. A CodeId of zero or below is treated as not yet saved by
        /// DeleteCode and ToggleCode; SaveCode writes the id from the server back into it.
        /// </summary>
        private RedeemCodeFull _cur = new RedeemCodeFull();
        /// <summary>
        /// Set only when the catalog call succeeds, so a failed fetch is tried again on the next
        /// Open.
        /// </summary>
        private bool _catalogLoaded;

        private readonly Label _hdr = new Label();
        // Plain language: what a redeem code is for (the widget on the launcher).
        private readonly Label _help = AdminText.Help("Gift codes a player types in the launcher (REDEEM). Each code gives its rewards to the mailbox, once per person.",
            "Кодове за подарък, които играчът въвежда в лаунчъра (REDEEM). Всеки код праща наградите си в пощата, веднъж на човек.");
        private readonly FlatButton _close = new FlatButton();
        // list / actions
        private readonly ListBox _codeList = new ListBox();
        private readonly FlatButton _new = new FlatButton(), _del = new FlatButton(), _toggle = new FlatButton(), _refresh = new FlatButton(), _stats = new FlatButton();
        // code rules
        private readonly Label _lCode = new Label();
        private readonly TextBox _codeStr = new TextBox();
        private readonly FlatButton _gen = new FlatButton();
        private readonly CheckBox _enabled = new CheckBox();
        private readonly CheckBox _listed = new CheckBox();
        private readonly Label _lMax = new Label(), _lExp = new Label();
        private readonly TextBox _maxUses = new TextBox(), _expire = new TextBox();
        private readonly Label _lNote = new Label();
        private readonly TextBox _note = new TextBox();
        private readonly Label _uses = new Label();
        // rewards list
        private readonly ListBox _list = new ListBox();
        private readonly FlatButton _remove = new FlatButton(), _updateBtn = new FlatButton(), _clear = new FlatButton();
        // builder
        private readonly Label _lKind = new Label();
        private readonly ComboBox _kind = new ComboBox();
        private readonly TextBox _search = new TextBox();
        private readonly ListBox _pick = new ListBox();
        private readonly Label _lLevel = new Label(), _lAdd = new Label(), _lDur = new Label();
        private readonly ComboBox _level = new ComboBox(), _addopt = new ComboBox();
        private readonly TextBox _dur = new TextBox();
        private readonly CheckBox _skill = new CheckBox(), _luck = new CheckBox(), _bind = new CheckBox();
        // item options (exc/ancient/harmony) in the redeem builder.
        private readonly Label _lExc = new Label();
        private readonly CheckBox[] _exc = new CheckBox[6];
        private readonly Label _lAnc = new Label(), _lHarm = new Label();
        private readonly TextBox _anc = new TextBox(), _harm = new TextBox();
        private readonly Label _lQty = new Label(), _lLabel = new Label();
        private readonly TextBox _qty = new TextBox(), _label = new TextBox();
        private readonly FlatButton _add = new FlatButton(), _save = new FlatButton();
        private readonly Label _status = new Label();

        /// <summary>
        /// Creates and styles every control, wires the events and adds the controls to the panel;
        /// positions are set later by DoLayout on each resize.
        /// </summary>
        public RedeemAdminEditor() {
            // Static admin texts follow the launcher language.
            AdminText.AttachSwitch(this);
            // AutoScroll lets the panel scroll when the right-hand builder is taller than the
            // visible area.
            DoubleBuffered = true; BackColor = Bg; AutoScroll = true;
            AutoScrollMargin = new Size(0, 12);

            _hdr.Text = AdminText.T("Redeem Codes — admin", "Кодове за подарък — админ"); Controls.Add(_help);
            _hdr.Font = new Font("Segoe UI", 13f, FontStyle.Bold); _hdr.ForeColor = Gold; _hdr.AutoSize = false; Controls.Add(_hdr);
            _close.Text = "\u2715"; _close.Normal = Edge; _close.Hover = Bad; _close.ForeColor = Ink; _close.Font = new Font("Segoe UI", 11f); _close.Size = new Size(34, 28);
            // The event is read into a local first, so a handler removed between the null check
            // and the call cannot cause a null call.
            _close.Click += delegate { EventHandler h = CloseRequested; if (h != null) h(this, EventArgs.Empty); }; Controls.Add(_close);

            // --- list + actions ---
            _codeList.BackColor = Field; _codeList.ForeColor = Ink; _codeList.BorderStyle = BorderStyle.FixedSingle; _codeList.Font = new Font("Consolas", 9f); _codeList.IntegralHeight = false;
            // NewCode sets SelectedIndex to -1, which fires this handler too; OnPickCode returns
            // at once for a negative index.
            _codeList.SelectedIndexChanged += delegate { OnPickCode(); }; Controls.Add(_codeList);
            Btn(_new, AdminText.B("＋ New", "＋ Нов"), Field, Accent, Ink); _new.Click += delegate { NewCode(); };
            Btn(_del, AdminText.B("Delete", "Изтрий"), Edge, Bad, Ink); _del.Click += delegate { DeleteCode(); };
            Btn(_toggle, AdminText.B("On/Off", "Вкл./Изкл."), Edge, Gold, Ink); _toggle.Click += delegate { ToggleCode(); };
            Btn(_refresh, AdminText.B("Refresh", "Обнови"), Edge, Accent, Ink); _refresh.Click += delegate { LoadList(); };
            // Tooltips explain the list row: status dot, the taken/limit bracket, rewards, expiry.
            AdminText.Tip(_codeList, "All codes. ● = on, ○ = off. [taken/limit] (∞ = no limit), then how many rewards the code has (rw) and its expiry.",
                "Всички кодове. ● = включен, ○ = изключен. [взети/лимит] (∞ = без лимит), после колко награди има кодът (rw) и до кога важи.");
            AdminText.Tip(_new, "Start a new empty code (a random text is filled in). Nothing is saved until SAVE CODE.", "Започва нов празен код (попълва случаен текст). Нищо не се записва преди SAVE CODE.");
            AdminText.Tip(_del, "Deletes the selected code with its rewards and the list of who took it. Cannot be undone.",
                "Изтрива избрания код заедно с наградите му и списъка кой го е взел. Не може да се върне.");
            AdminText.Tip(_toggle, "Switches the selected code on/off without deleting it. An off code tells the player it is not valid.",
                "Включва/изключва избрания код, без да го трие. Изключен код казва на играча, че не е валиден.");
            AdminText.Tip(_refresh, "Reloads the list from the server (taken counts change while players use the codes).",
                "Презарежда списъка от сървъра (броят взели се променя, докато играчите ползват кодовете).");
            // Statistics report — every code + who/which client took it.
            Btn(_stats, AdminText.B("Statistics", "Статистика"), Edge, Gold, Ink); _stats.Click += delegate { ShowStats(); };
            AdminText.Tip(_stats, "A table: every code, how many took it and from which client (PC launcher / Android / iOS), and who took it.",
                "Таблица: всеки код, колко са го взели и от кой клиент (PC лаунчър / Android / iOS), и кой го е взел.");
            Controls.Add(_new); Controls.Add(_del); Controls.Add(_toggle); Controls.Add(_refresh); Controls.Add(_stats);

            // --- code rules ---
            Cap(_lCode, AdminText.T("Code text", "Текст на кода")); Fld(_codeStr); _codeStr.CharacterCasing = CharacterCasing.Upper; _codeStr.MaxLength = 32;
            Btn(_gen, AdminText.B("Random", "Случаен"), Field, Accent, Ink); _gen.Size = new Size(72, 30);
            _gen.Click += delegate { _codeStr.Text = GenCode(); };
            Chk(_enabled, AdminText.T("Enabled", "Включен")); _enabled.Checked = true;
            // A code marked "show to players" appears in the list every player sees.
            Chk(_listed, AdminText.T("Show to players", "Показвай на играчите"));
            AdminText.Tip(_listed, "On = every player sees this code in the list under the redeem box (launcher + app), with 'Activated' / 'Not activated' for his account. Off = secret code (giveaways).",
                "Включено = всеки играч вижда кода в списъка под полето (лаунчър + приложение), с 'Активиран' / 'Не е активиран' за своя акаунт. Изключено = таен код (раздавания).");
            Cap(_lMax, AdminText.T("Max takers (0 = unlimited)", "Макс. взели (0 = без лимит)")); Fld(_maxUses); _maxUses.Text = "0";
            Cap(_lExp, AdminText.T("Expires (empty = never)", "Изтича (празно = никога)")); Fld(_expire);
            Cap(_lNote, AdminText.T("Note (only you see it)", "Бележка (виждаш я само ти)")); Fld(_note); _note.MaxLength = 100;
            AdminText.Tip(_codeStr, "What the player types. Capital letters, 3-32 characters. Must be unique.", "Това, което играчът въвежда. Главни букви, 3-32 знака. Трябва да е уникален.");
            AdminText.Tip(_gen, "Fills in a random code like MU-K7PQ2XW9AB (no 0/O/1/I so nobody misreads it).", "Попълва случаен код като MU-K7PQ2XW9AB (без 0/O/1/I, за да не се бъркат).");
            AdminText.Tip(_enabled, "Off = the code exists but nobody can take it.", "Изключен = кодът го има, но никой не може да го вземе.");
            AdminText.Tip(_maxUses, "How many players in total can take it - the first N win. 0 = everybody (still once per person).",
                "Колко играчи общо могат да го вземат - първите N. 0 = всички (пак по веднъж на човек).");
            AdminText.Tip(_expire, "Server time. Example 2026-12-31 23:59. After that the code stops working. Empty = it never expires.",
                "Сървърно време. Пример 2026-12-31 23:59. След това кодът спира да работи. Празно = не изтича.");
            AdminText.Tip(_note, "Your own reminder (e.g. 'Facebook giveaway'). Players never see it.", "Твое напомняне (напр. 'раздаване във Facebook'). Играчите не го виждат.");
            _uses.ForeColor = Muted; _uses.Font = new Font("Segoe UI", 8f); _uses.AutoSize = true;
            Controls.Add(_lCode); Controls.Add(_codeStr); Controls.Add(_gen);
            Controls.Add(_enabled); Controls.Add(_listed); Controls.Add(_lMax); Controls.Add(_maxUses);
            Controls.Add(_lExp); Controls.Add(_expire); Controls.Add(_lNote); Controls.Add(_note); Controls.Add(_uses);

            // --- rewards list ---
            _list.BackColor = Field; _list.ForeColor = Ink; _list.BorderStyle = BorderStyle.FixedSingle; _list.Font = new Font("Consolas", 9f); _list.IntegralHeight = false;
            _list.SelectedIndexChanged += delegate { LoadSelectedRow(); }; Controls.Add(_list);
            Btn(_remove, AdminText.B("Remove", "Махни"), Edge, Bad, Ink); _remove.Click += delegate { RemoveSel(); };
            Btn(_updateBtn, AdminText.B("Update sel.", "Обнови избр."), Field, Accent, Ink); _updateBtn.Click += delegate { UpdateSelected(); };
            Btn(_clear, AdminText.B("Clear all", "Изчисти"), Edge, Bad, Ink);
            AdminText.Tip(_list, "The rewards of this code. Click one to load it into the builder below.", "Наградите на този код. Цъкни една, за да се зареди в полетата отдолу.");
            AdminText.Tip(_remove, "Removes the selected reward from this code (saved only with SAVE CODE).", "Маха избраната награда от кода (записва се чак със SAVE CODE).");
            AdminText.Tip(_updateBtn, "Replaces the selected reward with what is set in the builder below.", "Заменя избраната награда с това, което е настроено отдолу.");
            AdminText.Tip(_clear, "Removes all rewards of this code (saved only with SAVE CODE).", "Маха всички награди на кода (записва се чак със SAVE CODE).");
            // Clearing only empties _cur.Rewards in memory; the server copy stays as it is until
            // SAVE CODE.
            _clear.Click += delegate { _cur.Rewards.Clear(); RenderRewards(); };
            Controls.Add(_remove); Controls.Add(_updateBtn); Controls.Add(_clear);

            // --- builder ---
            Cap(_lKind, AdminText.T("Reward type", "Вид награда"));
            _kind.DropDownStyle = ComboBoxStyle.DropDownList; _kind.BackColor = Field; _kind.ForeColor = Ink; _kind.Font = new Font("Segoe UI", 9f);
            // The order of these entries must match KindKey and the kind index switch in
            // LoadSelectedRow: 0 item, 1 WCoinC, 2 WCoinP, 3 Goblin Points.
            _kind.Items.AddRange(new object[] { AdminText.T("Item", "Предмет"), "WCoinC", "WCoinP", "Goblin Points" }); _kind.SelectedIndex = 0;
            AdminText.Tip(_kind, "Item = a real item into the mailbox. WCoinC / WCoinP / Goblin Points = that much currency on the account.",
                "Предмет = истински предмет в пощата. WCoinC / WCoinP / Goblin Points = толкова валута в акаунта.");
            _kind.SelectedIndexChanged += delegate { ApplyKind(); };
            Controls.Add(_lKind); Controls.Add(_kind);
            Fld(_search); SetPh(_search, "search item...", "търси предмет..."); _search.TextChanged += delegate { FilterItems(); };
            _pick.BackColor = Field; _pick.ForeColor = Ink; _pick.BorderStyle = BorderStyle.FixedSingle; _pick.Font = new Font("Segoe UI", 9f); _pick.IntegralHeight = false;
            _pick.SelectedIndexChanged += delegate { ApplyItemCaps(); };
            Controls.Add(_search); Controls.Add(_pick);
            Cap(_lLevel, AdminText.T("Level", "Ниво")); Cap(_lAdd, AdminText.T("Extra opt", "Доп. опция")); Cap(_lDur, AdminText.T("Stack/dur", "Брой/издръжл."));
            AdminText.Tip(_search, "Type part of the item name or its number to filter the list below.", "Напиши част от името или номера на предмета, за да филтрираш списъка отдолу.");
            AdminText.Tip(_pick, "Pick the item. Only the options this item can really have are unlocked.", "Избери предмета. Отключват се само опциите, които този предмет наистина може да има.");
            _level.DropDownStyle = ComboBoxStyle.DropDownList; _level.BackColor = Field; _level.ForeColor = Ink; _level.Font = new Font("Segoe UI", 9f);
            // A placeholder range only; ApplyItemCaps rebuilds this list for the picked item, up
            // to its MaxLevel.
            for (int i = 0; i <= 15; i++) _level.Items.Add("+" + i); _level.SelectedIndex = 0;
            _addopt.DropDownStyle = ComboBoxStyle.DropDownList; _addopt.BackColor = Field; _addopt.ForeColor = Ink; _addopt.Font = new Font("Segoe UI", 9f);
            // The selected index is what is stored as Opt: index 0 is "none", and index i shows
            // +4·i, so index 3 shows +12 and index 7 shows +28.
            for (int i = 0; i <= 7; i++) _addopt.Items.Add(i == 0 ? "none" : "+" + (i * 4)); _addopt.SelectedIndex = 0;
            Fld(_dur); _dur.Text = "0";
            SpecialItems.Thousands(_dur);
            Controls.Add(_level); Controls.Add(_addopt); Controls.Add(_dur);
            Chk(_skill, "+Skill"); Chk(_luck, AdminText.T("+Luck", "+Късмет")); Chk(_bind, AdminText.T("Bound", "Обвързан"));
            AdminText.Tip(_level, "Item level +0..+15 (only up to what this item allows).", "Ниво на предмета +0..+15 (само до колкото позволява).");
            AdminText.Tip(_addopt, "The additional option (+4 .. +28).", "Допълнителната опция (+4 .. +28).");
            AdminText.Tip(_dur, "Stack size or durability. VIP chest: the VIP level. Zen Bag: the Zen in MILLIONS (1 = 1,000,000).",
                "Брой в купчина или издръжливост. VIP сандък: VIP нивото. Zen Bag: зенът в МИЛИОНИ (1 = 1 000 000).");
            AdminText.Tip(_bind, "Bound = the player cannot trade, sell or drop it.", "Обвързан = играчът не може да го търгува, продава или хвърля.");
            Controls.Add(_skill); Controls.Add(_luck); Controls.Add(_bind);
            // Item options on the reward.
            Cap(_lExc, AdminText.T("Excellent options", "Екселънт опции"));
            // Starts with the weapon labels; ApplyItemCaps relabels all six boxes for the item
            // that is picked.
            for (int i = 0; i < 6; i++) { _exc[i] = new CheckBox(); Chk(_exc[i], WeaponExc[i]); _exc[i].Font = new Font("Segoe UI", 7.5f); Controls.Add(_exc[i]); }
            Cap(_lAnc, AdminText.T("Ancient set (0 = none)", "Сет (0 = няма)")); Cap(_lHarm, AdminText.T("Harmony (0 = none)", "Harmony (0 = няма)"));
            Fld(_anc); _anc.Text = "0"; Fld(_harm); _harm.Text = "0";
            Controls.Add(_anc); Controls.Add(_harm);
            Cap(_lQty, AdminText.T("Qty / amount", "Брой / сума")); Cap(_lLabel, AdminText.T("Label (optional)", "Надпис (по желание)"));
            Fld(_qty); _qty.Text = "1";
            SpecialItems.Thousands(_qty);
            Fld(_label); _label.MaxLength = 40;
            Controls.Add(_qty); Controls.Add(_label);
            AdminText.Tip(_qty, "Item: how many separate pieces. WCoinC / WCoinP / Goblin Points: how much.", "Предмет: колко отделни броя. WCoinC / WCoinP / Goblin Points: колко.");
            AdminText.Tip(_label, "Optional text shown to the player instead of the item name (e.g. 'Starter pack').", "По желание - текст, който играчът вижда вместо името (напр. 'Стартов пакет').");
            Btn(_add, AdminText.B("+ Add reward", "+ Добави награда"), Field, Accent, Ink); _add.Size = new Size(120, 28);
            _add.Click += delegate { AddReward(); };

            Btn(_save, AdminText.B("SAVE CODE", "ЗАПИШИ КОДА"), Good, Color.FromArgb(94, 217, 126), Color.FromArgb(12, 34, 18));
            _save.Size = new Size(150, 34); _save.Font = new Font("Segoe UI", 10f, FontStyle.Bold); _save.Click += delegate { SaveCode(); };
            Controls.Add(_add); Controls.Add(_save);
            AdminText.Tip(_add, "Adds the reward set above to this code.", "Добавя настроената отгоре награда към кода.");
            AdminText.Tip(_save, "Saves the code with ALL its rewards. Until then nothing is stored.", "Записва кода с ВСИЧКИ награди. Дотогава нищо не е записано.");

            _status.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); _status.ForeColor = Muted; _status.AutoSize = false; Controls.Add(_status);
            // DoLayout also runs from the OnResize override, so both paths redo the layout
            // whenever the panel size changes.
            Resize += delegate { DoLayout(); };
        }

        /// <summary>
        /// Must be called before Open; until then LoadList, SaveCode and the other server actions
        /// do nothing.
        /// </summary>
        public void Bind(LauncherApi api) { _api = api; }

        /// <summary>
        /// Shows a blank new code at once, so the editor is usable while the catalog and the list
        /// are still loading.
        /// </summary>
        public void Open() {
            SetStatus("Loading...", Muted);
            NewCode();
            // The catalog is requested only while it has not been loaded; after a success, later
            // Opens go straight to the else branch and rebuild from the cached _items.
            if (!_catalogLoaded && _api != null) {
                _api.RewardCpInfoAsync().ContinueWith(t => {
                    // The continuation runs on a pool thread, so all UI work is posted with
                    // BeginInvoke. If BeginInvoke throws, for example because the panel no longer
                    // has a window handle, the catch drops the update. The picker is built and the
                    // list loaded even after a failed fetch; the picker is then simply empty.
                    try { BeginInvoke(new Action(() => {
                        if (!t.IsFaulted && t.Result != null) { _items.Clear(); _items.AddRange(t.Result.Items); _catalogLoaded = true; }
                        RebuildPick("");
                        LoadList();
                    })); } catch {}
                });
            } else { RebuildPick(""); LoadList(); }
        }

        /// <summary>
        /// Fetches the summary rows and rebuilds _codes and _codeList together, so the two stay
        /// index-aligned.
        /// </summary>
        private void LoadList() {
            if (_api == null) return;
            _api.RedeemAdminListAsync().ContinueWith(t => {
                try { BeginInvoke(new Action(() => {
                    if (t.IsFaulted) { SetStatus("List failed", Bad); return; }
                    // A null result is treated as an empty list, so _codes is never null.
                    _codes = t.Result ?? new List<RedeemCodeRow>();
                    _codeList.BeginUpdate(); _codeList.Items.Clear();
                    foreach (RedeemCodeRow c in _codes) {
                        // Builds each row. Example: an enabled, listed code ABC with 3 uses, limit
                        // 10, 2 rewards and no expiry becomes "● ABC  [list]   [3/10]  2rw"; with
                        // MaxUses 0 the bracket reads "[3/∞]".
                        string cap = c.MaxUses > 0 ? c.Uses + "/" + c.MaxUses : c.Uses + "/\u221E";
                        string exp = c.Expire != "" ? "  exp " + c.Expire : "";
                        _codeList.Items.Add((c.Enabled ? "\u25CF " : "\u25CB ") + c.Code + (c.Listed ? "  [list]" : "") + "   [" + cap + "]  " + c.Rewards + "rw" + exp);
                    }
                    _codeList.EndUpdate();
                    SetStatus(_codes.Count + AdminText.T(" code(s)", " код(а)"), Muted);
                })); } catch {}
            });
        }

        /// <summary>
        /// Loads the full code for the selected row, including its rewards, and replaces _cur with
        /// it. Reward edits made before this and not saved are lost.
        /// </summary>
        private void OnPickCode() {
            int i = _codeList.SelectedIndex;
            // The range check against _codes guards against a selection that no longer matches a
            // reloaded list.
            if (i < 0 || i >= _codes.Count || _api == null) return;
            int id = _codes[i].CodeId;
            SetStatus("Loading code...", Muted);
            _api.RedeemAdminCodeAsync(id).ContinueWith(t => {
                try { BeginInvoke(new Action(() => {
                    if (t.IsFaulted) { SetStatus("Load failed", Bad); return; }
                    // A null reply becomes an empty RedeemCodeFull, so _cur and its reward list
                    // are always present for the rendering below.
                    _cur = t.Result ?? new RedeemCodeFull();
                    _codeStr.Text = _cur.Code; _enabled.Checked = _cur.Enabled;
                    _maxUses.Text = _cur.MaxUses.ToString(); _expire.Text = _cur.Expire; _note.Text = _cur.Note;
                    _listed.Checked = _cur.Listed;
                    _uses.Text = AdminText.T("Taken: ", "Взели: ") + _cur.Uses;
                    RenderRewards(); SetStatus("Editing " + _cur.Code, Muted);
                })); } catch {}
            });
        }

        /// <summary>
        /// Loads the usage statistics and shows them in a modal RedeemStatsForm.
        /// </summary>
        private void ShowStats() {
            if (_api == null) return;
            SetStatus(AdminText.T("Loading statistics...", "Зареждам статистиката..."), Muted);
            _api.RedeemAdminStatsAsync().ContinueWith(t => {
                try { BeginInvoke(new Action(() => {
                    if (t.IsFaulted) { SetStatus(AdminText.T("Statistics failed: ", "Статистиката не се зареди: ") + FaultCode(t), Bad); return; }
                    SetStatus(_codes.Count + AdminText.T(" code(s)", " код(а)"), Muted);
                    // The dialog is opened inside the UI callback and owned by the form that
                    // contains this panel; using disposes it once it closes.
                    using (RedeemStatsForm f = new RedeemStatsForm(t.Result ?? new RedeemStats()))
                        f.ShowDialog(FindForm());
                })); } catch {}
            });
        }

        /// <summary>
        /// Resets _cur and all rule fields to defaults for an unsaved code. The builder fields keep
        /// their values, so a reward set up there can be added to the new code straight away.
        /// </summary>
        private void NewCode() {
            _cur = new RedeemCodeFull { Enabled = true, MaxUses = 0 };
            // Clearing the selection stops the list from pointing at a saved code while the editor
            // holds a new one.
            _codeList.SelectedIndex = -1;
            _codeStr.Text = GenCode(); _enabled.Checked = true; _maxUses.Text = "0"; _expire.Text = ""; _note.Text = "";
            _listed.Checked = false;
            _uses.Text = AdminText.T("New code", "Нов код");
            RenderRewards(); SetStatus(AdminText.T("New code — set text, rewards, then Save.", "Нов код — текст, награди, после Запиши."), Muted);
        }

        /// <summary>
        /// Needs a saved code (CodeId above zero) and a Yes in the two-language confirmation before
        /// the delete is sent.
        /// </summary>
        private void DeleteCode() {
            if (_cur.CodeId <= 0 || _api == null) { SetStatus(AdminText.T("Pick a saved code first.", "Първо избери записан код."), Bad); return; }
            if (MessageBox.Show("Delete code '" + _cur.Code + "' and its rewards + claims?\n\nДа изтрия ли кода '" + _cur.Code + "' с наградите и списъка кой го е взел?",
                    "Redeem", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;
            int id = _cur.CodeId;
            // When the call succeeds, the editor is reset to a new code and the list is reloaded,
            // so the deleted row goes away.
            _api.RedeemAdminDeleteAsync(id).ContinueWith(t => { try { BeginInvoke(new Action(() => { if (t.IsFaulted) { SetStatus(AdminText.T("Delete failed: ", "Неуспешно изтриване: ") + FaultCode(t), Bad); return; } NewCode(); LoadList(); SetStatus(AdminText.T("Deleted.", "Изтрит."), Gold); })); } catch {} });
        }

        /// <summary>
        /// Flips the server-side on/off flag of the saved code without sending the other fields.
        /// </summary>
        private void ToggleCode() {
            if (_cur.CodeId <= 0 || _api == null) { SetStatus(AdminText.T("Pick a saved code first.", "Първо избери записан код."), Bad); return; }
            int id = _cur.CodeId;
            // The checkbox takes the state the server returns; when the call fails it is left as
            // it was and an error is shown. The list is reloaded either way, so its status dot
            // shows the current state.
            _api.RedeemAdminToggleAsync(id).ContinueWith(t => { try { BeginInvoke(new Action(() => { if (t.IsFaulted) SetStatus(AdminText.T("On/Off failed: ", "Неуспешно вкл./изкл.: ") + FaultCode(t), Bad); else _enabled.Checked = t.Result; LoadList(); })); } catch {} });
        }

        /// <summary>
        /// Copies every rule field into _cur, checks the code text and sends _cur with its rewards
        /// in one call.
        /// </summary>
        private void SaveCode() {
            if (_api == null) return;
            // Trimmed and made upper case here as well, because the box's casing setting only
            // affects typing; the text box enforces the 32-character limit, this method only the
            // 3-character minimum.
            _cur.Code = (_codeStr.Text ?? "").Trim().ToUpperInvariant();
            if (_cur.Code.Length < 3) { SetStatus(AdminText.T("Code must be at least 3 chars.", "Кодът трябва да е поне 3 знака."), Bad); return; }
            _cur.Enabled = _enabled.Checked;
            // Non-numeric input falls back to 0, and negatives are clamped up: "-5" becomes 0,
            // which means no limit.
            _cur.MaxUses = Math.Max(0, IntOf(_maxUses, 0));
            _cur.Expire = (_expire.Text ?? "").Trim();
            _cur.Note = (_note.Text ?? "").Trim();
            _cur.Listed = _listed.Checked;
            // Save is disabled while the request runs, so a second click cannot send the same code
            // twice; it is enabled again when the reply arrives, whether it succeeded or not.
            SetStatus("Saving...", Muted); _save.Enabled = false;
            RedeemCodeFull saved = _cur;
            _api.RedeemAdminSaveAsync(saved).ContinueWith(t => {
                try { BeginInvoke(new Action(() => {
                    _save.Enabled = true;
                    if (t.IsFaulted) { SetStatus(AdminText.T("Save failed: ", "Неуспешен запис: ") + FaultCode(t), Bad); return; }
                    // The id returned by the server is stored, so later saves, toggles and deletes
                    // in this session work on that code.
                    saved.CodeId = t.Result; SetStatus(AdminText.T("Saved ", "Записан ") + "'" + saved.Code + "'.", Good); LoadList();
                })); } catch {}
            });
        }

        /// <summary>
        /// Redraws the reward list from _cur.Rewards; row i of _list is always _cur.Rewards[i],
        /// which RemoveSel, UpdateSelected and LoadSelectedRow rely on.
        /// </summary>
        private void RenderRewards() {
            _list.BeginUpdate(); _list.Items.Clear();
            foreach (CalAdminReward rr in _cur.Rewards) _list.Items.Add(RowText(rr));
            _list.EndUpdate();
        }

        /// <summary>
        /// One display line per reward. Example: item 7 named Sword, level 3, dur 1, Qty 2, Skill
        /// 1, Exc 5, when Describe and LevelName both return null, gives "7  Sword +3  x2
        /// [Sk,Exc5]"; dur 1 adds no stack part because only dur above 1 is shown.
        /// </summary>
        private static string RowText(CalAdminReward r) {
            string kind = (r.Kind ?? "").ToLowerInvariant();
            if (kind == "wcoinc") return "WCoinC  x" + r.Qty;
            if (kind == "wcoinp") return "WCoinP  x" + r.Qty;
            if (kind == "goblin") return "Goblin  x" + r.Qty;
            // A "vip" reward only gets a warning text here; the builder has no vip kind, so such a
            // row cannot be created here.
            if (kind == "vip") return AdminText.T("VIP (old - NOT given any more, delete it)", "VIP (старо - вече НЕ се дава, изтрий го)");
            // Display name falls back from the catalog name to the label and then to "item " plus
            // the code.
            string name = !string.IsNullOrEmpty(r.Name) ? r.Name : (!string.IsNullOrEmpty(r.Label) ? r.Label : "item " + r.Code);
            string sp = SpecialItems.Describe(r.Code, r.Level, r.Dur);
            // Some items report a levelled name on the row.
            string shieldName = ItemOptionCaps.LevelName(r.Code, r.Level);
            // A levelled name from ItemOptionCaps replaces the plain name, and the separate "
            // +level" suffix is then left out.
            if (shieldName != null) name = shieldName;
            string s = r.Code + "  " + name
                + (sp != null ? "  " + sp : (r.Level > 0 && shieldName == null ? " +" + r.Level : ""));
            // The stack suffix appears only when no special description was produced, since a
            // special item's dur carries other meaning there.
            if (sp == null && r.Dur > 1) s += " (stack " + r.Dur + ")";
            if (r.Qty > 1) s += "  x" + r.Qty;
            List<string> flags = new List<string>();
            if (r.Skill != 0) flags.Add("Sk");
            if (r.Luck != 0) flags.Add("Lk");
            if (r.Exc != 0) flags.Add("Exc" + r.Exc);
            if (r.Anc != 0) flags.Add("Anc" + r.Anc);
            if (r.Harmony != 0) flags.Add("H" + r.Harmony);
            if (r.Bind != 0) flags.Add("Bound");
            if (flags.Count > 0) s += "  [" + string.Join(",", flags.ToArray()) + "]";
            return s;
        }

        /// <summary>
        /// Removes the selected reward from _cur only; Sort values of the remaining rewards stay as
        /// they were.
        /// </summary>
        private void RemoveSel() {
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) return;
            _cur.Rewards.RemoveAt(i); RenderRewards();
        }

        /// <summary>
        /// Builds a new reward from the builder controls, or returns null after showing a status
        /// message when the input is not valid. AddReward and UpdateSelected share it.
        /// </summary>
        private CalAdminReward BuildReward() {
            string kind = KindKey();
            CalAdminReward n = new CalAdminReward { Tier = 0, Kind = kind };
            // Currency rewards carry only an amount and a label; Code -1 marks them as not being
            // an item.
            if (kind == "wcoinc" || kind == "wcoinp" || kind == "goblin") {
                n.Qty = Math.Max(1, IntOf(_qty, 1));
                // Amounts pass through IntOf, so "12 000" or "12,000" both give 12000, and
                // anything below 1 becomes 1.
                n.Code = -1;
                n.Label = _label.Text.Trim();
            } else {
                RcItem it = SelItem();
                if (it == null) { SetStatus(AdminText.T("Pick an item first.", "Първо избери предмет."), Bad); return null; }
                n.Code = it.Code; n.Level = Math.Max(0, _level.SelectedIndex); n.Opt = Math.Max(0, _addopt.SelectedIndex);
                n.Dur = Math.Max(0, IntOf(_dur, 0)); n.Qty = Math.Max(1, IntOf(_qty, 1));
                int rq = n.Qty, rd = n.Dur;
                // StackTick may adjust quantity and dur through the ref arguments; a non-null
                // return is an error message, and the reward is rejected. It gets the raw parsed
                // quantity, not the clamped n.Qty.
                string serr = Stack.Apply(it.Code, IntOf(_qty, 1), ref rq, ref rd);
                if (serr != null) { SetStatus(serr, Bad); return null; }
                n.Qty = rq; n.Dur = rd;
                // Special items re-derive level and dur from the dur box value.
                if (SpecialItems.IsSpecial(it.Code)) {
                    // For special items the dur box value is turned back into the stored level and
                    // dur, after the stack step.
                    int sq = n.Level, sd = n.Dur;
                    SpecialItems.FromDurBox(it.Code, n.Dur, ref sq, ref sd);
                    n.Level = sq; n.Dur = sd;
                }
                // Disabled checkboxes were unchecked by ApplyItemCaps, so options the item cannot
                // have are saved as 0.
                n.Skill = _skill.Checked ? 1 : 0; n.Luck = _luck.Checked ? 1 : 0;
                int exc = 0;
                // Each checked excellent box sets its bit: boxes 0 and 2 give 1 | 4 = 5.
                for (int i = 0; i < 6; i++) if (_exc[i].Checked) exc |= 1 << i;
                n.Exc = exc;
                n.Anc = IntOf(_anc, 0);
                n.Harmony = IntOf(_harm, 0);
                n.Bind = _bind.Checked ? 1 : 0;
                n.Label = _label.Text.Trim();
                n.Name = it.Name;
            }
            return n;
        }

        /// <summary>
        /// Appends the built reward with Sort set to its position, then selects the new row, which
        /// loads it back into the builder.
        /// </summary>
        private void AddReward() {
            CalAdminReward n = BuildReward();
            if (n == null) return;
            // Sort is the count before the add, so the first reward gets 0, the second 1, and so
            // on.
            n.Sort = _cur.Rewards.Count;
            _cur.Rewards.Add(n);
            RenderRewards();
            // Setting the selection fires LoadSelectedRow, which writes the reward's own values
            // back into the builder.
            _list.SelectedIndex = _cur.Rewards.Count - 1;
            SetStatus(AdminText.T("Reward added.", "Наградата е добавена."), Good);
        }

        // Select a row -> LoadSelectedRow fills the builder; change anything; UpdateSelected swaps it back in place.
        private void UpdateSelected() {
            // Replaces the selected reward in place; the reward list itself is only saved by SAVE
            // CODE.
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) { SetStatus(AdminText.T("Select a reward to update.", "Избери награда за обновяване."), Bad); return; }
            CalAdminReward n = BuildReward();
            if (n == null) return;
            // Keeps the old Sort, so the replaced reward keeps its position.
            n.Sort = _cur.Rewards[i].Sort;
            _cur.Rewards[i] = n;
            RenderRewards(); _list.SelectedIndex = i;
            SetStatus(AdminText.T("Reward updated: #", "Наградата е обновена: #") + (i + 1), Good);
        }

        /// <summary>
        /// Fills the builder from the selected reward, so it can be changed and written back with
        /// UpdateSelected.
        /// </summary>
        private void LoadSelectedRow() {
            int i = _list.SelectedIndex;
            if (i < 0 || i >= _cur.Rewards.Count) return;
            CalAdminReward r = _cur.Rewards[i];
            int kindIdx;
            // Any kind other than the three currencies, including "vip" and null, opens in the
            // Item mode.
            switch ((r.Kind ?? "item").ToLowerInvariant()) {
                case "wcoinc": kindIdx = 1; break;
                case "wcoinp": kindIdx = 2; break;
                case "goblin": kindIdx = 3; break;
                default: kindIdx = 0; break;
            }
            _kind.SelectedIndex = kindIdx;
            // ApplyKind runs explicitly because setting the same index again raises no change
            // event, and the control states must match the kind before values are restored.
            ApplyKind();
            _qty.Text = r.Qty.ToString();
            _label.Text = r.Label ?? "";
            if (kindIdx == 0) {
                // Clearing the search makes the saved item reappear in _shown; setting the text
                // also raises FilterItems, and the explicit RebuildPick gives the same full list.
                _search.Text = ""; RebuildPick(""); // clear any filter so the saved item is visible
                int found = -1;
                // Looks the item up by code in the visible list; an item not in the catalog leaves
                // the picker as it is.
                for (int k = 0; k < _shown.Count; k++) if (_shown[k].Code == r.Code) { found = k; break; }
                // ApplyItemCaps is called here as well because selecting an index that is already
                // selected raises no event. It resets level, options and checkboxes, which is why
                // every value below is restored only after it.
                if (found >= 0) { _pick.SelectedIndex = found; ApplyItemCaps(); }
                // The level list holds MaxLevel+1 entries, so a stored level beyond it is left at
                // +0.
                if (_level.Enabled && r.Level < _level.Items.Count) _level.SelectedIndex = Math.Max(0, r.Level);
                if (_addopt.Enabled) _addopt.SelectedIndex = Math.Max(0, Math.Min(7, r.Opt));
                // The dur box is filled from the stored level and dur through SpecialItems;
                // BuildReward reads that box back through FromDurBox.
                _dur.Text = SpecialItems.DurBoxValue(r.Code, r.Level, r.Dur).ToString();
                Stack.Load(r.Code, r.Qty, r.Dur);
                if (_skill.Enabled) _skill.Checked = r.Skill != 0;
                if (_luck.Enabled) _luck.Checked = r.Luck != 0;
                // Each of the six boxes is ticked from its bit in the mask, and only where the
                // item allows it: mask 5 ticks boxes 0 and 2.
                for (int x = 0; x < 6; x++) if (_exc[x].Enabled) _exc[x].Checked = (r.Exc & (1 << x)) != 0;
                if (_anc.Enabled) _anc.Text = r.Anc.ToString();
                if (_harm.Enabled) _harm.Text = r.Harmony.ToString();
                _bind.Checked = r.Bind != 0;
            }
        }

        // --- item picker ---
        private void FilterItems() { RebuildPick((_search.Text ?? "").Trim().ToLowerInvariant()); }

        /// <summary>
        /// Rebuilds _pick and _shown together from the full catalog with the given lower-case
        /// filter, and selects the first match.
        /// </summary>
        private void RebuildPick(string q) {
            // Losing focus puts the placeholder back and raises TextChanged, so the placeholder
            // text itself is treated as an empty search.
            if (q == AdminText.T("search item...", "търси предмет...").ToLowerInvariant()) q = "";
            _pick.BeginUpdate(); _pick.Items.Clear(); _shown.Clear();
            foreach (RcItem it in _items) {
                // Matches part of the name, or digits in the code: "12" finds codes 12, 120 and
                // 312.
                if (q == "" || it.Name.ToLowerInvariant().Contains(q) || it.Code.ToString().Contains(q)) {
                    _pick.Items.Add(it.Code + " · " + it.Name); _shown.Add(it);
                }
            }
            _pick.EndUpdate();
            // Selecting row 0 raises the SelectedIndexChanged handler, so the option caps follow
            // the new top item.
            if (_pick.Items.Count > 0) _pick.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the catalog entry behind the picker selection, or null when nothing is selected.
        /// </summary>
        private RcItem SelItem() {
            int i = _pick.SelectedIndex;
            return (i < 0 || i >= _shown.Count) ? null : _shown[i];
        }

        /// <summary>
        /// Enables or disables the item-only controls for the chosen kind; for an item it then
        /// applies the caps of the picked entry.
        /// </summary>
        private void ApplyKind() {
            // Item-specific locks are released first with -1, so switching to a currency does not
            // keep the last item's dur and quantity rules.
            SpecialItems.LockBadgeCount(-1, _dur, _qty); Stack.Refresh(-1);
            bool isItem = KindKey() == "item";
            _search.Enabled = _pick.Enabled = isItem;
            _level.Enabled = _addopt.Enabled = _dur.Enabled = _skill.Enabled = _luck.Enabled = _bind.Enabled = isItem;
            // Item options inert on a currency reward.
            _anc.Enabled = _harm.Enabled = isItem;
            foreach (CheckBox c in _exc) c.Enabled = isItem;
            if (isItem) ApplyItemCaps();
        }

        /// <summary>
        /// Limits the builder to what the picked item can have: it rebuilds the level list,
        /// unchecks or resets every option that is not allowed, relabels the excellent boxes and
        /// applies dur and quantity rules for special items.
        /// </summary>
        private void ApplyItemCaps() {
            RcItem it = SelItem();
            bool any = it != null && KindKey() == "item";
            // With no item, or a currency kind, max is 0, so the level list holds a single +0
            // entry.
            int max = any ? Math.Max(0, it.MaxLevel) : 0;
            _level.BeginUpdate(); _level.Items.Clear();
            for (int i = 0; i <= max; i++) _level.Items.Add(ItemOptionCaps.LevelLabel(any ? it.Code : -1, i));
            if (_level.Items.Count == 0) _level.Items.Add("+0");
            _level.SelectedIndex = 0; _level.EndUpdate();
            // The level box stays disabled when only +0 is possible.
            _level.Enabled = any && max > 0;
            _skill.Enabled = any && it != null && it.CanSkill;
            if (!_skill.Enabled) _skill.Checked = false;
            _luck.Enabled = any && it != null && it.CanLuck;
            if (!_luck.Enabled) _luck.Checked = false;
            _addopt.Enabled = any && it != null && it.CanOption;
            if (!_addopt.Enabled) _addopt.SelectedIndex = 0;
            // Item options on the reward.
            bool exV = any && it != null && it.CanExc;
            // Section 5 or below uses the weapon labels, section 12 the wing labels, everything
            // else the defense labels; ItemOptionCaps may then replace them for this item.
            string[] excL = it != null && it.Section <= 5 ? WeaponExc : (it != null && it.Section == 12 ? WingExc : DefenseExc);
            if (it != null) excL = ItemOptionCaps.ExcLabels(it.Code, excL);
            for (int i = 0; i < 6; i++) {
                // A box is usable only when the item allows excellent options and ItemOptionCaps
                // allows that bit; disabled boxes are unchecked, so their bits are never saved.
                _exc[i].Text = excL[i]; _exc[i].Enabled = exV && ItemOptionCaps.ExcBitAllowed(it.Code, i);
                if (!_exc[i].Enabled) _exc[i].Checked = false;
            }
            // Ancient is allowed when the item has set names, or when it has no ItemOptionCaps
            // entry and allows excellent options.
            bool anV = any && it != null && (ItemOptionCaps.SetNames(it.Code) != null || (ItemOptionCaps.Get(it.Code) == null && exV));
            _anc.Enabled = anV; if (!anV) _anc.Text = "0";
            // Harmony needs excellent options plus ItemOptionCaps approval; when not allowed, the
            // box is reset to 0 so a stale value is not saved.
            bool hmV = exV && it != null && ItemOptionCaps.HarmonyAllowed(it.Code);
            _harm.Enabled = hmV; if (!hmV) _harm.Text = "0";
            _bind.Enabled = any;
            string durHint = any && it != null ? SpecialItems.DurLabel(it.Code) : null;
            _lDur.Text = durHint ?? "Stack/dur";
            // Items with a special dur meaning use only the dur box: level is locked, and an empty
            // or zero dur starts at 1.
            if (durHint != null) { _level.Enabled = false; _dur.Enabled = true; if (IntOf(_dur, 0) <= 0) _dur.Text = "1"; }
            if (any && it != null && SpecialItems.IsZenBag(it.Code))
                SetStatus("WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.", System.Drawing.Color.Orange);
            // The dur and quantity locks and the StackTick refresh run last, after the dur box has
            // its final value.
            SpecialItems.LockBadgeCount(any && it != null ? it.Code : -1, _dur, _qty);
            Stack.Refresh(any && it != null ? it.Code : -1);
        }

        /// <summary>
        /// Maps the kind combo index to the stored Kind string; the switch must stay in the same
        /// order as the items added in the constructor.
        /// </summary>
        private string KindKey() {
            switch (_kind.SelectedIndex) { case 1: return "wcoinc"; case 2: return "wcoinp"; case 3: return "goblin"; default: return "item"; }
        }

        // --- helpers ---
        private void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }

        /// <summary>
        /// Strips whitespace, commas, dots and apostrophes before parsing, so "1,000,000" and "1
        /// 000 000" both give 1000000. Empty, non-numeric or out-of-range text returns def.
        /// </summary>
        private static int IntOf(TextBox t, int def) { int v; return int.TryParse(Regex.Replace(t.Text ?? "", @"[\s,.']", ""), out v) ? v : def; }

        /// <summary>
        /// Makes "MU-" plus 10 characters from a 32-character alphabet using cryptographic random
        /// bytes. Because 256 is a multiple of 32, each byte modulo 32 picks every character
        /// equally often.
        /// </summary>
        private static string GenCode() {
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            byte[] buf = new byte[10];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(buf);
            StringBuilder sb = new StringBuilder("MU-");
            for (int i = 0; i < 10; i++) sb.Append(chars[buf[i] % chars.Length]);
            return sb.ToString();
        }

        /// <summary>
        /// Unwraps the task's exception to its base exception and prefers the ApiException code;
        /// otherwise it uses the message, and "error" when nothing can be read.
        /// </summary>
        private static string FaultCode(Task t) {
            try { Exception e = t.Exception != null ? t.Exception.GetBaseException() : null; LauncherApi.ApiException ae = e as LauncherApi.ApiException; return ae != null ? ae.Code : (e != null ? e.Message : "error"); } catch { return "error"; }
        }

        private void Chk(CheckBox c, string t) { c.Text = t; c.ForeColor = Ink; c.Font = new Font("Segoe UI", 8.5f); c.AutoSize = true; }
        private void Fld(TextBox t) { t.BackColor = Field; t.ForeColor = Ink; t.BorderStyle = BorderStyle.FixedSingle; t.Font = new Font("Segoe UI", 9.5f); }
        private void Cap(Label l, string t) { l.Text = t; l.ForeColor = Muted; l.Font = new Font("Segoe UI", 7.5f, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }
        private static void Btn(FlatButton b, string t, Color n, Color h, Color f) {
            b.Text = t; b.Normal = n; b.Hover = h; b.ForeColor = f; b.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold); b.Size = new Size(96, 32);
        }
        /// <summary>
        /// Puts a grey placeholder in the box and swaps it for white typed text on focus. Callers
        /// compare against the placeholder text, as RebuildPick does.
        /// </summary>
        private static void SetPh(TextBox tb, string en, string bg) {
            tb.Tag = AdminText.T(en, bg); tb.ForeColor = Color.FromArgb(107, 116, 128); tb.Text = AdminText.T(en, bg);
            // The placeholder is cleared only when it is still there, so text the user typed is
            // never wiped.
            tb.GotFocus += delegate { if (tb.Text == AdminText.T(en, bg)) { tb.Text = ""; tb.ForeColor = Color.White; } };
            tb.LostFocus += delegate { if (tb.Text == "") { tb.Text = AdminText.T(en, bg); tb.ForeColor = Color.FromArgb(107, 116, 128); } };
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

        /// <summary>
        /// Places every control by hand: a fixed 300-pixel left column for the code list and rules,
        /// and a right column for the rewards and builder that stretches with the panel width.
        /// </summary>
        private void DoLayout() {
            // --- left column: code list + rules ---
            _hdr.Bounds = new Rectangle(24, 16, Width - 80, 28);
            _close.Location = new Point(Width - _close.Width - 14, 14);
            _help.Bounds = new Rectangle(24, 46, Width - 60, 32);
            // yList is shared by both columns so the code list and the reward list start on the
            // same row.
            int x = 20, yList = 84, wLeft = 300, xL = x;
            _codeList.Bounds = new Rectangle(xL, yList, wLeft, 150);
            int y = _codeList.Bottom + 6;
            _new.Location = new Point(xL, y); _del.Location = new Point(xL + 100, y); _toggle.Location = new Point(xL + 200, y);
            _refresh.Location = new Point(xL, y + 36); _stats.Location = new Point(xL + 100, y + 36); _uses.Location = new Point(xL + 204, y + 46);
            // Skips the two rows of action buttons placed just above.
            y += 76;
            _lCode.Location = new Point(xL, y); y += 14;
            _codeStr.Bounds = new Rectangle(xL, y, wLeft - 78, 24); _gen.Location = new Point(xL + wLeft - 72, y - 4); y += 30;
            _enabled.Location = new Point(xL, y); _listed.Location = new Point(xL + wLeft / 2, y); y += 24;
            _lMax.Location = new Point(xL, y); y += 14; _maxUses.Bounds = new Rectangle(xL, y, wLeft, 24); y += 30;
            _lExp.Location = new Point(xL, y); y += 14; _expire.Bounds = new Rectangle(xL, y, wLeft, 24); y += 30;
            _lNote.Location = new Point(xL, y); y += 14; _note.Bounds = new Rectangle(xL, y, wLeft, 24); y += 30;
            _save.Location = new Point(xL, y + 4);
            _status.Bounds = new Rectangle(xL, _save.Bottom + 8, wLeft, 40);
            // --- right column: rewards list + builder ---
            int xR = xL + wLeft + 24;
            // The right column starts at 20 + 300 + 24 = 344 and is never narrower than 300, so a
            // narrow panel scrolls sideways instead of squeezing the builder.
            int wR = Math.Max(300, Width - xR - x);
            int listRows = 130;
            _list.Bounds = new Rectangle(xR, yList, wR, listRows);
            _remove.Location = new Point(xR, _list.Bottom + 6); _updateBtn.Location = new Point(xR + 104, _list.Bottom + 6); _clear.Location = new Point(xR + 208, _list.Bottom + 6);
            int yB = _list.Bottom + 46;
            _lKind.Location = new Point(xR, yB); yB += 14;
            _kind.Bounds = new Rectangle(xR, yB, 160, 24); yB += 30;
            _search.Bounds = new Rectangle(xR, yB, wR, 24); yB += 28;
            _pick.Bounds = new Rectangle(xR, yB, wR, 90); yB += 96;
            // Three equal columns with two 8-pixel gaps: for wR 600, each is (600 - 16) / 3 = 194
            // wide.
            int half = (wR - 16) / 3;
            _lLevel.Location = new Point(xR, yB); _lAdd.Location = new Point(xR + half + 8, yB); _lDur.Location = new Point(xR + half * 2 + 16, yB);
            yB += 14;
            _level.Bounds = new Rectangle(xR, yB, half, 24); _addopt.Bounds = new Rectangle(xR + half + 8, yB, half, 24);
            _dur.Bounds = new Rectangle(xR + half * 2 + 16, yB, half, 24); yB += 30;
            _skill.Location = new Point(xR, yB); _luck.Location = new Point(xR + 70, yB); _bind.Location = new Point(xR + 200, yB); yB += 22;
            _lExc.Location = new Point(xR, yB); yB += 15;
            // The six excellent boxes form two columns of three rows, 17 pixels apart; the next
            // step of 57 covers the 51 pixels of those rows plus a gap.
            for (int i = 0; i < 6; i++) _exc[i].Location = new Point(xR + (i % 2) * (wR / 2), yB + (i / 2) * 17);
            yB += 57;
            // Two equal halves with one 8-pixel gap, used for the ancient and harmony boxes and
            // again for quantity and label.
            int halfA = (wR - 8) / 2;
            _lAnc.Location = new Point(xR, yB); _lHarm.Location = new Point(xR + halfA + 8, yB); yB += 14;
            _anc.Bounds = new Rectangle(xR, yB, halfA, 24); _harm.Bounds = new Rectangle(xR + halfA + 8, yB, halfA, 24); yB += 30;
            int halfQ = (wR - 8) / 2;
            _lQty.Location = new Point(xR, yB); _lLabel.Location = new Point(xR + halfQ + 8, yB); yB += 14;
            _qty.Bounds = new Rectangle(xR, yB, halfQ, 24); _label.Bounds = new Rectangle(xR + halfQ + 8, yB, halfQ, 24); yB += 32;
            _add.Location = new Point(xR, yB); _add.Size = new Size(150, 32);
        }
    }
}
