/*
 * Builds the chat panel's cosmetics shop and its profile popovers: avatar frames and name effects
 * that the user can buy and equip, plus the about text, rename and presence actions. BuildShop
 * disposes the whole shop view and recreates it from the `_shop` snapshot: a header, a balance
 * line, two tabs, and one card per item of the current tab. The cards appear in an order cached
 * per tab in `_shopOrder`. Buying or equipping calls the API and replaces `_shop` with the
 * snapshot it returns. It then patches only the balance label and the affected cards, found
 * through `_shopCards`, so the list and its scroll position survive. Popovers and the preview
 * overlay are tracked in `_pop` and `_shopPrev` so that later clicks can remove and dispose them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace Update {

// ───────────────────── Chat-panel — SHOP ─────────────────────
// Partial continuation of ChatPanel: shop card/preview render code
// so ChatPanel.cs stays manageable; everything still instance-level in `partial class ChatPanel`.
internal sealed partial class ChatPanel : Panel {

    /// <summary>
    /// Rebuilds the shop from scratch. keepScroll restores the vertical scroll offset afterwards; 0
    /// leaves the list at the top, which is what both tab clicks pass.
    /// </summary>
    private void BuildShop(int keepScroll = 0) {
        // Nothing to build into until the shop view exists.
        if (_shopView == null) return;
        // Layout stays suspended while dozens of controls are added; both return paths below call
        // ResumeLayout.
        _shopView.SuspendLayout();
        while (_shopView.Controls.Count > 0) _shopView.Controls[0].Dispose();
        int w = _shopView.Width;
        // Sizes are computed from the view's width at build time; a later resize is only picked up
        // by another rebuild.
        Panel top = new Panel { Bounds = new Rectangle(0, 0, w, HeadH), BackColor = Head };
        // Draws a one-pixel separator along the header's bottom edge in the Line colour.
        top.Paint += (s, e) => { using (var p = new Pen(Line)) e.Graphics.DrawLine(p, 0, HeadH - 1, top.Width, HeadH - 1); };
        top.Controls.Add(new Label { Text = "🛍  " + Tr("chat.shop"), ForeColor = Gold, Font = Bold(12.5f), AutoSize = false, Size = new Size(220, 24), Location = new Point(16, 14) });
        Button cx = new Button(); IconBtn(cx, "✕"); cx.Location = new Point(w - 50, 10); cx.Click += (s, e) => CloseShop();
        top.Controls.Add(cx);
        _shopView.Controls.Add(top);

        // TopDown with WrapContents off gives a single column that scrolls vertically below the
        // header.
        FlowLayoutPanel list = new FlowLayoutPanel {
            Bounds = new Rectangle(0, HeadH, w, _shopView.Height - HeadH), BackColor = Bg, AutoScroll = true,
            FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18)
        };
        DoubleBuffer(list);
        // Kept so RefreshShopCard can later swap a single card inside this list.
        _shopList = list;
        _shopView.Controls.Add(list);
        // Until a shop snapshot has arrived, only a loading label is shown, and layout is resumed
        // before the early return.
        if (_shop == null) { list.Controls.Add(new Label { Text = Tr("chat.loading"), ForeColor = Soft, AutoSize = true }); _shopView.ResumeLayout(); return; }
        // Card width is capped at 560 and otherwise leaves 60px of slack; a 400px-wide view gives
        // 340.
        int cw = Math.Min(560, w - 60);
        // A fresh map on every rebuild, so no entry points at a card that was disposed above. It
        // only ever holds cards of the tab currently shown.
        _shopCards = new Dictionary<int, Panel>();
        // Joins the five currency balances with four spaces; the first entry gets no separator
        // because bal is still empty.
        string bal = ""; foreach (var cur in new[] { "WC", "WP", "WG", "RD", "AT" }) bal += (bal == "" ? "" : "    ") + CurName(cur) + ": " + _shop.Bal(cur);
        _shopBalLabel = new Label { Text = bal, ForeColor = Soft, Font = Reg(9f), AutoSize = false, Size = new Size(cw, 22), Margin = new Padding(0, 0, 0, 6) };
        list.Controls.Add(_shopBalLabel);
        // A warning line is inserted above the tabs while `_shop.Online` is true.
        if (_shop.Online) list.Controls.Add(new Label { Text = "⚠ " + Tr("chat.shop.logouttobuydot"), ForeColor = Afk, Font = Reg(9f), AutoSize = false, Size = new Size(cw, 22), Margin = new Padding(0, 0, 0, 6) });

        // Two sub-tabs: Avatar Frames / Name Effects. Active item floats to the top of its group via a sticky order.
        int nFrame = 0, nName = 0; foreach (var it in _shop.Items) { if (it.Kind == "frame") nFrame++; else nName++; }
        Panel tabs = new Panel { Size = new Size(cw, 40), Margin = new Padding(0, 0, 0, 8), BackColor = Bg };
        // The two tabs split the width with an 8px gap: cw=560 gives tw=276, with the second tab
        // starting at x=284.
        int tw = (cw - 8) / 2;
        Button tF = new Button { Size = new Size(tw, 36), Location = new Point(0, 0) };
        Button tN = new Button { Size = new Size(tw, 36), Location = new Point(tw + 8, 0) };
        // Every tab value except "nametag" highlights the frame tab.
        bool onFrame = _shopTab != "nametag";
        RoundFlat(tF, onFrame ? Accent : InputBg, 9); tF.ForeColor = onFrame ? Color.White : Ink; tF.Font = Bold(9.5f);
        tF.Text = Tr("chat.shop.avatarframes") + " (" + nFrame + ")";
        RoundFlat(tN, !onFrame ? Accent : InputBg, 9); tN.ForeColor = !onFrame ? Color.White : Ink; tN.Font = Bold(9.5f);
        tN.Text = Tr("chat.shop.nameeffects") + " (" + nName + ")";
        // Switching tabs stores the choice and rebuilds scrolled to the top.
        tF.Click += (s, e) => { _shopTab = "frame"; BuildShop(0); };
        tN.Click += (s, e) => { _shopTab = "nametag"; BuildShop(0); };
        tabs.Controls.Add(tF); tabs.Controls.Add(tN);
        list.Controls.Add(tabs);

        List<int> order;
        // The first build of a tab fixes its order: items already active first, then the rest in
        // `_shop.Items` order. The cached order is reused later, so buying or equipping does not
        // reshuffle cards under the user.
        if (!_shopOrder.TryGetValue(_shopTab, out order)) {
            order = new List<int>();
            foreach (var it in _shop.Items) if (it.Kind == _shopTab) { var o = _shop.Own(it.Id); if (o != null && o.Active) order.Add(it.Id); }
            foreach (var it in _shop.Items) if (it.Kind == _shopTab) { var o = _shop.Own(it.Id); if (!(o != null && o.Active)) order.Add(it.Id); }
            _shopOrder[_shopTab] = order;
        }
        // Ids whose item no longer exists in the current snapshot are skipped.
        foreach (int id in order) { var it = ShopItemById(id); if (it != null) list.Controls.Add(ShopCard(it, cw)); }
        // Items that appeared after the order was cached are appended at the end.
        foreach (var it in _shop.Items) if (it.Kind == _shopTab && !order.Contains(it.Id)) list.Controls.Add(ShopCard(it, cw));
        _shopView.ResumeLayout();
        // Applied after layout resumes, when the list has its content height. Any exception from
        // setting the position is swallowed.
        if (keepScroll > 0) { try { list.AutoScrollPosition = new Point(0, keepScroll); } catch {} }
    }

    /// <summary>
    /// Adds a heading label followed by a card for every item of the given kind. Each of these
    /// cards is also registered in `_shopCards` by ShopCard.
    /// </summary>
    private void AddShopSection(FlowLayoutPanel list, string title, string kind, int cw) {
        list.Controls.Add(new Label { Text = title, ForeColor = Soft, Font = Bold(9.5f), AutoSize = false, Size = new Size(cw, 20), Margin = new Padding(0, 8, 0, 4) });
        foreach (var it in _shop.Items) if (it.Kind == kind) list.Controls.Add(ShopCard(it, cw));
    }

    /// <summary>
    /// Builds one 64px-high card: a live preview on the left, the name and price line, a View
    /// button, and either Equip/Unequip for active items or Buy/Rebuy otherwise. The buttons are
    /// placed from cw, so cw=560 puts View at x=372 and the action button at x=438.
    /// </summary>
    private Panel ShopCard(ChatShopItem it, int cw) {
        ShopStyle st = ShopStyle.Parse(this, it.Config);
        Panel card = new Panel { Size = new Size(cw, 64), Margin = new Padding(0, 0, 0, 8), BackColor = Card };
        card.Paint += (s, e) => Round(e.Graphics, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 10, Card, Line);
        ChatMe me = _state.Me;
        Control preview;
        // The 34px avatar is centred vertically using st.Reserve(34) as its full height; the
        // name-effect preview sits at a fixed y of 20.
        if (it.Kind == "frame")
            preview = new FramedAvatar(this, 34, st, me.AvatarKind, me.Avatar, me.PublicName, -1) { Location = new Point(12, (64 - st.Reserve(34)) / 2) };
        else
            preview = new NameFxLabel(this, st, me.PublicName, Bold(11f), NameColor(me.Color, me.Owner, Ink), 0) { Location = new Point(12, 20) };
        card.Controls.Add(preview);
        // The text column starts after the preview. It uses at least 44px for frames and at least
        // 100px for name effects, plus a 12px margin and a 10px gap. A frame reserving 40px gives
        // 12+44+10=66.
        int tx = 12 + (it.Kind == "frame" ? Math.Max(44, st.Reserve(34)) : Math.Max(100, preview.Width)) + 10;
        card.Controls.Add(new Label { Text = it.Name, ForeColor = Ink, Font = Bold(10f), AutoSize = true, Location = new Point(tx, 10) });
        // Zero or negative Days means the item never expires.
        string len = it.Days > 0 ? it.Days + " " + Tr("chat.shop.days") : Tr("chat.shop.forever");
        card.Controls.Add(new Label { Text = it.Price + " " + CurName(it.Currency) + " · " + len, ForeColor = Soft, Font = Reg(8.5f), AutoSize = true, Location = new Point(tx, 30) });
        Button view = new Button { Size = new Size(60, 32), Location = new Point(cw - 188, 16) }; RoundFlat(view, InputBg, 8); view.ForeColor = Ink;
        view.Text = Tr("chat.shop.view");
        var itv = it; view.Click += (s, e) => ShowShopPreview(itv);
        card.Controls.Add(view);
        ChatShopOwned own = _shop.Own(it.Id);
        bool active = own != null && own.Active;
        // Equipped is judged against the snapshot's equipped id for this item's kind.
        bool equipped = it.Kind == "frame" ? _shop.EquipFrame == it.Id : _shop.EquipNameTag == it.Id;
        if (active) {
            // A negative DaysLeft hides the expiry line. Three days or fewer is drawn in the Afk
            // colour, otherwise in Good.
            if (own.DaysLeft >= 0) card.Controls.Add(new Label { Text = Tr("chat.shop.expiresin") + own.DaysLeft + " " + Tr("chat.shop.days"), ForeColor = own.DaysLeft <= 3 ? Afk : Good, Font = Reg(8f), AutoSize = true, Location = new Point(tx, 46) });
            Button act = new Button { Size = new Size(110, 32), Location = new Point(cw - 122, 16) };
            // Unequipping sends id 0 for the item's kind.
            if (equipped) { RoundFlat(act, InputBg, 8); act.ForeColor = Ink; act.Text = Tr("chat.shop.unequip"); act.Click += async (s, e) => await ShopEquip(it.Kind, 0); }
            else { RoundFlat(act, Good, 8); act.ForeColor = Color.White; act.Text = Tr("chat.shop.equip"); act.Click += async (s, e) => await ShopEquip(it.Kind, it.Id); }
            card.Controls.Add(act);
        } else {
            Button buy = new Button { Size = new Size(110, 32), Location = new Point(cw - 122, 16) };
            // An owned but inactive (expired) item offers Rebuy; both captions call ShopBuy.
            RoundFlat(buy, Accent, 8); buy.ForeColor = Color.White; buy.Text = (own != null && !own.Active) ? Tr("chat.shop.rebuy") : Tr("chat.shop.buy");
            buy.Click += async (s, e) => await ShopBuy(it.Id);
            card.Controls.Add(buy);
        }
        _shopCards[it.Id] = card;   // remembered so a buy/equip repaints just THIS card, not the whole scroller
        return card;
    }

    /// <summary>
    /// Linear search of the current snapshot; returns null when the shop is not loaded or the id is
    /// absent.
    /// </summary>
    private ChatShopItem ShopItemById(int id) { if (_shop == null) return null; foreach (var x in _shop.Items) if (x.Id == id) return x; return null; }

    // Refresh the balance text in place — NO rebuild.
    private void RefreshShopBal() {
        // The label may have been disposed by a rebuild, or the shop may not be loaded; either way
        // there is nothing to update.
        if (_shopBalLabel == null || _shopBalLabel.IsDisposed || _shop == null) return;
        string bal = ""; foreach (var cur in new[] { "WC", "WP", "WG", "RD", "AT" }) bal += (bal == "" ? "" : "    ") + CurName(cur) + ": " + _shop.Bal(cur);
        _shopBalLabel.Text = bal;
    }

    // Rebuild ONE card (buy/equip) — swaps its panel for a fresh one at the same slot, keeping the list
    // and its scroll position; no flicker.
    private void RefreshShopCard(int id) {
        // Id 0 means "nothing equipped" and has no card. Cards not in the current list, such as
        // those of the other tab, are silently skipped.
        if (id <= 0 || _shopList == null || _shopList.IsDisposed || _shopCards == null) return;
        Panel old; if (!_shopCards.TryGetValue(id, out old) || old == null || old.IsDisposed || !_shopList.Controls.Contains(old)) return;
        ChatShopItem it = ShopItemById(id); if (it == null) return;
        // The slot index is read before the replacement is added. SetChildIndex then puts the new
        // card where the old one was, because FlowLayoutPanel lays children out in index order.
        int idx = _shopList.Controls.GetChildIndex(old);
        // Reuses the old card's width so the replacement matches its neighbours.
        int cw = old.Width;
        _shopList.SuspendLayout();
        // ShopCard also overwrites the `_shopCards` entry, so the map points at the new panel.
        Panel nw = ShopCard(it, cw);
        _shopList.Controls.Add(nw);
        _shopList.Controls.SetChildIndex(nw, idx);
        // The old card is removed only after its replacement holds the slot, so the list never
        // shrinks and the scroll position is not lost.
        _shopList.Controls.Remove(old);
        old.Dispose();
        _shopList.ResumeLayout();
    }

    // Full preview overlay — avatar + REAL name render with the chosen frame/name-tag, plus item name.
    private void ShowShopPreview(ChatShopItem it) {
        Touch();
        // Only one preview overlay exists at a time; an earlier one is removed and disposed first.
        if (_shopPrev != null) { Controls.Remove(_shopPrev); _shopPrev.Dispose(); _shopPrev = null; }
        // The overlay covers the whole chat panel.
        Panel pv = new Panel { Bounds = new Rectangle(0, 0, Width, Height), BackColor = Color.FromArgb(12, 14, 18) };
        _shopPrev = pv; Controls.Add(pv); pv.BringToFront();
        ShopStyle st = ShopStyle.Parse(this, it.Config);
        ChatMe me = _state.Me;
        Control host;
        if (it.Kind == "frame") {
            host = new FramedAvatar(this, 150, st, me.AvatarKind, me.Avatar, me.PublicName, -1);
        } else {
            string an = st.Anim;
            // A name effect whose Anim is one of these names gets 34 as NameFxLabel's last
            // argument, any other gets 0. Frames ignore this list.
            bool fly = an == "ember" || an == "spark" || an == "snow" || an == "firefly" || an == "bubble" || an == "confetti" || an == "butterfly" || an == "stars" || an == "rain" || an == "petals" || an == "hearts" || an == "smoke" || an == "lightning" || an == "coins" || an == "orbit" || an == "matrix" || an == "fireworks";
            host = new NameFxLabel(this, st, me.PublicName, Bold(30f), NameColor(me.Color, me.Owner, Ink), fly ? 34 : 0);
        }
        // Centred horizontally and lifted 30px above the vertical centre to leave room for the two
        // labels below it.
        host.Location = new Point((Width - host.Width) / 2, (Height - host.Height) / 2 - 30);
        pv.Controls.Add(host);
        Label nm = new Label { Text = it.Name, ForeColor = Ink, Font = Bold(13f), AutoSize = true };
        pv.Controls.Add(nm);
        // The item name goes 24px below the preview, and the hint goes 10px below the name.
        nm.Location = new Point((Width - nm.Width) / 2, host.Bottom + 24);
        Label hint = new Label { Text = Tr("chat.shop.taptoclose"), ForeColor = Soft, Font = Reg(9f), AutoSize = true };
        pv.Controls.Add(hint);
        hint.Location = new Point((Width - hint.Width) / 2, nm.Bottom + 10);
        // Clicking the overlay or any of its three children closes it. The null check keeps a
        // second click from acting on an overlay that is already gone.
        EventHandler closePrev = (s, e) => { if (_shopPrev != null) { Controls.Remove(_shopPrev); _shopPrev.Dispose(); _shopPrev = null; } };
        pv.Click += closePrev; host.Click += closePrev; nm.Click += closePrev; hint.Click += closePrev;
    }

    private async Task ShopBuy(int id) {
        ChatShopItem bought = ShopItemById(id);          // keep the name/price BEFORE the rebuilt shop replaces it
        try {
            // The server returns the whole updated shop, which replaces `_shop` before anything is
            // redrawn.
            _shop = await Api.ChatShopBuyAsync(id);
            RefreshShopBal();                            // balance changed — refresh in place, no rebuild
            // If the bought item's card is not in the current list, RefreshShopCard does nothing.
            RefreshShopCard(id);                         // this card now shows "Equip" — swap in place, no rebuild
            if (bought != null) {
                // The toast text uses the item captured before the call, not the new snapshot.
                string len = bought.Days > 0 ? LauncherText.T("chat.shop.ndays", new object[] { bought.Days }) : LauncherText.T("chat.shop.forever");
                Toast(LauncherText.T("chat.shop.bought", new object[] { bought.Name, bought.Price, CurName(bought.Currency), len }));
            } else Toast("✓");
            // The conversation reset and state reload run only after a successful purchase;
            // failures only show a toast.
            ResetConversation();
            LoadStateNow();
        } catch (LauncherApi.ApiException ex) {
            // For "not_enough", the message names the item's currency when the item is known, and
            // falls back to a generic currency word otherwise.
            if (ex.Code == "not_enough") Toast(LauncherText.T("chat.shop.notenough", new object[] { bought != null ? CurName(bought.Currency) : Tr("chat.shop.currencyword") }));
            else Toast(ShopErr(ex.Code));
        } catch { Toast(Tr("chat.err.generic")); }
    }

    private async Task ShopEquip(string kind, int id) {
        // The previously equipped id is read before `_shop` is replaced; it is 0 when no shop is
        // loaded.
        int prev = kind == "frame" ? (_shop != null ? _shop.EquipFrame : 0) : (_shop != null ? _shop.EquipNameTag : 0);
        try {
            _shop = await Api.ChatShopEquipAsync(kind, id);
            // Switching from item 5 to item 8 refreshes card 8, then card 5. Unequipping item 5
            // sends id 0, so only card 5 is refreshed through prev.
            if (id > 0) RefreshShopCard(id);
            if (prev > 0 && prev != id) RefreshShopCard(prev);   // refresh the previously-equipped card too
            ResetConversation();
            LoadStateNow();
        } catch (LauncherApi.ApiException ex) { Toast(ShopErr(ex.Code)); }
        catch { Toast(Tr("chat.err.generic")); }
    }

    /// <summary>
    /// Maps server error codes to messages; any unknown code falls back to the generic error.
    /// </summary>
    private string ShopErr(string code) {
        switch (code) { case "online": return Tr("chat.shop.logouttobuy"); case "not_enough": return Tr("chat.shop.notenoughcur"); case "owned": return Tr("chat.shop.alreadyowned"); case "not_owned": return Tr("chat.shop.notowned"); default: return Tr("chat.err.generic"); }
    }

#region Profile popover (own profile + edits)

    /// <summary>
    /// The local presence is changed only after the server call succeeds; errors leave it untouched
    /// and show a toast.
    /// </summary>
    private async Task SetPresence(int presence) {
        try {
            await Api.ChatProfileActionAsync("action=setpresence&presence=" + presence);
            _state.Me.Presence = presence;
            LoadStateNow();
        } catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
        catch { Toast(Tr("chat.err.generic")); }
    }

    /// <summary>
    /// Modal editor for the about text. MaxLength limits input to 300 characters.
    /// </summary>
    private void EditAbout() {
        Panel card = ModalCard(360, 220, Tr("chat.pf.about"));
        RoundBox wrap = new RoundBox(InputBg, 8) { Size = new Size(328, 96), Location = new Point(16, 46) };
        TextBox tb = new TextBox { BorderStyle = BorderStyle.None, BackColor = InputBg, ForeColor = Ink, Font = Reg(10f), Multiline = true, ScrollBars = ScrollBars.Vertical, Text = _state.Me.About ?? "", Location = new Point(10, 8), Size = new Size(308, 80), MaxLength = 300 };
        wrap.Controls.Add(tb);
        Button save = new Button { Text = Tr("chat.save"), Size = new Size(150, 34), Location = new Point(16, 158) };
        Button cancel = new Button { Text = Tr("chat.cancel"), Size = new Size(150, 34), Location = new Point(194, 158) };
        RoundFlat(save, Accent, 8); save.ForeColor = Color.White;
        RoundFlat(cancel, InputBg, 8); cancel.ForeColor = Ink;
        save.Click += async (s, e) => {
            // The server receives the escaped untrimmed text, while the local copy is trimmed. The
            // dialog closes only on success, so after an error it stays open with the text intact.
            try { await Api.ChatProfileActionAsync("action=setabout&about=" + Uri.EscapeDataString(tb.Text)); _state.Me.About = tb.Text.Trim(); HidePop(); LoadStateNow(); }
            catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
        };
        cancel.Click += (s, e) => HidePop();
        card.Controls.AddRange(new Control[] { wrap, save, cancel });
        AddCloseX(card);
        // Registered as `_pop` so that Cancel, the close button and HidePop can find and dispose
        // it.
        _pop = card; Controls.Add(card); card.BringToFront();
        tb.Focus();
    }

    // Full-width flat action row; grows to fit its (wrapped) text — used by every popover menu so
    // long action descriptions show in full (nothing is cut off). Returns the next free Y.
    private int Btn(Panel host, int y, string text, Color bg, bool primary, Action onClick) {
        int bw = host.Width - 24;
        // The height follows the word-wrapped text, measured 16px narrower than the button. Text
        // measuring 40px tall gives a 52px button, while short text keeps the 32px minimum.
        Size sz = TextRenderer.MeasureText(text, Reg(9.5f), new Size(bw - 16, 0), TextFormatFlags.WordBreak);
        int bh = Math.Max(32, sz.Height + 12);
        Button b = new Button { Text = text, Size = new Size(bw, bh), Location = new Point(12, y), FlatStyle = FlatStyle.Flat, BackColor = bg,
            ForeColor = primary ? Color.White : Ink, Font = Reg(9.5f), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 2, 6, 2), Cursor = Cursors.Hand, AutoEllipsis = false };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = primary ? ControlPaint.Light(Accent) : Hover;
        // Exceptions thrown by the action are swallowed, so a failing menu item cannot escape the
        // click handler.
        b.Click += (s, e) => { try { onClick(); } catch {} };
        host.Controls.Add(b);
        // Callers stack rows by feeding the returned Y into the next call; rows are 4px apart.
        return y + bh + 4;
    }
    /// <summary>
    /// Returns a one-pixel line in the Line colour; the caller adds it to its popover.
    /// </summary>
    private Panel Divider(int y, int w) { return new Panel { BackColor = Line, Size = new Size(w, 1), Location = new Point(12, y) }; }

    /// <summary>
    /// Disposes whatever popover is registered in `_pop` and clears the field; calling it with no
    /// popover open does nothing.
    /// </summary>
    private void HidePop() { if (_pop != null) { Controls.Remove(_pop); _pop.Dispose(); _pop = null; } }

    private void AddCloseX(Panel p) {
        // Placed 30px in from the popover's width at the time of the call. It is brought to front
        // so content added earlier does not cover it.
        Button rb = new Button { Text = "✕", Size = new Size(26, 24), Location = new Point(p.Width - 30, 6), FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Soft, Font = Reg(9f), Cursor = Cursors.Hand };
        rb.FlatAppearance.BorderSize = 0; rb.FlatAppearance.MouseOverBackColor = Accent;
        rb.Click += (s, e) => HidePop();
        p.Controls.Add(rb); rb.BringToFront();
    }

    // Popover opens to the LEFT of its anchor (toward the middle) and stays fully on-screen.
    private void PlacePopup(Panel p, Control near) {
        Point pt;
        // Uses the anchor's top-right corner in this panel's coordinates. If the conversion
        // throws, it falls back to the top-right corner just below the header.
        try { pt = PointToClient(near.PointToScreen(new Point(near.Width, 0))); } catch { pt = new Point(Width - p.Width - 20, HeadH + 8); }
        // Clamps to 8px margins: for an 800px panel and a 300px popover, X stays between 8 and
        // 492.
        pt.X = Math.Min(Math.Max(8, pt.X), Width - p.Width - 8);
        pt.Y = Math.Min(Math.Max(8, pt.Y), Height - p.Height - 8);
        p.Location = pt;
        // The close button is added here, and the popover becomes `_pop`.
        AddCloseX(p); _pop = p; Controls.Add(p); p.BringToFront();
    }

    private void ShowRename() {
        ChatRenameInfo ri = _state.Me.Rename;
        // The hint's precedence is locked, then cooldown, then "last rename" when one or none are
        // left, then the free count.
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
        // Saving is disabled while renaming is locked or cooling down; the hint explains why.
        save.Enabled = !ri.Locked && !ri.Cooldown;
        save.Click += async (s, e) => {
            // A name that is empty after trimming is ignored without feedback.
            string nv = tb.Text.Trim(); if (nv.Length == 0) return;
            try { ChatMe mN = _state.Me; ChatRenameInfo rN = await Api.ChatRenameAsync(nv); mN.Rename = rN; HidePop(); LoadStateNow(); }   // server already renamed
            catch (LauncherApi.ApiException ex) { hl.ForeColor = Accent; hl.Text = MapErr(ex.Code); }
            catch { hl.ForeColor = Accent; hl.Text = Tr("chat.err.generic"); }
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
