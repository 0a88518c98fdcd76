/*
 * Builds three admin tabs of the chat panel: chat rooms as inline-editable rows, cosmetic shop
 * items as preview cards with a modal editor, and role cards. Each tab gets its scrolling list
 * from AdminList and fills it from _adminData, one fixed-width row per entry. Each row places its
 * buttons and check boxes from the right edge leftwards. Every change is sent to
 * Api.ChatAdminActionAsync as a URL-style action query string, and LoadAdminData is called after
 * the request. The shop editor reads an item's JSON Config into dialog fields and, on OK, rebuilds
 * that JSON by hand before sending it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        /// <summary>
        /// Adds one 44-pixel row per channel in _adminData.Channels, each with its own save and
        /// delete handlers, then a final row for creating a channel.
        /// </summary>
        private void AdminChannels(Panel content)
        {
            FlowLayoutPanel scroll = AdminList(content);
            // Rows are 24 pixels narrower than the list, and every right-aligned position below is
            // measured from this width.
            int w = scroll.Width - 24;
            foreach (ChatAdminChannel c in _adminData.Channels)
            {
                Panel row = new Panel();
                row.Size = new Size(w, 44);
                row.BackColor = Card;
                row.Margin = new Padding(0, 0, 0, 6);
                row.Paint += delegate(object s, PaintEventArgs e)
                {
                    Round(e.Graphics, new Rectangle(0, 0, row.Width - 1, row.Height - 1), 8, Card, Line);
                };

                TextBox nameTb = AdminInput(c.Name, 8, 8, 150);
                // x is a cursor that moves right to left: each control is placed ending at x, then
                // x is moved past it plus a gap. With w = 576, save spans 504–568, x becomes 498,
                // delete spans 468–498, and x becomes 458.
                int x = w - 8;
                Button save = new Button(); save.Text = "Запис"; save.Size = new Size(64, 28); save.Location = new Point(x - 64, 8);
                x -= 70;
                RoundFlat(save, Good, 6); save.ForeColor = Color.White; save.Font = Reg(9f);
                Button del = new Button(); del.Text = "🗑"; del.Size = new Size(30, 28); del.Location = new Point(x - 30, 8);
                x -= 40;
                RoundFlat(del, InputBg, 6); del.ForeColor = Accent;
                CheckBox chkActive = AdminCheckW("активен", x - 72, 12, c.Active, 72);
                x -= 76;
                CheckBox chkStaff = AdminCheckW("екип", x - HeadH, 12, c.StaffOnly, HeadH);
                x -= MineH;
                CheckBox chkRead = AdminCheckW("четене", x - 68, 12, c.ReadOnly, 68);
                x -= 76;
                // The topic box starts at 164, just past the name box (8 + 150 plus a gap), and
                // fills whatever width the check boxes left, but never less than 80. With x = 300
                // that is 136 pixels.
                TextBox topicTb = AdminInput(c.Topic, 164, 8, Math.Max(80, x - 164));

                // The id is copied into a local so that both click handlers send this row's id.
                int cid = c.Id;
                save.Click += async delegate(object s, EventArgs e)
                {
                    // Name and topic are URL-escaped, and the three flags go as 1 or 0. Position
                    // is resent from the loaded data unchanged, because the row has no field for
                    // it.
                    try
                    {
                    await Api.ChatAdminActionAsync("action=channel_save&id=" + cid
                        + "&name=" + Uri.EscapeDataString(nameTb.Text)
                        + "&topic=" + Uri.EscapeDataString(topicTb.Text)
                        + "&position=" + c.Position
                        + "&readOnly=" + (chkRead.Checked ? 1 : 0)
                        + "&staffOnly=" + (chkStaff.Checked ? 1 : 0)
                        + "&active=" + (chkActive.Checked ? 1 : 0));
                    // The reload runs only after the awaited request has completed. On failure
                    // the generic error toast is shown, as in the shop and role handlers.
                    LoadAdminData();
                    }
                    catch { Toast(Tr("chat.err.generic")); }
                };
                del.Click += async delegate(object s, EventArgs e)
                {
                    try { await Api.ChatAdminActionAsync("action=channel_del&id=" + cid); LoadAdminData(); }
                    catch { Toast(Tr("chat.err.generic")); }
                };
                // All controls sit directly on the row panel at absolute positions, so the order
                // of AddRange does not affect layout.
                row.Controls.AddRange(new Control[] { nameTb, topicTb, chkRead, chkStaff, chkActive, del, save });
                scroll.Controls.Add(row);
            }

            // Нова стая.
            Panel addRow = new Panel();
            // The add row uses the plain background and has no rounded-border Paint handler, which
            // sets it apart from the existing channels.
            addRow.Size = new Size(w, 44);
            addRow.BackColor = Bg;
            addRow.Margin = new Padding(0, 8, 0, 0);
            int ax = w - 8;
            Button add = new Button(); add.Text = "+ Добави канал"; add.Size = new Size(120, 28); add.Location = new Point(ax - 120, 8);
            ax -= 126;
            RoundFlat(add, Accent, 6); add.ForeColor = Color.White;
            // The add row's right-to-left cursor works like the one in the channel rows, but it
            // only needs the button and the staff-only box.
            CheckBox chkNewStaff = AdminCheckW("екип", ax - HeadH, 12, false, HeadH);
            ax -= 60;
            TextBox newName = AdminInput("", 8, 8, 150);
            TextBox newTopic = AdminInput("", 164, 8, Math.Max(80, ax - 164));
            add.Click += async delegate(object s, EventArgs e)
            {
                // An empty or whitespace-only name does nothing. A name that passes is sent
                // untrimmed, including its surrounding spaces.
                if (newName.Text.Trim().Length == 0) { return; }
                try
                {
                await Api.ChatAdminActionAsync("action=channel_add&name=" + Uri.EscapeDataString(newName.Text)
                    + "&topic=" + Uri.EscapeDataString(newTopic.Text) + "&staffOnly=" + (chkNewStaff.Checked ? 1 : 0));
                LoadAdminData();
                }
                catch { Toast(Tr("chat.err.generic")); }
            };
            addRow.Controls.AddRange(new Control[] { newName, newTopic, chkNewStaff, add });
            scroll.Controls.Add(addRow);
        }

        /// <summary>
        /// Adds one 64-pixel card per shop item in _adminData.Shop: a live preview on the left, the
        /// name and a price line next to it, and edit and delete buttons on the right. A button at
        /// the end opens the editor for a new item.
        /// </summary>
        private void AdminShop(Panel content)
        {
            FlowLayoutPanel scroll = AdminList(content);
            int w = scroll.Width - 24;
            // The previews are drawn with the current user's own avatar, name and colour.
            ChatMe me = _state.Me;
            foreach (ChatShopItem it in _adminData.Shop)
            {
                // The item's Config string is turned into the style object that both preview
                // controls draw with.
                ShopStyle ss = ShopStyle.Parse(this, it.Config);
                Panel card = new Panel();
                card.Size = new Size(w, 64);
                card.BackColor = Card;
                card.Margin = new Padding(0, 0, 0, 6);
                card.Paint += delegate(object s, PaintEventArgs e)
                {
                    Round(e.Graphics, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8, Card, Line);
                };
                Control prev;
                // Only the exact kind "frame" gets an avatar preview. Any other kind is previewed
                // as a name effect.
                if (it.Kind == "frame")
                {
                    FramedAvatar fa = new FramedAvatar(this, 30, ss, me.AvatarKind, me.Avatar, me.PublicName, -1);
                    // Centres the framed avatar vertically. If ss.Reserve(30) returned 40, the top
                    // would be (64 − 40) / 2 = 12.
                    fa.Location = new Point(12, (64 - ss.Reserve(30)) / 2);
                    prev = fa;
                }
                else
                {
                    NameFxLabel nl = new NameFxLabel(this, ss, me.PublicName, Bold(10f), NameColor(me.Color, me.Owner, Ink), 0);
                    nl.Location = new Point(12, 20);
                    prev = nl;
                }
                card.Controls.Add(prev);
                // The text column begins after the preview, which gets at least 44 pixels for
                // frames or 100 for names, plus a 10-pixel gap. A frame reserving 40 gives tx = 12
                // + 44 + 10 = 66.
                int tx = 12 + (it.Kind == "frame" ? Math.Max(44, ss.Reserve(30)) : Math.Max(100, prev.Width)) + 10;
                card.Controls.Add(new Label { Text = it.Name, ForeColor = Ink, Font = Bold(10f), AutoSize = true, Location = new Point(tx, 12) });
                // Builds the line "kind · price currency · duration". A Days value of 0 or less
                // shows the "forever" text instead of a day count.
                string meta = (it.Kind == "frame" ? Tr("chat.shop.frame") : Tr("chat.shop.name")) + " · " + it.Price + " "
                    + CurName(it.Currency) + " · " + (it.Days > 0 ? it.Days + " " + Tr("chat.shop.days") : Tr("chat.shop.forever"));
                card.Controls.Add(new Label { Text = meta, ForeColor = Soft, Font = Reg(8.5f), AutoSize = true, Location = new Point(tx, 34) });

                int x = w - 8;
                Button edit = new Button(); edit.Text = Tr("chat.edit"); edit.Size = new Size(70, 28); edit.Location = new Point(x - 70, 18);
                x -= 76;
                RoundFlat(edit, Good, 6); edit.ForeColor = Color.White; edit.Font = Reg(9f);
                // The editor receives the loaded item itself and prefills its fields from it.
                edit.Click += delegate(object s, EventArgs e) { ShowShopEditor(it); };
                Button del = new Button(); del.Text = "🗑"; del.Size = new Size(34, 28); del.Location = new Point(x - 34, 18);
                RoundFlat(del, InputBg, 6); del.ForeColor = Accent;
                // The id is copied into a local so the handler deletes this card's item.
                int did = it.Id;
                del.Click += async delegate(object s, EventArgs e)
                {
                    // If the request throws, the generic error toast is shown and the list is not
                    // reloaded.
                    try { await Api.ChatAdminActionAsync("action=shop_del&id=" + did); LoadAdminData(); }
                    catch { Toast(Tr("chat.err.generic")); }
                };
                card.Controls.Add(edit);
                card.Controls.Add(del);
                scroll.Controls.Add(card);
            }
            Button addBtn = new Button();
            addBtn.Text = "+ " + Tr("chat.shop.add"); addBtn.Size = new Size(160, 32); addBtn.Margin = new Padding(0, 8, 0, 0);
            RoundFlat(addBtn, Accent, 7); addBtn.ForeColor = Color.White;
            // Passing null makes the editor open in "new item" mode.
            addBtn.Click += delegate(object s, EventArgs e) { ShowShopEditor(null); };
            scroll.Controls.Add(addBtn);
        }

        /// <summary>Диалог „Нов предмет“ / „Редакция“: рамка или прикачен втори ник, цена, тип, цвят, анимация.</summary>
        private async void ShowShopEditor(ChatShopItem it)
        {
            // isNew drives every default below. A new item gets id 0, price 1000, 30 days,
            // currency WC and the active box checked.
            bool isNew = (it == null);
            // cfgObj stays null for a new item or an empty Config, and then every lookup below
            // returns its default.
            Dictionary<string, object> cfgObj = (it != null && !String.IsNullOrEmpty(it.Config)) ? Api.ParseObj(it.Config) : null;
            // Reads a config key as a string, using def when the key is missing or its value is
            // null.
            Func<string, string, string> cg = delegate(string k, string def)
            {
                object v;
                return (cfgObj != null && cfgObj.TryGetValue(k, out v) && v != null) ? v.ToString() : def;
            };
            // Reads a config key as a double, using def when the key is missing, null or not
            // convertible.
            Func<string, double, double> cd = delegate(string k, double def)
            {
                object v;
                if (cfgObj != null && cfgObj.TryGetValue(k, out v) && v != null)
                {
                    try { return Convert.ToDouble(v); } catch { }
                }
                return def;
            };
            // Reads a config key as an int, falling back the same way as cd.
            Func<string, int, int> ci2 = delegate(string k, int def)
            {
                object v;
                if (cfgObj != null && cfgObj.TryGetValue(k, out v) && v != null)
                {
                    try { return Convert.ToInt32(v); } catch { }
                }
                return def;
            };
            // A colors array in the config is flattened to comma-separated text for the text box,
            // such as "#f00,#0f0". It is split on commas again when saving.
            string cfgColors = "";
            if (cfgObj != null)
            {
                object cdObj;
                if (cfgObj.TryGetValue("colors", out cdObj))
                {
                    IEnumerable ce = cdObj as IEnumerable;
                    if (ce != null)
                    {
                        List<string> cl = new List<string>();
                        foreach (object o in ce) { if (o != null) { cl.Add(o.ToString()); } }
                        cfgColors = String.Join(",", cl.ToArray());
                    }
                }
            }
            // Disposing the form in the using block also covers the early returns after
            // ShowDialog.
            using (Form f = new Form())
            {
                f.Text = isNew ? Tr("chat.shop.newitem") : Tr("chat.edit");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(430, 600);
                f.BackColor = Card; f.ForeColor = Ink; f.MaximizeBox = false; f.MinimizeBox = false; f.Font = Reg(9.5f);

                // y is the running top edge. Each label or control is placed at y, and y then
                // moves down past it.
                int y = 12;
                // Adds a caption 15 pixels high and moves y down 17.
                Action<string> lbl = delegate(string txt)
                {
                    f.Controls.Add(new Label { Text = txt, ForeColor = Soft, Font = Reg(8.5f), AutoSize = false, Size = new Size(392, 15), Location = new Point(16, y) });
                    y += 17;
                };
                // Places a control at full width, moves y down by its height plus 8, and returns
                // the control so the caller can cast it.
                Func<Control, Control> add = delegate(Control c)
                {
                    c.Location = new Point(16, y); c.Width = 392;
                    f.Controls.Add(c); y += c.Height + 8; return c;
                };
                lbl(Tr("chat.shop.kind"));
                ComboBox cbKind = (ComboBox)add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 26, BackColor = InputBg, ForeColor = Ink, FlatStyle = FlatStyle.Flat });
                cbKind.Items.AddRange(new object[] { Tr("chat.shop.frame"), Tr("chat.shop.nameeffect") });
                // Index 1 stands for "nametag" and anything else for frame. This matches how the
                // kind is written back when saving.
                cbKind.SelectedIndex = (it != null && it.Kind == "nametag") ? 1 : 0;
                lbl(Tr("chat.shop.name"));
                TextBox tbName = (TextBox)add(new TextBox { Text = isNew ? "" : it.Name, BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, MaxLength = 60 });
                lbl(Tr("chat.shop.currency"));
                ComboBox cbCur = (ComboBox)add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 26, BackColor = InputBg, ForeColor = Ink, FlatStyle = FlatStyle.Flat });
                foreach (string cc in ShopCurCodes) { cbCur.Items.Add(CurName(cc)); }
                // A currency not found in ShopCurCodes gives IndexOf −1, which Math.Max turns into
                // the first entry.
                cbCur.SelectedIndex = Math.Max(0, Array.IndexOf(ShopCurCodes, isNew ? "WC" : it.Currency));
                lbl(Tr("chat.shop.price"));
                TextBox tbPrice = (TextBox)add(new TextBox { Text = isNew ? "1000" : it.Price.ToString(), BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle });
                lbl(Tr("chat.shop.daysforever"));
                TextBox tbDays = (TextBox)add(new TextBox { Text = isNew ? "30" : it.Days.ToString(), BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle });
                lbl(Tr("chat.shop.type"));
                ComboBox cbType = (ComboBox)add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 26, BackColor = InputBg, ForeColor = Ink, FlatStyle = FlatStyle.Flat });
                // typeCodes must stay in the same order as the combo items, because the selected
                // index is used to look up the code when saving.
                string[] typeCodes = new string[] { "ring", "image", "text" };
                cbType.Items.AddRange(new object[] { Tr("chat.shop.ring"), Tr("chat.shop.image"), Tr("chat.shop.text") });
                // If the config has no type, a nametag item defaults to "text" and any other item
                // to "ring". An unknown code falls back to index 0.
                cbType.SelectedIndex = Math.Max(0, Array.IndexOf(typeCodes, cg("type", (it != null && it.Kind == "nametag") ? "text" : "ring")));
                lbl(Tr("chat.shop.colors"));
                TextBox tbColors = (TextBox)add(new TextBox { Text = cfgColors, BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle });
                lbl(Tr("chat.shop.animation"));
                ComboBox cbAnim = (ComboBox)add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 26, BackColor = InputBg, ForeColor = Ink, FlatStyle = FlatStyle.Flat });
                // The animation codes are shown untranslated and must match the item list index
                // for index.
                string[] animCodes = new string[] { "none", "spin", "pulse", "shimmer", "rainbow", "glow" };
                cbAnim.Items.AddRange(new object[] { "none", "spin", "pulse", "shimmer", "rainbow", "glow" });
                cbAnim.SelectedIndex = Math.Max(0, Array.IndexOf(animCodes, cg("anim", "none")));
                lbl(Tr("chat.shop.widthglow"));
                // Width and glow share one line, so they are placed manually and y moves down only
                // once for the pair.
                TextBox tbWidth = new TextBox { Text = ci2("width", 2).ToString(), BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Location = new Point(16, y), Width = 80 };
                TextBox tbGlow = new TextBox { Text = cg("glow", ""), BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Location = new Point(104, y), Width = 304 };
                f.Controls.Add(tbWidth); f.Controls.Add(tbGlow); y += tbWidth.Height + 8;
                lbl(Tr("chat.shop.imagetype"));
                ComboBox cbFrame = (ComboBox)add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Height = 26, BackColor = InputBg, ForeColor = Ink, FlatStyle = FlatStyle.Flat });
                cbFrame.Items.Add("—");
                foreach (string ffile in _adminData.FrameFiles) { cbFrame.Items.Add(ffile); }
                // Index 0 is the "—" entry, so file i of FrameFiles sits at i + 1. A stored image
                // name not in the list gives −1 + 1 = 0.
                cbFrame.SelectedIndex = Math.Max(0, _adminData.FrameFiles.IndexOf(cg("image", "")) + 1);
                lbl(Tr("chat.shop.scaleavg"));
                // Scale values are shown in invariant culture, for example "1.5", so that the
                // invariant parse on save reads them back unchanged.
                TextBox tbScale = new TextBox { Text = cd("scale", 1.5).ToString(CultureInfo.InvariantCulture), BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Location = new Point(16, y), Width = 190 };
                TextBox tbAvS = new TextBox { Text = cd("avscale", 1.1).ToString(CultureInfo.InvariantCulture), BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Location = new Point(214, y), Width = 194 };
                f.Controls.Add(tbScale); f.Controls.Add(tbAvS); y += tbScale.Height + 8;
                // A new item starts active. An existing item keeps its stored flag.
                CheckBox cbActive = new CheckBox { Text = Tr("chat.shop.active"), Checked = isNew || it.Active, ForeColor = Ink, Location = new Point(16, y), Width = 200, AutoSize = true };
                f.Controls.Add(cbActive); y += 30;
                Button okBtn = new Button { Text = Tr("chat.save"), DialogResult = DialogResult.OK, Size = new Size(180, 34), Location = new Point(16, y) };
                RoundFlat(okBtn, Accent, 7); okBtn.ForeColor = Color.White;
                Button cancelBtn = new Button { Text = Tr("chat.cancel"), DialogResult = DialogResult.Cancel, Size = new Size(180, 34), Location = new Point(228, y) };
                RoundFlat(cancelBtn, InputBg, 7); cancelBtn.ForeColor = Ink;
                f.Controls.Add(okBtn); f.Controls.Add(cancelBtn);
                // The rows run past the fixed 600 px height, which hid the buttons: fit the form to them.
                f.ClientSize = new Size(f.ClientSize.Width, y + okBtn.Height + 12);
                f.AcceptButton = okBtn; f.CancelButton = cancelBtn;
                // Everything below runs only after the dialog closes with OK, and the form is
                // still undisposed at that point.
                if (f.ShowDialog(this.FindForm()) != DialogResult.OK) { return; }
                // An empty name shows a toast and drops the edit. The dialog is not reopened.
                if (tbName.Text.Trim().Length == 0) { Toast(Tr("chat.shop.entername")); return; }
                string type = typeCodes[cbType.SelectedIndex];
                CultureInfo iv = CultureInfo.InvariantCulture;
                // The config JSON is written by hand, always with type and anim, and with colors
                // only when at least one is given. The fields after that depend on the type: ring
                // adds width and glow, image adds image, scale and avscale, and text adds glow.
                StringBuilder cj = new StringBuilder("{\"type\":\"" + type + "\"");
                List<string> cls = new List<string>();
                // Blank pieces are dropped, so " #f00, ,#0f0 " becomes ["#f00","#0f0"]. If no
                // colors are left, the colors key is left out.
                foreach (string cp in tbColors.Text.Split(','))
                {
                    string ct = cp.Trim();
                    if (ct.Length > 0) { cls.Add(ct); }
                }
                if (cls.Count > 0)
                {
                    cj.Append(",\"colors\":[");
                    for (int ck = 0; ck < cls.Count; ck++)
                    {
                        if (ck > 0) { cj.Append(","); }
                        // Double quotes are removed from user text so a value cannot close its
                        // JSON string early.
                        cj.Append("\"" + cls[ck].Replace("\"", "") + "\"");
                    }
                    cj.Append("]");
                }
                cj.Append(",\"anim\":\"" + animCodes[cbAnim.SelectedIndex] + "\"");
                if (type == "ring")
                {
                    int cq;
                    // A failed parse leaves 0, and Math.Max raises it to the minimum of 1. Both
                    // "abc" and "0" give width 1.
                    int.TryParse(tbWidth.Text, out cq);
                    cj.Append(",\"width\":" + Math.Max(1, cq));
                    cj.Append(",\"glow\":\"" + tbGlow.Text.Trim().Replace("\"", "") + "\"");
                }
                else if (type == "image")
                {
                    // When "—" is selected the image is written as an empty string.
                    cj.Append(",\"image\":\"" + (cbFrame.SelectedIndex > 0 ? cbFrame.Text.Replace("\"", "") : "") + "\"");
                    double cm;
                    double cnd;
                    // A failed parse leaves 0, and zero or negative values are replaced by the
                    // defaults 1.5 and 1.1.
                    double.TryParse(tbScale.Text.Replace(',', '.'), NumberStyles.Any, iv, out cm);
                    double.TryParse(tbAvS.Text.Replace(',', '.'), NumberStyles.Any, iv, out cnd);
                    cj.Append(",\"scale\":" + (cm <= 0 ? 1.5 : cm).ToString(iv));
                    cj.Append(",\"avscale\":" + (cnd <= 0 ? 1.1 : cnd).ToString(iv));
                }
                else
                {
                    cj.Append(",\"glow\":\"" + tbGlow.Text.Trim().Replace("\"", "") + "\"");
                }
                cj.Append("}");
                int pr;
                // Unparsable price or days become 0, and negatives are clamped to 0. Days 0 is
                // shown as "forever" in the shop list.
                int.TryParse(tbPrice.Text, out pr);
                int dy;
                int.TryParse(tbDays.Text, out dy);
                // An id of 0 marks a new item. The JSON config is URL-escaped as a whole, like the
                // name.
                string action = "action=shop_save&id=" + (isNew ? 0 : it.Id)
                    + "&kind=" + (cbKind.SelectedIndex == 1 ? "nametag" : "frame")
                    + "&name=" + Uri.EscapeDataString(tbName.Text.Trim())
                    + "&currency=" + ShopCurCodes[cbCur.SelectedIndex]
                    + "&price=" + Math.Max(0, pr) + "&days=" + Math.Max(0, dy)
                    + "&active=" + (cbActive.Checked ? 1 : 0)
                    + "&config=" + Uri.EscapeDataString(cj.ToString());
                // On failure a generic toast is shown and the list is not reloaded.
                try { await Api.ChatAdminActionAsync(action); LoadAdminData(); }
                catch { Toast(Tr("chat.err.generic")); }
            }
        }

        /// <summary>
        /// Lists roles from _adminData.Roles as cards, each with a coloured stripe, its name, a
        /// summary line and edit and delete buttons. A hint label comes first and an add button
        /// comes last.
        /// </summary>
        private void AdminRoles(Panel content)
        {
            FlowLayoutPanel scroll = AdminList(content);
            int w = scroll.Width - 24;
            scroll.Controls.Add(new Label { Text = Tr("chat.roles.hint"), ForeColor = Soft, Font = Reg(9f), AutoSize = false, Size = new Size(w, 32) });
            foreach (ChatAdminRole r in _adminData.Roles)
            {
                Panel card = new Panel();
                card.Size = new Size(w, HeadH);
                card.BackColor = Card;
                card.Margin = new Padding(0, 0, 0, 6);
                // The role colour comes from its Color value, with Soft used when HexColor falls
                // back. The same colour tints the name label and the stripe.
                Color col = HexColor(r.Color, Soft);
                card.Paint += delegate(object s, PaintEventArgs e)
                {
                    Round(e.Graphics, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8, Card, Line);
                    // Draws a 4-pixel stripe on the left edge, inset 6 pixels from the top and
                    // bottom.
                    using (SolidBrush sb = new SolidBrush(col)) { e.Graphics.FillRectangle(sb, 0, 6, 4, card.Height - 12); }
                };
                card.Controls.Add(new Label { Text = r.Name, ForeColor = col, Font = Bold(10.5f), AutoSize = false, Size = new Size(220, 20), Location = new Point(16, 8) });
                // Starts with the position, then appends a " · " tag only for each flag that is
                // set.
                string meta = Tr("chat.role.pos") + " " + r.Position
                    + (r.Hoist ? " · " + Tr("chat.role.hoist") : "")
                    + (r.CanAdmin ? " · " + Tr("chat.role.admincap") : "")
                    + (r.IsDefault ? " · " + Tr("chat.role.default") : "");
                card.Controls.Add(new Label { Text = meta, ForeColor = Faint, Font = Reg(8f), AutoSize = false, Size = new Size(320, 14), Location = new Point(16, 30) });
                int x = w - 8;
                Button edit = new Button(); edit.Text = Tr("chat.edit"); edit.Size = new Size(70, 28); edit.Location = new Point(x - 70, 12);
                x -= 76;
                RoundFlat(edit, Good, 6); edit.ForeColor = Color.White; edit.Font = Reg(9f);
                edit.Click += delegate(object s, EventArgs e) { ShowRoleEditor(r); };
                card.Controls.Add(edit);
                // The default role gets no delete button, so it can only be edited.
                if (!r.IsDefault)
                {
                    Button del = new Button(); del.Text = "🗑"; del.Size = new Size(34, 28); del.Location = new Point(x - 34, 12);
                    x -= 40;
                    RoundFlat(del, InputBg, 6); del.ForeColor = Accent;
                    // The id is copied into a local so the handler deletes this card's role.
                    int rid = r.Id;
                    del.Click += async delegate(object s, EventArgs e)
                    {
                        try { await Api.ChatAdminActionAsync("action=role_del&id=" + rid); LoadAdminData(); }
                        catch { Toast(Tr("chat.err.generic")); }
                    };
                    card.Controls.Add(del);
                }
                scroll.Controls.Add(card);
            }
            Button addBtn = new Button();
            addBtn.Text = "+ " + Tr("chat.roles.add"); addBtn.Size = new Size(160, 32); addBtn.Margin = new Padding(0, 8, 0, 0);
            RoundFlat(addBtn, Accent, 7); addBtn.ForeColor = Color.White;
            // Passing null asks ShowRoleEditor for a new role.
            addBtn.Click += delegate(object s, EventArgs e) { ShowRoleEditor(null); };
            scroll.Controls.Add(addBtn);
        }
    }
}
