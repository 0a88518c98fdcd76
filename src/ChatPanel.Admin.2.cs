/*
 * Builds the administration tabs of the chat panel: reports, users, channels and the shop. Each
 * builder reads the `_adminData` snapshot and fills the given content panel with rounded card
 * rows. Action buttons appear only where `_state.Me` grants the matching permission. Inside each
 * row, buttons are laid out from right to left by decrementing an x cursor. Click handlers send a
 * query-style action string through `Api` or `Act`, and most of them then call `LoadAdminData`, so
 * a row's state is only as fresh as the last load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Update {
    sealed partial class ChatPanel : Panel {

        // ── АДМИНИСТРАЦИЯ ──────────────────────────────────────────────────────────────

        void AdminReports(Panel content) {
            var list = AdminList(content);
            int w = list.Width - 24;
            // With no reports, the panel shows only a placeholder label and returns before any
            // card is built.
            if (_adminData.Reports.Count == 0) { list.Controls.Add(new Label { Text = Tr("chat.a.noreports"), ForeColor = Faint, AutoSize = true }); return; }
            // Permissions are checked once, while the cards are built, so a change in rights shows
            // up only after the next rebuild.
            bool canMod = _state.Me.Can("reports");
            foreach (var rp in _adminData.Reports) {
                // The height of 74 fits the body label (y 7–39) and the date/button line that
                // starts at y 42.
                var card = new Panel { Size = new Size(w, 74), BackColor = Card, Margin = new Padding(0, 0, 0, 8) };
                card.Paint += (s, e) => { Round(e.Graphics, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8, Card, Line); };
                card.Controls.Add(new Label { Text = rp.Body, ForeColor = Ink, Font = Reg(9.5f), AutoSize = false, Size = new Size(w - 24, 32), Location = new Point(12, 7), AutoEllipsis = true });
                card.Controls.Add(new Label { Text = ShortDate(rp.At), ForeColor = Faint, Font = Reg(8), AutoSize = false, Size = new Size(200, 14), Location = new Point(12, 46), TextAlign = ContentAlignment.TopLeft });
                // The cursor starts 8 px inside the right edge. Each `B` call moves it 72 px left
                // before placing its 68-wide button, so the first button added is the rightmost.
                // For example, with w=500 the buttons land at x=420, then 348.
                int x = w - 8;
                Action<string, Color, Action> B = (t, col, act) => {
                    x -= 72;
                    var b = new Button { Text = t, Size = new Size(68, 26), Location = new Point(x, 42) };
                    RoundFlat(b, col, 6); b.ForeColor = Ink; b.Click += (s, e) => act(); card.Controls.Add(b);
                };
                // Errors from deleting a report are swallowed, and the list reloads either way.
                if (canMod) B(Tr("chat.mod.delete"), Accent, async () => { try { await Api.ChatAdminActionAsync("action=report_del&id=" + rp.Id); } catch { } LoadAdminData(); });
                // Ban, mute and profile buttons need an account id on the report. Without one,
                // only the delete button can appear.
                if (!string.IsNullOrEmpty(rp.ReportedAcc)) {
                    if (_state.Me.Can("ban")) B(Tr("chat.mod.ban"), Accent, async () => {
                        // The account is escaped with `Uri.EscapeDataString`, so characters such
                        // as `&` or `=` cannot split the action string into extra fields.
                        try { await Api.ChatModActionAsync("action=ban&who=" + Uri.EscapeDataString(rp.ReportedAcc)); Toast("✓ " + Tr("chat.mod.ban") + " · " + rp.ReportedName); }
                        catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); } catch { Toast(Tr("chat.err.generic")); }
                    });
                    // No request is sent here; `MuteWithPrompt` receives the account and display
                    // name instead.
                    if (_state.Me.Can("mute")) B(Tr("chat.mod.mute") + "…", Card, () => MuteWithPrompt(rp.ReportedAcc, rp.ReportedName));
                    // `prof` is declared before the lambda so the closure can read it at click
                    // time. It is assigned right after `B` returns, by taking the last control
                    // added to the card, which is the profile button itself. Nothing may be added
                    // to the card between these two lines.
                    Button prof = null;
                    B(Tr("chat.pf.open"), Card, () => OpenProfileByAcc(rp.ReportedAcc, rp.ReportedName, prof));
                    prof = (Button)card.Controls[card.Controls.Count - 1];
                }
                list.Controls.Add(card);
            }
        }

        /// <summary>
        /// Unlike the other tabs, this one builds its own list, because a search box takes the top
        /// of the content panel.
        /// </summary>
        void AdminUsers(Panel content) {
            var box = new RoundBox(InputBg, 8) { Size = new Size(300, 32), Location = new Point(18, 14) };
            var tb = new TextBox { BorderStyle = BorderStyle.None, BackColor = InputBg, ForeColor = Ink, Font = Reg(10f), Location = new Point(10, 7), Width = 280, Text = _adminQuery };
            // Enter suppresses the key press and stores the trimmed text in `_adminQuery` before
            // reloading. The rebuilt text box is seeded from that field, so the query survives the
            // reload.
            tb.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _adminQuery = tb.Text.Trim(); LoadAdminData(); } };
            box.Controls.Add(tb);
            content.Controls.Add(box);

            // The list is anchored on all sides so it resizes with the content panel. Its height
            // leaves 74 px for the search area.
            var list = new FlowLayoutPanel {
                Location = new Point(18, MineH), Size = new Size(content.Width - 40, content.Height - 74),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Bg
            };
            content.Controls.Add(list);
            int w = list.Width - 24;
            foreach (var u in _adminData.Users) {
                var row = new Panel { Size = new Size(w, 44), BackColor = Card, Margin = new Padding(0, 0, 0, 6) };
                row.Paint += (s, e) => { Round(e.Graphics, new Rectangle(0, 0, row.Width - 1, row.Height - 1), 8, Card, Line); };
                var nm = new Label { Text = u.Name, ForeColor = NameColor(u.Color, u.Owner, Ink), Font = Bold(9.5f), AutoSize = false, Size = new Size(200, 18), Location = new Point(12, 5), AutoEllipsis = true };
                // Owners show "OWNER". Other users show their role names joined by " · ", or a
                // dash when the roles are null or empty. Ban and mute flags are then appended; for
                // example, roles mod and vip with a ban give "mod · vip · BAN" after `Rn`.
                string sub = u.Owner ? "OWNER" : (u.Roles != null && u.Roles.Count > 0 ? string.Join(" · ", u.Roles.Select(r => Rn(r.Name)).ToArray()) : "—");
                if (u.Banned) sub += " · BAN"; if (u.Muted) sub += " · MUTE";
                var ac = new Label { Text = sub, ForeColor = Faint, Font = Reg(8), AutoSize = false, Size = new Size(240, 14), Location = new Point(12, 24), AutoEllipsis = true };
                row.Controls.Add(nm); row.Controls.Add(ac);
                // Action buttons appear only for non-owners whose `Power` is strictly below the
                // current user's. An equal power gets no buttons.
                if (!u.Owner && u.Power < _state.Me.Power) {
                    int x = w - 8;
                    Action<string, Color, Action> B = (t, col, act) => {
                        x -= 74;
                        var b = new Button { Text = t, Size = new Size(70, 28), Location = new Point(x, 8) };
                        RoundFlat(b, col, 6); b.ForeColor = Ink; b.Click += (s, e) => act(); row.Controls.Add(b);
                    };
                    // Both the label and the action come from `u.Banned` as it was at build time.
                    // A second click before the reload repeats the same action.
                    if (_state.Me.Can("ban")) B(u.Banned ? "Unban" : "Ban", u.Banned ? Card : Accent, async () => { await Act("chatmod", "action=" + (u.Banned ? "unban" : "ban") + "&who=" + Uri.EscapeDataString(u.Account)); LoadAdminData(); });
                    // Unmuting calls the API directly and ignores errors, while muting goes
                    // through the prompt.
                    if (_state.Me.Can("mute")) B(u.Muted ? "Unmute" : "Mute", Card, async () => { if (u.Muted) { try { await Api.ChatModActionAsync("action=unmute&who=" + Uri.EscapeDataString(u.Account)); } catch { } LoadAdminData(); } else { MuteWithPrompt(u.Account, u.Name); } });
                    if (_state.Me.Can("roles")) B(Tr("chat.roles") + "▾", Card, () => AdminRoleMenu(u));
                }
                list.Controls.Add(row);
            }
        }

        /// <summary>
        /// Opens a menu at the mouse pointer listing the roles this admin may grant or remove. Each
        /// item is checked if the user already holds that role.
        /// </summary>
        void AdminRoleMenu(ChatAdminUser u) {
            var menu = new ContextMenuStrip();
            int myP = _state.Me.Power;
            // Holds the ids of the user's current roles. Null roles leave the set empty, so every
            // listed item starts unchecked.
            var have = new HashSet<int>();
            if (u.Roles != null) foreach (var r in u.Roles) have.Add(r.Id);
            // Sorted by `Position` from high to low, then by name ignoring case.
            foreach (var r in _state.Roles.OrderByDescending(x => x.Position).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)) {
                // A role's `Position` is compared with the admin's `Power`. Roles at or above it
                // are hidden, so no one can hand out a rank equal to their own.
                if (r.Position >= myP) continue;
                // Default roles are listed only for the owner.
                if (r.IsDefault && !_state.Me.Owner) continue;
                bool has = have.Contains(r.Id);
                var it = new ToolStripMenuItem(Rn(r.Name)) { Checked = has, ForeColor = HexColor(r.Color, Color.Black) };
                // `had` fixes the checked state at menu build time. A click removes the role if
                // the user had it and adds it otherwise.
                int rid = r.Id; bool had = has;
                it.Click += async (s, e) => { await Act("chatmod", "action=" + (had ? "removerole" : "addrole") + "&who=" + Uri.EscapeDataString(u.Account) + "&role=" + rid); LoadAdminData(); };
                menu.Items.Add(it);
            }
            // A disabled dash item keeps the menu from opening empty.
            if (menu.Items.Count == 0) menu.Items.Add(new ToolStripMenuItem("—") { Enabled = false });
            menu.Show(Cursor.Position);
        }

        void AdminChannels(Panel content) {
            var list = AdminList(content);
            int w = list.Width - 24;
            foreach (var g in _adminData.Channels) {
                var row = new Panel { Size = new Size(w, 44), BackColor = Card, Margin = new Padding(0, 0, 0, 6) };
                row.Paint += (s, e) => { Round(e.Graphics, new Rectangle(0, 0, row.Width - 1, row.Height - 1), 8, Card, Line); };
                var nameTb = AdminInput(g.Name, 8, 8, 150);
                // Right-to-left layout example with w=600: save at 528, delete at 492, active at
                // 410, staff at 354, read-only at 282. That leaves the topic box a width of
                // max(80, 274−164) = 110 at x 164.
                int x = w - 8;
                var save = new Button { Text = "Запис", Size = new Size(64, 28), Location = new Point(x - 64, 8) };
                x -= 70; RoundFlat(save, Good, 6); save.ForeColor = Color.White; save.Font = Reg(9f);
                var delB = new Button { Text = "🗑", Size = new Size(30, 28), Location = new Point(x - 30, 8) };
                x -= 40; RoundFlat(delB, InputBg, 6); delB.ForeColor = Accent;
                var ac = AdminCheckW("активен", x - 72, 12, g.Active, 72); x -= 76;
                var so = AdminCheckW("екип", x - 52, 12, g.StaffOnly, 52); x -= 56;
                var ro = AdminCheckW("четене", x - 68, 12, g.ReadOnly, 68); x -= 76;
                var topicTb = AdminInput(g.Topic, 164, 8, Math.Max(80, x - 164));
                int row_ = g.Id;
                // Saving sends name, topic, flags as 1/0 and the channel's existing `Position`.
                // Position cannot be edited in this row. The list reloads whether or not the
                // request failed.
                save.Click += async (s, e) => {
                    try { await Api.ChatAdminActionAsync("action=channel_save&id=" + row_ + "&name=" + Uri.EscapeDataString(nameTb.Text) + "&topic=" + Uri.EscapeDataString(topicTb.Text)
                        + "&position=" + g.Position + "&readOnly=" + (ro.Checked ? 1 : 0) + "&staffOnly=" + (so.Checked ? 1 : 0) + "&active=" + (ac.Checked ? 1 : 0)); }
                    catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); } catch { Toast(Tr("chat.err.generic")); }
                    LoadAdminData();
                };
                // Deleting reports API errors through `MapErr` and then reloads.
                delB.Click += async (s, e) => { try { await Api.ChatAdminActionAsync("action=channel_del&id=" + row_); } catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); } catch { Toast(Tr("chat.err.generic")); } LoadAdminData(); };
                row.Controls.AddRange(new Control[] { nameTb, topicTb, ro, so, ac, delB, save });
                list.Controls.Add(row);
            }
            // The add row uses the plain background and has no paint handler, so no rounded border
            // is drawn.
            var addRow = new Panel { Size = new Size(w, 44), BackColor = Bg, Margin = new Padding(0, 8, 0, 0) };
            int ax = w - 8;
            var addB = new Button { Text = "+ Добави канал", Size = new Size(120, 28), Location = new Point(ax - 120, 8) };
            ax -= 126; RoundFlat(addB, Accent, 6); addB.ForeColor = Color.White;
            var aso = AdminCheckW("екип", ax - 52, 12, false, 52); ax -= 60;
            var nb = AdminInput("", 8, 8, 150);
            var tb2 = AdminInput("", 164, 8, Math.Max(80, ax - 164));
            addB.Click += async (s, e) => {
                // A blank or whitespace name returns without sending a request.
                if (nb.Text.Trim().Length == 0) return;
                try { await Api.ChatAdminActionAsync("action=channel_add&name=" + Uri.EscapeDataString(nb.Text) + "&topic=" + Uri.EscapeDataString(tb2.Text) + "&staffOnly=" + (aso.Checked ? 1 : 0)); }
                catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); } catch { Toast(Tr("chat.err.generic")); }
                LoadAdminData();
            };
            addRow.Controls.AddRange(new Control[] { nb, tb2, aso, addB });
            list.Controls.Add(addRow);
        }

        // ── МАГАЗИН ───────────────────────────────────────────────────────────────────
        void AdminShop(Panel content) {
            // Each shop item gets a live preview built from its parsed style config.
            var list = AdminList(content);
            int w = list.Width - 24;
            var me = _state.Me;
            foreach (var it in _adminData.Shop) {
                var st = ShopStyle.Parse(this, it.Config);
                var row = new Panel { Size = new Size(w, 64), BackColor = Card, Margin = new Padding(0, 0, 0, 6) };
                row.Paint += (s, e) => { Round(e.Graphics, new Rectangle(0, 0, row.Width - 1, row.Height - 1), 8, Card, Line); };
                Control prev;
                // Frame items are previewed around the current admin's own avatar; other kinds are
                // previewed as the admin's own name with the effect applied.
                if (it.Kind == "frame") {
                    prev = new FramedAvatar(this, 30, st, me.AvatarKind, me.Avatar, me.PublicName, -1);
                    // Centres the framed avatar vertically in the 64-px row, using the space the
                    // style reserves for a 30-px avatar.
                    prev.Location = new Point(12, (64 - st.Reserve(30)) / 2);
                } else {
                    prev = new NameFxLabel(this, st, me.PublicName, Bold(10f), NameColor(me.Color, me.Owner, Ink), 0) { Location = new Point(12, 20) };
                }
                row.Controls.Add(prev);
                // The text column starts after the preview. Frames reserve at least 44 px and
                // names at least 100. For example, a frame reserving 50 gives tx = 12 + 50 + 10 =
                // 72.
                int tx = 12 + (it.Kind == "frame" ? Math.Max(44, st.Reserve(30)) : Math.Max(100, prev.Width)) + 10;
                row.Controls.Add(new Label { Text = it.Name, ForeColor = Ink, Font = Bold(10f), AutoSize = true, Location = new Point(tx, 12) });
                // A positive `Days` shows a day count; zero or less shows the "forever" text.
                string dur = it.Days > 0 ? it.Days + " " + Tr("chat.shop.days") : Tr("chat.shop.forever");
                row.Controls.Add(new Label { Text = (it.Kind == "frame" ? Tr("chat.shop.frame") : Tr("chat.shop.name")) + " · " + it.Price + " " + CurName(it.Currency) + " · " + dur,
                    ForeColor = Soft, Font = Reg(8.5f), AutoSize = true, Location = new Point(tx, 34) });
                int x = w - 8;
                var edit = new Button { Text = Tr("chat.edit"), Size = new Size(70, 28), Location = new Point(x - 70, 18) };
                x -= 76; RoundFlat(edit, Good, 6); edit.ForeColor = Color.White; edit.Font = Reg(9f);
                ChatShopItem capture = it;
                edit.Click += (s, e) => ShowShopEditor(capture);
                var del = new Button { Text = "🗑", Size = new Size(34, 28), Location = new Point(x - 34, 18) };
                RoundFlat(del, InputBg, 6); del.ForeColor = Accent;
                int did = it.Id;
                // Unlike the other delete buttons, this one reloads only on success. Any failure
                // shows the generic error toast.
                del.Click += async (s, e) => { try { await Api.ChatAdminActionAsync("action=shop_del&id=" + did); LoadAdminData(); } catch { Toast(Tr("chat.err.generic")); } };
                row.Controls.Add(edit); row.Controls.Add(del);
                list.Controls.Add(row);
            }
            // The add button sits last in the flow, after every item row, and opens the editor
            // with null instead of an item.
            var addBtn = new Button { Text = "+ " + Tr("chat.shop.add"), Size = new Size(160, 32), Margin = new Padding(0, 8, 0, 0) };
            RoundFlat(addBtn, Accent, 7); addBtn.ForeColor = Color.White;
            addBtn.Click += (s, e) => ShowShopEditor(null);
            list.Controls.Add(addBtn);
        }
    }
}
