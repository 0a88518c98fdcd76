using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Update
{
    // One tip row: T is the text (null for a blank line), C the color code, B the bold flag.
    internal sealed class TipRow
    {
        public string T;
        public int    C;
        public bool   B;
    }

    // A borderless, non-activating tip window: multi-line Tahoma-9 text with a per-line
    // color, bold mark and optional background band, placed at a fixed offset from a
    // screen point.
    internal sealed class GameTipWindow : Form
    {
        private static GameTipWindow _one;

        // Text origin (12, 7); Gap is the height of a blank line.
        private const int PadX = 12;
        private const int PadY = 7;
        private const int Gap  = 6;
        private static readonly Font Normal = new Font("Tahoma", 9f);
        private static readonly Font Bold   = new Font("Tahoma", 9f, FontStyle.Bold);

        private List<TipRow> _rows = new List<TipRow>();

        private GameTipWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar   = false;
            StartPosition   = FormStartPosition.Manual;
            TopMost         = true;
            BackColor       = Color.Black;
            Opacity         = 0.90;
            DoubleBuffered  = true;
        }

        /// <summary>
        /// Showing the tip never takes focus from the window the player is using.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000   // WS_EX_NOACTIVATE
                            | 0x00000080   // WS_EX_TOOLWINDOW: never in Alt+Tab
                            | 0x00000020;  // WS_EX_TRANSPARENT
                return cp;
            }
        }

        // Text color for a color code.
        private static Color Fore(int c)
        {
            switch (c)
            {
                case 1:  return Color.FromArgb(128, 179, 255);
                case 2:  return Color.FromArgb(255,  51,  26);
                case 3:  return Color.FromArgb(255, 204,  26);
                case 4:  return Color.FromArgb( 26, 255, 128);
                case 6:  return Color.FromArgb(255,  26, 255);
                case 9:  return Color.FromArgb(  0, 255,   0);
                case 10: return Color.FromArgb(138, 138, 138);
                case 11: return Color.FromArgb(204, 128, 204);
                case 12: return Color.FromArgb(179, 102, 255);
                case 13: return Color.FromArgb(230, 107,  10);
                default: return Color.White; // everything else: white text
            }
        }

        // Per-line background band for color codes 5, 7, 8 and 9.
        private static Color? Band(int c)
        {
            switch (c)
            {
                case 5:  return Color.FromArgb(160,   0,   0);
                case 7:  return Color.FromArgb(  0,   0, 160);
                case 8:  return Color.FromArgb(160, 102,   0);
                case 9:  return Color.FromArgb( 60,  60, 200);
                default: return null;
            }
        }

        // Show the tip box at its fixed offset from a screen point, kept inside the working
        // area; hides it when there are no rows.
        public static void ShowAt(Point screen, List<TipRow> rows)
        {
            if (rows == null || rows.Count == 0) { HideTip(); return; }
            if (_one == null || _one.IsDisposed) _one = new GameTipWindow();
            GameTipWindow f = _one;
            // A repaint is skipped only when the identical list object is shown again while
            // visible, so changed content needs a new list.
            bool same = object.ReferenceEquals(f._rows, rows) && f.Visible;
            f._rows = rows;

            // Height starts with top and bottom padding: a text row adds its height plus 1, a
            // blank row adds Gap. Two 14px rows around a blank row give 14 + 15 + 6 + 15 = 50.
            int w = 0, y = PadY * 2;
            foreach (TipRow r in rows)
            {
                if (r.T == null) { y += Gap; continue; }
                Size s = TextRenderer.MeasureText(r.T, r.B ? Bold : Normal);
                if (s.Width > w) w = s.Width;
                y += s.Height + 1;
            }
            // The 380px cap includes both paddings; longer text is cut with an ellipsis in
            // OnPaint. A widest row of 200 gives 224.
            w = Math.Min(w + PadX * 2, 380);

            Rectangle wa = Screen.FromPoint(screen).WorkingArea;
            int x = screen.X + 18, yy = screen.Y + 16;
            // On right overflow the box flips to the left of the point, but never past the working
            // area's left edge.
            if (x + w > wa.Right)  x = Math.Max(wa.Left, screen.X - w - PadX);
            // On bottom overflow the box moves up to sit on the working area's bottom edge.
            if (yy + y > wa.Bottom) yy = Math.Max(wa.Top, wa.Bottom - y);

            f.Bounds = new Rectangle(x, yy, w, y);
            if (!same) f.Invalidate();
            if (!f.Visible) f.Show();
        }

        public static void HideTip()
        {
            if (_one != null && !_one.IsDisposed && _one.Visible) _one.Hide();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            using (Pen border = new Pen(Color.FromArgb(85, 85, 85)))   // 1px gray border
                g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

            int y = PadY;
            // This loop must advance y exactly as the measuring loop in ShowAt does, or the rows
            // will not fit the window height.
            foreach (TipRow r in _rows)
            {
                if (r.T == null) { y += Gap; continue; }
                Font f = r.B ? Bold : Normal;
                Size s = TextRenderer.MeasureText(r.T, f);
                Color? bg = Band(r.C);
                Rectangle line = new Rectangle(PadX, y, Width - PadX * 2, s.Height);
                if (bg != null)
                {
                    // The band spans the text width plus 3px on each side, centered in the window.
                    // Code 9 gets both a text color and a band.
                    Rectangle band = new Rectangle((Width - s.Width) / 2 - 3, y, s.Width + 6, s.Height);
                    using (SolidBrush sb = new SolidBrush(bg.Value)) g.FillRectangle(sb, band);
                }
                TextRenderer.DrawText(g, r.T, f, line, Fore(r.C),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                y += s.Height + 1;
            }
        }

        // Reads tip[] = [{t,c,b}] from a parsed JSON object. c is read as a decimal int
        // (0 when missing or unreadable), b as a bool.
        public static List<TipRow> Read(Dictionary<string, object> r)
        {
            object o;
            // A string value is enumerable too, but its characters are not dictionaries, so it
            // yields null.
            if (r == null || !r.TryGetValue("tip", out o) || !(o is System.Collections.IEnumerable)) return null;
            List<TipRow> rows = new List<TipRow>();
            foreach (object x in (System.Collections.IEnumerable)o)
            {
                Dictionary<string, object> m = x as Dictionary<string, object>;
                if (m == null) continue;
                object t, cv, bv;
                int c = 0;
                // A fractional or non-numeric c fails the parse, and c stays 0.
                if (m.TryGetValue("c", out cv) && cv != null) int.TryParse(cv.ToString(), out c);
                rows.Add(new TipRow
                {
                    T = m.TryGetValue("t", out t) && t != null ? t.ToString() : null,
                    C = c,
                    B = m.TryGetValue("b", out bv) && bv is bool && (bool)bv
                });
            }
            // Leading and trailing blank rows are dropped; an all-blank block yields null.
            while (rows.Count > 0 && rows[0].T == null) rows.RemoveAt(0);
            while (rows.Count > 0 && rows[rows.Count - 1].T == null) rows.RemoveAt(rows.Count - 1);
            // Returning null rather than an empty list makes ShowAt hide the tip.
            return rows.Count > 0 ? rows : null;
        }
    }
}
