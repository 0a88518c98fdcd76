/*
 * Lists an account's characters as stacked cards in a scrollable dark panel, each card with its
 * own reset button. The host calls Show with the character list and the online flag. Show rebuilds
 * every card and indexes each by name in _rows, and a card's click is raised as ResetRequested
 * unless the panel is busy. The host then brackets its work with SetBusy and reports back through
 * ShowResult, which finds the card by name. Retranslate refreshes all texts, the cards' included.
 * MuClasses turns the class byte into a display name and a dot colour using its bit fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Update
{
    /// <summary>
    /// The account's own characters, and a reset button on each one.
    /// </summary>
    internal sealed class CharactersPanel : Panel
    {
        /// <summary>
        /// Set by SetBusy; while it is true, reset clicks from any card are dropped before
        /// ResetRequested is raised.
        /// </summary>
        bool _busy;

        /// <summary>
        /// Raised with the character's name when its reset button is clicked and the panel is not
        /// busy.
        /// </summary>
        public event EventHandler<string> ResetRequested;
        public event EventHandler CloseRequested;

        readonly Label _title = new Label();
        readonly Label _hint = new Label();
        readonly Label _empty = new Label();
        readonly FlatButton _close = new FlatButton();
        readonly Panel _list = new Panel();
        /// <summary>
        /// Maps a character name to its card, so SetBusy and ShowResult reach only the cards of the
        /// current list; if two characters share a name, the later card takes this entry.
        /// </summary>
        readonly Dictionary<string, CharacterRow> _rows = new Dictionary<string, CharacterRow>();

        static readonly Color Paper = Color.FromArgb(25, 27, 36);
        static readonly Color Dark = Color.FromArgb(25, 27, 36);
        static readonly Color Ink = Color.White;
        static readonly Color InkSoft = Color.FromArgb(160, 160, 174);
        static readonly Color Line = Color.FromArgb(44, 47, 60);
        static readonly Color Accent = Color.FromArgb(214, 31, 44);

        public CharactersPanel()
        {
            DoubleBuffered = true;
            BackColor = Paper;

            _title.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            _title.ForeColor = Ink;
            _title.AutoSize = true;
            _title.Location = new Point(24, 18);
            Controls.Add(_title);

            _hint.Font = new Font("Segoe UI", 8.5f);
            _hint.ForeColor = InkSoft;
            _hint.AutoSize = false;
            _hint.Bounds = new Rectangle(26, 46, 460, 34);
            Controls.Add(_hint);

            _close.Text = "✕";
            _close.Font = new Font("Segoe UI", 11f);
            _close.Normal = Color.FromArgb(44, 47, 60); _close.Hover = Accent; _close.ForeColor = Ink;
            // The handler is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot leave it null.
            _close.Click += delegate { EventHandler h = CloseRequested; if (h != null) h(this, EventArgs.Empty); };
            Controls.Add(_close);

            _list.AutoScroll = true;
            _list.BackColor = Dark;
            Controls.Add(_list);

            _empty.Font = new Font("Segoe UI", 10f);
            _empty.ForeColor = InkSoft;
            _empty.AutoSize = false;
            _empty.TextAlign = ContentAlignment.MiddleCenter;
            _empty.Visible = false;
            Controls.Add(_empty);

            Retranslate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Layout depends on the panel's size, so it happens only here. The close button sits
            // 54 px in from the right edge, and the list starts at y 88, just under the divider
            // OnPaint draws at y 82, filling the rest with a 16 px margin.
            _close.Bounds = new Rectangle(Width - 54, 18, 32, 30);
            _list.Bounds = new Rectangle(16, 88, Width - 32, Height - 104);
            // The empty message takes the list's exact area, so its centred text lands where the
            // cards would be.
            _empty.Bounds = _list.Bounds;
        }

        public void Retranslate()
        {
            _title.Text = LauncherText.T("chars.title");
            _hint.Text = LauncherText.T("chars.hint");
            _empty.Text = LauncherText.T("chars.none");
            // Cards are found through _list.Controls rather than _rows; after Show both hold the
            // same cards.
            foreach (Control c in _list.Controls)
            {
                CharacterRow row = c as CharacterRow;
                if (row != null) row.Retranslate();
            }
        }

        public void Show(List<CharacterInfo> characters, bool accountOnline)
        {
            // Old rows are removed and disposed here; _rows is cleared with them so stale
            // names receive no results.
            while (_list.Controls.Count > 0) _list.Controls[0].Dispose();
            _list.Controls.Clear();
            _rows.Clear();
            // A null or empty list shows only the centred empty message, and no cards are built.
            if (characters == null || characters.Count == 0) { _empty.Visible = true; return; }
            _empty.Visible = false;
            int y = 0;
            foreach (CharacterInfo c in characters)
            {
                CharacterRow row = new CharacterRow(c, accountOnline);
                // Each card is 74 px tall and placed every 80 px, leaving a 6 px gap, so the third
                // card sits at y 160. Its width leaves 20 px free at the right of the list's
                // client area, and the anchors keep it stretched as the list widens.
                row.Bounds = new Rectangle(0, y, _list.ClientSize.Width - 20, 74);
                row.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                row.ResetClicked += delegate(string name)
                {
                    // Checked at click time, so a click arriving while SetBusy(true) is in force
                    // is ignored even if the card's button still reacted.
                    if (_busy) return;
                    EventHandler<string> h = ResetRequested; if (h != null) h(this, name);
                };
                _list.Controls.Add(row);
                _rows[c.Name] = row;
                y += 80;
            }
        }

        public void SetBusy(bool busy, string workingOn)
        {
            // The flag is stored first, then every card updates its button; only the card whose
            // name equals workingOn shows the ellipsis.
            _busy = busy;
            foreach (CharacterRow r in _rows.Values) r.SetBusy(busy, workingOn);
        }

        public void ShowResult(string characterName, string text, bool good)
        {
            CharacterRow row;
            // A name with no card in the current list, such as one from before the last Show, is
            // ignored.
            if (_rows.TryGetValue(characterName, out row)) row.ShowResult(text, good);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Divider between the header texts and the list, 24 px in from each side.
            using (Pen p = new Pen(Line))
                e.Graphics.DrawLine(p, 24, 82, Width - 24, 82);
        }
    }

    /// <summary>
    /// One account-owned character: name, class, level, resets, and the reset button, on a white card
    /// with a thin border.
    /// </summary>
    internal sealed class CharacterRow : Panel
    {
        /// <summary>
        /// The character this card was built for; Retranslate, painting and the click all read it.
        /// </summary>
        readonly CharacterInfo _c;
        /// <summary>
        /// Fixed at construction; when true, the reset button stays disabled through every
        /// Retranslate and SetBusy.
        /// </summary>
        readonly bool _accountOnline;

        static readonly Color Ink = Color.FromArgb(27, 27, 31);
        static readonly Color InkSoft = Color.FromArgb(107, 107, 118);
        static readonly Color Line = Color.FromArgb(232, 232, 238);
        static readonly Color Accent = Color.FromArgb(214, 31, 44);
        static readonly Color Good = Color.FromArgb(30, 158, 84);

        public string CharacterName { get { return _c.Name; } }
        public event Action<string> ResetClicked;

        readonly Label _name = new Label();
        readonly Label _line = new Label();
        readonly Label _msg = new Label();
        readonly FlatButton _reset = new FlatButton();

        public CharacterRow(CharacterInfo c, bool accountOnline)
        {
            _c = c;
            _accountOnline = accountOnline;
            DoubleBuffered = true;
            BackColor = Color.White;

            _name.Text = c.Name;
            _name.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            _name.ForeColor = Ink;
            _name.AutoSize = true;
            _name.Location = new Point(30, 12);
            Controls.Add(_name);

            _line.Font = new Font("Segoe UI", 8.5f);
            _line.ForeColor = InkSoft;
            _line.AutoSize = true;
            _line.Location = new Point(32, 36);
            Controls.Add(_line);

            _msg.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _msg.AutoSize = true;
            _msg.Location = new Point(32, 54);
            _msg.Text = "";
            Controls.Add(_msg);

            _reset.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _reset.Normal = Accent; _reset.Hover = Color.FromArgb(232, 51, 64); _reset.ForeColor = Color.White;
            // Raises only the character's name, which the panel forwards unchanged as
            // ResetRequested.
            _reset.Click += delegate { Action<string> h = ResetClicked; if (h != null) h(_c.Name); };
            Controls.Add(_reset);

            Retranslate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Pinned to the right edge: 132 px in and 116 px wide, so the button ends 16 px before
            // the border.
            _reset.Bounds = new Rectangle(Width - 132, 20, 116, 34);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // These fonts were created in the constructor for this card alone, so they are
                // released with it.
                _name.Font.Dispose();
                _line.Font.Dispose();
                _msg.Font.Dispose();
                _reset.Font.Dispose();
            }
            base.Dispose(disposing);
        }

        public void Retranslate()
        {
            _reset.Text = LauncherText.T("chars.reset");
            List<string> parts = new List<string>();
            // Master level and grand resets are shown only when above zero. Zen is grouped with
            // the invariant culture, so 1234567 becomes "1,234,567 zen" on any locale.
            parts.Add(MuClasses.Name(_c.Class));
            parts.Add(LauncherText.T("chars.level") + " " + _c.Level);
            if (_c.MasterLevel > 0) parts.Add(LauncherText.T("chars.ml") + " " + _c.MasterLevel);
            parts.Add(LauncherText.T("chars.resets") + " " + _c.Resets);
            if (_c.GrandResets > 0) parts.Add("GR " + _c.GrandResets);
            parts.Add(_c.Zen.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " zen");
            _line.Text = string.Join("  ·  ", parts.ToArray());

            // the adapter only touches an offline account, so say why nothing happens while it is online
            if (_accountOnline)
            {
                _reset.Enabled = false;
                _msg.Text = LauncherText.T("chars.offline.first");
                _msg.ForeColor = InkSoft;
            }
        }

        public void SetBusy(bool busy, string workingOn)
        {
            // The button is enabled only when the card is not busy and the account is offline, so
            // ending a busy spell never re-enables an online card.
            _reset.Enabled = !busy && !_accountOnline;
            // Only the card being worked on shows an ellipsis and loses its old message. When busy
            // ends, every card gets its translated label back while any result message stays.
            if (busy && workingOn == _c.Name) { _reset.Text = "…"; _msg.Text = ""; }
            else if (!busy) _reset.Text = LauncherText.T("chars.reset");
        }

        public void ShowResult(string text, bool good)
        {
            _msg.Text = text;
            // Green for success, the accent red otherwise.
            _msg.ForeColor = good ? Good : Accent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The border is drawn at Width - 1 and Height - 1, so the 1 px pen lands inside the
            // client area on all four sides.
            using (Pen p = new Pen(Line)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            // a class colour dot
            using (SolidBrush b = new SolidBrush(MuClasses.Colour(_c.Class)))
                g.FillEllipse(b, 14, 18, 10, 10);
        }
    }

    /// <summary>The class codes the MU protocol sends as a byte.</summary>
    internal static class MuClasses
    {
        /// <summary>
        /// Each row is one class line with three tiers; an empty string marks a tier with no name,
        /// and Name then falls back to a lower tier.
        /// </summary>
        static readonly string[][] Lines = new string[][]
        {
            new string[] { "Dark Wizard", "Soul Master", "Grand Master" },
            new string[] { "Dark Knight", "Blade Knight", "Blade Master" },
            new string[] { "Fairy Elf", "Muse Elf", "High Elf" },
            new string[] { "Magic Gladiator", "", "Duel Master" },
            new string[] { "Dark Lord", "", "Lord Emperor" },
            new string[] { "Summoner", "Bloody Summoner", "Dimension Master" },
            new string[] { "Rage Fighter", "", "Fist Master" }
        };

        public static string Name(int cls)
        {
            // Bits 5-7 pick the row, bit 4 the middle tier and bit 3 the last. For 48 the row is
            // 1, bit 4 is set and bit 3 clear, giving "Blade Knight". For 24 the row is 0 and bit
            // 3 is set, giving "Grand Master".
            int line = (cls >> 5) & 0x7, line2 = (cls >> 4) & 1, line3 = (cls >> 3) & 1;
            // The masked row can reach 7, but the table has rows 0 to 6 only, so a row of 7 is
            // shown as "Class " plus the raw number.
            if (line < 0 || line >= Lines.Length) return "Class " + cls;
            string[] l = Lines[line];
            // Bit 3 wins over bit 4, and an empty tier drops to the next lower one. A row-3 code
            // with only bit 4 set finds "" in the middle slot, so it comes out as "Magic
            // Gladiator".
            string n = (line3 == 1 && l[2] != "") ? l[2] : ((line2 == 1 && l[1] != "") ? l[1] : l[0]);
            return string.IsNullOrEmpty(n) ? ("Class " + cls) : n;
        }

        public static Color Colour(int cls)
        {
            // Only the row bits are used, so every tier of a line gets the same dot colour, and
            // row 7 gets the grey default.
            int line = (cls >> 5) & 0x7;
            switch (line)
            {
                case 0: return Color.FromArgb(63, 81, 181);   // wizard
                case 1: return Color.FromArgb(198, 40, 40);   // knight
                case 2: return Color.FromArgb(46, 125, 50);   // elf
                case 3: return Color.FromArgb(106, 27, 154);  // mg
                case 4: return Color.FromArgb(230, 126, 34);  // dl
                case 5: return Color.FromArgb(0, 131, 143);   // summoner
                case 6: return Color.FromArgb(141, 110, 99);  // rf
                default: return Color.FromArgb(96, 96, 106);
            }
        }
    }
}
