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
            if (thread != null) { _dmSeen[acc] = thread.LastId; _dmNotified[acc] = thread.LastId; } // clear unread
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
            _editingId = 0; _syncSince = ""; _lastId = 0; _shown.Clear(); _stick = true; _msgHost.Controls.Clear();
            LoadConversationNow();
        }

        private async void LoadConversationNow()
        {
            if (Api == null || _target == "") return;
            try
            {
                var list = await Api.FetchChatAsync(_scope, _target, 0, IsActive(), ChannelVisibleNow());
                if (list != null) AppendMessages(list);
                var l2 = list as ChatMessageList;
                // The server's Now stamp is kept only after the messages are appended. It becomes
                // the point later incremental syncs start from; an empty stamp leaves the old
                // value.
                if (l2 != null && l2.Now != "") _syncSince = l2.Now;
            }
            catch { }
        }

        /// <summary>
        /// Same reset as ResetConversation, but the open edit and the mention popup are left as
        /// they are.
        /// </summary>
        private void RefreshConversation() { _syncSince = ""; _lastId = 0; _shown.Clear(); _msgHost.Controls.Clear(); LoadConversationNow(); }

        /// <summary>
        /// Looks only at messages currently shown. It reports a change in deleted or edited state,
        /// body text (ordinal, null treated as empty) or reaction signature. Unknown ids and an
        /// empty list give false.
        /// </summary>
        private bool ChangedSinceShown(List<ChatMessage> fresh)
        {
            if (fresh == null || fresh.Count == 0) return false;
            // Reports nothing while editing, so a refresh cannot rebuild the row under the user's
            // cursor.
            if (_editingId != 0) return false; // never under an open edit box
            var map = new Dictionary<long, ChatMessage>();
            foreach (var m in _shown) map[m.Id] = m;
            foreach (var f in fresh)
            {
                ChatMessage m; if (!map.TryGetValue(f.Id, out m)) continue;
                if (m.Deleted != f.Deleted || m.Edited != f.Edited || !string.Equals(m.Body ?? "", f.Body ?? "", StringComparison.Ordinal)) return true;
                if (m.RxSig() != f.RxSig()) return true;
            }
            return false;
        }

        /// <summary>
        /// Appends only messages newer than the last one shown. Ids at or below _lastId are
        /// skipped, so an overlapping or repeated fetch adds no duplicate rows. This relies on each
        /// batch arriving in ascending id order.
        /// </summary>
        private void AppendMessages(List<ChatMessage> msgs)
        {
            if (msgs == null || msgs.Count == 0) return;
            int added = 0;
            // Layout is suspended so that adding and trimming many rows costs a single layout pass
            // at ResumeLayout.
            _msgHost.SuspendLayout();
            foreach (var m in msgs)
            {
                if (m.Id <= _lastId) continue;
                var prev = _shown.Count > 0 ? _shown[_shown.Count - 1] : null;
                // A message joins the previous block only if it has the same sender, falls in the
                // same minute, and neither message is deleted. A grouped row then drops its avatar
                // and header.
                bool groupWithPrev = prev != null && prev.From == m.From && !m.Deleted && !prev.Deleted && SameMinute(prev.At, m.At);
                // _lastId advances before the row is built, so a later message in this same batch
                // with a lower id is dropped.
                _lastId = m.Id; _shown.Add(m);
                _msgHost.Controls.Add(BuildMessageRow(m, groupWithPrev)); added++;
            }
            // keep memory bounded
            while (_shown.Count > 300)
            {
                // Trimming always drops the oldest message first, until at most 300 remain. The
                // translation and report entries for that id go with it so those maps stay bounded
                // too.
                long removedId = _shown[0].Id; _shown.RemoveAt(0);
                _trans.Remove(removedId); _reported.Remove(removedId);
                // The row is found by its Tag holding the message. Only the first match is removed
                // and disposed, since each id has one row.
                foreach (Control c in _msgHost.Controls)
                {
                    var p = c as Panel; if (p == null) continue;
                    var pm = p.Tag as ChatMessage;
                    if (pm != null && pm.Id == removedId) { _msgHost.Controls.Remove(p); p.Dispose(); break; }
                }
            }
            _msgHost.ResumeLayout();
            // Skips relayout and scrolling when every message was already shown. Trimming can only
            // happen after an add, so nothing is lost here.
            if (added == 0) return;
            RelayoutMessagesCore();
            // Scrolls down only while the view is stuck to the bottom, so reading older messages
            // is not interrupted.
            if (_stick) ScrollBottom();
        }

        private Panel BuildMessageRow(ChatMessage m, bool grouped)
        {
            // One column, two lines — the same shape as the player list: avatar, then
            // name + time, then the message body.
            var row = new Panel { BackColor = Bg, Margin = new Padding(0), Width = MsgWidth(), Tag = m };
            row.MouseEnter += delegate { EnterRow(row); };
            // Text normally starts at MineH. A frame reserving more than 44px pushes it right to
            // 10 + ring + 6. For example, Reserve giving 50 makes textLeft max(MineH, 66).
            int textLeft = MineH;
            var shop = ShopStyle.Parse(this, m.Frame);
            int ringW = shop.Ok ? shop.Reserve(38) : 0;
            if (ringW > 44) textLeft = Math.Max(MineH, 10 + ringW + 6);
            string myName = _state.Me.PublicName ?? "";
            // The mention strip appears only for a non-empty own name and a non-deleted message.
            // Names match case-insensitively.
            if (myName != "" && !m.Deleted && m.Mentions != null
                && m.Mentions.Any(x => string.Equals(x, myName, StringComparison.OrdinalIgnoreCase)))
            {
                var strip = new Panel { BackColor = Accent, Dock = DockStyle.Left, Width = 3, Tag = "mnstrip" };
                // SendToBack makes the left-docked strip take the edge before other controls are
                // laid out.
                row.Controls.Add(strip); strip.SendToBack();
            }
            if (!grouped)
            {
                Control av;
                if (shop.Ok) av = new FramedAvatar(this, 38, shop, m.AvatarKind, m.Avatar, m.FromName, -1)
                    { Location = new Point(10, 4), Tag = "fav" };
                else { var a = new AvatarBox(this) { Size = new Size(38, 38), Location = new Point(10, 6) }; a.Set(m.AvatarKind, m.Avatar, m.FromName); av = a; }
                av.Click += delegate { OpenProfileFromMsg(m, row); };
                row.Controls.Add(av);
                var nameFont = Bold(10f);
                var shopName = ShopStyle.Parse(this, m.Nametag);
                Control nm;
                if (shopName.Ok && shopName.Type == "text")
                    nm = new NameFxLabel(this, shopName, m.FromName, nameFont, NameColor(m.Color, m.Owner, Ink), 0) { Location = new Point(textLeft, 6) };
                else nm = new Label { AutoSize = true, Location = new Point(textLeft, 6), Font = nameFont,
                    ForeColor = NameColor(m.Color, m.Owner, Ink), Text = m.FromName };
                nm.Click += delegate { OpenProfileFromMsg(m, row); };
                row.Controls.Add(nm);
                // A NameFxLabel knows its own width. A plain label is measured with the same font
                // so the role pill and time sit just after the name.
                int px = textLeft + (nm is NameFxLabel ? nm.Width : TextRenderer.MeasureText(m.FromName, nameFont).Width) + 4;
                if (!string.IsNullOrEmpty(m.Rank)) { var rp = RolePill(Rn(m.Rank), HexColor(m.RankColor, Soft)); rp.Location = new Point(px, 8); row.Controls.Add(rp); px += rp.Width + 6; }
                var tm = new Label { AutoSize = true, Location = new Point(px, 9), Font = Reg(7.5f), ForeColor = Faint, Text = ShortTime(m.At) };
                row.Controls.Add(tm);
            }
            int msgTop = grouped ? 2 : 26;
            bool hasBody = m.Deleted || !string.IsNullOrEmpty(m.Body);
            // A deleted message never gets an edit box, even if its id is the one being edited.
            if (m.Id == _editingId && !m.Deleted)
            {
                var tb = new TextBox { Multiline = true, AcceptsReturn = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
                    Location = new Point(textLeft, msgTop), Font = Reg(10.5f), Text = m.Body ?? "", Tag = "edit",
                    BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, MaxLength = 8000 };
                tb.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    // Escape cancels and plain Enter saves. Shift+Enter falls through and inserts
                    // a newline, since AcceptsReturn is on.
                    if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; CancelInlineEdit(); }
                    else if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; SaveInlineEdit(m, tb.Text); }
                };
                row.Controls.Add(tb);
                row.Controls.Add(new Label { AutoSize = true, Tag = "edithint", Font = Reg(8f), ForeColor = Faint, BackColor = Bg,
                    Text = Tr("chat.edit.hint"), Location = new Point(textLeft, msgTop) });
            }
            else if (hasBody)
            {
                var body = MakeBody(m, textLeft, msgTop);
                row.Controls.Add(body);
            }
            // Only attachment type 1 is drawn as an image. Without an Api the thumbnail gets an
            // empty url.
            if (!m.Deleted && m.AttType == 1 && !string.IsNullOrEmpty(m.Att))
            {
                string imgUrl = Api != null ? Api.ChatImageUrl(m.Att) : "";
                var thumb = new ImageThumb(this, imgUrl, m.AttW, m.AttH) { Tag = "img", Location = new Point(textLeft, msgTop) };
                thumb.Click += delegate { ShowImageZoom(imgUrl, true, null); };
                row.Controls.Add(thumb);
            }
            string trout;
            if (!m.Deleted && _trans.TryGetValue(m.Id, out trout))
                row.Controls.Add(MakeTrout(trout));
            if (!m.Deleted && m.Reactions.Count > 0)
                row.Controls.Add(BuildReactionRow(m));
            // Anything inside the row belongs to that row's hover state, named or not.
            foreach (Control c in row.Controls)
                c.MouseEnter += delegate { EnterRow(row); };
            return row;
        }

        private Label MakeTrout(string text)
        {
            return new Label { AutoSize = false, Tag = "trout", Font = Reg(10f),
                ForeColor = Good, BackColor = Bg, Text = text, Location = new Point(MineH, 0) };
        }

        /// <summary>
        /// Reactions the user already placed get no click handler, so only reactions not yet given
        /// can be added from here.
        /// </summary>
        private Panel BuildReactionRow(ChatMessage m)
        {
            var rr = new Panel { Tag = "rx", BackColor = Bg };
            var emojiFont = new Font("Segoe UI Emoji", 9f);
            int px = 0;
            foreach (var rg in m.Reactions)
            {
                string emoji = rg.E; bool mine = rg.Mine;
                var btn = new Button { Text = emoji + "  " + rg.C, Height = 25, FlatStyle = FlatStyle.Flat,
                    Font = emojiFont, ForeColor = Ink, BackColor = mine ? Hover : Card, Cursor = Cursors.Hand,
                    TextAlign = ContentAlignment.MiddleCenter };
                // Width is the measured text plus 18px of padding. Buttons are placed left to
                // right with 5px gaps, and px ends as the total width.
                btn.Width = TextRenderer.MeasureText(btn.Text, btn.Font).Width + 18;
                btn.Location = new Point(px, 0);
                btn.FlatAppearance.BorderSize = 1;
                btn.FlatAppearance.BorderColor = mine ? Accent : Line;
                if (!mine) btn.Click += delegate { ToggleReaction(m, emoji); };
                rr.Controls.Add(btn);
                px += btn.Width + 5;
            }
            // At least 1px wide so that an empty group still yields a valid size.
            rr.Size = new Size(Math.Max(1, px), 25);
            return rr;
        }

        private async void ToggleReaction(ChatMessage m, string emoji)
        {
            if (m == null || Api == null) return;
            try
            {
                var list = await Api.ReactAsync(m.Id, emoji);
                // A null result leaves the current reactions untouched.
                if (list == null) return;
                // The server's list replaces the local one in place, so any row holding this
                // message sees it.
                m.Reactions.Clear(); m.Reactions.AddRange(list);
                RefreshReactionRow(m.Id);
            }
            catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
        }

        /// <summary>
        /// Swaps only the reaction strip of the matching row instead of rebuilding the whole row. A
        /// relayout always follows, even when no row matched.
        /// </summary>
        private void RefreshReactionRow(long id)
        {
            Panel row = null; ChatMessage msg = null;
            foreach (Control c in _msgHost.Controls)
            {
                var p = c as Panel; var pm = p != null ? p.Tag as ChatMessage : null;
                if (pm != null && pm.Id == id) { row = p; msg = pm; break; }
            }
            if (row != null)
            {
                Control old = null;
                foreach (Control c in row.Controls) if (c is Panel && (string)c.Tag == "rx") old = c;
                if (old != null) { row.Controls.Remove(old); old.Dispose(); }
                // The strip is rebuilt only when reactions remain on a non-deleted message.
                // Otherwise the row is left without one.
                if (msg != null && !msg.Deleted && msg.Reactions.Count > 0) row.Controls.Add(BuildReactionRow(msg));
            }
            RelayoutMessagesCore();
        }

        private void ShowReactPicker(ChatMessage m, Control near)
        {
            HidePop();
            // Sized for eight 30px buttons on a 34px pitch plus margins: 8 × 34 + 12 = 284px.
            var pop = new Panel { Size = new Size(8 * 34 + 12, 44), BackColor = Card };
            pop.Paint += delegate(object s, PaintEventArgs e)
            {
                Round(e.Graphics, new Rectangle(0, 0, pop.Width - 1, pop.Height - 1), 10, Card, Line);
            };
            int px = 6;
            foreach (string e in ReactEmojis)
            {
                string em = e;
                var b = new Button { Text = e, Size = new Size(30, 30), Location = new Point(px, 7),
                    FlatStyle = FlatStyle.Flat, BackColor = Card, Font = new Font("Segoe UI Emoji", 12f), Cursor = Cursors.Hand };
                b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = Hover;
                b.Click += delegate { HidePop(); ToggleReaction(m, em); };
                pop.Controls.Add(b);
                px += 34;
            }
            // Without an anchor control, the picker is placed relative to the centre of this
            // panel.
            Point at = near != null ? near.PointToScreen(Point.Empty) : this.PointToScreen(new Point(Width / 2, Height / 2));
            Point p2 = this.PointToClient(at);
            // Clamped to stay 8px inside both sides of the panel.
            int x = Math.Max(8, Math.Min(p2.X - 4, this.Width - pop.Width - 8));
            // Opens above the anchor, but never closer than 8px to the top.
            int y = Math.Max(8, p2.Y - pop.Height - 4);
            pop.Location = new Point(x, y);
            // The popup is remembered in _pop so the next HidePop can remove it.
            _pop = pop; this.Controls.Add(pop); pop.BringToFront();
        }
    }
}
