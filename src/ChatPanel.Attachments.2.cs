/*
 * Handles several chat panel features: @mention autocomplete in the input box, the input bar's
 * blocked state, the emoji picker, sending an image attachment, profile popups with friend, block
 * and moderation actions, the role menu, the personal and presence menus, and opening the shop
 * overlay. The popups share the `_pop` field. Each builder adds its panel to `Controls` and
 * records it there. `ShowEmoji` and `ShowMyMenu` close an already open popup instead of opening a
 * second one. For mentions, `MnacUpdate` reads the token at the caret, `MnacCandidates` filters
 * and ranks names, and `MnacAccept` rewrites the text while `_mnacBusy` makes `MnacUpdate` return
 * early. Server actions go through `Act` or `Api` calls, usually followed by `HidePop` and
 * `LoadStateNow`.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        // ================= @mention autocomplete =================
        List<ChatMember> MnacCandidates(string partial)
        {
            // A null partial becomes empty, and an empty prefix lets every name through the
            // `StartsWith` filter below.
            string pre = (partial ?? "").ToLowerInvariant();
            // Deduplicates by lowercased name. `Members` is enumerated before `Friends`, so when a
            // name appears in both lists the `Members` entry is the one kept.
            var seen = new HashSet<string>();
            var list = new List<ChatMember>();
            foreach (ChatMember cm in _state.Members.Concat(_state.Friends))
            {
                string name = cm.Name ?? "";
                // Empty names and names containing a space are never offered.
                if (name == "" || name.IndexOf(' ') >= 0) continue;
                string low = name.ToLowerInvariant();
                // A name is added to `seen` only after it passes the prefix test, but a later
                // entry with the same lowercased name would fail that same test, so the result is
                // unchanged.
                if (seen.Contains(low)) continue;
                if (pre.Length > 0 && !low.StartsWith(pre)) continue;
                seen.Add(low);
                list.Add(cm);
            }
            // Online entries (`Status` not 0) sort before offline ones (`Status` 0), then by name
            // ignoring case. For example, "bob" with `Status` 2 comes before "al" with `Status` 0.
            list.Sort((a, b) =>
            {
                int offA = a.Status == 0 ? 1 : 0;
                int offB = b.Status == 0 ? 1 : 0;
                if (offA != offB) return offA - offB;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            // At most six candidates are returned, which matches the six-row height cap in
            // `MnacUpdate`.
            return list.Take(6).ToList();
        }

        void MnacUpdate()
        {
            // `_mnacBusy` is true only while `MnacAccept` replaces the input text, so any update
            // triggered by that change is ignored.
            if (_mnacBusy) return;
            int start;
            string token;
            // The popup is hidden when there is no token at the caret or the token is longer than
            // 20 characters.
            if (!MnacToken(_input.Text, _input.SelectionStart, out start, out token) || token.Length > 20)
            {
                MnacHide();
                return;
            }
            List<ChatMember> found = MnacCandidates(token);
            if (found.Count == 0)
            {
                MnacHide();
                return;
            }
            // `_mnacItems` and the list box rows are filled from the same list in the same order.
            // `Mnac_DrawItem` and `MnacAccept` index `_mnacItems` by row, so the two must stay
            // aligned.
            _mnacItems = found;
            _mnacStart = start;
            _mnac.BeginUpdate();
            _mnac.Items.Clear();
            foreach (ChatMember cm in found)
                _mnac.Items.Add(cm.Name);
            _mnac.EndUpdate();
            // The first candidate is preselected so that accepting immediately picks the
            // top-ranked name.
            _mnac.SelectedIndex = 0;
            // Height is rows times `ItemHeight` plus 2. For example, three candidates with an
            // `ItemHeight` of 20 give 62 pixels.
            int h = Math.Min(6, found.Count) * _mnac.ItemHeight + 2;
            // Width follows the input wrapper minus 80, clamped to 160..280. A 300-pixel wrapper
            // gives 220, and a 150-pixel wrapper gives 160.
            int w = Math.Max(160, Math.Min(280, _inputWrap.Width - 80));
            _mnac.Size = new Size(w, h);
            // The list sits just above the input wrapper, with a 4-pixel gap and a 16-pixel indent
            // from its left edge.
            _mnac.Location = new Point(_inputWrap.Left + 16, _inputWrap.Top - h - 4);
            _mnac.Visible = true;
            _mnac.BringToFront();
        }

        void MnacHide()
        {
            if (_mnac.Visible) _mnac.Visible = false;
            // A null `_mnacItems` and a `_mnacStart` of -1 mark that no autocomplete is active,
            // which makes `MnacAccept` refuse to act.
            _mnacItems = null;
            _mnacStart = -1;
        }

        void MnacAccept(int idx)
        {
            // An out-of-range index or an inactive state only hides the list.
            if (_mnacItems == null || idx < 0 || idx >= _mnacItems.Count || _mnacStart < 0)
            {
                MnacHide();
                return;
            }
            ChatMember who = _mnacItems[idx];
            string text = _input.Text;
            int caret = _input.SelectionStart;
            // If the caret has moved before the token start, the caret is treated as the end of
            // the text, so the whole rest of the text is replaced. For example, with "hi @jo", a
            // start of 3 and a caret of 1, the caret becomes 6, the tail is empty, and the result
            // is "hi @Name ".
            if (caret < _mnacStart) caret = text.Length;
            string head = text.Substring(0, _mnacStart);
            // Everything from the token start to the caret (the partially typed name) is dropped.
            // The text after the caret is kept.
            string tail = text.Substring(Math.Min(caret, text.Length));
            // The inserted text carries its own "@" and a trailing space, so typing can continue
            // directly.
            string ins = "@" + who.Name + " ";
            // The busy flag brackets the `Text` and selection changes so that `MnacUpdate` does
            // not reopen the list while the text is being rewritten.
            _mnacBusy = true;
            _input.Text = head + ins + tail;
            // Assigning `Text` resets the caret, so it is placed again just after the inserted
            // space.
            _input.SelectionStart = (head + ins).Length;
            _input.SelectionLength = 0;
            _mnacBusy = false;
            _input.Focus();
            MnacHide();
        }

        void Mnac_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Guards against the index -1 that owner-draw list boxes pass when empty, and against
            // rows drawn after `_mnacItems` was cleared.
            if (e.Index < 0 || _mnacItems == null || e.Index >= _mnacItems.Count) return;
            ChatMember cm = _mnacItems[e.Index];
            using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Hover : Card))
                e.Graphics.FillRectangle(bg, e.Bounds);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // An 8-pixel status dot uses `Good` for any nonzero status and `Faint` for offline.
            using (var dot = new SolidBrush(cm.Status != 0 ? Good : Faint))
                e.Graphics.FillEllipse(dot, e.Bounds.X + 8, e.Bounds.Y + 8, 8, 8);
            using (var ink = new SolidBrush(Ink))
                e.Graphics.DrawString(cm.Name, _mnac.Font, ink, e.Bounds.X + 22, e.Bounds.Y + 4);
        }

        // ================= Input bar =================
        void UpdateInputBar()
        {
            string text = "";
            bool blocked = false;
            // Muting is checked first, so a muted user sees the muted note even in a read-only
            // channel.
            if (_state.Me.Muted)
            {
                text = Tr("chat.mutedbar");
                blocked = true;
            }
            else if (_scope == "channel")
            {
                // The channel is found by comparing its `Id` as a string with `_target`. An
                // unknown id leaves the bar unblocked.
                ChatChannel ch = _state.Channels.FirstOrDefault(c => c.Id.ToString() == _target);
                // Staff can still type in read-only channels.
                if (ch != null && ch.ReadOnly && !_state.Me.Staff)
                {
                    text = Tr("chat.readonly");
                    blocked = true;
                }
            }
            _note.Text = text;
            _note.Visible = blocked;
            // The input box, send, emoji and attach buttons are shown or hidden together, opposite
            // to the note.
            _inputBox.Visible = !blocked;
            _send.Visible = !blocked;
            _emoji.Visible = !blocked;
            _attach.Visible = !blocked;
            // The DM delete button depends only on being in a DM with a target, not on the blocked
            // state.
            _dmDelete.Visible = _scope == "dm" && _target != "";
        }

        void ConfirmDmClear()
        {
            // This only applies inside a DM with a selected partner.
            if (_scope != "dm" || _target == "") return;
            Touch();
            // Nothing is sent unless the user answers Yes.
            if (MessageBox.Show(Fmt("chat.dm.clearq", _targetTitle), "AlnoVio Online",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // The continuation does not inspect `t`, so the view is refreshed whether or not the
            // clear request failed.
            Act("chatprofile", "action=dmclear&with=" + Uri.EscapeDataString(_target)).ContinueWith(t =>
            {
                try
                {
                    // `BeginInvoke` moves the refresh onto the UI thread. The empty catch swallows
                    // the exception it throws when the panel's handle no longer exists.
                    BeginInvoke((Action)delegate
                    {
                        RefreshConversation();
                        LoadStateNow();
                    });
                }
                catch
                {
                }
            });
        }

        void StyleInputBtn(Button b)
        {
            b.Size = new Size(34, 34);
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = InputBg;
            b.ForeColor = Ink;
            b.Font = new Font("Segoe UI Emoji", 11);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Hover;
            // The button's region is clipped to a 34x34 rounded rectangle with a radius of 8,
            // matching the size set above.
            b.Region = RoundRegion(34, 34, 8);
        }

        void UpdateInputHeight()
        {
            // A null `Lines` counts as one line, and empty text, which yields zero lines, is
            // raised to one below.
            int lines = _input.Lines != null ? _input.Lines.Length : 1;
            if (lines < 1) lines = 1;
            // Each extra line adds 18 pixels, up to five extra lines. Four lines give `InputH` +
            // 54, and ten lines give `InputH` + 90.
            int h = InputH + Math.Min(5, lines - 1) * 18;
            // A relayout only happens when the height actually changes.
            if (h != _inputH)
            {
                _inputH = h;
                DoLayout();
            }
        }

        void ShowEmoji()
        {
            // Calling this again while any popup is open closes that popup instead of opening the
            // picker.
            if (_pop != null) { HidePop(); return; }
            Touch();
            const int cols = 8, cell = 30, padX = 8, hdr = 26;
            // Panel width is 8 × 30 + 16 = 256. With 20 emojis, rows is ceil(20 / 8) = 3, so the
            // height is 26 + 90 + 12 = 128.
            int w = cols * cell + padX * 2, rows = (int)Math.Ceiling(Emojis.Length / (double)cols);
            var p = new Panel { Size = new Size(w, hdr + rows * cell + padX + 4), BackColor = Card };
            p.Paint += delegate (object s, PaintEventArgs e)
            {
                Round(e.Graphics, new Rectangle(0, 0, p.Width, p.Height), 12, Card, Line);
            };
            for (int i = 0; i < Emojis.Length; i++)
            {
                // `em` is declared inside the loop, so each button's click handler captures its
                // own emoji.
                string em = Emojis[i];
                var b = new Button
                {
                    Text = em,
                    Size = new Size(cell - 2, cell - 2),
                    Location = new Point(padX + i % cols * cell, hdr + i / cols * cell),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Card,
                    Font = new Font("Segoe UI Emoji", 12),
                    Cursor = Cursors.Hand
                };
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Hover;
                b.Click += delegate { InsertAtCaret(em); HidePop(); };
                p.Controls.Add(b);
            }
            // The picker is placed left of the right-hand panel and above the current input
            // height, never closer than 8 pixels to the panel's top-left.
            int x = Math.Max(8, this.Width - _right.Width - p.Width - 70);
            int y = Math.Max(8, this.Height - _inputH - p.Height - 6);
            p.Location = new Point(x, y);
            _pop = p;
            this.Controls.Add(p);
            p.BringToFront();
            AddCloseX(p);
        }
        void InsertAtCaret(string s)
        {
            int pos = _input.SelectionStart;
            // The insert position is clamped to the text length. Because setting `Text` resets the
            // caret, the caret is then moved past the inserted string.
            _input.Text = _input.Text.Insert(Math.Min(pos, _input.Text.Length), s);
            _input.SelectionStart = pos + s.Length;
            _input.Focus();
        }
        async Task AttachImage()
        {
            // Nothing happens without a conversation target or if the picker returns null.
            if (_target == "") return;
            string path = PickImage();
            if (path == null) return;
            Touch();
            _stick = true;
            // The attach button stays disabled for the whole upload and send, and the finally
            // block re-enables it even on failure.
            _attach.Enabled = false;
            try
            {
                Toast("📷 …");
                // The string returned by the upload is passed as the last argument of
                // `ChatSendAsync`, together with the trimmed input text as the caption.
                string msg = await Api.ChatUploadImageAsync(path);
                string cap = _input.Text.Trim();
                await Api.ChatSendAsync(_scope, _target, cap, 1, msg);
                // The input is cleared only after the send succeeds, so a failure keeps the
                // caption.
                _input.Text = "";
                // `_target` is captured before fetching. If the user switches conversations while
                // awaiting, the fetched messages are not appended to the new one.
                string tgt = _target;
                // This fetches messages newer than `_lastId` so the sent image appears without a
                // full reload.
                List<ChatMessage> got = await Api.FetchChatAsync(_scope, _target, _lastId, true, ChannelVisibleNow(), null);
                if (got != null && tgt == _target) AppendMessages(got);
                ScrollBottom();
                if (_scope == "dm") LoadStateNow();
                UpdateInputBar();
            }
            catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
            catch
            {
                Toast(Tr("chat.err.generic"));
            }
            finally
            {
                _attach.Enabled = true;
            }
        }

        // ================= Profiles =================
        void OpenProfileFromMsg(ChatMessage m, Control near)
        {
            Touch();
            // The sender is looked up in `Members` first, then `Friends`. If both miss, a member
            // is built from the message's own fields and shown with `Status` 1.
            ChatMember who = _state.Members.FirstOrDefault(x => x.Account == m.From);
            if (who == null)
                who = _state.Friends.FirstOrDefault(x => x.Account == m.From);
            if (who == null) who = new ChatMember
            {
                Account = m.From,
                Name = m.FromName,
                Avatar = m.Avatar,
                AvatarKind = m.AvatarKind,
                Color = m.Color,
                Owner = m.Owner,
                Status = 1
            };
            ShowProfile(who, near);
        }

        public void OpenMyProfile()
        {
            Touch();
            ChatMe me = _state.Me;
            // If the user's own account is in neither list, no profile opens.
            ChatMember who = _state.Members.FirstOrDefault(x => x.Account == me.Account)
                ?? _state.Friends.FirstOrDefault(x => x.Account == me.Account);
            if (who != null)
                ShowProfile(who, _mine);
        }

        void OpenProfileByAcc(string acc, string name, Control near)
        {
            if (string.IsNullOrEmpty(acc)) return;
            Touch();
            ChatMember who = _state.Members.FirstOrDefault(x => x.Account == acc);
            if (who == null)
                who = _state.Friends.FirstOrDefault(x => x.Account == acc);
            // The fallback member uses the account as its name when no name is given, and shows as
            // offline (`Status` 0).
            if (who == null) who = new ChatMember
            {
                Account = acc,
                Name = string.IsNullOrEmpty(name) ? acc : name,
                Status = 0
            };
            ShowProfile(who, near);
        }

        async void MuteWithPrompt(string account, string name)
        {
            string input = Prompt(Tr("chat.mod.mute") + " · " + Tr("chat.mod.minutes"), "10");
            if (string.IsNullOrEmpty(input)) return;
            int mins;
            // Only digits are kept. "15 min" gives 15 and "1a2" gives 12. An input with no digits,
            // zero, or a number too large for `int` shows the generic error.
            if (!int.TryParse(new string(input.Trim().Where(char.IsDigit).ToArray()), out mins) || mins <= 0)
            {
                Toast(Tr("chat.err.generic"));
                return;
            }
            try
            {
                await Api.ChatModActionAsync("action=mute&who=" + Uri.EscapeDataString(account) + "&minutes=" + mins.ToString());
                Toast("✓ " + Tr("chat.mod.mute") + " · " + name + " · " + mins.ToString() + " " + Tr("chat.mod.minutes"));
            }
            catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
            catch
            {
                Toast(Tr("chat.err.generic"));
            }
        }

        // yyyy-mm-dd… → dd.mm.yyyy
        static string FmtSince(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Input that does not split into exactly three dash-separated parts within its first
            // ten characters is returned unchanged.
            string[] parts = (s.Length >= 10 ? s.Substring(0, 10) : s).Split('-');
            if (parts.Length != 3) return s;
            return parts[2] + "." + parts[1] + "." + parts[0];
        }

        void ShowProfile(ChatMember m, Control near)
        {
            // `mine` switches the popup between self actions (edit, roles) and actions on another
            // user.
            bool mine = m.Account == _state.Me.Account;
            // Any open popup is closed first, so at most one is shown.
            HidePop();
            var p = new Panel { Size = new Size(268, 460), BackColor = Card };
            p.Paint += delegate (object s, PaintEventArgs e)
            {
                Round(e.Graphics, new Rectangle(0, 0, p.Width, p.Height), 12, Card, Line);
            };
            ShopStyle frame = ShopStyle.Parse(this, m.Frame);
            int avSize = 56;
            // With a valid frame, `frame.Reserve(56)` gives the avatar's full size and the text
            // column starts 10 pixels to its right. Without a frame, a 64-pixel box is used and
            // the text starts at x = 90.
            int av = frame.Ok ? frame.Reserve(avSize) : 64;
            int tx = frame.Ok ? 12 + av + 10 : 90;
            // Zoom is offered only for `AvatarKind` 1 with a non-empty avatar and an existing
            // `Api`. Otherwise the URL is empty and the avatar is not clickable.
            string aurl = m.AvatarKind == 1 && !string.IsNullOrEmpty(m.Avatar) && Api != null ? Api.AvatarUrl(1, m.Avatar) : "";

            Control avatar;
            if (frame.Ok)
            {
                avatar = new FramedAvatar(this, avSize, frame, m.AvatarKind, m.Avatar, m.Name, m.Status) { Location = new Point(12, 12) };
                if (!string.IsNullOrEmpty(aurl))
                    avatar.Click += delegate { ShowImageZoom(aurl, false, m.Frame); };
            }
            else
            {
                var box = new AvatarBox(this) { Size = new Size(64, 64), Location = new Point(16, 16) };
                box.Set(m.AvatarKind, m.Avatar, m.Name, m.Status);
                if (!string.IsNullOrEmpty(aurl))
                {
                    box.Cursor = Cursors.Hand;
                    box.Click += delegate { ShowImageZoom(aurl, false, m.Frame); };
                }
                avatar = box;
            }

            // `tw` is the text column width, leaving a 12-pixel right margin.
            int tw = p.Width - tx - 12;
            ShopStyle tag = ShopStyle.Parse(this, m.Nametag);
            Control nameCtl;
            // Only a valid nametag of type "text" uses the effect label. Anything else falls back
            // to a plain label with an ellipsis.
            if (tag.Ok && tag.Type == "text")
                nameCtl = new NameFxLabel(this, tag, m.Name, Bold(13f), NameColor(m.Color, m.Owner, Ink), 0) { Location = new Point(tx, 18) };
            else
                nameCtl = new Label
                {
                    Text = m.Name,
                    ForeColor = NameColor(m.Color, m.Owner, Ink),
                    Font = Bold(13f),
                    AutoSize = false,
                    Size = new Size(tw, 24),
                    Location = new Point(tx, 18),
                    AutoEllipsis = true
                };
            // The visits count is appended only when it is positive.
            var status = new Label
            {
                Text = StatusText(m.Status) + (m.Visits > 0 ? "  ·  👣 " + m.Visits.ToString() : ""),
                ForeColor = StatusColor(m.Status),
                Font = Reg(8.5f),
                AutoSize = false,
                Size = new Size(tw, 16),
                Location = new Point(tx, 42)
            };
            p.Controls.Add(avatar);
            p.Controls.Add(nameCtl);
            p.Controls.Add(status);

            // Role pills flow from (`tx`, 62) and wrap 20 pixels lower when the next pill would
            // pass `p.Width` - 12. `any` keeps the first pill on the first row even if it is too
            // wide. With a 268-pixel panel, a pill 70 wide at `rx` = 200 wraps.
            int ry = 62;
            int rx = tx;
            bool any = false;
            if (m.Roles != null)
            {
                foreach (ChatRoleTag r in m.Roles)
                {
                    Label pill = RolePill(Rn(r.Name), HexColor(r.Color, Soft));
                    if (any && rx + pill.Width > p.Width - 12)
                    {
                        rx = tx;
                        ry += 20;
                    }
                    pill.Location = new Point(rx, ry);
                    p.Controls.Add(pill);
                    rx += pill.Width + 5;
                    any = true;
                }
            }

            // Content below starts under the role rows and, when framed, under the avatar plus 12
            // pixels. The unframed avatar ends at 80, which `ry` + 26 (at least 88) already
            // clears.
            int y = Math.Max(ry + 26, frame.Ok ? 12 + av + 12 : 0);
            if (!string.IsNullOrEmpty(m.Since))
            {
                var since = new Label
                {
                    Text = "📅 " + Tr("chat.pf.since") + ": " + FmtSince(m.Since),
                    ForeColor = Faint,
                    Font = Reg(8.5f),
                    AutoSize = false,
                    Size = new Size(236, 16),
                    Location = new Point(16, y)
                };
                p.Controls.Add(since);
                y += 22;
            }
            if (!string.IsNullOrEmpty(m.About))
            {
                var about = new Label
                {
                    Text = m.About,
                    ForeColor = Soft,
                    Font = Reg(9f),
                    AutoSize = false,
                    Size = new Size(236, 0),
                    Location = new Point(16, y),
                    MaximumSize = new Size(236, 0)
                };
                // The text is measured with word wrapping at 236 pixels and the label height is
                // clamped to 16..72, so long text is cut off.
                Size sz = TextRenderer.MeasureText(m.About, about.Font, new Size(236, 0), TextFormatFlags.WordBreak);
                about.Height = Math.Min(72, Math.Max(16, sz.Height));
                p.Controls.Add(about);
                y += about.Height + 8;
            }

            // On one's own profile, only edit and (for the owner) roles are shown, and the method
            // returns before the friend, block and moderation buttons.
            if (mine)
            {
                y = Btn(p, y, "✏️ " + Tr("chat.pf.editprofile"), Accent, true, () =>
                {
                    HidePop();
                    ShowMyMenu();
                });
                if (_state.Me.Owner)
                    y = Btn(p, y, "👑 " + Tr("chat.mod.roles") + " ▾", Card, false, () => RoleMenu(m));
                p.Height = y + 12;
                PlacePopup(p, near);
                return;
            }

            // `blocked` and `friend` are read once when the popup is built. The button handlers
            // use these captured values.
            bool blocked = _state.Blocks.Contains(m.Account);
            bool friend = _state.Friends.Any(f => f.Account == m.Account);
            y = Btn(p, y, Tr("chat.pf.dm"), Accent, true, () =>
            {
                HidePop();
                SelectDm(m.Account, m.Name);
            });
            // Blocked users get no friend button. Removing a friend sends "who=" while adding
            // sends "to=".
            if (!blocked)
            {
                y = Btn(p, y, friend ? Tr("chat.pf.removefriend") : Tr("chat.pf.addfriend"), Card, false, async () =>
                {
                    await Act("chatprofile", "action=" + (friend ? "friendremove&who=" : "friendadd&to=") + Uri.EscapeDataString(m.Account));
                    HidePop();
                    LoadStateNow();
                });
            }
            y = Btn(p, y, blocked ? Tr("chat.pf.unblock") : Tr("chat.pf.block"), Card, false, async () =>
            {
                await Act("chatprofile", "action=" + (blocked ? "unblock" : "block") + "&who=" + Uri.EscapeDataString(m.Account));
                HidePop();
                LoadStateNow();
            });

            // Moderation appears only for non-owners whose `Power` is strictly below the caller's.
            if (!m.Owner && m.Power < _state.Me.Power)
            {
                ChatMe me = _state.Me;
                // The divider is added only if at least one moderation permission will add a
                // button below it.
                if (me.Can("mute") || me.Can("ban") || me.Can("lockname") || me.Can("removename") || me.Can("roles"))
                {
                    y += 4;
                    p.Controls.Add(Divider(y, 240));
                    y += 8;
                }
                if (me.Can("mute"))
                {
                    y = Btn(p, y, Tr("chat.mod.mute") + " · " + Tr("chat.mod.minutes") + "…", Card, false, () =>
                    {
                        // Account and name are copied before `HidePop` runs, and the prompt is
                        // opened after the popup has closed.
                        string acc = m.Account;
                        string nm = m.Name;
                        HidePop();
                        MuteWithPrompt(acc, nm);
                    });
                }
                if (me.Can("lockname"))
                {
                    y = Btn(p, y, Tr("chat.mod.lock"), Card, false, async () =>
                    {
                        await Act("chatmod", "action=lockname&who=" + Uri.EscapeDataString(m.Account));
                        HidePop();
                    });
                }
                if (me.Can("removename"))
                {
                    y = Btn(p, y, Tr("chat.mod.removename"), Card, false, async () =>
                    {
                        await Act("chatmod", "action=removename&who=" + Uri.EscapeDataString(m.Account));
                        HidePop();
                    });
                }
                if (me.Can("roles"))
                    y = Btn(p, y, "👑 " + Tr("chat.mod.roles") + " ▾", Card, false, () => RoleMenu(m));
                if (me.Can("ban"))
                {
                    y = Btn(p, y, Tr("chat.mod.ban"), Accent, false, async () =>
                    {
                        await Act("chatmod", "action=ban&who=" + Uri.EscapeDataString(m.Account));
                        HidePop();
                    });
                }
            }
            // The final height fits the last button plus a 12-pixel margin.
            p.Height = y + 12;
            PlacePopup(p, near);
        }

        // Roles below the caller's own power; default roles only for the owner.
        void RoleMenu(ChatMember m)
        {
            var menu = new ContextMenuStrip();
            int myPower = _state.Me.Power;
            // Ids of roles the member already holds, used to set check marks and choose add or
            // remove.
            var held = new HashSet<int>();
            if (m.Roles != null)
                foreach (ChatRoleTag r in m.Roles)
                    held.Add(r.Id);
            // Roles are listed from highest position down, with ties ordered by name ignoring
            // case.
            foreach (ChatRoleTag role in _state.Roles
                .OrderByDescending(x => x.Position)
                .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Roles at or above the caller's power are hidden. With a power of 50, position 49
                // is shown and position 50 is not.
                if (role.Position >= myPower) continue;
                if (role.IsDefault && !_state.Me.Owner) continue;
                // `had` and `rid` are captured per role. A click removes the role if it was held
                // when the menu opened, otherwise adds it.
                bool had = held.Contains(role.Id);
                int rid = role.Id;
                var item = new ToolStripMenuItem(Rn(role.Name)) { Checked = had, ForeColor = HexColor(role.Color, Color.Black) };
                item.Click += async (s, e) =>
                {
                    await Act("chatmod", "action=" + (had ? "removerole" : "addrole") + "&who=" + Uri.EscapeDataString(m.Account) + "&role=" + rid.ToString());
                    HidePop();
                    LoadStateNow();
                };
                menu.Items.Add(item);
            }
            // If no role qualifies, a disabled placeholder item is shown so the menu is not empty.
            if (menu.Items.Count == 0)
                menu.Items.Add(new ToolStripMenuItem("—") { Enabled = false });
            // Disposal is posted with `BeginInvoke` so the menu is not disposed inside its own
            // `Closed` handler.
            menu.Closed += (s, e) => BeginInvoke((Action)menu.Dispose);
            menu.Show(Cursor.Position);
        }

        void ShowMyMenu()
        {
            // Reopening while a popup is open only closes that popup.
            if (_pop != null) { HidePop(); return; }
            ChatMe me = _state.Me;
            var p = new Panel { Size = new Size(240, 300), BackColor = Card };
            p.Paint += delegate (object s, PaintEventArgs e)
            {
                Round(e.Graphics, new Rectangle(0, 0, p.Width, p.Height), 12, Card, Line);
            };
            int y = 12;
            y = Btn(p, y, "🛍  " + Tr("chat.shop"), Accent, true, () =>
            {
                HidePop();
                ShowShop();
            });
            y += 6;
            p.Controls.Add(Divider(y, 216));
            y += 8;
            p.Controls.Add(new Label
            {
                Text = Tr("chat.presence"),
                ForeColor = Faint,
                Font = Tiny(),
                AutoSize = false,
                Size = new Size(216, 16),
                Location = new Point(14, y)
            });
            y += 20;
            // `Presence` 1 is shown as do-not-disturb, and any other value as automatic.
            y = Btn(p, y, (me.Presence == 1 ? "🔴  " : "🟢  ") + Tr(me.Presence == 1 ? "chat.presence.dnd" : "chat.presence.auto") + "   ▾", Card, false, () =>
            {
                HidePop();
                ShowStatusMenu();
            });
            y += 4;
            p.Controls.Add(Divider(y, 216));
            y += 8;
            y = Btn(p, y, Tr("chat.pf.about"), Card, false, () =>
            {
                HidePop();
                EditAbout();
            });
            y = Btn(p, y, Tr("chat.pf.rename"), Card, false, () =>
            {
                HidePop();
                ShowRename();
            });
            y = Btn(p, y, Tr("chat.setup.upload"), Card, false, async () =>
            {
                HidePop();
                await UploadAvatarMine();
            });
            p.Height = y + 12;
            // The menu is anchored bottom-left above the input, using the constant `InputH` rather
            // than the current `_inputH`, and never above y = 12.
            p.Location = new Point(12, Math.Max(12, this.Height - p.Height - InputH - 6));
            AddCloseX(p);
            _pop = p;
            this.Controls.Add(p);
            p.BringToFront();
        }

        void ShowStatusMenu()
        {
            ChatMe me = _state.Me;
            // No toggle check is done here. The caller closes the previous popup before opening
            // this one.
            var p = new Panel { Size = new Size(240, 160), BackColor = Card };
            p.Paint += delegate (object s, PaintEventArgs e)
            {
                Round(e.Graphics, new Rectangle(0, 0, p.Width, p.Height), 12, Card, Line);
            };
            int y = 12;
            p.Controls.Add(new Label
            {
                Text = Tr("chat.presence"),
                ForeColor = Faint,
                Font = Tiny(),
                AutoSize = false,
                Size = new Size(216, 16),
                Location = new Point(14, y)
            });
            y += 22;
            // A check mark is added to the entry matching the current presence.
            y = Btn(p, y, "🟢  " + Tr("chat.presence.auto") + (me.Presence == 0 ? "   ✓" : ""), Card, false, async () =>
            {
                await SetPresence(0);
                HidePop();
            });
            y = Btn(p, y, "🔴  " + Tr("chat.presence.dnd") + (me.Presence == 1 ? "   ✓" : ""), Card, false, async () =>
            {
                await SetPresence(1);
                HidePop();
            });
            p.Height = y + 12;
            p.Location = new Point(12, Math.Max(12, this.Height - p.Height - InputH - 6));
            AddCloseX(p);
            _pop = p;
            this.Controls.Add(p);
            p.BringToFront();
        }

        // ================= Shops =================
        static void DoubleBuffer(Control c)
        {
            try
            {
                // `DoubleBuffered` is a non-public instance property, so it is set through
                // reflection. Any failure is ignored and leaves the control unbuffered.
                typeof(Control).GetProperty("DoubleBuffered",
                    BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, true, null);
            }
            catch
            {
            }
        }


        // Custom-renamed currency = shown name.
        static string CurName(string c)
        {
            // Codes without an entry are returned unchanged.
            switch (c)
            {
                case "WC": return "WCoinC";
                case "WP": return "WCoinP";
                case "WG": return "Goblin";
                case "RD": return "Ruud";
                case "AT": return "Coin ATM";
                default: return c;
            }
        }

        void ShowShop()
        {
            HideOverlays();
            // A previous shop view is removed and disposed before a new full-size one is created
            // over the panel.
            if (_shopView != null) { Controls.Remove(_shopView); _shopView.Dispose(); }
            // `_shop` is cleared before building, so `BuildShop(0)` runs once without data now and
            // again once `LoadShopData` receives it.
            _shop = null; _shopOrder.Clear();
            _shopView = new Panel { Bounds = new Rectangle(0, 0, Width, Height), BackColor = Bg };
            Controls.Add(_shopView);
            _shopView.BringToFront();
            BuildShop(0);
            LoadShopData();
        }

        void CloseShop()
        {
            // `_shopView` is reset to null so `ShowShop` does not try to remove it again.
            if (_shopView != null) { Controls.Remove(_shopView); _shopView.Dispose(); _shopView = null; }
        }

        async void LoadShopData()
        {
            try
            {
                // `async void` cannot be awaited by callers, so all exceptions are caught here and
                // shown as toasts.
                _shop = await Api.ChatShopAsync();
                BuildShop(0);
            }
            catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
            catch
            {
                Toast(Tr("chat.err.generic"));
            }
        }
    }
}
