/*
 * The two painted parts of the daily calendar page: CalGrid is the month (weekday header, one
 * cell per day with its marks) and CalTiles the reward list of the selected day. Colours come
 * from CalendarPanel's palette; neither control talks to the server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace Update
{
    // Month grid, weeks starting on Monday. A click on a day raises DaySelected; SetSelected
    // only moves the highlight, because the page's DaySelected handler calls it back.
    internal sealed class CalGrid : Control
    {
        private static readonly Font HeadFont = new Font("Segoe UI", 8f, FontStyle.Bold);
        private static readonly Font DayFont = new Font("Segoe UI", 10f, FontStyle.Bold);
        private static readonly Font MarkFont = new Font("Segoe UI", 8f, FontStyle.Bold);
        private const int HeadH = 22, Gap = 4;

        public event Action<string> DaySelected;

        private CalMonth _m;
        private string _sel = "";
        private string _hot;

        public CalGrid()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = CalendarPanel.Bg;
        }

        public void SetMonth(CalMonth month, string selectedDate)
        {
            _m = month;
            _sel = selectedDate ?? "";
            Invalidate();
        }

        /// <summary>Moves the highlight only; never raises DaySelected.</summary>
        public void SetSelected(string date)
        {
            _sel = date ?? "";
            Invalidate();
        }

        // Monday-based column of the 1st, and the number of week rows the month needs.
        private void Shape(out int first, out int days, out int rows)
        {
            DateTime d1 = new DateTime(_m.Year, _m.Month, 1);
            first = ((int)d1.DayOfWeek + 6) % 7;
            days = DateTime.DaysInMonth(d1.Year, d1.Month);
            rows = (first + days + 6) / 7;
        }

        // A month the server left empty (year or month 0) or a tiny control draws no days.
        private bool CanDraw
        {
            get { return _m != null && _m.Year >= 1 && _m.Month >= 1 && _m.Month <= 12 && Width >= 70 && Height >= HeadH + 40; }
        }

        private Rectangle Cell(int index, int rows)
        {
            int cw = (Width - Gap * 6) / 7, ch = (Height - HeadH - Gap * rows) / rows;
            return new Rectangle(index % 7 * (cw + Gap), HeadH + Gap + index / 7 * (ch + Gap), cw, ch);
        }

        private string DateOf(int day)
        {
            return new DateTime(_m.Year, _m.Month, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private string HitDate(Point p)
        {
            if (!CanDraw) return null;
            int first, days, rows;
            Shape(out first, out days, out rows);
            for (int day = 1; day <= days; day++)
                if (Cell(first + day - 1, rows).Contains(p)) return DateOf(day);
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string hot = HitDate(e.Location);
            if (hot == _hot) return;
            _hot = hot;
            Cursor = hot != null ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hot != null) { _hot = null; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            string date = e.Button == MouseButtons.Left ? HitDate(e.Location) : null;
            var h = DaySelected;
            if (date != null && h != null) h(date);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (!CanDraw) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int first, days, rows;
            Shape(out first, out days, out rows);

            // Weekday header, read at paint time so a language change only needs Invalidate.
            string[] wd = LauncherText.T("cal.wdays").Split(',');
            for (int i = 0; i < 7; i++)
            {
                Rectangle c = Cell(i, rows);
                TextRenderer.DrawText(g, wd[i].Trim(), HeadFont, new Rectangle(c.X, 0, c.Width, HeadH),
                    i >= 5 ? CalendarPanel.Gold : CalendarPanel.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            for (int day = 1; day <= days; day++)
            {
                string date = DateOf(day);
                CalDay d = _m.Find(date);
                Rectangle r = Cell(first + day - 1, rows);
                bool sel = date == _sel, today = date == _m.Today;
                bool reward = d != null && (d.HasReward || d.Rewards.Count > 0);

                Color fillC = sel ? Color.FromArgb(44, 58, 92) : (reward ? CalendarPanel.Panel2 : CalendarPanel.PanelBg);
                if (date == _hot && !sel) fillC = Color.FromArgb(40, 47, 60);
                using (GraphicsPath p = BpTile.Round(r, 5))
                {
                    using (SolidBrush b = new SolidBrush(fillC)) g.FillPath(b, p);
                    Color edge = sel ? CalendarPanel.Accent : (today ? CalendarPanel.Gold : CalendarPanel.Edge);
                    using (Pen pen = new Pen(edge, sel || today ? 2f : 1f)) g.DrawPath(pen, p);
                }

                TextRenderer.DrawText(g, day.ToString(), DayFont, new Rectangle(r.X + 6, r.Y + 4, 30, 20),
                    d != null ? CalendarPanel.Ink : CalendarPanel.Muted, TextFormatFlags.Left | TextFormatFlags.NoPadding);
                if (d == null) continue;

                if (d.Special)
                    TextRenderer.DrawText(g, "★", MarkFont, new Rectangle(r.Right - 20, r.Y + 4, 16, 16),
                        CalendarPanel.Gold, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                if (d.DoubleVip > 0)
                    TextRenderer.DrawText(g, "x2", MarkFont, new Rectangle(r.X + 6, r.Bottom - 18, 24, 14),
                        CalendarPanel.Gold, TextFormatFlags.Left | TextFormatFlags.NoPadding);
                if (d.Claimed)
                    TextRenderer.DrawText(g, "✓", DayFont, new Rectangle(r.Right - 22, r.Bottom - 22, 18, 18),
                        CalendarPanel.Good, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                else if (reward && r.Height >= 34)
                {
                    // A small gift dot in the middle of the cell, with the count when above one.
                    int n = d.Rewards.Count;
                    Rectangle dot = new Rectangle(r.X + r.Width / 2 - 4, r.Bottom - 14, 8, 8);
                    using (SolidBrush b = new SolidBrush(today ? CalendarPanel.Gold : CalendarPanel.Muted)) g.FillEllipse(b, dot);
                    if (n > 1)
                        TextRenderer.DrawText(g, n.ToString(), MarkFont, new Rectangle(dot.Right + 2, dot.Y - 4, 20, 14),
                            CalendarPanel.Muted, TextFormatFlags.Left | TextFormatFlags.NoPadding);
                }
            }
        }
    }

    // The selected day's rewards as rows: picture, then name with level and quantity; a row
    // with tip lines shows them on hover.
    internal sealed class CalTiles : Control
    {
        private static readonly Font NameFont = new Font("Segoe UI", 9f, FontStyle.Bold);
        private readonly List<ShopReward> _rows = new List<ShopReward>();
        private int _hot = -1;

        public CalTiles()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = CalendarPanel.Bg;
        }

        /// <summary>Shows these rewards; null clears the list.</summary>
        public void SetRewards(List<ShopReward> rewards)
        {
            _rows.Clear();
            if (rewards != null) _rows.AddRange(rewards);
            _hot = -1;
            GameTipWindow.HideTip();
            foreach (ShopReward r in _rows) BpTile.LoadPic(this, r.HasWebImage ? r.Img : null, r.ImageName());
            Invalidate();
        }

        // Rows share the height, between 28 and 56 px each; rows that do not fit are cut off.
        private int RowH { get { return _rows.Count == 0 ? 56 : Math.Max(28, Math.Min(56, Height / _rows.Count)); } }

        // Same fallback as the admin list: currencies show their amount, items their name,
        // then label, then code, with +level and xQty.
        private static string Caption(ShopReward r)
        {
            string kind = (r.Kind ?? "").ToLowerInvariant();
            if (kind == "wcoinc") return "WCoinC x" + r.Qty;
            if (kind == "wcoinp") return "WCoinP x" + r.Qty;
            if (kind == "goblin") return "Goblin x" + r.Qty;
            string s = !string.IsNullOrEmpty(r.Name) ? r.Name
                : (!string.IsNullOrEmpty(r.Label) ? r.Label : "item " + r.Code);
            if (r.Level > 0) s += " +" + r.Level;
            if (r.Qty > 1) s += " x" + r.Qty;
            return s;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = e.Y / RowH;
            if (i >= _rows.Count) i = -1;
            if (i != _hot) { _hot = i; Invalidate(); }
            if (i >= 0 && _rows[i].Tip != null) GameTipWindow.ShowAt(Cursor.Position, _rows[i].Tip);
            else GameTipWindow.HideTip();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hot = -1;
            GameTipWindow.HideTip();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int h = RowH;
            for (int i = 0; i < _rows.Count && i * h < Height; i++)
            {
                ShopReward r = _rows[i];
                Rectangle row = new Rectangle(0, i * h, Width - 1, h - 4);
                using (SolidBrush b = new SolidBrush(i == _hot ? CalendarPanel.Panel2 : CalendarPanel.PanelBg)) g.FillRectangle(b, row);
                using (Pen pen = new Pen(CalendarPanel.Edge)) g.DrawRectangle(pen, row);

                int s = row.Height - 8;
                Rectangle pic = new Rectangle(row.X + 4, row.Y + 4, s, s);
                Image img = BpTile.CachedPic(r.HasWebImage ? r.Img : null, r.ImageName());
                if (img != null) g.DrawImage(img, pic);
                else using (SolidBrush b = new SolidBrush(CalendarPanel.Edge)) g.FillRectangle(b, pic);

                TextRenderer.DrawText(g, Caption(r), NameFont, new Rectangle(pic.Right + 8, row.Y, row.Width - pic.Right - 12, row.Height),
                    CalendarPanel.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
        }
    }
}
