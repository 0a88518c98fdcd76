/*
 * Runs a two-level editor: a season list on the left, and on the right the selected season's
 * fields, its reward list and a form that builds one reward. Every change goes to the server
 * through the LauncherApi methods, and each reply is a complete BpAdminData snapshot. AfterChange
 * and Load both hand that snapshot to Apply, which rebuilds the category, season and reward lists
 * and re-selects the current season. The reward form keeps itself consistent through event chains:
 * the type combo enables the item fields, the category fills the item list, and the chosen item
 * limits which options can be set. Picking a reward copies it into the form while _loadingSel is
 * on, and BuildReward turns the form back into a BpRewardAdmin for Add or Update. Every server and
 * image call finishes on a worker thread and hands its result back to the UI thread with
 * BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update {
    /// <summary>Admin editor for Battle Pass SEASONS and their REWARDS. A season has a period and a max; a reward sits on a
    /// points step (row = which track) and it is an item / WCoinC / WCoinP / Goblin, with its own pictures and - for
    /// Free-track items - the bind checkbox ticked by default.</summary>
    internal sealed class BattlePassAdminPanel : Panel {
        /// <summary>
        /// Fixed palette shared by every control. Field is the background of all input and list
        /// boxes, Gold marks headers and main actions, and Accent marks error statuses and
        /// destructive buttons through SetStatus and StyleBtn.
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
        /// Set by Bind. Every server action and image lookup returns early while it is null, so the
        /// panel shows only empty lists until Bind has been called and Load has run.
        /// </summary>
        private LauncherApi _api;
        /// <summary>
        /// Raised only by the close button. The panel neither hides nor disposes itself; that is
        /// left to the subscriber.
        /// </summary>
        public event EventHandler CloseRequested;

        private readonly Label _title = new Label();
        private readonly FlatButton _close = new FlatButton();
        /// <summary>
        /// Its items match _data.Seasons one to one, because Apply adds one line per season in list
        /// order. OnSelectSeason relies on that to turn a list index into a season id.
        /// </summary>
        private readonly ListBox _seasons = new ListBox();
        private readonly FlatButton _newSeason = new FlatButton();
        private readonly FlatButton _delSeason = new FlatButton();

        // season block
        private readonly Label _hdrSeason = new Label();
        /// <summary>
        /// Name, start, end and max points as plain text. FillSeasonFields writes them from the
        /// snapshot, and SaveSeason reads them back trimmed.
        /// </summary>
        private readonly TextBox _sName = new TextBox();
        private readonly TextBox _sStart = new TextBox();
        private readonly TextBox _sEnd = new TextBox();
        private readonly TextBox _sMax = new TextBox();
        private readonly CheckBox _sActive = new CheckBox();
        private readonly FlatButton _sSave = new FlatButton();
        private readonly Label _lsName = new Label();
        private readonly Label _lsStart = new Label();
        private readonly Label _lsEnd = new Label();
        private readonly Label _lsMax = new Label();

        // reward list
        private readonly Label _hdrRewards = new Label();
        /// <summary>
        /// One line per entry of _data.Rewards, in the same order. The select, remove and toggle
        /// handlers therefore use the selected index directly as an index into _data.Rewards.
        /// </summary>
        private readonly ListBox _rlist = new ListBox();
        private readonly FlatButton _rtoggle = new FlatButton();
        private readonly FlatButton _rdel = new FlatButton();

        // add-reward block
        private readonly Label _hdrAdd = new Label();
        /// <summary>
        /// The selected text, Free or Premium, is stored as the reward's Row.
        /// </summary>
        private readonly ComboBox _rrow = new ComboBox();
        /// <summary>
        /// Read through IntOf, so text that does not parse saves as 0 points.
        /// </summary>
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
        // item options
        private readonly TextBox _ropt = new TextBox();                                // additional option 0-7 (x4)
        /// <summary>
        /// Checkbox i stands for bit i of the stored Exc value, so ticking boxes 0 and 3 stores 1 |
        /// 8 = 9. BuildReward, LoadRewardIntoForm and ApplyMakeString all use this mapping.
        /// </summary>
        private readonly CheckBox[] _rexcC = new CheckBox[6];                          // excellent option 1..6
        private readonly TextBox _rset = new TextBox();                                // ancient set number
        private readonly TextBox _rharm = new TextBox();                               // Harmony option code
        private readonly TextBox _rex = new TextBox();                                 // 380 option 0/1
        /// <summary>
        /// Each box is read with 255 as the fallback when its text does not parse, so an empty box
        /// also counts as no socket.
        /// </summary>
        private readonly TextBox[] _rsock = new TextBox[5];                            // sockets, 255 = empty
        private readonly TextBox _rsockb = new TextBox();                              // +sockets bonus
        // the item's built-in bonuses as sent by the server - read-only
        private readonly Label _rTipsLbl = new Label();
        private readonly TextBox _rtips = new TextBox();
        // pasting a /make line fills the option boxes at once; a leading item id is skipped
        private readonly Label _rMakeLbl = new Label();
        /// <summary>
        /// Only ApplyMakeString reads this box; its text is never saved with the reward.
        /// </summary>
        private readonly TextBox _rmakeStr = new TextBox();
        private readonly FlatButton _rmakeApply = new FlatButton();
        private readonly CheckBox _rancA = new CheckBox();                              // checking one turns the other off
        private readonly CheckBox _rancO = new CheckBox();
        private readonly FlatButton _rup = new FlatButton();
        private readonly FlatButton _rup2 = new FlatButton();
        private readonly FlatButton _radd = new FlatButton();
        // update instead of add - same row, overwrites the selected reward
        private readonly FlatButton _rupd = new FlatButton();
        /// <summary>
        /// Id of the reward loaded from the list for Update. A value of 0 means none, and
        /// UpdateReward refuses to send while it is 0 or less.
        /// </summary>
        private int _editingId;
        /// <summary>
        /// True while LoadRewardIntoForm writes into the form. The reward-list and picture-combo
        /// handlers check it, so their side effects do not run halfway through a load.
        /// </summary>
        private bool _loadingSel;
        private readonly Label _lRow = new Label();
        private readonly Label _lNeed = new Label();
        private readonly Label _lKind = new Label();
        private readonly Label _lAmt = new Label();
        private readonly Label _lCat = new Label();
        private readonly Label _lItem = new Label();
        private readonly Label _lLvl = new Label();
        private readonly Label _lDur = new Label();
        private readonly Label _lOpt = new Label();
        private readonly Label _lExc = new Label();
        private readonly Label _lSet = new Label();
        private readonly Label _lHarm = new Label();
        private readonly Label _lEx = new Label();
        private readonly Label _lSock = new Label();
        private readonly Label _lSockB = new Label();

        private readonly Label _status = new Label();
        /// <summary>
        /// Preview of the first picture: the uploaded file when one is picked, otherwise the
        /// built-in icon for the kind or item. A count badge is painted over it.
        /// </summary>
        private readonly PictureBox _imgPrev = new PictureBox();
        private readonly PictureBox _imgPrev2 = new PictureBox();
        /// <summary>
        /// Shows which folder and file name the first preview came from, or nothing when there is
        /// no picture.
        /// </summary>
        private readonly Label _imgPath = new Label();
        // the combos below must ignore SelectedIndexChanged while a reward's saved pictures are being applied ("no image"
        // is their entry 0 and pictures load asynchronously) - otherwise picking a reward would wipe its pictures.
        private readonly ComboBox _rimg = new ComboBox();
        private readonly ComboBox _rimg2 = new ComboBox();
        private readonly Label _lImgSel = new Label();
        private readonly Label _lImg2Sel = new Label();
        private readonly Label _info = new Label();
        /// <summary>
        /// Latest server snapshot. It starts empty, so every index check against Catalog, Seasons
        /// and Rewards simply fails before the first reply.
        /// </summary>
        private BpAdminData _data = new BpAdminData();
        /// <summary>
        /// Id of the season being edited; 0 means none. Load sends it to the server, and Apply
        /// replaces it with the server's CurSeason.
        /// </summary>
        private int _curSeason;
        // turns the typed amount of a stackable item into the stored amount and durability
        private StackTick _stackT;
        /// <summary>
        /// Created on first use instead of in a field initializer, since it needs the duration
        /// label and the two text boxes. The constructor's closing ToggleItemFields call is that
        /// first use.
        /// </summary>
        private StackTick Stack { get { return _stackT ?? (_stackT = new StackTick(_lDur, _ramount, _rdur)); } }
        private bool _rancGuard;                                                       // a checkbox is being set from code, do not re-save

        public BattlePassAdminPanel() {
            AdminText.AttachSwitch(this);
            // Double buffering avoids flicker while controls repaint. AutoScroll lets the tall
            // reward form scroll when the panel is shorter than the layout DoLayout builds.
            DoubleBuffered = true; BackColor = Dark; AutoScroll = true;

            _title.Text = AdminText.T("Battle Pass editor", "Battle Pass — редактор");
            _title.Font = new Font("Segoe UI", 15F, FontStyle.Bold); _title.ForeColor = Ink; _title.AutoSize = true;
            _title.Location = new Point(24, 16); Controls.Add(_title);
            AdminText.Tip(_title, "Seasons of the Battle Pass and the reward on each points step. Players earn points by playing; Free track = everyone, Premium track = bought pass.",
                                  "Сезоните на Battle Pass и наградата на всяка стъпка точки. Играчите трупат точки с игра; Free = всички, Premium = купен пропуск.");
            _close.Text = "✕"; _close.Font = new Font("Segoe UI", 11F); _close.Normal = Line; _close.Hover = Accent; _close.ForeColor = Ink; _close.Size = new Size(34, 28);
            // Only raises CloseRequested; with no subscriber the click does nothing.
            _close.Click += (s, e) => { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            Controls.Add(_close);

            _seasons.BorderStyle = BorderStyle.FixedSingle; _seasons.BackColor = Field; _seasons.ForeColor = Ink;
            _seasons.Font = new Font("Segoe UI", 9.5F); _seasons.IntegralHeight = false;
            // Selecting a season can start a full reload; see OnSelectSeason.
            _seasons.SelectedIndexChanged += (s, e) => OnSelectSeason();
            Controls.Add(_seasons);
            // Creates the season on the server at once, with no form to fill first; the new season
            // then shows up through the reply snapshot.
            StyleBtn(_newSeason, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _newSeason.Text = AdminText.B("+ Season", "+ Сезон"); _newSeason.Size = new Size(96, 34);
            _newSeason.Click += (s, e) => NewSeason(); Controls.Add(_newSeason);
            StyleBtn(_delSeason, Line, Accent, Ink); _delSeason.Text = AdminText.B("Delete", "Изтрий"); _delSeason.Size = new Size(90, 34);
            AdminText.Tip(_seasons, "All seasons. Click one to edit it and its rewards.", "Всички сезони. Цъкни един, за да го редактираш с наградите.");
            AdminText.Tip(_newSeason, "Starts a new empty season (fill the fields, then Save season).", "Започва нов празен сезон (попълни полетата и Save season).");
            AdminText.Tip(_delSeason, "Deletes the selected season with ALL its rewards, points and logs. Cannot be undone.", "Изтрива избрания сезон с ВСИЧКИ награди, точки и дневници. Не може да се върне.");
            // Deletion asks for confirmation in DeleteSeason before anything is sent.
            _delSeason.Click += (s, e) => DeleteSeason(); Controls.Add(_delSeason);

            // ---- season fields ----
            MiniHdr(_hdrSeason, AdminText.T("SEASON", "СЕЗОН"));
            MiniCap(_lsName, AdminText.T("Name", "Име")); MiniCap(_lsStart, AdminText.T("Start YYYY-MM-DD", "Начало")); MiniCap(_lsEnd, AdminText.T("End YYYY-MM-DD", "Край")); MiniCap(_lsMax, AdminText.T("Max points", "Макс. точки"));
            AdminText.Tip(_sName, "The season's name the players see (e.g. 'Season 1').", "Името на сезона, което играчите виждат (напр. 'Season 1').");
            AdminText.Tip(_sStart, "First day of the season, YYYY-MM-DD.", "Първият ден на сезона, ГГГГ-ММ-ДД.");
            AdminText.Tip(_sEnd, "Last day. After it nobody earns points or claims rewards.", "Последният ден. След него не се трупат точки и не се взимат награди.");
            AdminText.Tip(_sMax, "The points of the last step (the bar is full at this number).", "Точките на последната стъпка (лентата е пълна при това число).");
            StyleField(_sName); StyleField(_sStart); StyleField(_sEnd); StyleField(_sMax);
            Controls.Add(_sName); Controls.Add(_sStart); Controls.Add(_sEnd); Controls.Add(_sMax);
            _sActive.Text = AdminText.T("Active (only one)", "Активен (само един)"); _sActive.ForeColor = Ink; _sActive.Font = new Font("Segoe UI", 9F); _sActive.AutoSize = true; Controls.Add(_sActive);
            StyleBtn(_sSave, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _sSave.Text = AdminText.B("Save season", "Запиши сезона"); _sSave.Size = new Size(124, 34);
            AdminText.Tip(_sActive, "The season the players see and play. Turning one on turns the others off.", "Сезонът, който играчите виждат и играят. Включиш ли един, другите се изключват.");
            AdminText.Tip(_sSave, "Saves name, dates, max points and Active (not the rewards - those save on their own).", "Записва име, дати, макс. точки и Активен (наградите се записват отделно).");
            _sSave.Click += (s, e) => SaveSeason(); Controls.Add(_sSave);

            // ---- reward list ----
            MiniHdr(_hdrRewards, AdminText.T("REWARDS IN THIS SEASON", "НАГРАДИ В ТОЗИ СЕЗОН"));
            _rlist.BorderStyle = BorderStyle.FixedSingle; _rlist.BackColor = Field; _rlist.ForeColor = Ink;
            _rlist.Font = new Font("Segoe UI", 9F); _rlist.IntegralHeight = false;
            _rlist.SelectedIndexChanged += (s, e) => OnSelectReward();
            Controls.Add(_rlist);
            StyleBtn(_rtoggle, Line, Gold, Gold); _rtoggle.Text = AdminText.B("Show/Hide", "Покажи/Скрий"); _rtoggle.Size = new Size(96, 34);
            AdminText.Tip(_rlist, "The rewards of the season. Click one to load it below and change it with Update.", "Наградите на сезона. Цъкни една, за да се зареди отдолу и да я смениш с Update.");
            AdminText.Tip(_rtoggle, "Hides the selected reward from players (or shows it again) without deleting it.", "Скрива избраната награда от играчите (или пак я показва), без да я трие.");
            _rtoggle.Click += (s, e) => ToggleReward(); Controls.Add(_rtoggle);
            StyleBtn(_rdel, Line, Accent, Ink); _rdel.Text = AdminText.B("Remove", "Махни"); _rdel.Size = new Size(80, 34);
            AdminText.Tip(_rdel, "Deletes the selected reward from the season.", "Изтрива избраната награда от сезона.");
            _rdel.Click += (s, e) => RemoveReward(); Controls.Add(_rdel);

            // ---- add reward ----
            MiniHdr(_hdrAdd, AdminText.T("ADD A REWARD", "ДОБАВИ НАГРАДА"));
            MiniCap(_lRow, AdminText.T("Track", "Ред")); MiniCap(_lNeed, AdminText.T("Points", "Точки")); MiniCap(_lKind, AdminText.T("Type", "Вид")); MiniCap(_lAmt, AdminText.T("Qty", "Брой"));
            MiniCap(_lCat, AdminText.T("Category", "Категория")); MiniCap(_lItem, AdminText.T("Item", "Предмет")); MiniCap(_lLvl, "Lvl +"); MiniCap(_lDur, "Dur");
            MiniCap(_lOpt, "Opt 0-7"); MiniCap(_lExc, AdminText.T("Excellent options", "Екселънт опции")); MiniCap(_lSet, "Anc"); MiniCap(_lHarm, "Harmony"); MiniCap(_lEx, "380");
            MiniCap(_lSock, AdminText.T("Sockets (255 = none)", "Гнезда (255 = няма)")); MiniCap(_lSockB, AdminText.T("Bonus", "Бонус"));

            // Index 0 is set before the SelectedIndexChanged handler is attached, so no handler
            // runs here. The closing ToggleItemFields call applies the bind default once every
            // control exists.
            _rrow.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_rrow); _rrow.Items.AddRange(new object[] { "Free", "Premium" }); _rrow.SelectedIndex = 0;
            AdminText.Tip(_rrow, "Free = every player gets it. Premium = only those who bought the pass.", "Free = всеки играч го взима. Premium = само купилите пропуска.");
            AdminText.Tip(_rneed, "Points needed for this reward (its step on the bar).", "Нужните точки за наградата (стъпката ѝ в лентата).");
            AdminText.Tip(_ramount, "Item: how many pieces. WCoinC / WCoinP / Goblin Points: how much.", "Предмет: колко броя. WCoinC / WCoinP / Goblin Points: колко.");
            AdminText.Tip(_rcat, "Item group (swords, armour, jewels...) - narrows the Item list.", "Група предмети (мечове, броня, бижута...) - стеснява списъка.");
            AdminText.Tip(_ritem, "The item. Only the options it can really have get unlocked.", "Предметът. Отключват се само опциите, които наистина може да има.");
            AdminText.Tip(_rlevel, "Item level +0..+15.", "Ниво на предмета +0..+15.");
            AdminText.Tip(_rdur, "Durability or stack. VIP chest: the VIP level. Zen Bag: the Zen in MILLIONS.", "Издръжливост или купчина. VIP сандък: VIP нивото. Zen Bag: зенът в МИЛИОНИ.");
            // Switching track re-applies the default bind state, which overwrites any manual tick
            // on the bind box.
            _rrow.SelectedIndexChanged += (s, e) => AutoBindDefault(); Controls.Add(_rrow);
            StyleField(_rneed); _rneed.Text = "0";
            // These four strings are also the values stored in the reward's Kind. The rest of the
            // panel compares them without regard to case.
            _rkind.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_rkind); _rkind.Items.AddRange(new object[] { "Item", "WCoinC", "WCoinP", "Goblin" }); _rkind.SelectedIndex = 0;
            AdminText.Tip(_rkind, "Item = an item to the mailbox. WCoinC / WCoinP / Goblin = that much currency.", "Item = предмет в пощата. WCoinC / WCoinP / Goblin = толкова валута.");
            // Every kind change re-runs ToggleItemFields, which enables or disables all item-only
            // controls and then re-applies the item's limits.
            _rkind.SelectedIndexChanged += (s, e) => ToggleItemFields(); Controls.Add(_rkind);
            StyleField(_ramount); _ramount.Text = "1"; SpecialItems.Thousands(_ramount);
            _rcat.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_rcat);
            // Changing the category rebuilds the item list. FillItems then selects the first item,
            // which in turn triggers ApplyItemCaps.
            _rcat.SelectedIndexChanged += (s, e) => FillItems(); Controls.Add(_rcat);
            _ritem.DropDownStyle = ComboBoxStyle.DropDownList; StyleCombo(_ritem);
            // Picking an item re-derives which options are open and resets the ones that are not.
            _ritem.SelectedIndexChanged += (s, e) => ApplyItemCaps(); Controls.Add(_ritem);
            _rlevel.BorderStyle = BorderStyle.FixedSingle; _rlevel.BackColor = Field; _rlevel.ForeColor = Ink; _rlevel.Font = new Font("Segoe UI", 9.5F); _rlevel.Text = "0"; StyleField(_rlevel);
            // IntOf strips commas, dots, spaces and apostrophes when reading, so digit-grouped
            // text in the amount and durability boxes still parses.
            _rdur.BorderStyle = BorderStyle.FixedSingle; _rdur.BackColor = Field; _rdur.ForeColor = Ink; _rdur.Font = new Font("Segoe UI", 9.5F); _rdur.Text = "0"; SpecialItems.Thousands(_rdur);
            Controls.Add(_rneed); Controls.Add(_ramount);
            Controls.Add(_rlevel); Controls.Add(_rdur);
            _rskill.Text = "Skill"; _rskill.ForeColor = Ink; _rskill.Font = new Font("Segoe UI", 8.5F); _rskill.AutoSize = true;
            _rluck.Text = "Luck"; _rluck.ForeColor = Ink; _rluck.Font = new Font("Segoe UI", 8.5F); _rluck.AutoSize = true;
            _rbind.Text = "🔒 Bind"; _rbind.ForeColor = Gold; _rbind.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold); _rbind.AutoSize = true;
            Controls.Add(_rskill); Controls.Add(_rluck); Controls.Add(_rbind);
            // item options (checked against the item's own max in ApplyItemCaps)
            _ropt.BorderStyle = BorderStyle.FixedSingle; _ropt.BackColor = Field; _ropt.ForeColor = Ink; _ropt.Font = new Font("Segoe UI", 9.5F); _ropt.Text = "0"; StyleField(_ropt);
            _rset.BorderStyle = BorderStyle.FixedSingle; _rset.BackColor = Field; _rset.ForeColor = Ink; _rset.Font = new Font("Segoe UI", 9.5F); _rset.Text = "0"; StyleField(_rset);
            _rharm.BorderStyle = BorderStyle.FixedSingle; _rharm.BackColor = Field; _rharm.ForeColor = Ink; _rharm.Font = new Font("Segoe UI", 9.5F); _rharm.Text = "0"; StyleField(_rharm);
            _rex.BorderStyle = BorderStyle.FixedSingle; _rex.BackColor = Field; _rex.ForeColor = Ink; _rex.Font = new Font("Segoe UI", 9.5F); _rex.Text = "0"; StyleField(_rex);
            Controls.Add(_ropt); Controls.Add(_rset); Controls.Add(_rharm); Controls.Add(_rex);
            AdminText.Tip(_rbind, "Bound: cannot be traded, sold or dropped. Free-track items are ticked by default (everybody gets them).", "Обвързан: не се търгува, продава и хвърля. Предметите от Free са отметнати по подразбиране (всеки ги получава).");
            AdminText.Tip(_ropt, "Opt = the additional option 0-7 (x4 = +0..+28).", "Opt = допълнителната опция 0-7 (x4 = +0..+28).");
            AdminText.Tip(_rset, "Anc = ancient set number (0 = none; 5 = Alpha, 6 = Omega for rings/pendants).", "Anc = номер на ancient сет (0 = няма; 5 = Alpha, 6 = Omega за пръстени/висулки).");
            AdminText.Tip(_rharm, "Harmony option code (0 = none).", "Код на Harmony опцията (0 = няма).");
            AdminText.Tip(_rex, "380 = the level-380 option (0 = none, 1 = on).", "380 = опцията за ниво 380 (0 = няма, 1 = има).");
            for (int i = 0; i < 6; i++) { _rexcC[i] = new CheckBox(); _rexcC[i].ForeColor = Ink; _rexcC[i].Font = new Font("Segoe UI", 8F); _rexcC[i].AutoSize = true; Controls.Add(_rexcC[i]); }
            // Socket boxes start at 255 to match the caption's 'none' value. ApplyItemCaps writes
            // the same value back when the item cannot take sockets.
            for (int i = 0; i < 5; i++) { _rsock[i] = new TextBox(); _rsock[i].BorderStyle = BorderStyle.FixedSingle; _rsock[i].BackColor = Field; _rsock[i].ForeColor = Ink; _rsock[i].Font = new Font("Segoe UI", 9.5F); _rsock[i].Text = "255"; StyleField(_rsock[i]); Controls.Add(_rsock[i]); }
            _rsockb.BorderStyle = BorderStyle.FixedSingle; _rsockb.BackColor = Field; _rsockb.ForeColor = Ink; _rsockb.Font = new Font("Segoe UI", 9.5F); _rsockb.Text = "0"; Controls.Add(_rsockb);
            MiniCap(_rTipsLbl, AdminText.T("Real bonuses (built-in)", "Вградени бонуси (истинските)"));
            // Read-only; ApplyItemCaps fills it from the catalogue item's Tips and it is never
            // sent back.
            _rtips.Multiline = true; _rtips.ReadOnly = true; _rtips.WordWrap = false; _rtips.ScrollBars = ScrollBars.Vertical;
            _rtips.BorderStyle = BorderStyle.FixedSingle; _rtips.BackColor = Field; _rtips.ForeColor = Ink; _rtips.Font = new Font("Segoe UI", 8F); _rtips.TabStop = false; _rtips.Cursor = Cursors.Default;
            Controls.Add(_rTipsLbl); Controls.Add(_rtips);
            MiniCap(_rMakeLbl, AdminText.T("Paste /make options (Level Skill Luck Opt Exc Set)", "Залепи /make опциите"));
            _rmakeStr.BorderStyle = BorderStyle.FixedSingle; _rmakeStr.BackColor = Field; _rmakeStr.ForeColor = Ink; _rmakeStr.Font = new Font("Segoe UI", 9.5F); _rmakeStr.Text = ""; StyleField(_rmakeStr);
            StyleBtn(_rmakeApply, Line, Gold, Gold); _rmakeApply.Text = AdminText.B("Apply", "Приложи"); _rmakeApply.Size = new Size(58, 30);
            AdminText.Tip(_rmakeStr, "Paste the numbers you use with /make - Apply fills the option boxes the same way.", "Залепи числата от /make - 'Приложи' попълва опциите по същия начин.");
            _rmakeApply.Click += (s, e) => ApplyMakeString();
            Controls.Add(_rMakeLbl); Controls.Add(_rmakeStr); Controls.Add(_rmakeApply);
            // Alpha / Omega are radio-style: only one can be on at a time
            _rancA.Text = "⚜ Alpha"; _rancA.ForeColor = Gold; _rancA.Font = new Font("Segoe UI", 8F, FontStyle.Bold); _rancA.AutoSize = true;
            _rancO.Text = "⚜ Omega"; _rancO.ForeColor = Gold; _rancO.Font = new Font("Segoe UI", 8F, FontStyle.Bold); _rancO.AutoSize = true;
            // Both handlers go through AncSetToggle, which makes the two boxes behave as a radio
            // pair and writes the matching number into the set box.
            _rancA.CheckedChanged += (s, e) => AncSetToggle(true);
            _rancO.CheckedChanged += (s, e) => AncSetToggle(false);
            Controls.Add(_rancA); Controls.Add(_rancO);
            StyleBtn(_rup, Line, Gold, Gold); _rup.Text = AdminText.B("Upload", "Качи"); _rup.Size = new Size(70, 32);
            _rup.Click += (s, e) => UploadImage(); Controls.Add(_rup);
            StyleBtn(_rup2, Line, Gold, Gold); _rup2.Text = AdminText.B("Upload", "Качи"); _rup2.Size = new Size(70, 32);
            _rup2.Click += (s, e) => UploadImage2(); Controls.Add(_rup2);
            StyleBtn(_radd, Gold, GoldHot, Color.FromArgb(32, 24, 0)); _radd.Text = AdminText.B("+ Add reward", "+ Добави награда"); _radd.Size = new Size(120, 34);
            AdminText.Tip(_radd, "Adds the reward set above to the selected season (saved at once).", "Добавя настроената награда към избрания сезон (записва се веднага).");
            _radd.Click += (s, e) => AddReward(); Controls.Add(_radd);
            // Update starts disabled. Only OnSelectReward enables it, once a reward has been
            // picked from the list.
            StyleBtn(_rupd, Line, Gold, Gold); _rupd.Text = AdminText.B("Update", "Обнови"); _rupd.Size = new Size(100, 34); _rupd.Enabled = false;
            AdminText.Tip(_rupd, "Overwrites the reward picked in the list with the fields above.", "Презаписва избраната награда с полетата отгоре.");
            AdminText.Tip(_rup, "Uploads a picture for the reward tile (also shown big when the reward is clicked).", "Качва картинка за плочката на наградата (показва се и голяма при клик).");
            AdminText.Tip(_rup2, "Uploads the second picture - shown only with the 'Option Image' button.", "Качва втората картинка - показва се само с бутона 'Option Image'.");
            _rupd.Click += (s, e) => UpdateReward(); Controls.Add(_rupd);
            _status.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold); _status.ForeColor = InkSoft; _status.AutoSize = true; Controls.Add(_status);

            // item picture preview for the selected reward
            _imgPrev.BackColor = Field; _imgPrev.BorderStyle = BorderStyle.FixedSingle; _imgPrev.SizeMode = PictureBoxSizeMode.Zoom; _imgPrev.Size = new Size(48, 48); Controls.Add(_imgPrev);
            _imgPrev2.BackColor = Field; _imgPrev2.BorderStyle = BorderStyle.FixedSingle; _imgPrev2.SizeMode = PictureBoxSizeMode.Zoom; _imgPrev2.Size = new Size(48, 48); Controls.Add(_imgPrev2);
            _imgPath.ForeColor = InkSoft; _imgPath.Font = new Font("Segoe UI", 7.5F); _imgPath.AutoSize = false; Controls.Add(_imgPath);
            _lImgSel.Text = AdminText.T("Item Image (tile + big on click)", "Картинка на плочката"); _lImgSel.ForeColor = InkSoft; _lImgSel.Font = new Font("Segoe UI", 7.5F, FontStyle.Bold); _lImgSel.AutoSize = true; Controls.Add(_lImgSel);
            _lImg2Sel.Text = AdminText.T("Option Image (2nd, 'Option Image' button)", "Втора картинка"); _lImg2Sel.ForeColor = InkSoft; _lImg2Sel.Font = new Font("Segoe UI", 7.5F, FontStyle.Bold); _lImg2Sel.AutoSize = true; Controls.Add(_lImg2Sel);
            _rimg.DropDownStyle = ComboBoxStyle.DropDownList; _rimg.BackColor = Field; _rimg.ForeColor = Ink; _rimg.Font = new Font("Segoe UI", 9F); Controls.Add(_rimg);
            // The guard stops LoadRewardIntoForm's combo writes from each starting a preview
            // download. That method refreshes both previews once at the end instead.
            _rimg.SelectedIndexChanged += (s, e) => { if (!_loadingSel) RefreshImagePreview(); };
            // Draws a count badge over the preview with the same count rule as the reward tiles.
            // An amount of 1 or less counts as 1, and the badge is drawn only when BpTile.Count
            // returns more than 0.
            _imgPrev.Paint += (s, e) => {
                int cnt = BpTile.Count(new BpReward { Kind = Sel(_rkind) ?? "Item", Amount = Math.Max(1, IntOf(_ramount, 1)) });
                if (cnt > 0) BpTile.DrawCount(e.Graphics, new Rectangle(0, 0, _imgPrev.Width - 2, _imgPrev.Height - 2), cnt);
            };
            // The badge depends on the amount, kind and item, so a change to any of them forces a
            // repaint.
            _ramount.TextChanged += (s, e) => _imgPrev.Invalidate();
            _rkind.SelectedIndexChanged += (s, e) => _imgPrev.Invalidate();
            _ritem.SelectedIndexChanged += (s, e) => _imgPrev.Invalidate();
            _rimg2.DropDownStyle = ComboBoxStyle.DropDownList; _rimg2.BackColor = Field; _rimg2.ForeColor = Ink; _rimg2.Font = new Font("Segoe UI", 9F); Controls.Add(_rimg2);
            _rimg2.SelectedIndexChanged += (s, e) => { if (!_loadingSel) RefreshImage2Preview(); };
            _info.ForeColor = InkSoft; _info.Font = new Font("Segoe UI", 7.5F); _info.AutoSize = false;
            _info.Text = AdminText.T("Admins: htdocs\\api\\launcher\\_shop.php SHOP_ADMIN ('siteadmin')\nPictures -> htdocs\\api\\launcher\\packimg\\ (same as packs)\nData: SQL AlnoVio_BattlePassSeason + AlnoVio_BattlePassReward. Only launcher/APK",
                                     "Админи: htdocs\\api\\launcher\\_shop.php SHOP_ADMIN ('siteadmin'), имената със запетая\nКартинките -> htdocs\\api\\launcher\\packimg\\ (същата папка като пакетите)\nДанни: SQL AlnoVio_BattlePassSeason + AlnoVio_BattlePassReward. Само от лаунчъра/APK");
            Controls.Add(_info);
            // Layout runs once now and again on every resize. ToggleItemFields runs here because
            // the kind combo got its first value before its handler was attached, so item-field
            // enabling and the bind default have not happened yet.
            Resize += (s, e) => DoLayout(); DoLayout(); ToggleItemFields();
        }

        /// <summary>
        /// Must be called before Load. Nothing in the panel reads the api until then.
        /// </summary>
        public void Bind(LauncherApi api) { _api = api; }

        /// <summary>
        /// Fetches the snapshot for _curSeason and refreshes the picture list alongside it. Both
        /// run on every season switch, since OnSelectSeason calls Load.
        /// </summary>
        public void Load() {
            if (_api == null) return; SetStatus(AdminText.T("Loading...", "Зареждане..."), InkSoft);
            LoadPackImages();
            // The continuation runs off the UI thread, so all control work goes through
            // BeginInvoke. BeginInvoke throws when the control has no window handle, for example
            // once the panel is disposed, and the empty catch drops that case.
            _api.BpAdminListAsync(_curSeason).ContinueWith(t => {
                try { BeginInvoke((Action)(() => { if (t.IsFaulted || t.IsCanceled) { SetStatus(FaultMsg(t), Accent); return; } Apply(SafeResult(t)); SetStatus("", InkSoft); })); } catch { }
            });
        }

        // the WebShop's OWN pictures from htdocs\api\launcher\packimg\ - the same folder you upload pack pictures into
        private void LoadPackImages() {
            if (_api == null) return;
            // A faulted task or a null list becomes an empty list, so both combos still get their
            // fixed first entry.
            _api.ShopListImagesAsync().ContinueWith(t => {
                List<string> imgs;
                try { imgs = (t.IsFaulted || t.Result == null) ? new List<string>() : t.Result; }
                catch { imgs = new List<string>(); }
                try {
                    BeginInvoke((Action)(() => {
                        // The selected file names are saved before the combos are cleared, so a
                        // refresh keeps the admin's pick. If a file is gone, IndexOf returns -1
                        // and the combo falls back to entry 0.
                        string prev = _rimg.SelectedItem != null ? _rimg.SelectedItem.ToString() : "";
                        string prev2 = _rimg2.SelectedItem != null ? _rimg2.SelectedItem.ToString() : "";
                        // Entry 0 of each combo is the fixed 'none' choice. BuildReward,
                        // RefreshImagePreview and RefreshImage2Preview all treat index 0 as no
                        // uploaded picture.
                        _rimg.BeginUpdate(); _rimg.Items.Clear(); _rimg.Items.Add("(built-in icon)");
                        foreach (string im in imgs) _rimg.Items.Add(im);
                        _rimg.EndUpdate();
                        _rimg2.BeginUpdate(); _rimg2.Items.Clear(); _rimg2.Items.Add("(none)");
                        foreach (string im in imgs) _rimg2.Items.Add(im);
                        _rimg2.EndUpdate();
                        // Setting SelectedIndex fires the matching preview refresh, unless a
                        // reward is being loaded at that moment.
                        int i = prev != "" ? _rimg.Items.IndexOf(prev) : 0; _rimg.SelectedIndex = i >= 0 ? i : 0;
                        int j = prev2 != "" ? _rimg2.Items.IndexOf(prev2) : 0; _rimg2.SelectedIndex = j >= 0 ? j : 0;
                    }));
                } catch { }
            });
        }

        /// <summary>
        /// Reading Result of a faulted task would throw, so IsFaulted is checked first, and the
        /// catch covers a cancelled task, whose Result also throws. Every kind of failure ends as
        /// an empty snapshot.
        /// </summary>
        private static BpAdminData SafeResult(Task<BpAdminData> t) { try { return (t.IsFaulted || t.Result == null) ? new BpAdminData() : t.Result; } catch { return new BpAdminData(); } }

        private void Apply(BpAdminData d) {
            // A null snapshot becomes an empty one. The server's CurSeason then decides which
            // season is current, so the reply to a delete or new-season call can move the
            // selection.
            _data = d ?? new BpAdminData();
            _curSeason = _data.CurSeason;
            // category list - filled from the server, keeping the current pick
            string keepCat = _rcat.SelectedItem != null ? _rcat.SelectedItem.ToString() : null;
            _rcat.Items.Clear(); foreach (BpCatType t in _data.Catalog) _rcat.Items.Add(t.Label);
            // The category is kept by label, since list positions can shift when the server's
            // catalogue changes; otherwise the first category is taken. FillItems then rebuilds
            // the item list for whichever category is now chosen.
            if (keepCat != null && _rcat.Items.Contains(keepCat)) _rcat.SelectedItem = keepCat;
            else if (_rcat.Items.Count > 0) _rcat.SelectedIndex = 0;
            FillItems();
            // seasons
            _seasons.BeginUpdate(); _seasons.Items.Clear(); int selIdx = -1;
            for (int i = 0; i < _data.Seasons.Count; i++) {
                BpSeasonAdmin s = _data.Seasons[i];
                _seasons.Items.Add("#" + s.Id + " " + s.Name + (s.Active ? "" : " (stopped)"));
                // selIdx stays -1 when the current id is not in the list, for example after the
                // current season has been deleted.
                if (s.Id == _curSeason) selIdx = i;
            }
            _seasons.EndUpdate();
            // Falls back to the first season. That entry carries a different id than _curSeason,
            // so OnSelectSeason switches to it and calls Load once more to fetch that season's
            // rewards. When the current id was found, OnSelectSeason only refreshes the fields, so
            // there is no reload loop.
            if (selIdx < 0 && _data.Seasons.Count > 0) selIdx = 0;
            if (selIdx >= 0) _seasons.SelectedIndex = selIdx;
            // The season fields come from CurSeasonObj, and the reward list always shows the
            // snapshot's rewards.
            FillSeasonFields(); RefreshRewardList();
        }

        /// <summary>
        /// Returns the season whose id is _curSeason. If none matches, the first season is returned
        /// instead; null comes back only when there are no seasons at all. SaveSeason and
        /// DeleteSeason both act on this result.
        /// </summary>
        private BpSeasonAdmin CurSeasonObj() {
            foreach (BpSeasonAdmin s in _data.Seasons) if (s.Id == _curSeason) return s;
            if (_data.Seasons.Count > 0) return _data.Seasons[0];
            return null;
        }

        /// <summary>
        /// Re-selecting the current season only refreshes its fields. A different season sets
        /// _curSeason and reloads, because the snapshot is fetched for one season id at a time.
        /// </summary>
        private void OnSelectSeason() {
            int i = _seasons.SelectedIndex;
            if (i < 0 || i >= _data.Seasons.Count) return;
            if (_data.Seasons[i].Id == _curSeason) { FillSeasonFields(); return; }
            _curSeason = _data.Seasons[i].Id;
            Load();
        }

        private void FillSeasonFields() {
            BpSeasonAdmin s = CurSeasonObj();
            // With no season at all the fields are blanked and max points shows 500, the same
            // default SaveSeason uses when that box does not parse.
            if (s == null) { _sName.Text = ""; _sStart.Text = ""; _sEnd.Text = ""; _sMax.Text = "500"; _sActive.Checked = false; return; }
            _sName.Text = s.Name; _sStart.Text = s.Start; _sEnd.Text = s.End; _sMax.Text = s.MaxPoints.ToString(); _sActive.Checked = s.Active;
        }

        private void RefreshRewardList() {
            _rlist.BeginUpdate(); _rlist.Items.Clear();
            foreach (BpRewardAdmin r in _data.Rewards) {
                // Each line reads like '[Free] 100 pts  Name'. Items then get their group and
                // index plus a level note, bound rewards get a lock, and hidden rewards get
                // '(off)'.
                string t = "[" + r.Row + "] " + r.Need + " pts  " + r.Name;
                // the reward's catalogue group-index and level description, so the admin can tell item variants apart
                if (string.Equals(r.Kind, "Item", StringComparison.OrdinalIgnoreCase)) {
                    // The catalogue index is type * 512 + index: type 7, index 3 gives 3584 + 3 =
                    // 3587. Every caps and special-item lookup in the panel uses the same formula.
                    string d = SpecialItems.Describe(r.ItemType * 512 + r.ItemIndex, r.ItemLevel, r.ItemDur);
                    bool variant = ItemOptionCaps.LevelName(r.ItemType * 512 + r.ItemIndex, r.ItemLevel) != null;
                    // The suffix prefers the Describe text. Otherwise a plain '+level' shows only
                    // when the level is above 0 and that level has no name of its own. Example:
                    // type 7, index 3, level 5, with no Describe text and no level name, gives '
                    // (7-3 +5)'.
                    t += " (" + r.ItemType + "-" + r.ItemIndex + (d != null ? "  " + d : (r.ItemLevel > 0 && !variant) ? " +" + r.ItemLevel : "") + ")";
                }
                if (r.Bind == 1) t += " 🔒";
                if (!r.Enabled) t += "  (off)";
                _rlist.Items.Add(t);
            }
            _rlist.EndUpdate();
        }

        // ---- item pickers: populated from the server's item list ----
        private void FillItems() {
            // Rebuilds the item list from the category at the current index as 'Idx - Name' lines.
            // List positions match that category's Items, so other methods read the pick by index.
            // With no valid category the list stays empty.
            _ritem.Items.Clear();
            int i = _rcat.SelectedIndex;
            if (i < 0 || i >= _data.Catalog.Count) return;
            foreach (BpCatItem x in _data.Catalog[i].Items) _ritem.Items.Add(x.Idx + " - " + x.Name);
            // Selecting the first item fires ApplyItemCaps, so the options are re-limited for that
            // item.
            if (_ritem.Items.Count > 0) _ritem.SelectedIndex = 0;
        }

        private void ToggleItemFields() {
            // Only the Item kind uses the item fields. WCoinC, WCoinP and Goblin leave them
            // disabled, and BuildReward ignores them.
            bool item = string.Equals(Sel(_rkind), "Item", StringComparison.OrdinalIgnoreCase);
            // Both calls get -1, the value ApplyItemCaps also passes when no item is picked.
            // Item-specific locks are cleared before the enabled state changes, and ApplyItemCaps
            // re-applies them for the chosen item.
            SpecialItems.LockBadgeCount(-1, _rdur, _ramount);
            Stack.Refresh(-1);
            foreach (Control c in new Control[] { _rcat, _ritem, _rlevel, _rdur, _rskill, _rluck, _rbind, _ropt, _rset, _rharm, _rex, _rsockb, _lCat, _lItem, _lLvl, _lDur, _lOpt, _lExc, _lSet, _lHarm, _lEx, _lSock, _lSockB }) c.Enabled = item;
            foreach (TextBox t in _rsock) t.Enabled = item;
            foreach (CheckBox k in _rexcC) k.Enabled = item;
            // The first upload button stays usable for every kind. Re-applying the bind default
            // unticks bind for the currency kinds.
            _rup.Enabled = true; AutoBindDefault();
            // For items, the controls just enabled are then narrowed to what the chosen item
            // supports.
            if (item) ApplyItemCaps();
        }

        /// <summary>Limits each item-option control to what the selected catalogue item can really have; disabled
        /// options are reset so a stale value is never submitted.</summary>
        private void ApplyItemCaps() {
            // Nothing to limit for currency kinds, since ToggleItemFields already disabled every
            // item control.
            if (!string.Equals(Sel(_rkind), "Item", StringComparison.OrdinalIgnoreCase)) return;
            int cat = _rcat.SelectedIndex, ii = _ritem.SelectedIndex;
            BpCatItem it = null; int type = 0;
            // it stays null when either index is out of range, and every option below is then
            // closed.
            if (cat >= 0 && cat < _data.Catalog.Count) { type = _data.Catalog[cat].Type; if (ii >= 0 && ii < _data.Catalog[cat].Items.Count) it = _data.Catalog[cat].Items[ii]; }
            bool have = it != null;
            // The level opens only when MaxLevel is above 0. BuildReward later clamps the typed
            // level to 0..15; MaxLevel caps it only in ApplyMakeString.
            _rlevel.Enabled = have && it.MaxLevel > 0;
            if (!_rlevel.Enabled) _rlevel.Text = "0";                                 // no levels -> stale value must not be submitted
            // An item with level kinds gets the caption 'Kind' and shows those kinds as the level
            // box's tooltip. Any other item gets the plain level caption and tip back.
            string kind = have ? ItemOptionCaps.LevelKindsTip(type * 512 + it.Idx) : null;
            _lLvl.Text = kind != null ? AdminText.T("Kind", "Вид") : "Lvl +";
            if (kind != null) AdminText.Tip(_rlevel, kind, kind); else AdminText.Tip(_rlevel, "Item level +0..+15.", "Ниво на предмета +0..+15.");
            // the name of the number this item uses for its durability/stack; such items take no level
            string durName = have ? SpecialItems.DurLabel(type * 512 + it.Idx) : null;
            _lDur.Text = durName ?? "Dur/stack";
            // A durability name means the number is a length or count. The level is then forced to
            // 0 and the box holds at least 1, so 0 or an empty box becomes 1.
            if (durName != null) { _rlevel.Enabled = false; _rlevel.Text = "0"; if (IntOf(_rdur, 0) <= 0) _rdur.Text = "1"; }    // no level and a real length
            // The warning text spells out the rounding rule; this method only shows it and does
            // not round anything itself.
            if (have && SpecialItems.IsZenBag(type * 512 + it.Idx)) SetStatus("WARNING Zen Bag: whole millions only, minimum 1,000,000 - any other amount is rounded UP (1,300,000 -> 2,000,000). Type 1000000 or 1 = one million.", Color.Orange);
            // Both calls get the catalogue index, or -1 when there is no item, and adjust the
            // count and durability boxes for that item.
            SpecialItems.LockBadgeCount(have ? type * 512 + it.Idx : -1, _rdur, _ramount);
            Stack.Refresh(have ? type * 512 + it.Idx : -1);
            // An option closes when the item cannot have it, and its value is reset at once, so a
            // value typed for an earlier item is never submitted.
            _rskill.Enabled = have && it.CanSkill; if (!_rskill.Enabled) _rskill.Checked = false;
            _rluck.Enabled = have && it.CanLuck; if (!_rluck.Enabled) _rluck.Checked = false;
            _ropt.Enabled = have && it.CanOption; if (!_ropt.Enabled) _ropt.Text = "0";
            bool anyExc = have && it.CanExc;
            // The label set depends on the type: 0 to 5 get the weapon texts, 12 gets the wing
            // texts, and any other type the defense texts. ExcLabels then gets that set as its
            // base and may return the item's own labels.
            string[] labels = !have ? DefenseExc : (type <= 5 ? WeaponExc : (type == 12 ? WingExc : DefenseExc));
            int catalogIdx = have ? type * 512 + it.Idx : -1;
            if (have) labels = ItemOptionCaps.ExcLabels(catalogIdx, labels);
            for (int i = 0; i < 6; i++) {
                _rexcC[i].Text = labels[i];
                // A bit opens only when the item allows excellent options at all and that single
                // bit is allowed as well.
                _rexcC[i].Enabled = anyExc && ItemOptionCaps.ExcBitAllowed(catalogIdx, i);
                if (!_rexcC[i].Enabled) _rexcC[i].Checked = false;
            }
            // the set number is open to items with named sets, and to excellent items without their own caps entry
            bool ancAllowed = have && it != null && (ItemOptionCaps.SetNames(catalogIdx) != null || (ItemOptionCaps.Get(catalogIdx) == null && anyExc));
            _rset.Enabled = ancAllowed;
            if (!ancAllowed) _rset.Text = "0";
            // Harmony needs both excellent support and a per-item allowance.
            bool harmAllowed = anyExc && ItemOptionCaps.HarmonyAllowed(catalogIdx);
            _rharm.Enabled = harmAllowed; if (!harmAllowed) _rharm.Text = "0";
            _rancA.Enabled = ancAllowed; _rancO.Enabled = ancAllowed;
            // The guard stops AncSetToggle from reacting to these writes. When the set box is
            // open, the two boxes are instead re-read from its number.
            if (!ancAllowed) { _rancGuard = true; _rancA.Checked = false; _rancO.Checked = false; _rancGuard = false; }
            else SyncAncSet();
            bool socket = have && it.CanSocket;
            // Closed sockets go back to 255, the empty marker, and the bonus goes back to 0.
            foreach (TextBox t in _rsock) { t.Enabled = socket; if (!socket) t.Text = "255"; }
            _rsockb.Enabled = socket; if (!socket) _rsockb.Text = "0";
            // the item's built-in bonuses as sent by the server
            if (have && it.Tips != null && it.Tips.Count > 0) _rtips.Text = string.Join("\r\n", it.Tips.ToArray());
            else _rtips.Text = have ? "(no built-in bonuses)" : "";
            // The built-in preview depends on the picked item, so it is refreshed last.
            RefreshImagePreview();
        }

        /// <summary>Radio behaviour for the two ancient sets: Alpha (5), otherwise Omega (6), otherwise none (0).</summary>
        private void AncSetToggle(bool alpha) {
            // Unchecking the other box below fires this handler again. The guard makes that nested
            // call return at once.
            if (_rancGuard) return;
            _rancGuard = true;
            if (alpha) { if (_rancA.Checked) _rancO.Checked = false; }
            else if (_rancO.Checked) _rancA.Checked = false;
            // Example: with Omega on, ticking Alpha clears Omega and sets the number to 5.
            // Unticking the only checked box writes 0. A closed set box is left untouched.
            if (_rset.Enabled) _rset.Text = _rancA.Checked ? "5" : (_rancO.Checked ? "6" : "0");
            _rancGuard = false;
        }

        private void SyncAncSet() {
            // Maps the set number back to the pair: 5 checks Alpha, 6 checks Omega, and any other
            // value, such as 3, leaves both unchecked. The guard keeps AncSetToggle from writing
            // the number back.
            _rancGuard = true; int s = IntOf(_rset, 0); _rancA.Checked = (s == 5); _rancO.Checked = (s == 6); _rancGuard = false;
        }

        /// <summary>Fills the option boxes from a pasted /make line: Level Skill Luck Opt Exc Set Harmony. When the second
        /// or third number is more than 1, the first two numbers are taken as the item and skipped. Only enabled boxes
        /// are filled.</summary>
        private void ApplyMakeString() {
            // Only items take options, and only a picked catalogue item supplies the MaxLevel used
            // below.
            if (!string.Equals(Sel(_rkind), "Item", StringComparison.OrdinalIgnoreCase)) return;
            int cat = _rcat.SelectedIndex, ii = _ritem.SelectedIndex;
            if (cat < 0 || cat >= _data.Catalog.Count || ii < 0 || ii >= _data.Catalog[cat].Items.Count) {
                SetStatus(AdminText.T("Select an item first, then Apply.", "Първо избери предмет, после Приложи."), Accent); return;
            }
            List<int> nums = new List<int>();
            // Every run of digits, with an optional leading minus, becomes one number. Spaces,
            // commas or any other separators between them all work the same.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(_rmakeStr.Text ?? "", @"-?\d+")) {
                int v; if (int.TryParse(m.Value, out v)) nums.Add(v);
            }
            // Example: '7 3 13 1 0 4 5' has 3 as its second number, so the first two are skipped,
            // giving level 13, skill 1, luck 0, opt 4 and exc 5. '15 1 1 7 63' has no number above
            // 1 in those places and is read from its start. N returns 0 past the end.
            int off = (nums.Count >= 3 && (nums[1] > 1 || nums[2] > 1)) ? 2 : 0;
            Func<int, int> N = delegate(int i) { return off + i < nums.Count ? nums[off + i] : 0; };
            // Level, skill, luck, option and exc are required. Set and harmony may be left out and
            // then read as 0.
            if (nums.Count - off < 5) { SetStatus(AdminText.T("Need at least: Level Skill Luck Opt Exc", "Трябват поне: Level Skill Luck Opt Exc"), Accent); return; }
            BpCatItem it = _data.Catalog[cat].Items[ii];
            // The level is clamped to 0..MaxLevel, and a negative MaxLevel counts as 0.
            int lvl = Math.Max(0, Math.Min(Math.Max(0, it.MaxLevel), N(0)));
            if (_rlevel.Enabled) _rlevel.Text = lvl.ToString();
            if (_rskill.Enabled) _rskill.Checked = (N(1) != 0);
            if (_rluck.Enabled) _rluck.Checked = (N(2) != 0);
            if (_ropt.Enabled) _ropt.Text = Math.Max(0, Math.Min(7, N(3))).ToString();
            int exc = N(4);
            // Exc is a bitmask: 5 is binary 101, so boxes 0 and 2 are ticked and the rest cleared.
            // Only the open boxes are touched.
            for (int i = 0; i < 6; i++) if (_rexcC[i].Enabled) _rexcC[i].Checked = ((exc & (1 << i)) != 0);
            // The set number is clamped to 0..31, the same range BuildReward uses, and the
            // Alpha/Omega pair is synced to it.
            if (_rset.Enabled) { _rset.Text = Math.Max(0, Math.Min(31, N(5))).ToString(); SyncAncSet(); }
            // Harmony is clamped to 0..255 before it is written.
            if (_rharm.Enabled) _rharm.Text = Math.Max(0, Math.Min(255, N(6))).ToString();
            SetStatus(AdminText.T("Options filled from /make - check, then Add/Update.", "Опциите са попълнени - провери, после Добави/Обнови."), Gold);
        }

        // built-in icon name for the currently selected target
        private string CurrentImageName() {
            // The currency kinds map to fixed icon names. Any other kind uses the picked item as
            // 'type-idx.jpg', so type 7, index 3 gives '7-3.jpg'. With no item picked the result
            // is null.
            string kind = Sel(_rkind);
            if (string.Equals(kind, "WCoinC", StringComparison.OrdinalIgnoreCase)) return "coin-wc.png";
            if (string.Equals(kind, "WCoinP", StringComparison.OrdinalIgnoreCase)) return "coin-wp.png";
            if (string.Equals(kind, "Goblin", StringComparison.OrdinalIgnoreCase)) return "coin-gp.png";
            int cat = _rcat.SelectedIndex, ii = _ritem.SelectedIndex;
            if (cat >= 0 && cat < _data.Catalog.Count && ii >= 0 && ii < _data.Catalog[cat].Items.Count) return _data.Catalog[cat].Type + "-" + _data.Catalog[cat].Items[ii].Idx + ".jpg";
            return null;
        }

        private void RefreshImagePreview() {
            // an admin upload (served from packimg, selected in the picture dropdown) wins over the built-in icon
            if (_rimg.SelectedIndex > 0 && _rimg.SelectedItem != null && _api != null) {
                string file = _rimg.SelectedItem.ToString();
                string url = _api.ShopImageUrl(file);
                _imgPath.Text = "packimg\\" + file;
                // A cached picture shows at once. Otherwise the box is cleared while the download
                // runs.
                Image hit = LauncherApi.CachedWebImage(url);
                if (hit != null) { _imgPrev.Image = hit; return; }
                _imgPrev.Image = null;
                LauncherApi.LoadWebImageAsync(url).ContinueWith(t => {
                    // The result is used only if the same file is still selected, so a slow
                    // download cannot overwrite a newer choice.
                    try { BeginInvoke((Action)(() => { try { if (_rimg.SelectedItem != null && _rimg.SelectedItem.ToString() == file) _imgPrev.Image = t.Result; } catch { } })); } catch { }
                });
                return;
            }
            string name = CurrentImageName();
            // No icon name means there is nothing to show, so the preview and the path are both
            // cleared.
            if (string.IsNullOrEmpty(name)) { _imgPrev.Image = null; _imgPath.Text = ""; return; }
            _imgPath.Text = "bpimg\\" + name;
            Image img = LauncherApi.CachedRewardImage(name);
            if (img != null) { _imgPrev.Image = img; return; }
            _imgPrev.Image = null;
            LauncherApi.LoadRewardImageAsync(name).ContinueWith(t => {
                // The same stale-result check applies to the built-in icon: the name is recomputed
                // on the UI thread and must still match.
                try { BeginInvoke((Action)(() => { try { if (_rimg.SelectedIndex <= 0 && string.Equals(CurrentImageName(), name)) _imgPrev.Image = t.Result; } catch { } })); } catch { }
            });
        }

        private void RefreshImage2Preview() {
            // The second picture has no built-in fallback, so index 0 or a missing api just clears
            // the box. Otherwise it follows the same cache, clear, download and still-selected
            // steps as the first picture.
            if (_rimg2.SelectedIndex <= 0 || _rimg2.SelectedItem == null || _api == null) { _imgPrev2.Image = null; return; }
            string file = _rimg2.SelectedItem.ToString();
            string url = _api.ShopImageUrl(file);
            Image hit = LauncherApi.CachedWebImage(url);
            if (hit != null) { _imgPrev2.Image = hit; return; }
            _imgPrev2.Image = null;
            LauncherApi.LoadWebImageAsync(url).ContinueWith(t => {
                try { BeginInvoke((Action)(() => { try { if (_rimg2.SelectedItem != null && _rimg2.SelectedItem.ToString() == file) _imgPrev2.Image = t.Result; } catch { } })); } catch { }
            });
        }

        /// <summary>Free-track rewards default to bound (everybody gets them, nobody re-sells them); Premium defaults off
        /// (you paid for the pass). The admin can change either.</summary>
        private void AutoBindDefault() {
            bool item = string.Equals(Sel(_rkind), "Item", StringComparison.OrdinalIgnoreCase);
            // Example: an item on the Free track ticks bind, while an item on Premium or any
            // currency kind clears it. This overwrites a manual choice, so LoadRewardIntoForm sets
            // the saved bind only after row and kind.
            _rbind.Checked = item && string.Equals(Sel(_rrow), "Free", StringComparison.OrdinalIgnoreCase);
        }

        // ---- reward actions ----
        private BpRewardAdmin BuildReward() {
            // Turns the form into a reward, or sets an error status and returns null; Add and
            // Update both stop on null. Non-item kinds keep only track, kind, points, amount and
            // pictures.
            BpRewardAdmin r = new BpRewardAdmin();
            r.Row = Sel(_rrow);
            r.Kind = Sel(_rkind);
            // Points default to 0 when the box does not parse. The amount is at least 1, so 0, a
            // negative number or an empty box all become 1.
            r.Need = IntOf(_rneed, 0);
            r.Amount = Math.Max(1, IntOf(_ramount, 1));
            if (string.Equals(r.Kind, "Item", StringComparison.OrdinalIgnoreCase)) {
                int cat = _rcat.SelectedIndex;
                if (cat < 0 || cat >= _data.Catalog.Count) { SetStatus(AdminText.T("Pick a category", "Избери категория"), Accent); return null; }
                r.ItemType = _data.Catalog[cat].Type;
                int ii = _ritem.SelectedIndex;
                if (ii < 0 || ii >= _data.Catalog[cat].Items.Count) { SetStatus(AdminText.T("Pick an item", "Избери предмет"), Accent); return null; }
                r.ItemIndex = _data.Catalog[cat].Items[ii].Idx;
                // The level is clamped to 0..15 and durability to 0 or more before any
                // item-specific rule changes them.
                r.ItemLevel = Clamp(IntOf(_rlevel, 0), 0, 15); r.ItemDur = Math.Max(0, IntOf(_rdur, 0));
                int catalogIdx = r.ItemType * 512 + r.ItemIndex;
                if (SpecialItems.IsSpecial(catalogIdx)) {                             // level-dependent exceptions: level and wearable count travel together
                    // FromDurBox reads the durability box for these items and may rewrite both
                    // level and count, which then replace the clamped values.
                    int durL = r.ItemLevel, cnt = r.ItemDur; SpecialItems.FromDurBox(catalogIdx, r.ItemDur, ref durL, ref cnt);
                    r.ItemLevel = durL; r.ItemDur = cnt;
                }
                // stackable items: the typed amount decides the stored amount and durability
                int stackItem = r.Amount, stackDur = r.ItemDur;
                // Stack.Apply starts from the amount and durability worked out above and also gets
                // the raw typed amount. A non-null return is an error message and stops the build.
                string stackErr = Stack.Apply(catalogIdx, IntOf(_ramount, 1), ref stackItem, ref stackDur);
                if (stackErr != null) { SetStatus(stackErr, Accent); return null; }
                r.Amount = stackItem; r.ItemDur = stackDur;
                r.Skill = _rskill.Checked ? 1 : 0; r.Luck = _rluck.Checked ? 1 : 0; r.Bind = _rbind.Checked ? 1 : 0;
                r.OptAdd = Clamp(IntOf(_ropt, 0), 0, 7);
                r.Exc = 0; for (int i = 0; i < 6; i++) if (_rexcC[i].Checked) r.Exc |= (1 << i);   // storage 0..5 = server bits 1,2,4,8,16,32
                // The set number is clamped to 0..31. Harmony, the 380 value and the socket bonus
                // are stored as typed, and any socket box that does not parse becomes 255.
                r.OptSet = Clamp(IntOf(_rset, 0), 0, 31);
                r.OptHarmony = IntOf(_rharm, 0);
                r.OptEx = IntOf(_rex, 0);
                r.SockBonus = IntOf(_rsockb, 0);
                for (int i = 0; i < 5; i++) r.Sock[i] = IntOf(_rsock[i], 255);
            }
            // Index 0 of each picture combo is the 'none' entry and is stored as an empty string.
            r.Img = (_rimg.SelectedItem != null && _rimg.SelectedIndex > 0) ? _rimg.SelectedItem.ToString() : "";
            r.Img2 = (_rimg2.SelectedItem != null && _rimg2.SelectedIndex > 0) ? _rimg2.SelectedItem.ToString() : "";
            return r;
        }

        private void AddReward() {
            // Needs a loaded season id. The button stays disabled until the reply arrives, so a
            // second click cannot send the same reward twice.
            if (_api == null || _curSeason <= 0) { SetStatus(AdminText.T("Pick a season first", "Първо избери сезон"), Accent); return; }
            BpRewardAdmin r = BuildReward(); if (r == null) return;
            SetStatus(AdminText.T("Adding...", "Добавяне..."), InkSoft); _radd.Enabled = false;
            _api.BpAddRewardAsync(_curSeason, r).ContinueWith(t => {
                // The reply is a full snapshot. AfterChange applies it, or shows the error and
                // keeps the old data.
                try { BeginInvoke((Action)(() => { _radd.Enabled = true; AfterChange(t, "Reward added."); })); } catch { }
            });
        }

        private void OnSelectReward() {
            // Ignored while a reward is being loaded. A cleared selection drops the edit target
            // and disables Update.
            if (_loadingSel) return;
            int i = _rlist.SelectedIndex;
            if (i < 0 || i >= _data.Rewards.Count) { _editingId = 0; _rupd.Enabled = false; return; }
            BpRewardAdmin r = _data.Rewards[i];
            _editingId = r.Id; _rupd.Enabled = true;
            LoadRewardIntoForm(r);
        }

        /// <summary>Puts a reward's saved values into the fields above, so the admin edits it instead of retyping it.
        /// The picture combos are set while _loadingSel is on, and the previews are refreshed once at the end.</summary>
        private void LoadRewardIntoForm(BpRewardAdmin r) {
            _loadingSel = true;
            try {
                // Anything other than Premium loads as Free. Row and kind go first because their
                // change handlers reset bind, item fields and options; the later lines then
                // overwrite those with the saved values.
                _rrow.SelectedItem = string.Equals(r.Row, "Premium", StringComparison.OrdinalIgnoreCase) ? "Premium" : "Free";
                _rneed.Text = r.Need.ToString();
                // An unknown kind falls back to Item, so the combo always has a valid pick.
                string kind = _rkind.Items.Contains(r.Kind) ? r.Kind : "Item";
                _rkind.SelectedItem = kind;
                _ramount.Text = r.Amount.ToString();
                if (string.Equals(r.Kind, "Item", StringComparison.OrdinalIgnoreCase)) {
                    int catI = -1;
                    // The category is found by type. If none matches, category and item keep their
                    // current pick.
                    for (int i = 0; i < _data.Catalog.Count; i++) if (_data.Catalog[i].Type == r.ItemType) { catI = i; break; }
                    if (catI >= 0) {
                        // FillItems runs directly so the item list for this category exists before
                        // the item index is searched.
                        _rcat.SelectedIndex = catI; FillItems();
                        int itemI = -1;
                        for (int i = 0; i < _data.Catalog[catI].Items.Count; i++) if (_data.Catalog[catI].Items[i].Idx == r.ItemIndex) { itemI = i; break; }
                        if (itemI >= 0) _ritem.SelectedIndex = itemI;
                    }
                    _rlevel.Text = r.ItemLevel.ToString();
                    // The durability box gets the display value DurBoxValue returns for this item,
                    // not the raw stored durability.
                    _rdur.Text = SpecialItems.DurBoxValue(r.ItemType * 512 + r.ItemIndex, r.ItemLevel, r.ItemDur).ToString();
                    Stack.Load(r.ItemType * 512 + r.ItemIndex, r.Amount, r.ItemDur);
                    _rskill.Checked = r.Skill != 0; _rluck.Checked = r.Luck != 0; _rbind.Checked = r.Bind != 0;
                    _ropt.Text = r.OptAdd.ToString(); _rset.Text = r.OptSet.ToString();
                    for (int i = 0; i < 6; i++) _rexcC[i].Checked = ((r.Exc & (1 << i)) != 0);
                    _rharm.Text = r.OptHarmony.ToString(); _rex.Text = r.OptEx.ToString();
                    _rsockb.Text = r.SockBonus.ToString();
                    for (int i = 0; i < 5; i++) _rsock[i].Text = r.Sock[i].ToString();
                    ApplyItemCaps();                                                   // clamps the options to the saved item and re-derives checkbox states
                }
                // Saved picture names are selected even when the server no longer lists them; see
                // SelectCombo.
                SelectCombo(_rimg, r.Img, 0); SelectCombo(_rimg2, r.Img2, 0);
                RefreshImagePreview(); RefreshImage2Preview();
            } finally { _loadingSel = false; }
        }

        private static void SelectCombo(ComboBox cb, string val, int fallback) {
            // An empty name selects the fallback index. A name the list lacks is appended first,
            // so it can be shown and saved back unchanged.
            if (string.IsNullOrEmpty(val)) { cb.SelectedIndex = fallback; return; }
            if (!cb.Items.Contains(val)) cb.Items.Add(val);                            // a saved file that has since been removed must still show
            cb.SelectedItem = val;
        }

        /// <summary>Saves the fields above into the reward chosen in the list (same row, will change for everyone).</summary>
        private void UpdateReward() {
            // Needs a reward picked from the list. The whole form is rebuilt and sent under that
            // id, so every field on screen replaces the saved value.
            if (_api == null || _editingId <= 0) { SetStatus(AdminText.T("Pick a reward from the list first", "Първо избери награда от списъка"), Accent); return; }
            BpRewardAdmin r = BuildReward(); if (r == null) return;
            // Update stays disabled until the reply arrives; the reply handler re-enables it
            // whatever the result.
            SetStatus(AdminText.T("Updating...", "Обновяване..."), InkSoft); _rupd.Enabled = false;
            _api.BpUpdateRewardAsync(_editingId, r).ContinueWith(t => {
                try { BeginInvoke((Action)(() => { _rupd.Enabled = true; AfterChange(t, "Reward updated."); })); } catch { }
            });
        }

        private void RemoveReward() {
            // Works from the list selection rather than _editingId, and asks for confirmation
            // before anything is sent.
            int i = _rlist.SelectedIndex; if (_api == null || i < 0 || i >= _data.Rewards.Count) return;
            if (MessageBox.Show("Remove this reward?\n\nДа махна ли тази награда?", "AlnoVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            int id = _data.Rewards[i].Id;
            _api.BpDelRewardAsync(id).ContinueWith(t => {
                try { BeginInvoke((Action)(() => { AfterChange(t, "Reward removed."); })); } catch { }
            });
        }

        private void ToggleReward() {
            // Flips visibility on the server with no confirmation. After the reply is applied, a
            // hidden reward shows '(off)' in the list.
            int i = _rlist.SelectedIndex; if (_api == null || i < 0 || i >= _data.Rewards.Count) return;
            int id = _data.Rewards[i].Id;
            _api.BpToggleRewardAsync(id).ContinueWith(t => {
                try { BeginInvoke((Action)(() => { AfterChange(t, "Reward toggled."); })); } catch { }
            });
        }

        // ---- season actions ----
        private void NewSeason() {
            if (_api == null) return;
            // The server creates the season under this fixed name. The reply snapshot decides
            // which season becomes current, and the name is changed afterwards with Save season.
            _api.BpNewSeasonAsync("New Season").ContinueWith(t => {
                try { BeginInvoke((Action)(() => { AfterChange(t, "New season created (inactive)."); })); } catch { }
            });
        }

        private void SaveSeason() {
            if (_api == null) return;
            // Acts on CurSeasonObj, which falls back to the first season when the current id is
            // missing.
            BpSeasonAdmin s = CurSeasonObj(); if (s == null) { SetStatus(AdminText.T("No season selected", "Няма избран сезон"), Accent); return; }
            BpSeasonAdmin x = new BpSeasonAdmin();
            // Dates are sent as trimmed text without any parsing. Max points is at least 1, and
            // 500 when the box does not parse. Rewards are not part of this save.
            x.Id = s.Id; x.Name = _sName.Text.Trim(); x.Start = _sStart.Text.Trim(); x.End = _sEnd.Text.Trim();
            x.MaxPoints = Math.Max(1, IntOf(_sMax, 500)); x.Active = _sActive.Checked;
            SetStatus(AdminText.T("Saving...", "Записване..."), InkSoft); _sSave.Enabled = false;
            _api.BpSaveSeasonAsync(x).ContinueWith(t => {
                try { BeginInvoke((Action)(() => { _sSave.Enabled = true; AfterChange(t, "Season saved."); })); } catch { }
            });
        }

        private void DeleteSeason() {
            if (_api == null) return;
            BpSeasonAdmin s = CurSeasonObj(); if (s == null) { SetStatus(AdminText.T("No season selected", "Няма избран сезон"), Accent); return; }
            // The confirmation names the season and warns that its rewards, points and logs go
            // with it.
            if (MessageBox.Show("Delete season \"" + s.Name + "\" and ALL its rewards, points and logs?\n\nДа изтрия ли сезона \"" + s.Name + "\" с ВСИЧКИ награди, точки и дневници?", "AlnoVio", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // the season id travels with the name
            _api.BpDelSeasonAsync(s.Id, s.Name).ContinueWith(t => {
                // After a delete that went through, _curSeason is cleared first. Apply then takes
                // the server's CurSeason, and if that season is missing the first one is selected
                // and loaded.
                try { BeginInvoke((Action)(() => { if (!t.IsFaulted) _curSeason = 0; AfterChange(t, "Season deleted."); })); } catch { }
            });
        }

        /// <summary>Uploads a picture to the WebShop's own packimg folder (the same place the packs' pictures go) and picks
        /// it in the matching dropdown.</summary>
        private void UploadImage() { UploadTo(_rimg, _rup, "Item Image"); }
        /// <summary>
        /// The same upload flow, targeting the second picture combo and its button.
        /// </summary>
        private void UploadImage2() { UploadTo(_rimg2, _rup2, "Option Image"); }

        /// <summary>
        /// Shared by both upload buttons: pick a local image, send it, then add the server's
        /// returned file name to the target combo and select it. The reward itself still needs Add
        /// or Update to store that name.
        /// </summary>
        private void UploadTo(ComboBox target, FlatButton btn, string label) {
            if (_api == null) return;
            using (OpenFileDialog dlg = new OpenFileDialog()) {
                dlg.Filter = "Images|*.png;*.jpg;*.jpeg;*.gif;*.webp";
                // Cancelling the dialog sends nothing and leaves the button enabled.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string file = dlg.FileName;
                SetStatus(AdminText.T("Uploading...", "Качване..."), InkSoft); btn.Enabled = false;
                _api.ShopUploadImageAsync(file).ContinueWith(t => {
                    try {
                        BeginInvoke((Action)(() => {
                            btn.Enabled = true;
                            // On failure the button is re-enabled and the base exception message
                            // is shown.
                            if (t.IsFaulted) { SetStatus("Upload failed: " + FaultMsg(t), Accent); return; }
                            string name = null;
                            try { name = t.Result; } catch { }
                            // An empty or unreadable returned name counts as a failed upload.
                            if (string.IsNullOrEmpty(name)) { SetStatus(AdminText.T("Upload failed", "Качването не успя"), Accent); return; }
                            if (!target.Items.Contains(name)) target.Items.Add(name);
                            // Selecting the new name triggers the matching preview refresh through
                            // the combo's handler.
                            target.SelectedItem = name;
                            SetStatus("Uploaded (" + label + "): " + name + " - натисни Add/Update", Gold);
                        }));
                    } catch { }
                });
            }
        }

        /// <summary>
        /// Common reply handler for every change. An error keeps the current snapshot and shows the
        /// message; success replaces the snapshot through Apply and shows okMsg.
        /// </summary>
        private void AfterChange(Task<BpAdminData> t, string okMsg) {
            if (t.IsFaulted) { SetStatus(FaultMsg(t), Accent); return; }
            Apply(SafeResult(t)); SetStatus(okMsg, Gold);
        }

        // ---- helpers ----
        private static string Sel(ComboBox c) { return c.SelectedItem == null ? "" : c.SelectedItem.ToString(); }
        /// <summary>
        /// Strips whitespace, commas, dots and apostrophes before parsing, so '1,000,000' and '1
        /// 000 000' both read as 1000000. A minus sign is kept, and empty or non-numeric text
        /// returns def.
        /// </summary>
        private static int IntOf(TextBox t, int def) { int v; return int.TryParse(System.Text.RegularExpressions.Regex.Replace(t.Text ?? "", @"[\s,.']", ""), out v) ? v : def; }
        /// <summary>
        /// Both bounds are inclusive: Clamp(20, 0, 15) gives 15 and Clamp(-2, 0, 7) gives 0.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) { if (v < lo) return lo; if (v > hi) return hi; return v; }
        private void SetStatus(string s, Color c) { _status.Text = s; _status.ForeColor = c; }
        /// <summary>
        /// Reports the innermost exception's message. When the task has no exception, or reading it
        /// fails, the text is 'error'.
        /// </summary>
        private static string FaultMsg(Task t) { try { AggregateException ae = t.Exception; Exception ex = ae == null ? null : ae.GetBaseException(); return ex != null ? ex.Message : "error"; } catch { return "error"; } }
        private void StyleField(TextBox tb) { tb.BackColor = Field; tb.ForeColor = Ink; tb.BorderStyle = BorderStyle.FixedSingle; tb.Font = new Font("Segoe UI", 9.5F); }
        private void StyleCombo(ComboBox c) { c.BackColor = Field; c.ForeColor = Ink; c.Font = new Font("Segoe UI", 9F); }
        /// <summary>
        /// Every button starts at 96 x 30, so callers that need another size set it after this
        /// call.
        /// </summary>
        private static void StyleBtn(FlatButton b, Color normal, Color hover, Color fore) { b.Normal = normal; b.Hover = hover; b.ForeColor = fore; b.Font = new Font("Segoe UI", 9F, FontStyle.Bold); b.Size = new Size(96, 30); }
        /// <summary>
        /// Adds the label to Controls itself, so callers never add headers or captions separately.
        /// </summary>
        private void MiniHdr(Label l, string t) { l.Text = t; l.ForeColor = Gold; l.Font = new Font("Segoe UI", 9F, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }
        private void MiniCap(Label l, string t) { l.Text = t; l.ForeColor = InkSoft; l.Font = new Font("Segoe UI", 7.5F, FontStyle.Bold); l.AutoSize = true; Controls.Add(l); }

        private void DoLayout() {
            _close.Location = new Point(Width - _close.Width - 14, 14);
            // Places everything by hand from the current size: a fixed 230-wide season column on
            // the left, and the editor column starting at rx with width pw. With width 1000, rx =
            // 24 + 230 + 24 = 278 and pw = 1000 - 278 - 24 = 698; pw is never less than 300.
            int top = 64, left = 24, w = 230;
            int bottom = this.Height - 66;                                           // bottom action row
            int seasonBtnTop = bottom - 40;
            // The season list fills down to its buttons but is at least 80 tall. With height 800,
            // bottom is 734, the buttons sit at 694, and the list is 694 - 8 - 64 = 622 tall.
            _seasons.Bounds = new Rectangle(left, top, w, Math.Max(80, seasonBtnTop - 8 - top));
            _newSeason.Location = new Point(left, seasonBtnTop);
            _delSeason.Location = new Point(left + 100, seasonBtnTop);
            int rx = left + w + 24;
            int pw = Math.Max(300, Width - rx - left);
            int y = top - 10;
            // season block
            _hdrSeason.Location = new Point(rx, y); y += 18;
            // The four season fields share pw in equal quarters. With pw 698, each slot is 174
            // wide and each box 166.
            int third = pw / 4;
            PlaceCap(_lsName, _sName, rx, y, third - 8);
            PlaceCap(_lsStart, _sStart, rx + third, y, third - 8);
            PlaceCap(_lsEnd, _sEnd, rx + 2 * third, y, third - 8);
            PlaceCap(_lsMax, _sMax, rx + 3 * third, y, third - 8);
            y += 44;
            _sActive.Location = new Point(rx, y + 3);
            _sSave.Location = new Point(rx + 280, y);
            y += 42;
            // reward list
            _hdrRewards.Location = new Point(rx, y); y += 17;
            _rlist.Bounds = new Rectangle(rx, y, pw, 92);
            y = _rlist.Bottom + 6;
            _rtoggle.Location = new Point(rx, y); _rdel.Location = new Point(rx + 102, y);
            y += 42;
            // add reward
            _hdrAdd.Location = new Point(rx, y); y += 17;
            _lRow.Location = new Point(rx, y); _lNeed.Location = new Point(rx + 100, y); _lKind.Location = new Point(rx + 190, y); _lAmt.Location = new Point(rx + 290, y);
            y += 14;
            _rrow.Bounds = new Rectangle(rx, y, 94, 24); _rneed.Bounds = new Rectangle(rx + 100, y, 80, 24); _rkind.Bounds = new Rectangle(rx + 190, y, 90, 24); _ramount.Bounds = new Rectangle(rx + 290, y, 70, 24);
            y += 28;
            _lCat.Location = new Point(rx, y); _lItem.Location = new Point(rx + 190, y); _lLvl.Location = new Point(rx + 190 + 210, y);
            y += 14;
            _rcat.Bounds = new Rectangle(rx, y, 180, 24); _ritem.Bounds = new Rectangle(rx + 190, y, 200, 24); _rlevel.Bounds = new Rectangle(rx + 190 + 210, y, 44, 24);
            _lDur.Location = new Point(rx + 190 + 210 + 54, y - 14);
            _rdur.Bounds = new Rectangle(rx + 190 + 210 + 54, y, 54, 24);
            y += 46;
            _rskill.Location = new Point(rx, y + 3); _rluck.Location = new Point(rx + 60, y + 3); _rbind.Location = new Point(rx + 120, y + 3);
            _lOpt.Location = new Point(rx + 210, y - 14); _ropt.Bounds = new Rectangle(rx + 210, y, 48, 24);
            _lSet.Location = new Point(rx + 266, y - 14); _rset.Bounds = new Rectangle(rx + 266, y, 44, 24);
            _lHarm.Location = new Point(rx + 318, y - 14); _rharm.Bounds = new Rectangle(rx + 318, y, 54, 24);
            _lEx.Location = new Point(rx + 382, y - 14); _rex.Bounds = new Rectangle(rx + 382, y, 44, 24);
            y += 34;
            _lExc.Location = new Point(rx, y); y += 16;
            // The excellent boxes form a two-column, three-row grid: box i goes to column i % 2
            // and row i / 2, so box 3 sits in column 1, row 1. Columns are at least 150 apart.
            int halfW = Math.Max(150, pw / 2);
            for (int i = 0; i < 6; i++) _rexcC[i].Location = new Point(rx + (i % 2) * halfW, y + (i / 2) * 18);
            y += 18 * 3 + 8;
            _rancA.Location = new Point(rx, y); _rancO.Location = new Point(rx + 90, y);
            y += 24;
            _lSock.Location = new Point(rx, y); y += 14;
            for (int i = 0; i < 5; i++) _rsock[i].Bounds = new Rectangle(rx + i * 54, y, 48, 24);
            _lSockB.Location = new Point(rx + 5 * 54 + 6, y - 14); _rsockb.Bounds = new Rectangle(rx + 5 * 54 + 6, y, 54, 24);
            y += 30;
            _rTipsLbl.Location = new Point(rx, y); y += 15;
            _rtips.Bounds = new Rectangle(rx, y, Math.Max(200, pw), 58); y += 62;
            _rMakeLbl.Location = new Point(rx, y); y += 15;
            _rmakeStr.Bounds = new Rectangle(rx, y, Math.Max(140, pw - 64), 24);
            _rmakeApply.Location = new Point(rx + Math.Max(140, pw - 64) + 6, y - 3); y += 32;
            _radd.Location = new Point(rx, y); _rupd.Location = new Point(rx + 128, y); _status.Location = new Point(rx + 236, y + 8);
            y += 44;
            int imgBase = y;
            // Two picture halves of at least 180 each, with combo width bw leaving room for the
            // 70-wide upload button. With pw 698, half is 345 and bw is 269.
            int half = Math.Max(180, (pw - 8) / 2), bw = Math.Max(90, half - 76);
            _lImgSel.Location = new Point(rx, imgBase); _lImg2Sel.Location = new Point(rx + half + 8, imgBase);
            _rimg.Bounds = new Rectangle(rx, imgBase + 15, bw, 24); _rup.Location = new Point(rx + bw + 6, imgBase + 14);
            _rimg2.Bounds = new Rectangle(rx + half + 8, imgBase + 15, bw, 24); _rup2.Location = new Point(rx + half + 8 + bw + 6, imgBase + 14);
            _imgPrev.Location = new Point(rx, imgBase + 44);
            _imgPath.Bounds = new Rectangle(rx + 56, imgBase + 46, Math.Max(90, half - 56), 44);
            _imgPrev2.Location = new Point(rx + half + 8, imgBase + 44);
            // notes sit below the picture row, or at the bottom row when there is room
            _info.Bounds = new Rectangle(left, Math.Max(bottom, imgBase + 100), Width - left * 2, 60);
        }

        /// <summary>
        /// Caption at the given point, text box 16 pixels below it and 23 tall.
        /// </summary>
        private void PlaceCap(Label cap, TextBox tb, int x, int y, int w) { cap.Location = new Point(x, y); tb.Bounds = new Rectangle(x, y + 16, w, 23); }

        // excellent-option labels, by item group
        private static readonly string[] WeaponExc = { "Mana after kill +Mana/8", "Life after kill +HP/8", "Attack speed +7", "Damage +2%", "Damage +level/20", "Excellent damage rate +10%" };
        private static readonly string[] DefenseExc = { "Zen +30%", "Defense success +10%", "Reflect damage +5%", "Damage decrease +4%", "Max Mana +4%", "Max HP +4%" };
        private static readonly string[] WingExc = { "Reflect damage", "Full AG recovery", "Full HP recovery", "Ignore enemy defense", "Add-opt (defense)", "Add-opt (special)" };
    }
}
