/*
 * Holds the panel language and translates live controls between English and Bulgarian. Every T, B
 * and Help call records an (en, bg) pair in _pairs and returns the text for the current language.
 * SetLang saves the choice, runs Swap over each attached panel and every open form, and rebinds
 * tooltips from their own stored pairs. Swap looks each shown text up through Other, so only
 * strings that went through T, B or Help are translated. AttachSwitch adds the clickable toggle
 * that calls SetLang.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Update
{
    // Admin panel language: Bulgarian or English, switchable from any tab with no login.
    //
    // T()/B() RECORD every call as an (en,bg) pair, and the language switch walks the live
    // control tree and swaps each text through that table. Re-setting a text in the other
    // language is allowed: T() remembers any pair it is handed, whichever order.
    //
    // Digit-carrying strings (a recorded sentence followed by a date or count) need no pair
    // of their own: the affix match handles them.
    internal static class AdminText
    {
        private const string RegKey = @"Software\AlnoVio\Launcher";
        // Panel language, stored under the launcher's HKCU key; Bulgarian by default.
        private static string _lang;
        public static string Lang { get {
            // The registry is read on first use only; a missing or unreadable key, or any value
            // other than en or bg, leaves Bulgarian, and later reads use the cached field.
            if (_lang == null)
            {
                _lang = "bg";
                try { using (var k = Registry.CurrentUser.OpenSubKey(RegKey)) { var v = k == null ? null : k.GetValue("AdminLang") as string; if (v == "en" || v == "bg") _lang = v; } } catch { }
            }
            return _lang;
        } }
        static string Pick(string en, string bg) { return Lang == "en" ? en : bg; }

        // One pair, both directions: whichever language is already on screen gets translated
        // to the other.
        private static string Remember(string en, string bg)
        {
            // Both strings point at the same array, so a lookup by either language finds the pair;
            // recording a string again with a different partner overwrites its older pair.
            var p = new[] { en, bg };
            if (!string.IsNullOrEmpty(en)) _pairs[en] = p;
            if (!string.IsNullOrEmpty(bg)) _pairs[bg] = p;
            return Pick(en, bg);
        }
        public static string T(string en, string bg) { return Remember(en, bg); }
        public static string B(string en, string bg) { return Remember(en, bg); }

        // Hover help. A control's ToolTip is NOT control text, so the switch never reaches
        // it - tips are rebound from the (en,bg) pair every control was given.
        // Help() is a small grey label for help text above a group of boxes.
        private static ToolTip _tip;
        private static readonly List<KeyValuePair<Control, string[]>> _tips = new List<KeyValuePair<Control, string[]>>();
        public static void Tip(Control c, string en, string bg)
        {
            if (c == null) return;
            if (_tip == null)
            {
                _tip = new ToolTip { AutoPopDelay = 30000, InitialDelay = 350, ReshowDelay = 100, ShowAlways = true };
            }
            // A control keeps one stored pair, so a repeated Tip call replaces it and SetLang
            // rebinds only the latest text.
            _tips.RemoveAll(p => ReferenceEquals(p.Key, c));
            _tips.Add(new KeyValuePair<Control, string[]>(c, new[] { en, bg }));
            _tip.SetToolTip(c, Pick(en, bg));
        }
        public static Label Help(string en, string bg)
        {
            return new Label { Text = Remember(en, bg), ForeColor = Color.FromArgb(154, 164, 178), Font = new Font("Segoe UI", 8.5f), AutoSize = false, BackColor = Color.Transparent };
        }

        // EN|BG toggle bolted onto a panel's top-right. Re-placed on every resize/layout and
        // bounced clear of whatever sits up there.
        static readonly List<Control> _roots = new List<Control>();
        static readonly List<LangSwitch> _switches = new List<LangSwitch>();
        public static void AttachSwitch(Control panel)
        {
            if (panel == null || _roots.Contains(panel)) return;
            _roots.Add(panel);
            var sw = new LangSwitch();
            _switches.Add(sw);
            panel.Controls.Add(sw);
            EventHandler place = delegate
            {
                // Placement starts 56 pixels left of the right edge at y 18. Each pass finds a
                // visible control with Top below 70 that overlaps the rectangle and moves just
                // left of it with an 8 pixel gap; after eight passes the last position is kept
                // even if it still overlaps.
                // A scrolled panel's children sit at AutoScrollPosition (negative), so the spot is
                // taken from the top of the content, not of the visible part.
                Point o = panel is ScrollableControl ? ((ScrollableControl)panel).AutoScrollPosition : Point.Empty;
                var r = new Rectangle(Math.Max(0, panel.ClientSize.Width - sw.Width - 56) + o.X, 18 + o.Y, sw.Width, sw.Height);
                for (int pass = 0; pass < 8; pass++)
                {
                    Control hit = null;
                    foreach (Control c in panel.Controls)
                        if (!ReferenceEquals(c, sw) && c.Visible && c.Top - o.Y < 70 && c.Bounds.IntersectsWith(r)) { hit = c; break; }
                    if (hit == null) break;
                    r.X = Math.Max(o.X, hit.Left - sw.Width - 8);
                }
                var po = r.Location;
                // Location is only assigned when it differs, so a Layout event that finds the
                // toggle already in place changes nothing.
                if (sw.Location != po) sw.Location = po;
                // Child index 0 is the top of the z-order, which keeps the toggle above controls
                // added to the panel later.
                if (panel.Controls.GetChildIndex(sw) != 0) sw.BringToFront();
            };
            panel.Resize += place;
            panel.Layout += (s, e) => place(s, e);
            place(null, EventArgs.Empty);
        }
        private sealed class LangSwitch : Control
        {
            public LangSwitch()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent; Size = new Size(64, 22); Cursor = Cursors.Hand;
                Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                var gold = Color.FromArgb(232, 192, 96); var dim = Color.FromArgb(112, 120, 134);
                int half = Width / 2;
                using (var pen = new Pen(Color.FromArgb(58, 66, 80))) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                // The active half gets the darker fill, left for BG and right for EN, matching the
                // click test in OnMouseClick.
                if (Lang == "bg") using (var fill = new SolidBrush(Color.FromArgb(42, 48, 60))) g.FillRectangle(fill, 1, 1, half - 1, Height - 2);
                else using (var fill = new SolidBrush(Color.FromArgb(42, 48, 60))) g.FillRectangle(fill, half, 1, half - 1, Height - 2);
                TextRenderer.DrawText(g, "BG", Font, new Rectangle(0, 0, half, Height), Lang == "bg" ? gold : dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, "EN", Font, new Rectangle(half, 0, Width - half, Height), Lang == "en" ? gold : dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            /// <summary>
            /// A click left of the middle picks Bulgarian, anything else English; SetLang ignores a
            /// click on the language already active.
            /// </summary>
            protected override void OnMouseClick(MouseEventArgs e) { base.OnMouseClick(e); AdminText.SetLang(e.X < Width / 2 ? "bg" : "en"); }
        }

        public static void SetLang(string lang)
        {
            if (lang != "en" && lang != "bg") return;
            if (lang == Lang) return;
            _lang = lang;
            // Saving is best effort: a registry failure is swallowed and the language still
            // changes for this session.
            try { using (var key = Registry.CurrentUser.CreateSubKey(RegKey)) key.SetValue("AdminLang", lang); } catch { }
            foreach (Control c in _roots) Swap(c);
            // A root inside an open form is swapped twice, which is harmless because Other maps
            // either language to the current one and the second pass finds nothing to change.
            foreach (Form f in Application.OpenForms) Swap(f);
            if (_tip != null)
            {
                // Controls disposed since their Tip call are dropped first, so SetToolTip is never
                // handed one.
                _tips.RemoveAll(p => p.Key.IsDisposed);
                foreach (var p in _tips) _tip.SetToolTip(p.Key, Pick(p.Value[0], p.Value[1]));
            }
            foreach (var sw in _switches) sw.Invalidate();
        }

        // --- table of every string the panel shows -------------------------------------
        // Exact pairs this session has seen in either language.
        private static readonly Dictionary<string, string[]> _pairs = new Dictionary<string, string[]>();

        // The counterpart of a SHOWN string: exact first, then (when affix is allowed) the
        // longest recorded key the text ends or starts with is swapped and the rest is kept,
        // e.g. "Last fortress economy close: " followed by a date.
        //   suffix match  keeps the leading part of the text
        //   prefix match  keeps the trailing part of the text
        private static string Other(string text, bool affix = true)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string[] p;
            // An exact hit returns the current-language member whichever language the text was in,
            // so swapping to the language already shown leaves text as it is.
            if (_pairs.TryGetValue(text, out p)) return Pick(p[0], p[1]);
            if (!affix) return null;
            string anchor = null; bool anchored = false;
            foreach (var key in _pairs.Keys)
            {
                // Keys under three characters are skipped, and a key must be strictly shorter than
                // the text so part of the text remains to keep.
                if (key.Length < 3 || key.Length >= text.Length) continue;
                // Only a strictly longer key replaces the anchor, so among equal lengths the first
                // key enumerated wins; a key that both ends and starts the text counts as a
                // suffix.
                if (anchor != null && key.Length <= anchor.Length) continue;
                if (text.EndsWith(key, StringComparison.Ordinal)) { anchor = key; anchored = true; }
                else if (text.StartsWith(key, StringComparison.Ordinal)) { anchor = key; anchored = false; }
            }
            if (anchor == null) return null;
            p = _pairs[anchor];
            var text2 = Pick(p[0], p[1]);
            // If "Players: " is recorded and the text is "Players: 12", the prefix match gives the
            // other-language "Players: " followed by 12.
            return anchored ? text.Substring(0, text.Length - anchor.Length) + text2
                            : text2 + text.Substring(anchor.Length);
        }

        private static void Swap(Control c)
        {
            if (c == null || c.IsDisposed) return;
            // A TextBox (any TextBoxBase) is VALUE, not words - "0" in an amount box is a
            // whole string the user may well have typed, and affix-matching it could replace
            // it. Labels/buttons/checks are words and keep it.
            string n = Other(c.Text, !(c is TextBoxBase));
            // Text is only assigned when it really changes, which spares the control needless
            // TextChanged events.
            if (n != null && n != c.Text) c.Text = n;
            if (c is ListView lv)
                foreach (ColumnHeader h in lv.Columns) { var m = Other(h.Text); if (m != null) h.Text = m; }
            if (c is DataGridView dgv)
                foreach (DataGridViewColumn col in dgv.Columns) { var m = Other(col.HeaderText); if (m != null) col.HeaderText = m; }
            if (c is ComboBox cb)
                for (int i = 0; i < cb.Items.Count; i++) { var m = Other(cb.Items[i] as string, false); if (m != null) cb.Items[i] = m; }
            // Recursion reaches every nested child, so one call on a root covers the whole panel.
            foreach (Control k in c.Controls) Swap(k);
            c.Invalidate(); // also covers groups/list rows drawn in OnPaint
        }
    }
}
