/*
 * Shows the account's characters as a scrolling column of rows, each with a summary line and a
 * reset button, and relays reset clicks to the host. Show rebuilds the rows and indexes them by
 * character name. The host performs the reset itself, calling SetBusy around the request and
 * ShowResult afterwards, and both find rows through that index. Retranslate only rewrites text, so
 * row messages and busy state survive a language change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace Update
{
    /// <summary>
    /// The character list and the reset UI. Retranslated on language change rather than rebuilt, so an
    /// in-progress action keeps its place.
    /// </summary>
    internal sealed class CharactersPanel : Panel
    {
        static readonly Color Dark = Color.FromArgb(25, 27, 36);
        static readonly Color Ink = Color.White;
        static readonly Color InkSoft = Color.FromArgb(160, 160, 174);
        static readonly Color Line = Color.FromArgb(44, 47, 60);
        static readonly Color Accent = Color.FromArgb(214, 31, 44);
        static readonly Color Paper = Color.FromArgb(25, 27, 36);
        public event EventHandler<string> ResetRequested;
        public event EventHandler CloseRequested;

        readonly Label _title = new Label();
        readonly Label _hint = new Label();
        readonly Label _empty = new Label();
        readonly FlatButton _close = new FlatButton();
        readonly Panel _list = new Panel();
        /// <summary>
        /// Filled by Show; a repeated character name keeps only the last row it was given.
        /// </summary>
        readonly Dictionary<string, CharacterRow> _rows = new Dictionary<string, CharacterRow>();
        /// <summary>
        /// Set by SetBusy; while true, reset clicks from any row are dropped before reaching
        /// ResetRequested.
        /// </summary>
        bool _busy;
        /// <summary>
        /// What Show last built rows for. The state poll's short answer keeps the list it had
        /// (RefreshStateAsync), and Show keeps the rows then, with a reset's result on them.
        /// </summary>
        List<CharacterInfo> _shown;
        bool _shownOnline;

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
            _close.Normal = Color.FromArgb(44, 47, 60);
            _close.Hover = Accent;
            _close.ForeColor = Ink;
            // The handler is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot null it.
            _close.Click += (s, e) => { var cr = CloseRequested; if (cr != null) cr(this, EventArgs.Empty); };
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
            // The list fills the space below the header divider at y = 82 with 16 px margins, and
            // the empty-state label takes the same bounds so it shows in the list's place.
            _close.Bounds = new Rectangle(Width - 54, 18, 32, 30);
            _list.Bounds = new Rectangle(16, 88, Width - 32, Height - 104);
            _empty.Bounds = _list.Bounds;
        }

        public void Retranslate()
        {
            _title.Text = LauncherText.T("chars.title");
            _hint.Text = LauncherText.T("chars.hint");
            _empty.Text = LauncherText.T("chars.none");
            // Rows are updated in place rather than recreated, so any result message they show is
            // kept.
            foreach (Control c in _list.Controls)
            { CharacterRow row = c as CharacterRow; if (row != null) row.Retranslate(); }
        }

        /// <param name="accountOnline">Passed to each row; reset is disabled while the account is online.</param>
        public void Show(List<CharacterInfo> characters, bool accountOnline)
        {
            if (characters != null && characters == _shown && accountOnline == _shownOnline) return;
            _shown = characters; _shownOnline = accountOnline;
            // Otherwise it starts fresh: old rows and the name index are cleared before the new
            // list is built.
            Control[] old = new Control[_list.Controls.Count];
            _list.Controls.CopyTo(old, 0);
            _list.Controls.Clear();
            foreach (Control c in old) c.Dispose();
            _rows.Clear();
            if (characters == null || characters.Count == 0)
            {
                _empty.Visible = true;
                return;
            }
            _empty.Visible = false;

            int y = 0;
            foreach (CharacterInfo ci in characters)
            {
                CharacterRow row = new CharacterRow(ci, accountOnline);
                // Rows are 74 px high on an 80 px pitch, leaving 6 px between them, and 20 px
                // narrower than the list's client area; the right anchor stretches them when the
                // list widens.
                row.Bounds = new Rectangle(0, y, _list.ClientSize.Width - 20, 74);
                row.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                row.ResetClicked += delegate(string name)
                {
                    if (_busy) return;
                    EventHandler<string> handler = ResetRequested;
                    if (handler != null) handler(this, name);
                };
                _list.Controls.Add(row);
                _rows[ci.Name] = row;
                y += 80;
            }
        }

        /// <summary>Greys every action button while any is in flight.</summary>
        public void SetBusy(bool busy, string workingOn)
        {
            _busy = busy;
            // Every row is updated, not just the one named by workingOn, so all reset buttons grey
            // out together.
            foreach (CharacterRow row in _rows.Values) row.SetBusy(busy, workingOn);
        }

        public void ShowResult(string characterName, string text, bool good)
        {
            CharacterRow row;
            // A name with no row, such as one dropped by a later Show, is ignored.
            if (_rows.TryGetValue(characterName, out row)) row.ShowResult(text, good);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Divider between the header and the list, 24 px in from each side.
            using (Pen p = new Pen(Line))
                e.Graphics.DrawLine(p, 24, 82, Width - 24, 82);
        }
    }

    /// <summary>
    /// One character row: name, class, level, resets, zen, and the reset button. Lays out its own
    /// contents; the panel above only places it and wires the click.
    /// </summary>
    internal sealed class CharacterRow : Panel
    {
        static readonly Color Ink = Color.FromArgb(27, 27, 31);
        static readonly Color InkSoft = Color.FromArgb(107, 107, 118);
        static readonly Color Line = Color.FromArgb(232, 232, 238);
        static readonly Color Accent = Color.FromArgb(214, 31, 44);
        static readonly Color Good = Color.FromArgb(30, 158, 84);
        /// <summary>
        /// Raised with this row's character name when the reset button is clicked.
        /// </summary>
        public event Action<string> ResetClicked;

        readonly Label _name = new Label();
        readonly Label _line = new Label();
        readonly Label _msg = new Label();
        readonly FlatButton _reset = new FlatButton();
        readonly CharacterInfo _c;
        readonly bool _accountOnline;

        public string CharacterName { get { return _c.Name; } }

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
            _reset.Normal = Accent;
            _reset.Hover = Color.FromArgb(232, 51, 64);
            _reset.ForeColor = Color.White;
            _reset.Click += delegate
            {
                Action<string> h = ResetClicked;
                if (h != null) h(_c.Name);
            };
            Controls.Add(_reset);

            Retranslate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _reset.Bounds = new Rectangle(Width - 132, 20, 116, 34);
        }

        public void Retranslate()
        {
            _reset.Text = LauncherText.T("chars.reset");
            // Builds one summary line; master level and grand resets appear only when above 0, and
            // zen uses invariant grouping, so 1234567 shows as "1,234,567 zen" in every language.
            List<string> bits = new List<string>();
            bits.Add(MuClasses.Name(_c.Class));
            bits.Add(LauncherText.T("chars.level") + " " + _c.Level);
            if (_c.MasterLevel > 0) bits.Add(LauncherText.T("chars.ml") + " " + _c.MasterLevel);
            bits.Add(LauncherText.T("chars.resets") + " " + _c.Resets);
            if (_c.GrandResets > 0) bits.Add("GR " + _c.GrandResets);
            bits.Add(_c.Zen.ToString("N0", CultureInfo.InvariantCulture) + " zen");
            _line.Text = string.Join("  ·  ", bits.ToArray());

            // An online account gets reset disabled and an explanation. For an offline account the
            // message is left alone, so a result shown earlier survives retranslation.
            if (_accountOnline)
            {
                _reset.Enabled = false;
                _msg.Text = LauncherText.T("chars.offline.first");
                _msg.ForeColor = InkSoft;
            }
        }

        public void SetBusy(bool busy, string workingOn)
        {
            // The button stays disabled for an online account even after busy ends.
            _reset.Enabled = (!busy && !_accountOnline);
            // Only the row being worked on shows the ellipsis and loses its previous message. The
            // others just grey out, and all get the translated label back when busy ends.
            if (busy && workingOn == _c.Name) { _reset.Text = "…"; _msg.Text = ""; }
            else if (!busy) _reset.Text = LauncherText.T("chars.reset");
        }

        public void ShowResult(string text, bool good)
        {
            _msg.Text = text;
            _msg.ForeColor = good ? Good : Accent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Width - 1 and Height - 1 keep the one-pixel border inside the control.
            using (Pen p = new Pen(Line))
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            // A small dot in the class colour sits just left of the name.
            using (SolidBrush b = new SolidBrush(MuClasses.Colour(_c.Class)))
                g.FillEllipse(b, 14, 18, 10, 10);
        }
    }

    /// <summary>The class codes the MU protocol sends as a byte.</summary>
    internal static class MuClasses
    {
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
            // Bits 5-7 pick the class line, bit 4 the second tier and bit 3 the third; for example
            // 0x18 is line 0 with bit 3 set, giving "Grand Master".
            int line = (cls >> 5) & 0x7, line2 = (cls >> 4) & 1, line3 = (cls >> 3) & 1;
            // Three masked bits give 0 to 7, and 7 has no line, so it gets a generic "Class n"
            // name.
            if (line < 0 || line >= Lines.Length) return "Class " + cls;
            string[] l = Lines[line];
            // The highest set tier with a name wins; an empty second-tier name falls back to the
            // base name.
            string n = (line3 == 1 && l[2] != "") ? l[2] : ((line2 == 1 && l[1] != "") ? l[1] : l[0]);
            return string.IsNullOrEmpty(n) ? ("Class " + cls) : n;
        }

        public static Color Colour(int cls)
        {
            // Uses the same bits 5-7 as Name, so a line's colour and name always agree; line 7
            // gets the grey default.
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
