/*
 * Builds the chat panel's pop-up cards and the shop view out of hand-placed Windows Forms
 * controls. Each layout uses a running y offset that Btn advances and returns. Member and role
 * actions post through Act and then reload chat state with LoadStateNow. The personal and presence
 * menus are kept in _pop so that HidePop can remove them. The shop fills in two steps: ShowShop
 * installs an empty view and BuildShop draws a loading label, then LoadShopData fetches _shop and
 * rebuilds. RefreshShopBal and RefreshShopCard patch the balance label or a single card,
 * registered in _shopCards, in place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Reflection;              // DoubleBuffered
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    sealed partial class ChatPanel : Panel
    {
        void ShowProfile(ChatMember m, Control near)
        {
            // Decides whether the card gets the own-profile buttons (edit, and role menu for the
            // owner) and returns early, or the friend, block and moderation buttons.
            bool mine = m.Account == _state.Me.Account;
            // Closes any open pop-up first, so only one card is ever on screen.
            HidePop();

            // The 460 height is provisional; the real height is set from infoY once every row has
            // been placed.
            Panel card = new Panel { Size = new Size(268, 460), BackColor = Card };
            card.Paint += (s, e) => Round(e.Graphics, new Rectangle(0, 0, card.Width, card.Height), 12, Card, Line);
            ShopStyle fr = ShopStyle.Parse(this, m.Frame);
            // pad is the avatar size handed to the frame; Reserve(pad) gives the space the framed
            // avatar actually takes.
            int pad = MineH;
            int fsz = fr.Ok ? fr.Reserve(pad) : 64;              // tamanho "desenhado" da moldura — os textos recuam conforme ela
            int tx = fr.Ok ? 12 + fsz + 10 : 90;                 // texto COLADO na moldura

            // A moldura vira parte do avatar; os textos recuam para caberem ao lado dela.
            string aurl = m.AvatarKind == 1 && !string.IsNullOrEmpty(m.Avatar) && Api != null ? Api.AvatarUrl(1, m.Avatar) : "";
            // aurl stays empty unless the avatar kind is 1, the avatar is set and Api exists; when
            // empty, neither branch attaches the zoom click.
            Control av;
            if (fr.Ok)
            {
                // The framed avatar sits at (12,12); the plain 64-px box below sits at (16,16),
                // which is why the unframed text column starts at 90.
                av = new FramedAvatar(this, pad, fr, m.AvatarKind, m.Avatar, m.Name, m.Status) { Location = new Point(12, 12) };
                if (!string.IsNullOrEmpty(aurl)) av.Click += (s, e) => ShowImageZoom(aurl, false, m.Frame);
            }
            else
            {
                AvatarBox pa = new AvatarBox(this) { Size = new Size(64, 64), Location = new Point(16, 16) };
                pa.Set(m.AvatarKind, m.Avatar, m.Name, m.Status);
                if (!string.IsNullOrEmpty(aurl)) { pa.Cursor = Cursors.Hand; pa.Click += (s, e) => ShowImageZoom(aurl, false, m.Frame); }
                av = pa;
            }

            // rw is the width of the text column to the right of the avatar. Example: with no
            // frame, 268 − 90 − 12 = 166.
            int rw = card.Width - tx - 12;
            ShopStyle nametagStyle = ShopStyle.Parse(this, m.Nametag);
            Control name;
            // Only "text"-type nametag styles get the effect label; any other or unparsed style
            // falls back to a plain ellipsized label.
            if (nametagStyle.Ok && nametagStyle.Type == "text")
            {
                name = new NameFxLabel(this, nametagStyle, m.Name, Bold(13), NameColor(m.Color, m.Owner, Ink), 0)
                { Location = new Point(tx, 18) };
            }
            else
            {
                name = new Label { Text = m.Name, ForeColor = NameColor(m.Color, m.Owner, Ink), Font = Bold(13),
                    AutoSize = false, Size = new Size(rw, 24), Location = new Point(tx, 18), AutoEllipsis = true };
            }
            // The visit count is appended only when it is positive.
            Label stat = new Label { Text = StatusText(m.Status) + (m.Visits > 0 ? "  ·  👣 " + m.Visits : ""),
                ForeColor = StatusColor(m.Status), Font = Reg(8.5f), AutoSize = false, Size = new Size(rw, 16), Location = new Point(tx, 42) };
            card.Controls.Add(av); card.Controls.Add(name); card.Controls.Add(stat);
            // A null icon means no device icon is shown at all.
            Image devIcon = HeroPanel.DevIcon(m.Device);
            if (devIcon != null)
            {
                // Fica JUNTO do texto de status — não no canto do avatar.
                int tw = TextRenderer.MeasureText(stat.Text, stat.Font).Width;
                // The icon follows the measured status text, clamped to rw − 18 so the 16-px icon
                // stays inside the column. Example: tw 200 and rw 166 give min(200, 148) = 148, so
                // x = tx + 150.
                PictureBox devPic = new PictureBox { Image = devIcon, SizeMode = PictureBoxSizeMode.Zoom,
                    Size = new Size(16, 16), Location = new Point(tx + Math.Min(tw, rw - 18) + 2, 42),
                    BackColor = Color.Transparent };
                if (!m.InGame) devPic.Image = FadeImage(devIcon);   // última vez: ícone apagado
                // Device 1 and 2 have their own labels; every other value shows the third label.
                new ToolTip().SetToolTip(devPic, (m.InGame ? Tr("chat.pf.ingame") : Tr("chat.pf.lastdev"))
                    + ": " + (m.Device == 1 ? "PC" : m.Device == 2 ? "Android" : "iOS"));
                card.Controls.Add(devPic); devPic.BringToFront();
            }

            // Cargos do membro, agrupados logo abaixo do nick.
            int y = InputH;
            // Role pills flow left to right from tx and wrap 20 px down when the next pill would
            // pass the right margin. rowHas lets the first pill of a row stay even if it is too
            // wide, so no empty row is ever produced.
            int rx = tx; bool rowHas = false;
            if (m.Roles != null)
            {
                foreach (ChatRoleTag rr in m.Roles)
                {
                    Label cg = RolePill(Rn(rr.Name), HexColor(rr.Color, Soft));
                    if (rowHas && rx + cg.Width > card.Width - 12) { rx = tx; y += 20; }
                    cg.Location = new Point(rx, y); card.Controls.Add(cg);
                    rx += cg.Width + 5; rowHas = true;
                }
            }
            // Example: roles ending at y 80 give 106; with a frame whose fsz is 80, the floor is
            // 104, so 106 wins.
            int infoY = Math.Max(y + 26, fr.Ok ? 12 + fsz + 12 : 0);   // rodapé nunca invade a moldura

            // The "since" row appears only when Since is set; each info row pushes infoY down by
            // its height plus spacing.
            if (!string.IsNullOrEmpty(m.Since)) { Label since = new Label { Text = "📅 " + Tr("chat.pf.since") + ": " + FmtSince(m.Since),
                ForeColor = Faint, Font = Reg(8.5f), AutoSize = false, Size = new Size(236, 16), Location = new Point(16, infoY) }; card.Controls.Add(since); infoY += 22; }
            // Sobre mim — quebra de linha real, no máximo 72px de altura.
            if (!string.IsNullOrEmpty(m.About)) { Label ab = new Label { Text = m.About,
                ForeColor = Soft, Font = Reg(9), AutoSize = false, Size = new Size(236, 0), Location = new Point(16, infoY), MaximumSize = new Size(236, 0) };
                // The measured word-wrapped height at 236 px is clamped to 16–72 px, so a long
                // text is cut off instead of growing the card.
                Size txt = TextRenderer.MeasureText(m.About, ab.Font, new Size(236, 0), TextFormatFlags.WordBreak);
                ab.Height = Math.Min(72, Math.Max(16, txt.Height)); card.Controls.Add(ab); infoY += ab.Height + 8; }

            if (mine)
            {
                infoY = Btn(card, infoY, "✏️ " + Tr("chat.pf.editprofile"), Accent, true, () => { HidePop(); ShowMyMenu(); });
                // Definir cargos só pra dono.
                if (_state.Me.Owner) infoY = Btn(card, infoY, "👑 " + Tr("chat.mod.roles") + " ▾", Card, false, () => RoleMenu(m));
                // The card shrinks or grows to the last button plus a 12-px bottom margin before
                // placement.
                card.Height = infoY + 12;
                PlacePopup(card, near); return;
            }

            // When the member is blocked, the friend button is left out and the block button turns
            // into unblock.
            bool blocked = _state.Blocks.Contains(m.Account);
            bool friend = _state.Friends.Any(f => f.Account == m.Account);
            infoY = Btn(card, infoY, Tr("chat.pf.dm"), Accent, true, () => { HidePop(); SelectDm(m.Account, m.Name); });
            // The closures capture friend and blocked as they were at build time. Adding sends
            // "friendadd&to=", removing sends "friendremove&who=".
            if (!blocked) infoY = Btn(card, infoY, friend ? Tr("chat.pf.removefriend") : Tr("chat.pf.addfriend"), Card, false,
                async () => { await Act("chatprofile", "action=" + (friend ? "friendremove&who=" : "friendadd&to=") + Uri.EscapeDataString(m.Account)); HidePop(); LoadStateNow(); });
            infoY = Btn(card, infoY, blocked ? Tr("chat.pf.unblock") : Tr("chat.pf.block"), Card, false,
                async () => { await Act("chatprofile", "action=" + (blocked ? "unblock" : "block") + "&who=" + Uri.EscapeDataString(m.Account)); HidePop(); LoadStateNow(); });
            // Moderação — só nos outros membros, e só os atributos que você tem.
            if (!m.Owner && m.Power < _state.Me.Power)
            {
                // Moderation appears only for non-owner members whose Power is below yours, and
                // each button is gated by its own Can check.
                var me = _state.Me;
                bool any = me.Can("mute") || me.Can("ban") || me.Can("lockname") || me.Can("removename") || me.Can("roles") || me.Can("seeaccount");
                // The divider is added only when at least one moderation button follows.
                if (any) { infoY += 4; card.Controls.Add(Divider(infoY, 240)); infoY += 8; }
                // Account and name are copied before HidePop, so the prompt works after the card
                // is gone.
                if (me.Can("mute")) infoY = Btn(card, infoY, Tr("chat.mod.mute") + " · " + Tr("chat.mod.minutes") + "…", Card, false, () => { string a1 = m.Account; string n1 = m.Name; HidePop(); MuteWithPrompt(a1, n1); });
                if (me.Can("lockname")) infoY = Btn(card, infoY, Tr("chat.mod.lock"), Card, false, async () => { await Act("chatmod", "action=lockname&who=" + Uri.EscapeDataString(m.Account)); HidePop(); });
                if (me.Can("removename")) infoY = Btn(card, infoY, Tr("chat.mod.removename"), Card, false, async () => { await Act("chatmod", "action=removename&who=" + Uri.EscapeDataString(m.Account)); HidePop(); });
                if (me.Can("roles")) infoY = Btn(card, infoY, "👑 " + Tr("chat.mod.roles") + " ▾", Card, false, () => RoleMenu(m));
                if (me.Can("seeaccount")) infoY = Btn(card, infoY, "🔑 " + Tr("chat.cap.seeaccount"), Card, false, async () => { string n1 = m.Name; string a1 = m.Account; HidePop(); await ShowWhois(a1, n1); });
                if (me.Can("ban")) infoY = Btn(card, infoY, Tr("chat.mod.ban"), Accent, false, async () => { await Act("chatmod", "action=ban&who=" + Uri.EscapeDataString(m.Account)); HidePop(); });
            }
            // Same sizing as the own-profile branch, applied after the moderation rows.
            card.Height = infoY + 12; PlacePopup(card, near);
        }

        // Cargos do membro: todos os DISPONÍVEIS — os que tem marcam ✓, clicar alterna. Cargos que o que clicou não pode nem aparecem na lista.
        void RoleMenu(ChatMember m)
        {
            // Every click in this menu sends addrole or removerole for one role and then reloads
            // state.
            ContextMenuStrip menu = new ContextMenuStrip();
            int myPower = _state.Me.Power;
            // Holds the ids of the roles the member already has, to drive the check marks.
            var already = new HashSet<int>();
            if (m.Roles != null) foreach (ChatRoleTag t in m.Roles) already.Add(t.Id);
            // Roles are listed highest position first, with ties sorted by name, case-insensitive,
            // in the current culture.
            foreach (ChatRoleTag r in _state.Roles.OrderByDescending(x => x.Position).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
              // Só cargos ABAIXO do próprio poder; o cargo padrão só o dono mexe.
              if (r.Position < myPower && (!r.IsDefault || _state.Me.Owner))
              {
                // had is fixed when the menu is built: a checked item sends removerole, an
                // unchecked one sends addrole.
                bool had = already.Contains(r.Id);
                ToolStripMenuItem iMenu = new ToolStripMenuItem(Rn(r.Name)) { Checked = had, ForeColor = HexColor(r.Color, Color.Black) };
                int rid = r.Id;
                iMenu.Click += async (s, e) => { await Act("chatmod", "action=" + (had ? "removerole" : "addrole")
                    + "&who=" + Uri.EscapeDataString(m.Account) + "&role=" + rid); HidePop(); LoadStateNow(); };
                menu.Items.Add(iMenu);
              }
            // When no role qualifies, a single disabled dash is shown instead of an empty menu.
            if (menu.Items.Count == 0) menu.Items.Add(new ToolStripMenuItem("—") { Enabled = false });
            menu.Closed += (s, e) => BeginInvoke((Action)menu.Dispose);
            // The menu opens at the mouse position, not anchored to the profile card.
            menu.Show(Cursor.Position);
        }

        void ShowMyMenu()
        {
            // Works as a toggle: if any pop-up is open, closing it is the whole effect.
            if (_pop != null) { HidePop(); return; }
            ChatMe me = _state.Me;
            // The 300 height is provisional; it is replaced by y + 12 after the last button.
            Panel p = new Panel { Size = new Size(240, 300), BackColor = Card };
            p.Paint += (s, e) => Round(e.Graphics, new Rectangle(0, 0, p.Width, p.Height), 12, Card, Line);
            int y = 12;
            // Loja no topo.
            y = Btn(p, y, "🛍  " + Tr("chat.shop"), Accent, true, () => { HidePop(); ShowShop(); });
            y += 6;
            p.Controls.Add(Divider(y, 216)); y += 8;
            p.Controls.Add(new Label { Text = Tr("chat.presence"), ForeColor = Faint, Font = Tiny(), AutoSize = false,
                Size = new Size(216, 16), Location = new Point(14, y) }); y += 20;
            // Presence 1 shows as do-not-disturb; any other value shows as automatic.
            y = Btn(p, y, (me.Presence == 1 ? "🔴  " : "🟢  ") + Tr(me.Presence == 1 ? "chat.presence.dnd" : "chat.presence.auto") + "   ▾", Card, false,
                () => { HidePop(); ShowStatusMenu(); });
            y += 4;
            p.Controls.Add(Divider(y, 216)); y += 8;
            y = Btn(p, y, Tr("chat.pf.about"), Card, false, () => { HidePop(); EditAbout(); });
            y = Btn(p, y, Tr("chat.pf.rename"), Card, false, () => { HidePop(); ShowRename(); });
            y = Btn(p, y, Tr("chat.setup.upload"), Card, false, async () => { HidePop(); await UploadAvatarMine(); });
            p.Height = y + 12;
            // The menu is anchored bottom-left, just above the input bar. Example: Height 400,
            // p.Height 300 and InputH 60 give 400 − 300 − 60 − 6 = 34. Math.Max keeps the top at
            // least 12 px down when space runs short.
            p.Location = new Point(12, Math.Max(12, Height - p.Height - InputH - 6));
            AddCloseX(p);
            // Stored in _pop so the next ShowMyMenu call or HidePop can find and remove it.
            _pop = p; Controls.Add(p); p.BringToFront();
        }

        // Só as duas escolhas de presença: automático e não perturbe.
        void ShowStatusMenu()
        {
            ChatMe me = _state.Me;
            Panel p = new Panel { Size = new Size(240, 160), BackColor = Card };
            p.Paint += (s, e) => Round(e.Graphics, new Rectangle(0, 0, p.Width, p.Height), 12, Card, Line);
            int y = 12;
            p.Controls.Add(new Label { Text = Tr("chat.presence"), ForeColor = Faint, Font = Tiny(), AutoSize = false,
                Size = new Size(216, 16), Location = new Point(14, y) }); y += 22;
            // The current presence gets a check mark; the pop-up closes only after SetPresence has
            // been awaited.
            y = Btn(p, y, "🟢  " + Tr("chat.presence.auto") + (me.Presence == 0 ? "   ✓" : ""), Card, false, async () => { await SetPresence(0); HidePop(); });
            y = Btn(p, y, "🔴  " + Tr("chat.presence.dnd") + (me.Presence == 1 ? "   ✓" : ""), Card, false, async () => { await SetPresence(1); HidePop(); });
            p.Height = y + 12;
            p.Location = new Point(12, Math.Max(12, Height - p.Height - InputH - 6));
            AddCloseX(p);
            _pop = p; Controls.Add(p); p.BringToFront();
        }

        // Liga o DoubleBuffered do controle — evita piscar.
        static void DoubleBuffer(Control c)
        {
            // The property is protected, so reflection sets it. Any failure is swallowed and
            // leaves the control unbuffered.
            try { typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(c, true, null); }
            catch { }
        }

        // ===== Loja =====
        static string CurName(string c)
        {
            // Maps a currency code to the label shown in balances and prices; unknown codes come
            // back unchanged.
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

        // A loja OCUPA o corpo do painel (tapa o chat, não é uma janela).
        void ShowShop()
        {
            HideOverlays();
            // A previous shop view is removed and disposed, so the body never holds two.
            if (_shopView != null) { Controls.Remove(_shopView); _shopView.Dispose(); }
            // Clearing _shop makes the next BuildShop draw the loading label until LoadShopData
            // finishes.
            _shop = null;
            // Dropping the cached orders lets each tab sort active items first again on this fresh
            // opening.
            _shopOrder.Clear();
            _shopView = new Panel { Bounds = new Rectangle(0, 0, Width, Height), BackColor = Bg };
            Controls.Add(_shopView); _shopView.BringToFront();
            BuildShop();
            LoadShopData();
        }

        void CloseShop()
        {
            // Nulling _shopView makes any later BuildShop, such as one from a load that finishes
            // after closing, return at once.
            if (_shopView != null) { Controls.Remove(_shopView); _shopView.Dispose(); _shopView = null; }
        }

        /// <summary>
        /// On failure a toast is shown and _shop stays null, so the loading label remains. API
        /// errors use their mapped code message; anything else gets the generic message.
        /// </summary>
        async void LoadShopData()
        {
            try { _shop = await Api.ChatShopAsync(); BuildShop(); }
            catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
        }

        /// <summary>
        /// keepScroll is a vertical offset to restore after rebuilding; 0 leaves the list at the
        /// top.
        /// </summary>
        void BuildShop(int keepScroll = 0)
        {
            if (_shopView == null) return;
            _shopView.SuspendLayout();
            // Every rebuild starts from an empty view; only the cached tab order and _shop carry
            // over.
            ClearRows(_shopView);
            int w = _shopView.Width;

            Panel top = new Panel { Bounds = new Rectangle(0, 0, w, HeadH), BackColor = Head };
            top.Paint += (s, e) => { using (Pen pen = new Pen(Line)) e.Graphics.DrawLine(pen, 0, 51, top.Width, 51); };
            top.Controls.Add(new Label { Text = "🛍  " + Tr("chat.shop"), ForeColor = Gold, Font = Bold(12.5f), AutoSize = false,
                Size = new Size(220, 24), Location = new Point(16, 14) });
            Button close = new Button();
            IconBtn(close, "✕");
            close.Location = new Point(w - 50, 10);
            close.Click += (s, e) => CloseShop();
            top.Controls.Add(close);
            _shopView.Controls.Add(top);

            FlowLayoutPanel list = new FlowLayoutPanel { Bounds = new Rectangle(0, HeadH, w, _shopView.Height - HeadH), BackColor = Bg,
                AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18) };
            DoubleBuffer(list);
            // Kept so RefreshShopCard can swap cards inside this list later.
            _shopList = list;
            _shopView.Controls.Add(list);
            if (_shop == null)
            {
                list.Controls.Add(new Label { Text = Tr("chat.loading"), ForeColor = Soft, AutoSize = true });
                _shopView.ResumeLayout();
                return;
            }

            // Cards are at most 560 px wide. Example: a 400-px view gives 400 − 60 = 340.
            int cw = Math.Min(560, w - 60);
            // A fresh map on each build, so it only points at cards in the current list.
            _shopCards = new Dictionary<int, Panel>();
            string bal = "";
            // Builds the balance line; the four-space separator goes only between entries, never
            // before the first.
            foreach (string cur in new[] { "WC", "WP", "WG", "RD", "AT" })
                bal = bal + (bal == "" ? "" : "    ") + CurName(cur) + ": " + _shop.Bal(cur);
            _shopBalLabel = new Label { Text = bal, ForeColor = Soft, Font = Reg(9), AutoSize = false,
                Size = new Size(cw, 22), Margin = new Padding(0, 0, 0, 6) };
            list.Controls.Add(_shopBalLabel);
            // When _shop.Online is set, a warning row is shown above the tabs.
            if (_shop.Online)
                list.Controls.Add(new Label { Text = "⚠ " + Tr("chat.shop.logouttobuydot"), ForeColor = Afk, Font = Reg(9), AutoSize = false,
                    Size = new Size(cw, 22), Margin = new Padding(0, 0, 0, 6) });

            // Abas: molduras de avatar · efeitos de nome.
            int frames = 0, names = 0;
            // Every item whose kind is not "frame" is counted as a name effect.
            foreach (ChatShopItem it in _shop.Items) { if (it.Kind == "frame") frames++; else names++; }
            Panel tabs = new Panel { Size = new Size(cw, 40), Margin = new Padding(0, 0, 0, 8), BackColor = Bg };
            // Two equal tabs with an 8-px gap. Example: cw 340 gives (340 − 8) / 2 = 166 each.
            int tw = (cw - 8) / 2;
            Button tFrame = new Button { Size = new Size(tw, 36), Location = new Point(0, 0) };
            Button tName = new Button { Size = new Size(tw, 36), Location = new Point(tw + 8, 0) };
            // Any tab value other than "nametag" counts as the frame tab.
            bool frameTab = _shopTab != "nametag";
            RoundFlat(tFrame, frameTab ? Accent : InputBg, 9);
            tFrame.ForeColor = frameTab ? Color.White : Ink; tFrame.Font = Bold(9.5f);
            tFrame.Text = Tr("chat.shop.avatarframes") + " (" + frames + ")";
            RoundFlat(tName, !frameTab ? Accent : InputBg, 9);
            tName.ForeColor = !frameTab ? Color.White : Ink; tName.Font = Bold(9.5f);
            tName.Text = Tr("chat.shop.nameeffects") + " (" + names + ")";
            // Switching tabs rebuilds with keepScroll 0, so the list returns to the top.
            tFrame.Click += (s, e) => { _shopTab = "frame"; BuildShop(); };
            tName.Click += (s, e) => { _shopTab = "nametag"; BuildShop(); };
            tabs.Controls.Add(tFrame); tabs.Controls.Add(tName);
            list.Controls.Add(tabs);

            // Ordem fixada na primeira vez que a aba abre: ativos primeiro, depois o resto.
            List<int> order;
            // The order is cached per tab: active owned items first, then the rest, each in item
            // order. Reusing it keeps a card in place after it is bought or equipped.
            if (!_shopOrder.TryGetValue(_shopTab, out order))
            {
                order = new List<int>();
                foreach (ChatShopItem it in _shop.Items)
                    if (it.Kind == _shopTab) { ChatShopOwned own = _shop.Own(it.Id); if (own != null && own.Active) order.Add(it.Id); }
                foreach (ChatShopItem it in _shop.Items)
                    if (it.Kind == _shopTab) { ChatShopOwned own = _shop.Own(it.Id); if (own == null || !own.Active) order.Add(it.Id); }
                _shopOrder[_shopTab] = order;
            }
            foreach (int id in order)
            {
                // Ids whose item no longer exists are skipped.
                ChatShopItem it = ShopItemById(id);
                if (it != null) list.Controls.Add(ShopCard(it, cw));
            }
            // Items missing from the cached order, such as new ones, are appended after it.
            foreach (ChatShopItem it in _shop.Items)
                if (it.Kind == _shopTab && !order.Contains(it.Id)) list.Controls.Add(ShopCard(it, cw));
            _shopView.ResumeLayout();
            // A positive keepScroll is reapplied after layout resumes; any error there is ignored.
            if (keepScroll > 0) { try { list.AutoScrollPosition = new Point(0, keepScroll); } catch { } }
        }

        void AddShopSection(FlowLayoutPanel list, string title, string kind, int cw)
        {
            // Adds a title row, then one card for every item of the given kind, in item order.
            list.Controls.Add(new Label { Text = title, ForeColor = Soft, Font = Bold(9.5f), AutoSize = false,
                Size = new Size(cw, 20), Margin = new Padding(0, 8, 0, 4) });
            foreach (ChatShopItem it in _shop.Items)
                if (it.Kind == kind) list.Controls.Add(ShopCard(it, cw));
        }

        Panel ShopCard(ChatShopItem it, int cw)
        {
            ShopStyle st = ShopStyle.Parse(this, it.Config);
            Panel card = new Panel { Size = new Size(cw, 64), Margin = new Padding(0, 0, 0, 8), BackColor = Card };
            card.Paint += (s, e) => Round(e.Graphics, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 10, Card, Line);
            ChatMe me = _state.Me;
            // Prévia com o próprio avatar / nome.
            Control fx;
            // The preview uses your own avatar and name; for frames, -1 is passed as the status.
            // Example: Reserve(34) of 44 centres the frame at y (64 − 44) / 2 = 10.
            if (it.Kind == "frame")
                fx = new FramedAvatar(this, 34, st, me.AvatarKind, me.Avatar, me.PublicName, -1) { Location = new Point(12, (64 - st.Reserve(34)) / 2) };
            else
                fx = new NameFxLabel(this, st, me.PublicName, Bold(11), NameColor(me.Color, me.Owner, Ink), 0) { Location = new Point(12, 20) };
            card.Controls.Add(fx);
            // Text starts after the preview: at least 44 px for frames and 100 px for name
            // effects, plus a 22-px margin.
            int tx = 12 + (it.Kind == "frame" ? Math.Max(44, st.Reserve(34)) : Math.Max(100, fx.Width)) + 10;
            card.Controls.Add(new Label { Text = it.Name, ForeColor = Ink, Font = Bold(10), AutoSize = true, Location = new Point(tx, 10) });
            // Days above 0 show a term in days; 0 or less shows the permanent label.
            string term = it.Days > 0 ? it.Days + " " + Tr("chat.shop.days") : Tr("chat.shop.forever");
            card.Controls.Add(new Label { Text = it.Price + " " + CurName(it.Currency) + " · " + term, ForeColor = Soft,
                Font = Reg(8.5f), AutoSize = true, Location = new Point(tx, 30) });

            // View ends at cw − 128, leaving 6 px before the 110-px action button, which ends 12
            // px from the edge.
            Button view = new Button { Size = new Size(60, 32), Location = new Point(cw - 188, 16) };
            RoundFlat(view, InputBg, 8);
            view.ForeColor = Ink;
            view.Text = Tr("chat.shop.view");
            view.Click += (s, e) => ShowShopPreview(it);
            card.Controls.Add(view);

            // own is null when the item was never bought; an owned but inactive item offers rebuy.
            ChatShopOwned own = _shop.Own(it.Id);
            bool active = own != null && own.Active;
            // Equipped means the item id matches the equipped frame or nametag, depending on the
            // kind.
            bool equipped = it.Kind == "frame" ? _shop.EquipFrame == it.Id : _shop.EquipNameTag == it.Id;
            if (active)
            {
                // The expiry line appears only for a non-negative DaysLeft, and 3 days or fewer
                // uses the warning colour.
                if (own.DaysLeft >= 0)
                    card.Controls.Add(new Label { Text = Tr("chat.shop.expiresin") + own.DaysLeft + " " + Tr("chat.shop.days"),
                        ForeColor = own.DaysLeft <= 3 ? Afk : Good, Font = Reg(8), AutoSize = true, Location = new Point(tx, 46) });
                Button eq = new Button { Size = new Size(110, 32), Location = new Point(cw - 122, 16) };
                if (equipped)
                {
                    RoundFlat(eq, InputBg, 8); eq.ForeColor = Ink; eq.Text = Tr("chat.shop.unequip");
                    // Unequipping sends id 0 for the item's kind.
                    eq.Click += async (s, e) => await ShopEquip(it.Kind, 0);
                }
                else
                {
                    RoundFlat(eq, Good, 8); eq.ForeColor = Color.White; eq.Text = Tr("chat.shop.equip");
                    eq.Click += async (s, e) => await ShopEquip(it.Kind, it.Id);
                }
                card.Controls.Add(eq);
            }
            else
            {
                Button buy = new Button { Size = new Size(110, 32), Location = new Point(cw - 122, 16) };
                RoundFlat(buy, Accent, 8);
                buy.ForeColor = Color.White;
                buy.Text = own != null && !own.Active ? Tr("chat.shop.rebuy") : Tr("chat.shop.buy");
                buy.Click += async (s, e) => await ShopBuy(it.Id);
                card.Controls.Add(buy);
            }
            // Registering the card here lets RefreshShopCard find and replace it later; a rebuild
            // of one card overwrites the entry.
            _shopCards[it.Id] = card;
            return card;
        }

        /// <summary>
        /// Linear search; returns null while the shop is not loaded or when the id is absent.
        /// </summary>
        ChatShopItem ShopItemById(int id)
        {
            if (_shop == null) return null;
            foreach (ChatShopItem it in _shop.Items) if (it.Id == id) return it;
            return null;
        }

        // Atualiza só o saldo, sem reconstruir a vitrine.
        void RefreshShopBal()
        {
            // Does nothing if the shop is closed, rebuilt without a label, or not loaded yet.
            if (_shopBalLabel == null || _shopBalLabel.IsDisposed || _shop == null) return;
            string bal = "";
            foreach (string cur in new[] { "WC", "WP", "WG", "RD", "AT" })
                bal = bal + (bal == "" ? "" : "    ") + CurName(cur) + ": " + _shop.Bal(cur);
            _shopBalLabel.Text = bal;
        }

        // Troca só o card do item, no mesmo lugar da lista.
        void RefreshShopCard(int id)
        {
            // Ids of 0 or less are ignored, as are calls when no list or card map exists.
            if (id <= 0 || _shopList == null || _shopList.IsDisposed || _shopCards == null) return;
            Panel old;
            // The card must still be a live child of the current list; otherwise the call returns
            // without changes.
            if (!_shopCards.TryGetValue(id, out old) || old == null || old.IsDisposed || !_shopList.Controls.Contains(old)) return;
            ChatShopItem it = ShopItemById(id);
            if (it == null) return;
            // The old card's position and width are kept so the new card takes exactly its place.
            int idx = _shopList.Controls.GetChildIndex(old);
            int cw = old.Width;
            _shopList.SuspendLayout();
            Panel fresh = ShopCard(it, cw);
            _shopList.Controls.Add(fresh);
            // The new card is added at the end, moved into the old index, which pushes the old
            // card down one, and then the old card is removed.
            _shopList.Controls.SetChildIndex(fresh, idx);
            _shopList.Controls.Remove(old);
            old.Dispose();
            _shopList.ResumeLayout();
        }

        // Moved from the piece ChatPanel.PopupsAndShop.2.cs (out of the build): the shop preview, buy and
        // equip, and the profile popover helpers.
        // Full preview overlay — avatar + REAL name render with the chosen frame/name-tag, plus item name.
        private void ShowShopPreview(ChatShopItem it) {
            Touch();
            // Only one preview overlay exists at a time. An earlier one is removed and disposed first.
            if (_shopPrev != null) { Controls.Remove(_shopPrev); _shopPrev.Dispose(); _shopPrev = null; }
            Panel pv = new Panel { Bounds = new Rectangle(0, 0, Width, Height), BackColor = Color.FromArgb(12, 14, 18) };
            _shopPrev = pv; Controls.Add(pv); pv.BringToFront();
            ShopStyle st = ShopStyle.Parse(this, it.Config);
            ChatMe me = _state.Me;
            Control host;
            if (it.Kind == "frame") {
                host = new FramedAvatar(this, 150, st, me.AvatarKind, me.Avatar, me.PublicName, -1);
            } else {
                string an = st.Anim;
                // Animations in this list get the extra 34 passed to NameFxLabel. All others get 0.
                bool fly = an == "ember" || an == "spark" || an == "snow" || an == "firefly" || an == "bubble" || an == "confetti" || an == "butterfly" || an == "stars" || an == "rain" || an == "petals" || an == "hearts" || an == "smoke" || an == "lightning" || an == "coins" || an == "orbit" || an == "matrix" || an == "fireworks";
                host = new NameFxLabel(this, st, me.PublicName, Bold(30f), NameColor(me.Color, me.Owner, Ink), fly ? 34 : 0);
            }
            // The host is centred, then lifted 30 px so the name and hint below it still fit around
            // the middle.
            host.Location = new Point((Width - host.Width) / 2, (Height - host.Height) / 2 - 30);
            pv.Controls.Add(host);
            Label nm = new Label { Text = it.Name, ForeColor = Ink, Font = Bold(13f), AutoSize = true };
            pv.Controls.Add(nm);
            // Labels are positioned after being added so their auto-sized width and height are used
            // for centring and stacking.
            nm.Location = new Point((Width - nm.Width) / 2, host.Bottom + 24);
            Label hint = new Label { Text = Tr("chat.shop.taptoclose"), ForeColor = Soft, Font = Reg(9f), AutoSize = true };
            pv.Controls.Add(hint);
            hint.Location = new Point((Width - hint.Width) / 2, nm.Bottom + 10);
            // Any click on the overlay or its contents closes it. The null check keeps repeated clicks
            // harmless.
            EventHandler closePrev = (s, e) => { if (_shopPrev != null) { Controls.Remove(_shopPrev); _shopPrev.Dispose(); _shopPrev = null; } };
            pv.Click += closePrev; host.Click += closePrev; nm.Click += closePrev; hint.Click += closePrev;
        }

        private async Task ShopBuy(int id) {
            // This must be read before the await, because _shop is replaced by the response and the
            // item's name and price are needed for the toast and error text.
            ChatShopItem bought = ShopItemById(id);          // keep the name/price BEFORE the rebuilt shop replaces it
            try {
                // _shop is assigned only on success. On any exception the previous shop state stays.
                _shop = await Api.ChatShopBuyAsync(id);
                RefreshShopBal();                            // balance changed — refresh in place, no rebuild
                RefreshShopCard(id);                         // this card now shows "Equip" — swap in place, no rebuild
                if (bought != null) {
                    string len = bought.Days > 0 ? LauncherText.T("chat.shop.ndays", new object[] { bought.Days }) : LauncherText.T("chat.shop.forever");
                    Toast(LauncherText.T("chat.shop.bought", new object[] { bought.Name, bought.Price, CurName(bought.Currency), len }));
                } else Toast("✓");
                // Done after the in-place refreshes. These calls reload the state so the new look
                // shows elsewhere.
                ResetConversation();
                LoadStateNow();
            } catch (LauncherApi.ApiException ex) {
                // "not_enough" gets a message naming the item's currency. If the item was unknown, a
                // generic word is used instead.
                if (ex.Code == "not_enough") Toast(LauncherText.T("chat.shop.notenough", new object[] { bought != null ? CurName(bought.Currency) : Tr("chat.shop.currencyword") }));
                else Toast(ShopErr(ex.Code));
            } catch { Toast(Tr("chat.err.generic")); }
        }

        private async Task ShopEquip(string kind, int id) {
            // The previously equipped id is read before the call replaces _shop. An id of 0 means
            // unequip, and 0 for prev means nothing was equipped.
            int prev = kind == "frame" ? (_shop != null ? _shop.EquipFrame : 0) : (_shop != null ? _shop.EquipNameTag : 0);
            try {
                _shop = await Api.ChatShopEquipAsync(kind, id);
                if (id > 0) RefreshShopCard(id);
                // Two cards change on a swap: the new one now shows "Unequip" and the old one "Equip".
                // When unequipping (id 0), only prev is refreshed.
                if (prev > 0 && prev != id) RefreshShopCard(prev);   // refresh the previously-equipped card too
                ResetConversation();
                LoadStateNow();
            } catch (LauncherApi.ApiException ex) { Toast(ShopErr(ex.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
        }

        private string ShopErr(string code) {
            switch (code) { case "online": return Tr("chat.shop.logouttobuy"); case "not_enough": return Tr("chat.shop.notenoughcur"); case "owned": return Tr("chat.shop.alreadyowned"); case "not_owned": return Tr("chat.shop.notowned"); default: return Tr("chat.err.generic"); }
        }

#region Profile popover (own profile + edits)

        private async Task SetPresence(int presence) {
            try {
                await Api.ChatProfileActionAsync("action=setpresence&presence=" + presence);
                // The local copy is updated only after the server accepts the change.
                _state.Me.Presence = presence;
                LoadStateNow();
            } catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
        }

        private void EditAbout() {
            Panel card = ModalCard(360, 220, Tr("chat.pf.about"));
            RoundBox wrap = new RoundBox(InputBg, 8) { Size = new Size(328, 96), Location = new Point(16, 46) };
            // MaxLength caps the text at 300 characters.
            TextBox tb = new TextBox { BorderStyle = BorderStyle.None, BackColor = InputBg, ForeColor = Ink, Font = Reg(10f), Multiline = true, ScrollBars = ScrollBars.Vertical, Text = _state.Me.About ?? "", Location = new Point(10, 8), Size = new Size(308, 80), MaxLength = 300 };
            wrap.Controls.Add(tb);
            Button save = new Button { Text = Tr("chat.save"), Size = new Size(150, 34), Location = new Point(16, 158) };
            Button cancel = new Button { Text = Tr("chat.cancel"), Size = new Size(150, 34), Location = new Point(194, 158) };
            RoundFlat(save, Accent, 8); save.ForeColor = Color.White;
            RoundFlat(cancel, InputBg, 8); cancel.ForeColor = Ink;
            save.Click += async (s, e) => {
                // The raw text is sent percent-escaped, while the local copy is trimmed.
                try { await Api.ChatProfileActionAsync("action=setabout&about=" + Uri.EscapeDataString(tb.Text)); _state.Me.About = tb.Text.Trim(); HidePop(); LoadStateNow(); }
                catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
                catch { Toast(Tr("chat.err.generic")); }
            };
            cancel.Click += (s, e) => HidePop();
            card.Controls.AddRange(new Control[] { wrap, save, cancel });
            AddCloseX(card);
            _pop = card; Controls.Add(card); card.BringToFront();
            tb.Focus();
        }

        // Full-width flat action row; grows to fit its (wrapped) text — used by every popover menu so
        // long action descriptions show in full (nothing is cut off). Returns the next free Y.
        private int Btn(Panel host, int y, string text, Color bg, bool primary, Action onClick) {
            int bw = host.Width - 24;
            Size sz = TextRenderer.MeasureText(text, Reg(9.5f), new Size(bw - 16, 0), TextFormatFlags.WordBreak);
            // The height grows with wrapped text but never drops below 32. For example, a measured
            // height of 40 gives 52. Text is measured 16 px narrower than the button to allow for the
            // padding.
            int bh = Math.Max(32, sz.Height + 12);
            Button b = new Button { Text = text, Size = new Size(bw, bh), Location = new Point(12, y), FlatStyle = FlatStyle.Flat, BackColor = bg,
                ForeColor = primary ? Color.White : Ink, Font = Reg(9.5f), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 2, 6, 2), Cursor = Cursors.Hand, AutoEllipsis = false };
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = primary ? ControlPaint.Light(Accent) : Hover;
            // Exceptions from the action are swallowed so a failing menu item doesn't crash the click
            // handler.
            b.Click += (s, e) => { try { onClick(); } catch {} };
            host.Controls.Add(b);
            // A 4 px gap is left before the next row.
            return y + bh + 4;
        }
        private Panel Divider(int y, int w) { return new Panel { BackColor = Line, Size = new Size(w, 1), Location = new Point(12, y) }; }

        /// <summary>
        /// This is safe to call when no popover is open.
        /// </summary>
        private void HidePop() { if (_pop != null) { Controls.Remove(_pop); _pop.Dispose(); _pop = null; } }

        /// <summary>
        /// Closes every overlay the chat body may hold: the popover, the shop preview and the shop,
        /// the @-mention list and the row action bar. The admin view has its own CloseAdmin.
        /// </summary>
        private void HideOverlays()
        {
            HidePop();
            if (_shopPrev != null) { Controls.Remove(_shopPrev); _shopPrev.Dispose(); _shopPrev = null; }
            CloseShop();
            MnacHide();
            HideRowActions();
        }

        private void AddCloseX(Panel p) {
            Button rb = new Button { Text = "✕", Size = new Size(26, 24), Location = new Point(p.Width - 30, 6), FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Soft, Font = Reg(9f), Cursor = Cursors.Hand };
            rb.FlatAppearance.BorderSize = 0; rb.FlatAppearance.MouseOverBackColor = Accent;
            rb.Click += (s, e) => HidePop();
            p.Controls.Add(rb); rb.BringToFront();
        }

        // Popover opens to the LEFT of its anchor (toward the middle) and stays fully on-screen.
        private void PlacePopup(Panel p, Control near) {
            Point pt;
            // The anchor point is the anchor's top-right corner in this panel's coordinates. If that
            // can't be computed, the popup goes near the top-right below the header.
            try { pt = PointToClient(near.PointToScreen(new Point(near.Width, 0))); } catch { pt = new Point(Width - p.Width - 20, HeadH + 8); }
            // The popup is clamped to an 8 px margin on each side. Min is applied last, so if the
            // popup is wider than the panel, the right edge wins.
            pt.X = Math.Min(Math.Max(8, pt.X), Width - p.Width - 8);
            pt.Y = Math.Min(Math.Max(8, pt.Y), Height - p.Height - 8);
            p.Location = pt;
            AddCloseX(p); _pop = p; Controls.Add(p); p.BringToFront();
        }

        private void ShowRename() {
            ChatRenameInfo ri = _state.Me.Rename;
            // The hint priority is locked, then cooldown, then last rename (one or fewer left), then
            // remaining free renames.
            string hint = ri.Locked ? Tr("chat.rn.locked") : ri.Cooldown ? Fmt("chat.rn.cooldown", (object)ri.NextInDays) : (ri.RenamesLeft <= 1 ? Tr("chat.rn.last") : Fmt("chat.rn.free", (object)ri.RenamesLeft));
            Panel card = ModalCard(340, 200, Tr("chat.rn.title"));
            Label hl = new Label { Text = hint, ForeColor = ri.Cooldown || ri.Locked ? Afk : Soft, Font = Reg(8.5f), AutoSize = false, Size = new Size(308, 42), Location = new Point(16, 46) };
            RoundBox wrap = new RoundBox(InputBg, 8) { Size = new Size(308, 34), Location = new Point(16, 96) };
            TextBox tb = new TextBox { BorderStyle = BorderStyle.None, BackColor = InputBg, ForeColor = Ink, Font = Reg(11f), Text = _state.Me.PublicName, Location = new Point(10, 8), Width = 288 };
            wrap.Controls.Add(tb);
            Button save = new Button { Text = Tr("chat.save"), Size = new Size(140, 34), Location = new Point(16, 144) };
            Button cancel = new Button { Text = Tr("chat.cancel"), Size = new Size(140, 34), Location = new Point(184, 144) };
            RoundFlat(save, Accent, 8); save.ForeColor = Color.White;
            RoundFlat(cancel, InputBg, 8); cancel.ForeColor = Ink;
            // When locked or on cooldown, the save button is disabled, though the hint still explains
            // why.
            save.Enabled = !ri.Locked && !ri.Cooldown;
            save.Click += async (s, e) => {
                // A name that is blank after trimming is ignored without calling the server.
                string nv = tb.Text.Trim(); if (nv.Length == 0) return;
                // Only the rename info returned by the server is stored locally. The visible name
                // comes from LoadStateNow.
                try { ChatMe mN = _state.Me; ChatRenameInfo rN = await Api.ChatRenameAsync(nv); mN.Rename = rN; HidePop(); LoadStateNow(); }   // server already renamed
                catch (LauncherApi.ApiException ex) { hl.ForeColor = Accent; hl.Text = MapErr(ex.Code); }
            };
            cancel.Click += (s, e) => HidePop();
            card.Controls.AddRange(new Control[] { hl, wrap, save, cancel });
            AddCloseX(card);
            _pop = card; Controls.Add(card); card.BringToFront();
            tb.Focus();
        }
#endregion
    }
}
