/*
 * Out of the build (src/Unbuilt is not compiled: the project's *.cs is not recursive).
 * These are the member copies that stood twice in built ChatPanel parts and were replaced by the
 * built ones, moved here verbatim:
 *  - from ChatPanel.Lists.cs: LoadConversationNow, RefreshConversation, ChangedSinceShown,
 *    AppendMessages, BuildMessageRow, MakeTrout, BuildReactionRow, ToggleReaction,
 *    RefreshReactionRow and ShowReactPicker; the built copies are those in ChatPanel_Render.cs
 *    (its BuildMessageRow draws files, videos and selection; its AppendMessages skips messages
 *    that arrive already deleted).
 *  - from ChatPanel_Render.cs: MakeBody; the built one is the copy from ChatPanel.Conversation.2.cs, now in
 *    ChatPanel_Render.cs with WebLinkTarget, which opens only http and https links.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        // ---- from ChatPanel.Lists.cs ----

        private async void LoadConversationNow()
        {
            if (Api == null || _target == "") return;
            try
            {
                string tgt = _target;
                var list = await Api.FetchChatAsync(_scope, _target, 0, IsActive(), ChannelVisibleNow());
                if (tgt != _target) return; // switched to another conversation meanwhile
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

        // ---- from ChatPanel_Render.cs ----
        /// <summary>Message body; URLs and @mentions become links, a deleted
        /// message shows a faint italic tombstone.</summary>
        private Label MakeBody(ChatMessage m, int x, int y)
        {
            // A deleted message shows a localized tombstone. An edited one gets the localized
            // marker appended, and that marker text is scanned for links too.
            string text = m.Deleted ? "🚫 " + Tr("chat.deleted") : m.Body;
            if (!m.Deleted && m.Edited) text = text + "  " + Tr("chat.edited");
            // taken marks characters already claimed by a link; URLs claim first, so a mention
            // inside a URL is not linked. Math.Max keeps the array non-empty when the text is
            // empty.
            bool[] taken = new bool[Math.Max(1, text.Length)];
            var urls = new List<int[]>();
            if (!m.Deleted)
            {
                foreach (Match um in UrlRx.Matches(text))
                {
                    // Trailing . , ) ] } ! ? are trimmed from each URL match. Example: a match
                    // ending in "page)." links only up to "page". A match made only of those
                    // characters is skipped.
                    int len = um.Value.TrimEnd('.', ',', ')', ']', '}', '!', '?').Length;
                    if (len <= 0) continue;
                    urls.Add(new[] { um.Index, len });
                    for (int i = um.Index; i < um.Index + len && i < taken.Length; i++) taken[i] = true;
                }
            }
            var mnSpans = new List<int[]>();
            var mnNames = new List<string>();
            if (!m.Deleted && m.Mentions != null && m.Mentions.Count > 0)
            {
                // Longest names first so a shorter handle never claims a longer one.
                var names = new List<string>(m.Mentions);
                // The sort is by descending length, with null counted as 0. Example: with "ann"
                // and "anna" in "@anna", "@anna" claims the span first, so "@ann" finds it taken
                // and is skipped.
                names.Sort((a, b) => (b == null ? 0 : b.Length) - (a == null ? 0 : a.Length));
                foreach (string nm in names)
                {
                    if (string.IsNullOrEmpty(nm)) continue;
                    string tag = "@" + nm;
                    int from = 0;
                    while (from <= text.Length - tag.Length)
                    {
                        // Matching ignores case. Every occurrence is tried, and the search resumes
                        // after each hit whether or not it was free.
                        int at = text.IndexOf(tag, from, StringComparison.OrdinalIgnoreCase);
                        if (at < 0) break;
                        bool free = true;
                        for (int i = at; i < at + tag.Length; i++)
                        {
                            if (taken[i]) { free = false; break; }
                        }
                        if (free)
                        {
                            for (int i = at; i < at + tag.Length; i++) taken[i] = true;
                            mnSpans.Add(new[] { at, tag.Length });
                            mnNames.Add(nm);
                        }
                        from = at + tag.Length;
                    }
                }
            }
            if (urls.Count > 0 || mnSpans.Count > 0)
            {
                // All links in one body share one colour: Accent when any mention is present, Blue
                // otherwise.
                Color lc = mnSpans.Count > 0 ? Accent : Blue;
                LinkLabel ll = new LinkLabel
                {
                    AutoSize = false,
                    Location = new Point(x, y),
                    Font = Reg(10.5f),
                    Text = text,
                    Tag = "body",
                    ForeColor = Ink,
                    LinkColor = lc,
                    ActiveLinkColor = Accent,
                    VisitedLinkColor = lc,
                    BackColor = Bg,
                    LinkBehavior = LinkBehavior.HoverUnderline
                };
                foreach (int[] u in urls) ll.Links.Add(u[0], u[1], text.Substring(u[0], u[1]));
                // Mention links carry "mn:" plus the name so the click handler can tell them from
                // URL links, whose data is the URL text.
                for (int i = 0; i < mnSpans.Count; i++) ll.Links.Add(mnSpans[i][0], mnSpans[i][1], "mn:" + mnNames[i]);
                ll.LinkClicked += (s, e) =>
                {
                    Touch();
                    string data = e.Link.LinkData != null ? e.Link.LinkData.ToString() : "";
                    if (data.StartsWith("mn:"))
                    {
                        OpenMentionProfile(data.Substring(3), (Control)s);
                        return;
                    }
                    // Non-mention link data is passed to Process.Start, which opens it through the
                    // shell; any failure is ignored.
                    try { Process.Start(data); }
                    catch { }
                };
                return ll;
            }
            Label body = new Label
            {
                AutoSize = false,
                Location = new Point(x, y),
                Font = Reg(10.5f),
                Tag = "body",
                ForeColor = m.Deleted ? Faint : Ink,
                Text = text
            };
            // Only the plain-label path handles deleted messages, because link detection is
            // skipped for them.
            if (m.Deleted) body.Font = Italic(9.5f);
            return body;
        }
    }
}
