/*
 * Shows redeem statistics as two linked tables: the upper one lists each code with its claim
 * counts split by client type, plus a totals row, and the lower one lists single claims. Selecting
 * a row in the upper table refills the lower one through FillClaims, which reads the code id kept
 * in that row's Tag. The totals row carries 0, which FillClaims treats as no filter. Lay sizes
 * both tables from the client area on every resize, and the stats object is read again on each
 * refill.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Update
{
    internal sealed class RedeemStatsForm : Form
    {
        private readonly RedeemStats _s;
        private readonly ListView _codes = new ListView();
        private readonly ListView _claims = new ListView();
        private readonly Label _lClaims = new Label();

        /// <summary>
        /// Builds both tables in one pass over s.Codes and ends with a first FillClaims call;
        /// nothing is selected yet, so every claim is listed.
        /// </summary>
        public RedeemStatsForm(RedeemStats s)
        {
            _s = s;
            Text = AdminText.T("Redeem codes - statistics", "Кодове за подарък - статистика");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(860, 600);
            MinimumSize = new Size(640, 420);
            BackColor = CalendarPanel.Bg;
            ForeColor = CalendarPanel.Ink;
            Font = new Font("Segoe UI", 9f);
            ShowInTaskbar = false;
            MinimizeBox = false;

            Label l1 = new Label
            {
                Text = AdminText.T("Codes (click one to see who took it)", "Кодове (цъкни един, за да видиш кой го е взел)"),
                ForeColor = CalendarPanel.Gold,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                AutoSize = true,
                Location = new Point(12, 10)
            };
            Controls.Add(l1);

            Grid(_codes);
            _codes.Columns.Add(AdminText.T("Code", "Код"), 170);
            _codes.Columns.Add(AdminText.T("On", "Вкл."), 44);
            _codes.Columns.Add(AdminText.T("Taken", "Взели"), 62, HorizontalAlignment.Right);
            _codes.Columns.Add(AdminText.T("Limit", "Лимит"), 60, HorizontalAlignment.Right);
            _codes.Columns.Add("PC", 56, HorizontalAlignment.Right);
            _codes.Columns.Add("Android", 66, HorizontalAlignment.Right);
            _codes.Columns.Add("iOS", 50, HorizontalAlignment.Right);
            _codes.Columns.Add("?", 40, HorizontalAlignment.Right);
            _codes.Columns.Add(AdminText.T("Last taken", "Последно взет"), 130);

            // Running sums over all codes, one per numeric column, for the ALL CODES row added
            // after the loop.
            int tPc = 0, tAn = 0, tIo = 0, tOt = 0, tUs = 0;
            foreach (RedeemStatRow r in s.Codes)
            {
                ListViewItem it = new ListViewItem(r.Code);
                // FillClaims reads this id back to pick the claims of this code.
                it.Tag = r.CodeId;
                it.SubItems.Add(r.Enabled ? AdminText.T("yes", "да") : AdminText.T("no", "не"));
                it.SubItems.Add(r.Uses.ToString());
                // A MaxUses of zero or less is shown as unlimited.
                it.SubItems.Add(r.MaxUses > 0 ? r.MaxUses.ToString() : "∞");
                it.SubItems.Add(r.Pc.ToString());
                it.SubItems.Add(r.Android.ToString());
                it.SubItems.Add(r.Ios.ToString());
                it.SubItems.Add(r.Other.ToString());
                it.SubItems.Add(r.Last);
                if (!r.Enabled) { it.ForeColor = CalendarPanel.Muted; }
                _codes.Items.Add(it);
                tPc += r.Pc; tAn += r.Android; tIo += r.Ios; tOt += r.Other; tUs += r.Uses;
            }
            ListViewItem tot = new ListViewItem(AdminText.T("ALL CODES", "ВСИЧКИ КОДОВЕ"));
            // Tag 0 is the no-filter value in FillClaims, so selecting this row lists claims for
            // every code.
            tot.Tag = 0;
            tot.ForeColor = CalendarPanel.Gold;
            // Empty cells keep this row aligned with the nine columns of a code row; On, Limit and
            // Last taken have no sum.
            tot.SubItems.Add("");
            tot.SubItems.Add(tUs.ToString());
            tot.SubItems.Add("");
            tot.SubItems.Add(tPc.ToString());
            tot.SubItems.Add(tAn.ToString());
            tot.SubItems.Add(tIo.ToString());
            tot.SubItems.Add(tOt.ToString());
            tot.SubItems.Add("");
            _codes.Items.Add(tot);
            // This event also fires when the selection is cleared, which sets the filter back to
            // 0.
            _codes.SelectedIndexChanged += delegate { FillClaims(); };
            Controls.Add(_codes);

            _lClaims.ForeColor = CalendarPanel.Gold;
            _lClaims.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _lClaims.AutoSize = true;
            Controls.Add(_lClaims);

            Grid(_claims);
            _claims.Columns.Add(AdminText.T("Time", "Време"), 130);
            _claims.Columns.Add(AdminText.T("Code", "Код"), 160);
            _claims.Columns.Add(AdminText.T("Account", "Акаунт"), 110);
            _claims.Columns.Add(AdminText.T("Character", "Герой"), 120);
            _claims.Columns.Add(AdminText.T("Client", "Клиент"), 90);
            Controls.Add(_claims);

            Resize += delegate { Lay(); };
            Lay();
            FillClaims();
        }

        private static void Grid(ListView v)
        {
            v.View = View.Details;
            v.FullRowSelect = true;
            v.MultiSelect = false;
            v.HideSelection = false;
            v.GridLines = true;
            v.BackColor = CalendarPanel.Panel2;
            v.ForeColor = CalendarPanel.Ink;
            v.BorderStyle = BorderStyle.FixedSingle;
            v.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        }

        /// <summary>
        /// The codes table starts at y 30 and takes half of the height left after 70 pixels of
        /// heading and label space, but never less than 120 pixels. The claims table fills the rest
        /// below its label, never less than 80. For a client height of 560, halfTop = max(120,
        /// (560-30-40)/2) = 245, so the codes table ends at 275, the label sits at 283, and the
        /// claims table starts at 303 with height max(80, 560-275-40) = 245.
        /// </summary>
        private void Lay()
        {
            int w = ClientSize.Width - 24;
            int h = ClientSize.Height;
            int y = 30;
            int halfTop = Math.Max(120, (h - y - 40) / 2);
            _codes.Bounds = new Rectangle(12, y, w, halfTop);
            _lClaims.Location = new Point(12, _codes.Bottom + 8);
            _claims.Bounds = new Rectangle(12, _codes.Bottom + 28, w, Math.Max(80, h - _codes.Bottom - 40));
        }

        private void FillClaims()
        {
            int filter = 0;
            // With no selection the filter stays 0; otherwise it is the selected row's CodeId.
            if (_codes.SelectedItems.Count > 0) { filter = (int)_codes.SelectedItems[0].Tag; }
            // Rebuilt on each call; for a duplicate CodeId the later row's name wins.
            Dictionary<int, string> names = new Dictionary<int, string>();
            foreach (RedeemStatRow r in _s.Codes) { names[r.CodeId] = r.Code; }

            _claims.BeginUpdate();
            _claims.Items.Clear();
            int n = 0;
            foreach (RedeemClaimRow c in _s.Claims)
            {
                if (filter != 0 && c.CodeId != filter) { continue; }
                // A claim whose code id is not among the listed codes gets no name and shows as #
                // plus its id, e.g. #42.
                string cn; names.TryGetValue(c.CodeId, out cn);
                ListViewItem it = new ListViewItem(c.At);
                it.SubItems.Add(cn ?? ("#" + c.CodeId));
                it.SubItems.Add(c.Account);
                it.SubItems.Add(c.Char);
                // An empty client type shows as ?, matching the ? column of the codes table.
                it.SubItems.Add(c.Platform != "" ? c.Platform : "?");
                _claims.Items.Add(it);
                n++;
            }
            _claims.EndUpdate();
            // The heading names the selected code, or leaves the name empty for an unknown id. It
            // always ends with the number of rows shown, e.g. "Who took ABC  -  3".
            _lClaims.Text = (filter == 0
                ? AdminText.T("Who took codes (newest 500)", "Кой е взел кодове (последните 500)")
                : AdminText.T("Who took ", "Кой е взел ") + (names.ContainsKey(filter) ? names[filter] : "")) + "  -  " + n;
        }
    }
}
