/*
 * Renders a chat conversation as a vertical stack of row panels inside _msgHost and handles what
 * each row offers. Fetched messages go through AppendMessages, which skips ids already consumed,
 * groups same-sender messages from the same minute, builds a row per message with BuildMessageRow
 * and keeps at most 300. Shared state ties the methods together: _shown holds the on-screen
 * messages in order, _lastId the highest id taken in, _editingId the message being edited (0 for
 * none), _trans the translation text per id and _reported the ids already reported. Reaction and
 * translation changes patch one row in place by finding the panel whose Tag is the message. Edits
 * and deletes rebuild rows through RedrawShown or RefreshConversation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    // Message, avatar, attachment and reaction renderers plus the row action bar.
    internal sealed partial class ChatPanel : Panel
    {
        /// <summary>
        /// Fetches the conversation for _scope and _target and hands the result to AppendMessages,
        /// whose _lastId filter keeps repeated loads from duplicating rows. Because it is async
        /// void, callers cannot await it. Any exception is swallowed, so a failed load leaves the
        /// screen as it was.
        /// </summary>
        private async void LoadConversationNow()
        {
            // Nothing is loaded without an Api or when _target is empty.
            if (Api == null || _target == "") return;
            try
            {
                int n = _signOuts; string tgt = _target;
                var msgs = await Api.FetchChatAsync(_scope, _target, 0, IsActive(), ChannelVisibleNow());
                // A sign-out or a switch to another conversation meanwhile drops the late reply.
                if (n != _signOuts || tgt != _target) return;
                if (msgs != null) AppendMessages(msgs);
                // Only a ChatMessageList result with a non-empty Now updates _syncSince; a plain
                // list or a null result leaves it untouched.
                var mlp = msgs as ChatMessageList;
                if (mlp != null && mlp.Now != "") _syncSince = mlp.Now;
            }
            catch { }
        }

        /// <summary>Drops everything on screen and reloads the conversation.</summary>
        private void RefreshConversation()
        {
            // Resetting _lastId to 0 is what lets the reloaded messages pass AppendMessages' id
            // filter again; _trans and _reported are kept, so translations and reported marks
            // survive the reload.
            _syncSince = "";
            _lastId = 0;
            _shown.Clear();
            ClearMessageRows();
            LoadConversationNow();
        }

        /// <summary>True when a polled/refreshed page differs from what is on
        /// screen for any shared message (edit, delete, or reaction change) —
        /// checks only ids rendered, not the wider poll window.</summary>
        private bool ChangedSinceShown(List<ChatMessage> fresh)
        {
            if (fresh == null || fresh.Count == 0) return false;
            // Never re-render (and destroy) while the user is editing.
            if (_editingId != 0) return false;
            // Indexes the shown messages by id so each fresh message is checked with one lookup.
            var shown = new Dictionary<long, ChatMessage>();
            foreach (var s in _shown) shown[s.Id] = s;
            foreach (var f in fresh)
            {
                ChatMessage cur;
                // Fresh messages not on screen are ignored, so a page holding only new messages
                // reports no change.
                if (!shown.TryGetValue(f.Id, out cur)) continue;
                if (cur.Deleted != f.Deleted) return true;
                if (cur.Edited != f.Edited) return true;
                // Null and empty bodies count as equal; any other difference is compared character
                // by character.
                if (!string.Equals(cur.Body ?? "", f.Body ?? "", StringComparison.Ordinal)) return true;
                // Any difference in RxSig() between the shown copy and the fresh copy counts as a
                // reaction change.
                if (cur.RxSig() != f.RxSig()) return true;
            }
            return false;
        }

        /// <summary>NO page size. New messages APPEND as bubbles; the
        /// oldest in RAM are dropped past 300 to keep the process stable.</summary>
        private void AppendMessages(List<ChatMessage> msgs)
        {
            if (msgs == null || msgs.Count == 0) return;
            int added = 0;
            _msgHost.SuspendLayout();
            foreach (var m in msgs)
            {
                // Input must be in ascending id order: anything at or below _lastId is skipped.
                // Example: with _lastId 40 and a page of ids 38 to 45, only 41 to 45 get rows.
                if (m.Id <= _lastId) continue;
                // A deleted message advances _lastId but never enters _shown, so a message already
                // deleted when first fetched never gets a row here.
                if (m.Deleted) { _lastId = m.Id; continue; } // tombstone: no bubble
                ChatMessage prev = _shown.Count > 0 ? _shown[_shown.Count - 1] : null;
                // Grouping compares with the last shown message: same sender and SameMinute on the
                // times. A grouped row omits the avatar and name line.
                bool grouped = prev != null && prev.From == m.From && !m.Deleted
                    && !prev.Deleted && SameMinute(prev.At, m.At);
                _lastId = m.Id;
                _shown.Add(m);
                _msgHost.Controls.Add(BuildMessageRow(m, grouped));
                added++;
            }
            // Bound memory: drop the oldest and free their controls (+ the
            // translation/reported sets of removed messages too).
            while (_shown.Count > 300)
            {
                long dropId = _shown[0].Id;
                _shown.RemoveAt(0);
                _trans.Remove(dropId);
                _reported.Remove(dropId);
                // The row is found by its Tag message id; the loop stops at the first match after
                // removing and disposing it.
                foreach (Control c in _msgHost.Controls)
                {
                    Panel p = c as Panel;
                    if (p == null) continue;
                    ChatMessage pm = p.Tag as ChatMessage;
                    if (pm != null && pm.Id == dropId)
                    {
                        _msgHost.Controls.Remove(p);
                        p.Dispose();
                        break;
                    }
                }
            }
            _msgHost.ResumeLayout();
            // Layout and scrolling are skipped when the page added nothing.
            if (added == 0) return;
            RelayoutMessagesCore();
            // Scrolls to the bottom only while _stick is set.
            if (_stick) ScrollBottom();
        }

        /// <summary>One message row: avatar and name line (unless grouped),
        /// body or inline editor, attachment tiles, translation and reactions.</summary>
        private Panel BuildMessageRow(ChatMessage m, bool grouped)
        {
            // Tag = m is how RefreshReactionRow, RefreshTroutFor, PromptEdit and the trimming loop
            // find this row later.
            var row = new Panel { BackColor = Bg, Margin = new Padding(0), Width = MsgWidth(), Tag = m };
            // Hover → action bar.
            row.MouseEnter += (s, e) => EnterRow(row);
            // baseX is the left edge of the name line and content. It starts at MineH and moves
            // right only for a frame that needs more room.
            int baseX = MineH;
            ShopStyle frameStyle = ShopStyle.Parse(this, m.Frame);
            // Example: if Reserve(38) returns 50, baseX becomes Math.Max(MineH, 66); a reserve of
            // 44 or less keeps MineH.
            int fReserve = frameStyle.Ok ? frameStyle.Reserve(38) : 0;
            if (fReserve > 44) baseX = Math.Max(MineH, 10 + fReserve + 6);

            // Own-handle highlight stripe.
            string meNm = _state.Me.PublicName ?? "";
            // The stripe appears only when the message mentions the viewer's own public name,
            // compared ignoring case, and only once even if the name is listed twice.
            if (meNm != "" && !m.Deleted && m.Mentions != null)
            {
                foreach (string mn in m.Mentions)
                {
                    if (string.Equals(mn, meNm, StringComparison.OrdinalIgnoreCase))
                    {
                        Panel stripe = new Panel
                        {
                            BackColor = Accent,
                            Dock = DockStyle.Left,
                            Width = 3,
                            Tag = "mnstrip"
                        };
                        row.Controls.Add(stripe);
                        // SendToBack puts the left-docked stripe behind the row's other children.
                        stripe.SendToBack();
                        break;
                    }
                }
            }

            if (!grouped)
            {
                Control av;
                // A parsable frame gets a FramedAvatar at y 4; otherwise a plain 38×38 AvatarBox
                // is placed at y 6.
                if (frameStyle.Ok)
                {
                    var favc = new FramedAvatar(this, 38, frameStyle,
                        m.AvatarKind, m.Avatar, m.FromName, -1)
                    { Location = new Point(10, 4), Tag = "fav" };
                    av = favc;
                }
                else
                {
                    AvatarBox ab = new AvatarBox(this) { Size = new Size(38, 38), Location = new Point(10, 6) };
                    ab.Set(m.AvatarKind, m.Avatar, m.FromName, -1);
                    av = ab;
                }
                // Clicking the avatar or the name opens the sender's profile.
                av.Click += (s, e) => OpenProfileFromMsg(m, row);
                row.Controls.Add(av);

                Font nameFont = Bold(10f);
                // Name line: colored name (or text nametag) + role pill + time.
                ShopStyle ntf = ShopStyle.Parse(this, m.Nametag);
                Control nameLbl;
                if (ntf.Ok && ntf.Type == "text")
                {
                    var nfx = new NameFxLabel(this, ntf, m.FromName, nameFont,
                        NameColor(m.Color, m.Owner, Ink), 0)
                    { Location = new Point(baseX, 6) };
                    nameLbl = nfx;
                }
                else
                {
                    nameLbl = new Label
                    {
                        AutoSize = true,
                        Location = new Point(baseX, 6),
                        Font = nameFont,
                        ForeColor = NameColor(m.Color, m.Owner, Ink),
                        Text = m.FromName
                    };
                }
                nameLbl.Click += (s, e) => OpenProfileFromMsg(m, row);
                row.Controls.Add(nameLbl);
                // A NameFxLabel reports its own Width; a plain label's width is measured from the
                // name and font with TextRenderer.
                int nameW = nameLbl is NameFxLabel ? nameLbl.Width
                          : TextRenderer.MeasureText(m.FromName, nameFont).Width;
                // nx is a left-to-right cursor through name, role pill and time. Example: baseX 56
                // and a 80px name put the pill at 140; a 40px pill then puts the time at 186.
                int nx = baseX + nameW + 4;
                if (!string.IsNullOrEmpty(m.Rank))
                {
                    Label rp = RolePill(Rn(m.Rank), HexColor(m.RankColor, Soft));
                    rp.Location = new Point(nx, 8);
                    row.Controls.Add(rp);
                    nx += rp.Width + 6;
                }
                Label tl = new Label
                {
                    AutoSize = true,
                    Location = new Point(nx, 9),
                    Font = Reg(7.5f),
                    ForeColor = Faint,
                    Text = ShortTime(m.At)
                };
                row.Controls.Add(tl);
            }
            // Content starts 2px down in a grouped row, which has no name line, and 26px down
            // otherwise.
            int by = grouped ? 2 : 26;

            // A deleted message keeps a slim tombstone row.
            bool hasContent = m.Deleted || !string.IsNullOrEmpty(m.Body);
            // Only the message whose id equals _editingId gets the editor; a deleted one never
            // does.
            if (m.Id == _editingId && !m.Deleted)
            {
                // Inline edit: the bubble becomes an editable box.
                TextBox tb = new TextBox
                {
                    Multiline = true,
                    AcceptsReturn = true,
                    WordWrap = true,
                    ScrollBars = ScrollBars.Vertical,
                    Location = new Point(baseX, by),
                    Font = Reg(10.5f),
                    Text = m.Body ?? "",
                    Tag = "edit",
                    BackColor = InputBg,
                    ForeColor = Ink,
                    BorderStyle = BorderStyle.FixedSingle,
                    MaxLength = 8000
                };
                // Escape leaves edit mode, Enter saves, and Shift+Enter falls through so
                // AcceptsReturn inserts a new line. SuppressKeyPress stops the handled key from
                // also reaching the box.
                tb.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Escape)
                    {
                        e.SuppressKeyPress = true;
                        CancelInlineEdit();
                    }
                    else if (e.KeyCode == Keys.Return && !e.Shift)
                    {
                        e.SuppressKeyPress = true;
                        SaveInlineEdit(m, tb.Text);
                    }
                };
                row.Controls.Add(tb);
                row.Controls.Add(new Label
                {
                    AutoSize = true,
                    Tag = "edithint",
                    Font = Reg(8f),
                    ForeColor = Faint,
                    BackColor = Bg,
                    Text = Tr("chat.edit.hint"),
                    Location = new Point(baseX, by)
                });
            }
            else if (hasContent)
            {
                Label body = MakeBody(m, baseX, by);
                row.Controls.Add(body);
            }

            // Image tile.
            if (!m.Deleted && m.AttType == 1 && !string.IsNullOrEmpty(m.Att))
            {
                // Without an Api the tile and the zoom get an empty url.
                string url = Api != null ? Api.ChatImageUrl(m.Att) : "";
                ImageThumb tile = new ImageThumb(this, url, m.AttW, m.AttH) { Tag = "img", Location = new Point(baseX, by) };
                tile.Click += (s, e) => ShowImageZoom(url, true);
                row.Controls.Add(tile);
            }
            // Video / file tiles.
            if (!m.Deleted && m.AttType == 2 && !string.IsNullOrEmpty(m.Att))
            {
                VideoTile tile = new VideoTile(this, m) { Tag = "img", Location = new Point(baseX, by) };
                // The video tile opens the video only when VidOk is set; otherwise it has no click
                // handler.
                if (m.VidOk) tile.Click += (s, e) => OpenVideo(m);
                row.Controls.Add(tile);
            }
            if (!m.Deleted && m.AttType == 3 && !string.IsNullOrEmpty(m.Att))
            {
                row.Controls.Add(new FileTile(this, m) { Tag = "img", Location = new Point(baseX, by) });
            }
            // Inline translation row.
            string tr;
            // A translation line appears only while _trans holds an entry for this id, including
            // the "…" placeholder.
            if (!m.Deleted && _trans.TryGetValue(m.Id, out tr))
            {
                row.Controls.Add(MakeTrout(tr));
            }
            // Reactions row.
            if (!m.Deleted && m.Reactions.Count > 0)
            {
                row.Controls.Add(BuildReactionRow(m));
            }

            // Direct children also raise EnterRow, because the pointer can enter a child without
            // entering the row's own area. Controls nested deeper, such as reaction pills, are not
            // hooked here.
            foreach (Control child in row.Controls)
            {
                child.MouseEnter += (s, e) => EnterRow(row);
            }
            HookSelect(row, row);
            // Reapplies the selection color so a rebuilt row keeps its selected look.
            if (IsSel(row)) row.BackColor = SelRowBg;
            return row;
        }

        /// <summary>Translation line shown under a message.</summary>
        private Label MakeTrout(string text)
        {
            // Placed at MineH rather than the row's baseX.
            return new Label
            {
                AutoSize = false,
                Tag = "trout",
                Font = Reg(10f),
                ForeColor = Good,
                BackColor = Bg,
                Text = text,
                Location = new Point(MineH, 0)
            };
        }

        /// <summary>Emoji pills under a message; "mine" pills are tinted accent
        /// and not clickable, the others add your vote.</summary>
        private Panel BuildReactionRow(ChatMessage m)
        {
            // Built only for messages with reactions; each pill is laid out left to right with a
            // 5px gap.
            Panel w = new Panel { Tag = "rx", BackColor = Bg };
            Font ef = new Font("Segoe UI Emoji", 9f);
            w.Disposed += (s, e) => ef.Dispose();
            int rx = 0;
            foreach (var r in m.Reactions)
            {
                string em = r.E;
                bool mine = r.Mine;
                Button pill = new Button
                {
                    Text = em + "  " + r.C,
                    Height = 25,
                    FlatStyle = FlatStyle.Flat,
                    Font = ef,
                    ForeColor = Ink,
                    BackColor = mine ? Hover : Card,
                    Cursor = Cursors.Hand,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                // Pill width is the measured text plus 18px. Example: text measuring 30px gives a
                // 48px pill and puts the next one at 53.
                pill.Width = TextRenderer.MeasureText(pill.Text, pill.Font).Width + 18;
                pill.Location = new Point(rx, 0);
                pill.FlatAppearance.BorderSize = 1;
                pill.FlatAppearance.BorderColor = mine ? Accent : Line;
                // Pills for the viewer's own reactions get no click handler, so they cannot be
                // toggled from here.
                if (!mine) pill.Click += (s, e) => ToggleReaction(m, em);
                w.Controls.Add(pill);
                rx += pill.Width + 5;
            }
            // rx includes the gap after the last pill; Math.Max keeps the width at least 1.
            w.Size = new Size(Math.Max(1, rx), 25);
            return w;
        }

        /// <summary>Quick-react; API errors surface as a toast.</summary>
        private async void ToggleReaction(ChatMessage m, string emoji)
        {
            if (m == null || Api == null) return;
            try
            {
                // The server's reaction list replaces the local one on m, which is the same object
                // held in _shown, so later rebuilds show it too; a null reply changes nothing.
                List<ChatReaction> rs = await Api.ReactAsync(m.Id, emoji);
                if (rs == null) return;
                m.Reactions.Clear();
                m.Reactions.AddRange(rs);
                RefreshReactionRow(m.Id);
            }
            catch (LauncherApi.ApiException ax) { Toast(MapErr(ax.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
        }

        /// <summary>Rebuilds JUST one message's reaction row in place (keeps
        /// the scroll position, no full conversation reload).</summary>
        private void RefreshReactionRow(long id)
        {
            Panel row = null;
            ChatMessage m = null;
            // Finds the row by its Tag id; if it is not on screen only the layout pass runs.
            foreach (Control c in _msgHost.Controls)
            {
                Panel p = c as Panel;
                ChatMessage pm = p == null ? null : p.Tag as ChatMessage;
                if (pm != null && pm.Id == id) { row = p; m = pm; break; }
            }
            if (row != null)
            {
                Control have = null;
                foreach (Control c in row.Controls)
                {
                    // The old reaction panel is identified by its "rx" tag, removed and disposed
                    // before a new one is added.
                    if (c is Panel && (string)c.Tag == "rx") have = c;
                }
                if (have != null)
                {
                    row.Controls.Remove(have);
                    have.Dispose();
                }
                // The new panel is added only when reactions remain, so removing the last reaction
                // leaves the row without a reaction line.
                if (m != null && !m.Deleted && m.Reactions.Count > 0)
                {
                    row.Controls.Add(BuildReactionRow(m));
                }
            }
            RelayoutMessagesCore();
        }

        /// <summary>Emoji palette opened above the anchor, clamped inside the panel.</summary>
        private void ShowReactPicker(ChatMessage m, Control near)
        {
            // Any open popup is dismissed through HidePop before this one is assigned to _pop.
            HidePop();
            Panel pp = new Panel { Size = new Size(284, 44), BackColor = Card };
            pp.Paint += (s, pe) => Round(pe.Graphics, new Rectangle(0, 0, pp.Width - 1, pp.Height - 1), 10, Card, Line);
            int rx = 6;
            foreach (string emo in ReactEmojis)
            {
                string ee = emo;
                Button pick = new Button
                {
                    Text = emo,
                    Size = new Size(30, 30),
                    Location = new Point(rx, 7),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Card,
                    Font = new Font("Segoe UI Emoji", 12f),
                    Cursor = Cursors.Hand
                };
                pick.FlatAppearance.BorderSize = 0;
                pick.FlatAppearance.MouseOverBackColor = Hover;
                pick.Click += (s, e) => { HidePop(); ToggleReaction(m, ee); };
                pp.Controls.Add(pick);
                // Buttons sit 34px apart from x 6 inside a fixed 284px palette.
                rx += 34;
            }
            // The anchor is the top-left of near, or the panel's centre when near is null,
            // converted to this panel's coordinates.
            Point anch = near != null
                ? near.PointToScreen(Point.Empty)
                : PointToScreen(new Point(Width / 2, Height / 2));
            Point cp = PointToClient(anch);
            // x follows the anchor but stays between 8 and Width − 292. Example: Width 600 and an
            // anchor at x 590 give 308. y sits 4px above the anchor but never above 8.
            int px = Math.Max(8, Math.Min(cp.X - 4, Width - pp.Width - 8));
            int py = Math.Max(8, cp.Y - pp.Height - 4);
            pp.Location = new Point(px, py);
            _pop = pp;
            Controls.Add(pp);
            pp.BringToFront();
        }

        /// <summary>Inline action bar (edit own / delete when you MAY / report
        /// other / translate / react).</summary>
        private Panel MessageActions(ChatMessage m)
        {
            Panel bar = new Panel { BackColor = Card, Height = 28 };
            var acts = new List<Button>();
            // The edit button also requires m.Mine, so only the viewer's own messages offer it.
            bool canEdit = m.Mine || _state.Me.Can("edit");
            // Delete is offered for own messages or with the "delete" permission.
            bool canDelete = m.Mine || _state.Me.Can("delete");
            if (m.Mine && canEdit)
            {
                acts.Add(MakeAct("✎", Soft, Tr("chat.edit"), () => PromptEdit(m)));
            }
            if (canDelete && !m.Deleted)
            {
                acts.Add(MakeAct("🗑", Accent, Tr("chat.mod.delete"), async () =>
                {
                    await Act("chatmod", "action=delete&id=" + m.Id);
                    // After the delete request the whole conversation is reloaded rather than
                    // patched.
                    RefreshConversation();
                }));
            }
            // Report is offered only for someone else's live message not already in _reported.
            if (!m.Mine && !m.Deleted && !_reported.Contains(m.Id))
            {
                acts.Add(MakeAct("⚑", Afk, Tr("chat.pf.report"), async () =>
                {
                    try
                    {
                        await Api.ReportMessageAsync(m.Id);
                        // After a successful report the bar is rebuilt, which drops the report
                        // button because the id is now in _reported.
                        _reported.Add(m.Id);
                        if (_hovered != null) ShowRowActions(_hovered);
                        else HideRowActions();
                    }
                    catch (LauncherApi.ApiException ax) { Toast(MapErr(ax.Code)); }
                    catch { Toast(Tr("chat.err.generic")); }
                }));
            }
            if (!m.Deleted && !string.IsNullOrEmpty(m.Body))
            {
                acts.Add(MakeAct("🌐", Good, Tr("chat.translate"), () => TranslateRow(m)));
            }
            if (!m.Deleted)
            {
                // The react picker anchors on _actions, the bar currently shown.
                acts.Add(MakeAct("😊", Soft, Tr("chat.react"), () => ShowReactPicker(m, _actions)));
            }
            // Buttons are 26px apart from x 4. Example: three buttons give a bar width of 4 + 78 +
            // 2 = 84.
            int ax0 = 4;
            foreach (Button b in acts)
            {
                b.Location = new Point(ax0, 3);
                bar.Controls.Add(b);
                ax0 += 26;
            }
            bar.Width = Math.Max(28, ax0 + 2);
            bar.Paint += (s, pe) => Round(pe.Graphics, new Rectangle(0, 0, bar.Width - 1, bar.Height - 1), 7, Card, Line);
            return bar;
        }

        /// <summary>One glyph button of the action bar, with a hover caption.</summary>
        private Button MakeAct(string glyph, Color fg, string tip, Action onClick)
        {
            Button b = new Button
            {
                Text = glyph,
                Size = new Size(22, 22),
                FlatStyle = FlatStyle.Flat,
                ForeColor = fg,
                BackColor = Card,
                Font = Reg(9f),
                Cursor = Cursors.Hand
            };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Hover;
            b.MouseEnter += (s, e) => ShowActName(b, tip);
            b.MouseLeave += (s, e) => HideActName();
            // Exceptions raised while onClick runs synchronously are swallowed here; async
            // handlers catch their own API errors.
            b.Click += (s, e) =>
            {
                try { onClick(); }
                catch { }
            };
            return b;
        }

        /// <summary>Caption above (or below, near the top) the hovered action button.</summary>
        private void ShowActName(Control btn, string text)
        {
            // Needs the action bar and a button, because the caption is positioned against
            // _actions.
            if (string.IsNullOrEmpty(text) || _actions == null || btn == null) return;
            // One caption label is created on first use and reused for every button after that.
            if (_actName == null)
            {
                _actName = new Label
                {
                    AutoSize = true,
                    Font = Reg(8.5f),
                    ForeColor = Ink,
                    BackColor = Card,
                    Padding = new Padding(7, 3, 7, 3),
                    Tag = "actname"
                };
                _actName.Paint += (s, pe) =>
                {
                    using (Pen pen = new Pen(Line))
                    {
                        pe.Graphics.DrawRectangle(pen, 0, 0, _actName.Width - 1, _actName.Height - 1);
                    }
                };
            }
            _actName.Text = text;
            // The caption lives in _msgHost, the same container as the rows.
            if (_actName.Parent != _msgHost) _msgHost.Controls.Add(_actName);
            int lx = _actions.Left + btn.Left - 4;
            int ly = _actions.Top - _actName.PreferredHeight - 3;
            // viewTop is 0 because child positions are already relative to the visible area. When
            // the caption would start above viewTop + 2 it goes 3px below the bar instead. Example:
            // a bar top of 10 and a 20px caption give y −13, so it moves below.
            int viewTop = 0;
            if (ly < viewTop + 2) ly = _actions.Bottom + 3;
            // x is clamped so the caption stays at least 4px from the left edge and 6px from the
            // right edge.
            lx = Math.Max(4, Math.Min(lx, _msgHost.ClientSize.Width - _actName.PreferredWidth - 6));
            _actName.Location = new Point(lx, ly);
            _actName.BringToFront();
            _actName.Visible = true;
        }

        private void HideActName()
        {
            if (_actName != null) _actName.Visible = false;
        }

        /// <summary>Switches a message into inline edit and focuses the box.</summary>
        private void PromptEdit(ChatMessage m)
        {
            // Deleted messages cannot be edited.
            if (m == null || m.Deleted) return;
            HidePop();
            HideActName();
            _editingId = m.Id;
            // Rebuilds every row so the row with _editingId now holds the TextBox. While
            // _editingId is non-zero, ChangedSinceShown reports no changes, so polling does not
            // rebuild the editor away.
            RedrawShown();
            foreach (Control c in _msgHost.Controls)
            {
                Panel p = c as Panel;
                ChatMessage pm = p == null ? null : p.Tag as ChatMessage;
                if (pm == null || pm.Id != m.Id) continue;
                foreach (Control child in p.Controls)
                {
                    // Puts the caret at the end of the text and scrolls the row into view;
                    // scrolling errors are ignored.
                    if (child is TextBox && (string)child.Tag == "edit")
                    {
                        TextBox tb = (TextBox)child;
                        tb.Focus();
                        tb.SelectionStart = tb.TextLength;
                        tb.SelectionLength = 0;
                        try { _msgHost.ScrollControlIntoView(p); }
                        catch { }
                    }
                }
            }
        }

        private void CancelInlineEdit()
        {
            // Does nothing when no message is being edited.
            if (_editingId == 0) return;
            _editingId = 0;
            RedrawShown();
        }

        /// <summary>Sends an edited body; an unchanged one just leaves edit mode.</summary>
        private void SaveInlineEdit(ChatMessage m, string val)
        {
            val = (val ?? "").Trim();
            // Compared after trimming both sides, so whitespace-only changes just leave edit mode
            // without a request.
            if (val == (m.Body ?? "").Trim())
            {
                CancelInlineEdit();
                return;
            }
            // An empty body is refused unless the message carries an image or video (AttType 1 or
            // 2); the editor then stays open.
            if (val.Length == 0 && m.AttType != 1 && m.AttType != 2) return;
            // Clearing _editingId before the request lets the later refresh render normal rows.
            // The editor stays on screen until that refresh runs.
            _editingId = 0;
            // The continuation runs after the request finishes, whether or not it succeeded.
            // BeginInvoke hands RefreshConversation back to the control's thread, and a failure to
            // post is ignored.
            Act("chatmod", "action=edit&id=" + m.Id + "&body=" + Uri.EscapeDataString(val)).ContinueWith((Task _) =>
            {
                try { BeginInvoke(new Action(RefreshConversation)); }
                catch { }
            });
        }

        /// <summary>Rebuilds every shown row from the cached messages.</summary>
        private void RedrawShown()
        {
            // Rows are rebuilt from a copy of _shown, so grouping and the edit state are
            // recomputed for every message.
            var keep = new List<ChatMessage>(_shown);
            bool stick = _stick;
            // _lastId must return to 0, or AppendMessages would skip every kept message as already
            // seen.
            _lastId = 0;
            _shown.Clear();
            ClearMessageRows();
            // _stick is restored to its value from before the clear, so AppendMessages decides
            // whether to scroll on that value.
            _stick = stick;
            AppendMessages(keep);
            if (keep.Count > 0) RelayoutMessagesCore();
        }

        /// <summary>Removes every control from _msgHost and disposes the message rows.</summary>
        private void ClearMessageRows()
        {
            var old = new List<Control>();
            foreach (Control c in _msgHost.Controls)
            {
                if (c.Tag is ChatMessage) old.Add(c);
            }
            _msgHost.Controls.Clear();
            // Disposal waits for the current message, since a row may be raising the event that led here.
            Action free = () => { foreach (Control c in old) c.Dispose(); };
            if (IsHandleCreated) BeginInvoke(free); else free();
        }

        /// <summary>Toggles the translation line of a message.</summary>
        private async void TranslateRow(ChatMessage m)
        {
            if (m == null || string.IsNullOrEmpty(m.Body) || Api == null) return;
            // A second click on Translate hides the line and drops the cached text instead of
            // translating again.
            if (_trans.ContainsKey(m.Id))
            {
                _trans.Remove(m.Id);
                RefreshTroutFor(m.Id);
                return;
            }
            // The "…" placeholder shows at once while the request runs.
            _trans[m.Id] = "…";
            RefreshTroutFor(m.Id);
            try
            {
                string res = await Api.TranslateAsync(m.Body, LauncherText.CurrentIso);
                // If the entry vanished during the wait, because it was toggled off or trimmed
                // with its message, the result is discarded.
                if (!_trans.ContainsKey(m.Id)) return;
                // An empty result and a failure both show "🌐 —".
                _trans[m.Id] = string.IsNullOrEmpty(res) ? "🌐 —" : "🌐 " + res;
                RefreshTroutFor(m.Id);
            }
            catch
            {
                if (_trans.ContainsKey(m.Id))
                {
                    _trans[m.Id] = "🌐 —";
                    RefreshTroutFor(m.Id);
                }
            }
        }

        /// <summary>Replaces one message's translation line in place.</summary>
        private void RefreshTroutFor(long id)
        {
            Panel row = null;
            foreach (Control c in _msgHost.Controls)
            {
                Panel p = c as Panel;
                ChatMessage pm = p == null ? null : p.Tag as ChatMessage;
                if (pm != null && pm.Id == id) { row = p; break; }
            }
            if (row != null)
            {
                Label have = null;
                foreach (Control c in row.Controls)
                {
                    // The old line is found by its "trout" tag, then removed and disposed; a new
                    // one is added only while _trans holds the id.
                    if (c is Label && (string)c.Tag == "trout") have = (Label)c;
                }
                if (have != null)
                {
                    row.Controls.Remove(have);
                    have.Dispose();
                }
                string tr;
                if (_trans.TryGetValue(id, out tr)) row.Controls.Add(MakeTrout(tr));
            }
            RelayoutMessagesCore();
        }

        // Build a mention-aware body label for a message. The mentioned word
        // itself is linked (WhatsApp-style "link on the message"): click opens
        // that user's profile. URLs render as links too; otherwise a plain
        // label.
        Label MakeBody(ChatMessage m, int x, int y) {
            string body = m.Deleted ? ("🚫 " + Tr("chat.deleted")) : m.Body;
            // WhatsApp-style "Edited" mark (also inside the in-place editor).
            if (!m.Deleted && m.Edited) body += "  " + Tr("chat.edited");
            // One flag per character records which spans are already linked. The length is at
            // least 1 so an empty body still gets an array.
            bool[] taken = new bool[Math.Max(1, body.Length)];
            List<int[]> urlRanges = new List<int[]>();
            // URLs are claimed before mentions, so an "@name" inside a URL never becomes a second
            // link.
            if (!m.Deleted) foreach (System.Text.RegularExpressions.Match mu in UrlRx.Matches(body)) {
                // Trailing punctuation is left out of the link. For "see x.com)." the link covers
                // "x.com" only.
                int start = mu.Index, end = mu.Index + mu.Value.TrimEnd('.', ',', ')', ']', '}', '!', '?').Length;
                if (end - start > 0) { urlRanges.Add(new int[] { start, end - start }); for (int k = start; k < end && k < taken.Length; k++) taken[k] = true; }
            }
            List<int[]> mentionRanges = new List<int[]>();
            List<string> mentionNames = new List<string>();
            if (!m.Deleted && m.Mentions != null && m.Mentions.Count > 0) {
                List<string> names = new List<string>(m.Mentions);
                // Names are tried longest first, so "@Annabel" is claimed before "@Anna" can take
                // its first five characters.
                names.Sort(delegate(string a, string b) { return (b == null ? 0 : b.Length) - (a == null ? 0 : a.Length); });
                foreach (string name in names) {
                    if (String.IsNullOrEmpty(name)) continue;
                    string needle = "@" + name;
                    int pos = 0;
                    while (pos <= body.Length - needle.Length) {
                        // Matching ignores case, but the link keeps the member name as given in
                        // Mentions.
                        int idx = body.IndexOf(needle, pos, StringComparison.OrdinalIgnoreCase);
                        if (idx < 0) break;
                        bool hit = true;
                        // An occurrence that overlaps an already claimed span is skipped. The
                        // search still moves past it.
                        for (int k = idx; k < idx + needle.Length; k++) if (taken[k]) { hit = false; break; }
                        if (hit) { for (int k = idx; k < idx + needle.Length; k++) taken[k] = true; mentionRanges.Add(new int[] { idx, needle.Length }); mentionNames.Add(name); }
                        pos = idx + needle.Length;
                    }
                }
            }
            if (urlRanges.Count > 0 || mentionRanges.Count > 0) {
                // One colour serves all links in a label, so a body with any mention uses the
                // mention colour for its URLs too.
                Color linkColor = mentionRanges.Count > 0 ? Accent : Blue;
                LinkLabel ll = new LinkLabel {
                    AutoSize = false, Location = new Point(x, y), Font = Reg(10.5f), Text = body, Tag = "body",
                    ForeColor = Ink, LinkColor = linkColor, ActiveLinkColor = Accent, VisitedLinkColor = linkColor,
                    BackColor = Bg, LinkBehavior = LinkBehavior.HoverUnderline
                };
                foreach (int[] r in urlRanges) ll.Links.Add(r[0], r[1], body.Substring(r[0], r[1]));
                for (int i = 0; i < mentionRanges.Count; i++) ll.Links.Add(mentionRanges[i][0], mentionRanges[i][1], "mn:" + mentionNames[i]);
                ll.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) {
                    Touch();
                    string data = e.Link.LinkData != null ? e.Link.LinkData.ToString() : "";
                    // Mention links carry an "mn:" prefix in LinkData, which keeps them apart from
                    // URL links.
                    if (data.StartsWith("mn:")) { OpenMentionProfile(data.Substring(3), s as Control); return; }
                    string target = WebLinkTarget(data);
                    if (target == null) return;
                    try { System.Diagnostics.Process.Start(target); } catch {}
                };
                return ll;
            }
            Label plain = new Label { AutoSize = false, Location = new Point(x, y), Font = Reg(10.5f), Tag = "body",
                                      ForeColor = m.Deleted ? Faint : Ink, Text = body };
            if (m.Deleted) plain.Font = Italic(9.5f);
            return plain;
        }
        // Web address for a link in a message body; anything that is not http(s) yields null.
        static string WebLinkTarget(string data) {
            if (String.IsNullOrEmpty(data)) return null;
            Uri u;
            if (!Uri.TryCreate(data, UriKind.Absolute, out u)) Uri.TryCreate("http://" + data, UriKind.Absolute, out u);
            // Only http and https pass, so a link never starts a local program or another protocol
            // handler.
            if (u == null || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return null;
            return u.AbsoluteUri;
        }

        /// <summary>Opens the profile of a mentioned member by display name.</summary>
        private void OpenMentionProfile(string name, Control near)
        {
            if (string.IsNullOrEmpty(name)) return;
            // The first member whose name matches ignoring case is opened; no match does nothing.
            foreach (ChatMember mem in _state.Members)
            {
                if (string.Equals(mem.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    OpenProfileByAcc(mem.Account, mem.Name, near);
                    return;
                }
            }
        }
    }
}
