using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        private Label Section(string text, int w, Color color)
        {
            return new Label { Text = text, ForeColor = color, Font = Tiny(), AutoSize = false,
                Size = new Size(w, 22), Margin = new Padding(4, 10, 0, 2) };
        }

        private HoverRowPanel ChannelRow(ChatChannel c, int w)
        {
            bool active = _scope == "channel" && _target == c.Id.ToString();
            var row = new HoverRowPanel(active) { Size = new Size(w, 32), Margin = new Padding(0, 1, 0, 1) };
            string glyph = c.StaffOnly ? "🛡" : "#";
            var g = new Label { Text = glyph, ForeColor = c.StaffOnly ? Afk : Faint, Font = Reg(10f), AutoSize = false,
                Size = new Size(22, 24), Location = new Point(8, 5), TextAlign = ContentAlignment.MiddleCenter };
            int slot = w - 36;
            if (c.Mentions > 0)
            {
                // The count is capped at "9+" so the text fits the 22px pill.
                string badgeText = c.Mentions > 9 ? "9+" : c.Mentions.ToString();
                var badge = new Label { Text = badgeText, ForeColor = Color.White, BackColor = Accent,
                    Font = Bold(7.5f), AutoSize = false, Size = new Size(22, 16), Location = new Point(w - 28, 8),
                    TextAlign = ContentAlignment.MiddleCenter };
                RoundLabel(badge, 8);
                row.Controls.Add(badge);
                badge.Click += delegate { Touch(); SelectChannel(c); };
                // The name loses 24px more so it ends before the pill at w - 28.
                slot = w - 60; // shrink the name so it does not collide with the pill
            }
            var lb = new Label { Text = c.Name, ForeColor = active ? Ink : Soft, Font = active ? Bold(9.5f) : Reg(9.5f),
                AutoSize = false, Size = new Size(slot, 24), Location = new Point(30, 5), AutoEllipsis = true };
            row.Controls.Add(g); row.Controls.Add(lb);
            EventHandler pick = delegate { Touch(); SelectChannel(c); };
            row.Click += pick; lb.Click += pick; g.Click += pick;
            return row;
        }

        private HoverRowPanel DmRow(ChatDmThread d, int w)
        {
            bool active = _scope == "dm" && _target == d.Account;
            // Reserve room for the avatar's own article frame — the avatar keeps its own box.
            var shop = ShopStyle.Parse(this, d.Frame);
            // A frame can reserve more than the 28px avatar. The row grows to ring + 4, never
            // below 40. For example, a ring of 44 gives a 48px row.
            int ring = shop.Ok ? shop.Reserve(28) : 28;
            int rowH = shop.Ok ? Math.Max(40, ring + 4) : 40;
            var row = new HoverRowPanel(active) { Size = new Size(w, rowH), Margin = new Padding(0, 1, 0, 1) };
            // One column for the avatar, one for the name + live preview.
            Control av;
            if (shop.Ok) av = new FramedAvatar(this, 28, shop, d.AvatarKind, d.Avatar, d.Name)
                { Location = new Point(6, (rowH - ring) / 2), Cursor = Cursors.Hand };
            else { var a = new AvatarBox(this) { Size = new Size(28, 28), Location = new Point(6, (rowH - 28) / 2) }; a.Set(d.AvatarKind, d.Avatar, d.Name); av = a; }
            int textX = shop.Ok ? 6 + ring + 8 : 40;
            int textW = Math.Max(30, w - textX - 4);
            // Centres the 32px two-line text block vertically, with at least 4px from the top. A
            // 48px row gives topY 8.
            int topY = Math.Max(4, (rowH - 32) / 2);
            var shopName = ShopStyle.Parse(this, d.Nametag);
            Control nm;
            if (shopName.Ok && shopName.Type == "text")
                nm = new NameFxLabel(this, shopName, d.Name, Reg(9.5f), active ? Ink : Soft, 0) { Location = new Point(textX, topY) };
            else nm = new Label { Text = d.Name, ForeColor = active ? Ink : Soft, Font = Reg(9.5f), AutoSize = false,
                Size = new Size(textW, 18), Location = new Point(textX, topY), AutoEllipsis = true };
            var pr = new Label { Text = (d.LastFromMe ? "ти: " : "") + d.LastBody, ForeColor = Faint, Font = Reg(8f),
                AutoSize = false, Size = new Size(textW, 14), Location = new Point(textX, topY + 17), AutoEllipsis = true };
            row.Controls.Add(av); row.Controls.Add(nm); row.Controls.Add(pr);
            // Only a plain Label turns bold. A NameFxLabel keeps its own styling and the dot alone
            // marks it.
            if (DmUnread(d)) // a dot AND bolder text — never colour alone
            {
                var nmLabel = nm as Label;
                if (nmLabel != null) { nmLabel.Font = Bold(9.5f); nmLabel.ForeColor = Ink; }
                var dot = new Panel { Size = new Size(9, 9), Location = new Point(w - 16, (rowH - 9) / 2), BackColor = Rail };
                dot.Paint += delegate(object s, PaintEventArgs e)
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var b = new SolidBrush(Accent)) e.Graphics.FillEllipse(b, 0, 0, 8, 8);
                };
                row.Controls.Add(dot); dot.BringToFront();
            }
            EventHandler pick = delegate { Touch(); SelectDm(d.Account, d.Name); };
            row.Click += pick; nm.Click += pick; av.Click += pick; pr.Click += pick;
            return row;
        }

        private HoverRowPanel RequestRow(ChatRequest r, int w)
        {
            var row = new HoverRowPanel(false) { Size = new Size(w, 34), Margin = new Padding(0, 1, 0, 1) };
            var nm = new Label { Text = r.Name, ForeColor = Ink, Font = Reg(9f), AutoSize = false,
                Size = new Size(w - 66, 24), Location = new Point(8, 5), AutoEllipsis = true };
            var yes = new Button { Size = new Size(24, 22), Location = new Point(w - 58, 6), Text = "✓" };
            var no = new Button { Size = new Size(24, 22), Location = new Point(w - 30, 6), Text = "✕" };
            RoundFlat(yes, Good, 6); yes.ForeColor = Color.White;
            RoundFlat(no, Card, 6); no.ForeColor = Soft;
            // State is reloaded after accept or decline, so this row disappears once the server
            // has handled it.
            yes.Click += async delegate { await Act("chatprofile", "action=friendaccept&from=" + Uri.EscapeDataString(r.Account)); LoadStateNow(); };
            no.Click += async delegate { await Act("chatprofile", "action=frienddecline&from=" + Uri.EscapeDataString(r.Account)); LoadStateNow(); };
            row.Controls.AddRange(new Control[] { nm, yes, no });
            return row;
        }

        private HoverRowPanel PersonRow(ChatMember m, int w, bool memberSide)
        {
            // Frames extend past the 30px avatar square, so the row reserves their full ink box.
            var shop = ShopStyle.Parse(this, m.Frame);
            // Same sizing as DmRow but for a 30px avatar, with a minimum text top of 5.
            int ring = shop.Ok ? shop.Reserve(30) : 30;
            int rowH = shop.Ok ? Math.Max(40, ring + 4) : 40;
            var row = new HoverRowPanel(false) { Size = new Size(w, rowH), Margin = new Padding(0, 1, 0, 1) };
            Control av;
            if (shop.Ok) av = new FramedAvatar(this, 30, shop, m.AvatarKind, m.Avatar, m.Name, m.Status)
                { Location = new Point(6, (rowH - ring) / 2), Cursor = Cursors.Hand };
            else { var a = new AvatarBox(this) { Size = new Size(30, 30), Location = new Point(6, (rowH - 30) / 2) }; a.Set(m.AvatarKind, m.Avatar, m.Name, m.Status); av = a; }
            bool offline = m.Status == 0;
            ChatRoleTag top = TopRole(m.Roles);
            // A name is bold for the owner or when the top role has a position above 0. Position-0
            // roles also keep the faint subtitle colour.
            bool bold = m.Owner || (top != null && top.Position > 0);
            // The visits column takes 40px from the text width, and only on the member side when
            // visits are above 0.
            int visitsW = memberSide && m.Visits > 0 ? 40 : 0;
            int textX = shop.Ok ? 6 + ring + 8 : 42;
            int textW = Math.Max(30, w - textX - 4 - visitsW);
            int topY = Math.Max(5, (rowH - 32) / 2);
            var nameFont = bold ? Bold(9.5f) : Reg(9.5f);
            var shopName = ShopStyle.Parse(this, m.Nametag);
            Control nm;
            Color nameColor = offline ? Faint : NameColor(m.Color, m.Owner, Ink);
            if (shopName.Ok && shopName.Type == "text")
                nm = new NameFxLabel(this, shopName, m.Name, nameFont, nameColor, 0) { Location = new Point(textX, topY) };
            else nm = new Label { Text = m.Name, ForeColor = nameColor, Font = nameFont, AutoSize = false,
                Size = new Size(textW, 18), Location = new Point(textX, topY), AutoEllipsis = true };
            string sub = top != null ? Rn(top.Name) : StatusText(m.Status);
            var su = new Label { ForeColor = top != null && top.Position > 0 ? HexColor(top.Color, Soft) : Faint,
                Font = Reg(8f), AutoSize = false, Size = new Size(textW, 14), Location = new Point(textX, topY + 17),
                AutoEllipsis = true, Text = sub };
            row.Controls.AddRange(new Control[] { av, nm, su });
            if (visitsW > 0) // a legible number, not a badge-only signal
            {
                var vis = new Label { Text = "👣 " + m.Visits, ForeColor = Faint, Font = Reg(7.5f), AutoSize = false,
                    Size = new Size(visitsW, 14), Location = new Point(w - visitsW - 2, (rowH - 14) / 2),
                    TextAlign = ContentAlignment.MiddleRight };
                _tip.SetToolTip(vis, Fmt("chat.visits", m.Visits));
                row.Controls.Add(vis);
                vis.Click += delegate { Touch(); ShowProfile(m, row); };
            }
            // On the member side a click opens the profile. Elsewhere it opens a direct
            // conversation with that person.
            EventHandler pick = memberSide
                ? new EventHandler(delegate { Touch(); ShowProfile(m, row); })
                : new EventHandler(delegate { Touch(); SelectDm(m.Account, m.Name); });
            row.Click += pick; nm.Click += pick; av.Click += pick; su.Click += pick;
            return row;
        }

        /// <summary>
        /// Refills the left column: a strip of three tabs (channels, chats, friends), then the
        /// list of the chosen tab (_leftTab). Friends lists pending requests first. The chats tab
        /// blinks while a direct conversation is unread and another tab is shown.
        /// </summary>
        private void RebuildLeft()
        {
            if (_leftList.IsDisposed || _state == null) return;
            int keep = -_leftList.AutoScrollPosition.Y;
            _leftList.SuspendLayout();
            ClearRows(_leftList);
            int w = Math.Max(120, _leftList.ClientSize.Width - _leftList.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            int unread = _state.Dms.Count(DmUnread);

            var tabs = new Panel { Size = new Size(w, 32), Margin = new Padding(0, 2, 0, 4), BackColor = Rail };
            int tw = (w - 8) / 3;
            string[] keys = { "channels", "chats", "friends" };
            string[] names = { Tr("chat.channels"), Tr("chat.chats") + (unread > 0 ? " " + unread : ""), Tr("chat.friends") + (_state.Requests.Count > 0 ? " " + _state.Requests.Count : "") };
            for (int i = 0; i < 3; i++)
            {
                string key = keys[i];
                var b = new Button { Size = new Size(tw, 28), Location = new Point(i * (tw + 4), 2), Text = names[i], Font = Bold(8f), AutoEllipsis = true };
                RoundFlat(b, _leftTab == key ? Accent : InputBg, 9);
                b.ForeColor = _leftTab == key ? Color.White : Ink;
                b.Click += delegate { Touch(); _leftTab = key; RebuildLeft(); };
                tabs.Controls.Add(b);
                if (key == "channels") _tabChannels = b; else if (key == "chats") _tabChats = b; else _tabFriends = b;
            }
            _leftList.Controls.Add(tabs);

            if (_leftTab == "chats")
            {
                _leftList.Controls.Add(Section(Tr("chat.chats").ToUpperInvariant(), w, Faint));
                foreach (ChatDmThread d in _state.Dms) _leftList.Controls.Add(DmRow(d, w));
                if (_state.Dms.Count == 0) _leftList.Controls.Add(Section(Tr("chat.nochats"), w, Soft));
            }
            else if (_leftTab == "friends")
            {
                if (_state.Requests.Count > 0)
                {
                    _leftList.Controls.Add(Section(Tr("chat.requests").ToUpperInvariant() + " — " + _state.Requests.Count, w, Accent));
                    foreach (ChatRequest r in _state.Requests) _leftList.Controls.Add(RequestRow(r, w));
                }
                _leftList.Controls.Add(Section(Tr("chat.friends").ToUpperInvariant() + " — " + _state.Friends.Count, w, Faint));
                // Online friends first; the sort is stable, so the server's order stays within each part.
                foreach (ChatMember m in _state.Friends.OrderBy(x => x.Status == 0 ? 1 : 0)) _leftList.Controls.Add(PersonRow(m, w, false));
            }
            else
            {
                _leftList.Controls.Add(Section(Tr("chat.channels").ToUpperInvariant(), w, Faint));
                foreach (ChatChannel c in _state.Channels) _leftList.Controls.Add(ChannelRow(c, w));
            }
            _leftList.ResumeLayout();
            try { _leftList.AutoScrollPosition = new Point(0, keep); } catch { }

            if (unread > 0 && _leftTab != "chats") { if (!_blink.Enabled) _blink.Start(); }
            else { _blink.Stop(); _blinkOn = false; }
            PaintChatsTab();
        }

        /// <summary>
        /// Empties a list whose rows are rebuilt (a state reload does it every ~10 s). The old rows
        /// are disposed only after the current event returns, since a rebuild often runs inside a
        /// click on one of them.
        /// </summary>
        private void ClearRows(Control list)
        {
            var old = new List<Control>();
            foreach (Control c in list.Controls) old.Add(c);
            list.Controls.Clear();
            Action drop = delegate { foreach (Control c in old) c.Dispose(); };
            try { if (IsHandleCreated) { BeginInvoke(drop); return; } } catch { }
            drop();
        }

        /// <summary>
        /// Styles the chats tab: the accent colour when it is the chosen tab or on the "on" half
        /// of the unread blink, the plain tab colours otherwise.
        /// </summary>
        private void PaintChatsTab()
        {
            if (_tabChats == null || _tabChats.IsDisposed) return;
            bool hot = _leftTab == "chats" || (_blink.Enabled && _blinkOn);
            _tabChats.BackColor = hot ? Accent : InputBg;
            _tabChats.ForeColor = hot ? Color.White : Ink;
        }

        /// <summary>
        /// A thread is unread when its last message is not the user's and is newer than the last
        /// one seen here, or while the server still counts unread messages in it (sent before this
        /// session). The open conversation is never unread.
        /// </summary>
        private bool DmUnread(ChatDmThread d)
        {
            if (d == null || d.LastFromMe || (_scope == "dm" && _target == d.Account)) return false;
            long seen;
            _dmSeen.TryGetValue(d.Account, out seen);
            return d.LastId > seen || d.Unread > 0;
        }

        private void SelectChannel(ChatChannel c)
        {
            _scope = "channel"; _target = c.Id.ToString(); _targetTitle = c.Name;
            _headTitle.Text = (c.StaffOnly ? "🛡  " : "#  ") + c.Name;
            _headTopic.Text = string.IsNullOrEmpty(c.Topic) ? Tr("chat.channels") + " · " + c.Name : c.Topic;
            _headTopic.Visible = true;
            // Each selection reloads the conversation, then redraws the lists so the highlight
            // follows the new target.
            ResetConversation(); RebuildLeft(); RebuildMembers(); UpdateInputBar();
        }

        private void SelectDm(string acc, string name)
        {
            _scope = "dm"; _target = acc; _targetTitle = name;
            var thread = _state.Dms.FirstOrDefault(x => x.Account == acc);
            // Opening a thread marks its last id as both seen and notified. This clears the unread
            // dot and stops a repeat notice for the same message.
            if (thread != null) { _dmSeen[acc] = thread.LastId; _dmNotified[acc] = thread.LastId; thread.Unread = 0; } // clear unread
            _headTitle.Text = "@  " + name;
            _headTopic.Text = Fmt("chat.dmwith", name);
            _headTopic.Visible = true;
            ResetConversation(); RebuildLeft(); RebuildMembers(); UpdateInputBar();
        }

        /// <summary>
        /// Copies fresh fields into the already-shown instance instead of replacing it. Row Tags
        /// and the _shown list keep pointing at the same object. Ids not on screen are ignored.
        /// </summary>
        private void ApplyChanged(List<ChatMessage> changed)
        {
            bool redrawn = false;
            foreach (var fresh in changed)
            {
                var shown = _shown.FirstOrDefault(x => x.Id == fresh.Id);
                if (shown == null) continue;
                shown.Body = fresh.Body; shown.Edited = fresh.Edited; shown.Deleted = fresh.Deleted;
                shown.AttType = fresh.AttType; shown.Att = fresh.Att; shown.AttW = fresh.AttW; shown.AttH = fresh.AttH;
                shown.Reactions.Clear(); shown.Reactions.AddRange(fresh.Reactions);
                shown.Mentions.Clear(); shown.Mentions.AddRange(fresh.Mentions);
                redrawn = true;
            }
            // No redraw while an inline edit is open, so the edit box and its text survive. The
            // data is still updated and appears on the next redraw.
            if (redrawn && _editingId == 0) RedrawShown();
        }

        /// <summary>
        /// The cursor state must be cleared before loading. With _syncSince empty and _lastId at 0,
        /// the fetch starts from zero and no message from the previous target survives the id
        /// filter.
        /// </summary>
        private void ResetConversation()
        {
            MnacHide();
            _editingId = 0; _syncSince = ""; _lastId = 0; _shown.Clear(); _stick = true; ClearMessageRows();
            LoadConversationNow();
        }
    }
}
