/*
 * Admin dialogs and helpers for the chat panel. The shop editor reads an item's stored config JSON
 * through three lookup lambdas and lays its controls out top to bottom with a running y cursor. On
 * Save it builds a new config JSON by hand, posts a shop_save action and reloads the admin data.
 * The Roles tab draws one card per role with edit and delete buttons, and the role editor posts
 * role_add or role_save with one flag per permission. Below these are control and font factories,
 * a date shortener, a maximize toggle that keeps the restore bounds in fields, and rounded button
 * styling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        // ⚙ Chat admin: shop item CREATE/EDIT — one dialog for frames and name effects:
        // kind, name, currency, price, days, type (ring / image / text), colors,
        // animation (none / spin / pulse / shimmer / rainbow / glow), width + glow, image frame and scales.
        private async void ShowShopEditor(ChatShopItem it)
        {
            // isNew only picks the dialog title. A new item has no cfgObj, so every lookup lambda
            // below returns its default.
            bool isNew = it == null;
            Dictionary<string, object> cfgObj
                = (it != null && !string.IsNullOrEmpty(it.Config)) ? Api.ParseObj(it.Config) : null;
            // g returns the stored value as a string, or def when the key is missing or null. For
            // example, with no "anim" key, g("anim", "none") gives "none".
            Func<string, string, string> g = (k, def) =>
            {
                object v; return (cfgObj != null && cfgObj.TryGetValue(k, out v) && v != null)
                    ? v.ToString() : def;
            };
            Func<string, double, double> gd = (k, def) =>
            {
                object v; if (cfgObj != null && cfgObj.TryGetValue(k, out v) && v != null)
                {
                    try { return Convert.ToDouble(v); } catch { }
                }
                return def;
            };
            // Same fallback as gd, but the value goes through Convert.ToInt32, so a non-integer
            // number is rounded rather than rejected.
            Func<string, int, int> gi = (k, def) =>
            {
                object v; if (cfgObj != null && cfgObj.TryGetValue(k, out v) && v != null)
                {
                    try { return Convert.ToInt32(v); } catch { }
                }
                return def;
            };
            // A stored colors array is flattened to one comma-separated string for editing. For
            // example, ["#f00","#0f0"] becomes "#f00,#0f0". The save path splits it again at the
            // same commas.
            string colorsStr = "";
            object cobj;
            if (cfgObj != null && cfgObj.TryGetValue("colors", out cobj) && cobj is System.Collections.IEnumerable)
            {
                var cl = new List<string>();
                foreach (object o in (System.Collections.IEnumerable)cobj) { if (o != null) cl.Add(o.ToString()); }
                colorsStr = string.Join(",", cl.ToArray());
            }
            using (Form f = new Form())
            {
                f.Text = isNew ? Tr("chat.shop.newitem") : Tr("chat.edit");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(430, 600); f.BackColor = Card; f.ForeColor = Ink;
                f.MaximizeBox = false; f.MinimizeBox = false; f.Font = Reg(9.5f);
                // y is the vertical layout cursor. note advances it by 17 and row by the control's
                // height plus 8. Controls placed side by side (width/glow, scale/avscale) skip row
                // and advance y by hand.
                int y = 12;
                // The lambda captures y itself, not a copy, so each call places its label at the
                // current cursor.
                Action<string> note = t =>
                {
                    f.Controls.Add(new Label { Text = t, ForeColor = Soft, Font = Reg(8.5f),
                        AutoSize = false, Size = new Size(392, 15), Location = new Point(16, y) });
                    y += 17;
                };
                Func<Control, Control> row = c =>
                {
                    c.Location = new Point(16, y); c.Width = 392;
                    f.Controls.Add(c); y += c.Height + 8; return c;
                };
                note(Tr("chat.shop.kind"));
                var cbKind = (ComboBox)row(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                    Height = 26, BackColor = InputBg, ForeColor = Ink, FlatStyle = FlatStyle.Flat });
                cbKind.Items.AddRange(new object[] { Tr("chat.shop.frame"), Tr("chat.shop.nameeffect") });
                // Index 1 means "nametag" and index 0 means "frame". The same mapping turns the
                // selection back into the kind sent in the URL.
                cbKind.SelectedIndex = (it != null && it.Kind == "nametag") ? 1 : 0;
                note(Tr("chat.shop.name"));
                var tbName = (TextBox)row(new TextBox { Text = it != null ? it.Name : "",
                    BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, MaxLength = 60 });
                note(Tr("chat.shop.currency"));
                var cbCur = (ComboBox)row(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                    Height = 26, BackColor = InputBg, ForeColor = Ink, FlatStyle = FlatStyle.Flat });
                foreach (string cc in ShopCurCodes) cbCur.Items.Add(CurName(cc));
                // IndexOf gives -1 for a currency code not in ShopCurCodes, and Math.Max turns
                // that into the first entry. New items look up "WC".
                cbCur.SelectedIndex = Math.Max(0, Array.IndexOf(ShopCurCodes, it != null ? it.Currency : "WC"));
                note(Tr("chat.shop.price"));
                var tbPrice = (TextBox)row(new TextBox { Text = (it != null ? it.Price : 1000).ToString(),
                    BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle });
                note(Tr("chat.shop.daysforever"));
                var tbDays = (TextBox)row(new TextBox { Text = (it != null ? it.Days : 30).ToString(),
                    BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle });
                note(Tr("chat.shop.type"));
                var cbType = (ComboBox)row(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                    Height = 26, BackColor = InputBg, ForeColor = Ink, FlatStyle = FlatStyle.Flat });
                // typeNames must stay in the same order as the combo items, because the saved type
                // is read back by SelectedIndex.
                string[] typeNames = { "ring", "image", "text" };   // avatar ring · image frame · name text
                cbType.Items.AddRange(new object[] { Tr("chat.shop.ring"), Tr("chat.shop.image"), Tr("chat.shop.text") });
                // When the config has no "type", a nametag defaults to "text" and anything else to
                // "ring".
                cbType.SelectedIndex = Math.Max(0, Array.IndexOf(typeNames,
                    g("type", (it != null && it.Kind == "nametag") ? "text" : "ring")));
                note(Tr("chat.shop.colors"));
                var tbColors = (TextBox)row(new TextBox { Text = colorsStr,
                    BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle });
                note(Tr("chat.shop.animation"));
                var cbAnim = (ComboBox)row(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                    Height = 26, BackColor = InputBg, ForeColor = Ink, FlatStyle = FlatStyle.Flat });
                // The same index mapping as typeNames. The display strings repeat these names, so
                // both arrays must change together.
                string[] animNames = { "none", "spin", "pulse", "shimmer", "rainbow", "glow" };
                cbAnim.Items.AddRange(new object[] { "none", "spin", "pulse", "shimmer", "rainbow", "glow" });
                cbAnim.SelectedIndex = Math.Max(0, Array.IndexOf(animNames, g("anim", "none")));
                note(Tr("chat.shop.widthglow"));
                var tbW = new TextBox { Text = gi("width", 2).ToString(), BackColor = InputBg, ForeColor = Ink,
                    BorderStyle = BorderStyle.FixedSingle, Location = new Point(16, y), Width = 80 };
                var tbGlow = new TextBox { Text = g("glow", ""), BackColor = InputBg, ForeColor = Ink,
                    BorderStyle = BorderStyle.FixedSingle, Location = new Point(104, y), Width = 304 };
                f.Controls.Add(tbW); f.Controls.Add(tbGlow);
                y += tbW.Height + 8;
                note(Tr("chat.shop.imagetype"));
                var cbImg = (ComboBox)row(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList,
                    Height = 26, BackColor = InputBg, ForeColor = Ink, FlatStyle = FlatStyle.Flat });
                // The placeholder at index 0 shifts every file one place down.
                cbImg.Items.Add("—");                                  // none (plain ring)
                foreach (string fn in _adminData.FrameFiles) cbImg.Items.Add(fn);
                // IndexOf + 1 undoes the placeholder shift. A missing or unknown image gives -1 +
                // 1 = 0 ("—"), and the file at list index 2 becomes item 3.
                cbImg.SelectedIndex = Math.Max(0, _adminData.FrameFiles.IndexOf(g("image", "")) + 1);
                note(Tr("chat.shop.scaleavg"));
                // Invariant culture keeps the decimal point as '.', which matches the invariant
                // parse on save.
                var tbScale = new TextBox { Text = gd("scale", 1.5).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle,
                    Location = new Point(16, y), Width = 190 };
                var tbAv = new TextBox { Text = gd("avscale", 1.1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle,
                    Location = new Point(214, y), Width = 194 };
                f.Controls.Add(tbScale); f.Controls.Add(tbAv);
                y += tbScale.Height + 8;
                // New items start active.
                var cbActive = new CheckBox { Text = Tr("chat.shop.active"),
                    Checked = (it == null || it.Active), ForeColor = Ink,
                    Location = new Point(16, y), Width = 200, AutoSize = true };
                f.Controls.Add(cbActive); y += 30;
                var ok = new Button { Text = Tr("chat.save"), DialogResult = DialogResult.OK,
                    Size = new Size(180, 34), Location = new Point(16, y) };
                RoundFlat(ok, Accent, 7); ok.ForeColor = Color.White;
                var cancel = new Button { Text = Tr("chat.cancel"), DialogResult = DialogResult.Cancel,
                    Size = new Size(180, 34), Location = new Point(228, y) };
                RoundFlat(cancel, InputBg, 7); cancel.ForeColor = Ink;
                f.Controls.Add(ok); f.Controls.Add(cancel);
                f.AcceptButton = ok; f.CancelButton = cancel;
                // The controls stay readable after ShowDialog returns, because the form is
                // disposed only when the using block ends.
                if (f.ShowDialog(FindForm()) != DialogResult.OK) return;
                // An empty name cancels the save with a toast, and everything typed in the dialog
                // is lost.
                if (tbName.Text.Trim().Length == 0) { Toast(Tr("chat.shop.entername")); return; }
                // config JSON: type, colors, anim and the type-specific keys
                // (width + glow, image + scale + avscale, or glow)
                string type = typeNames[cbType.SelectedIndex];
                // Strings are put into the JSON by plain concatenation. Double quotes are removed
                // from each user-supplied string before it is inserted.
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                var cj = new StringBuilder("{\"type\":\"" + type + "\"");
                var clist = new List<string>();
                // Entries are trimmed and empty ones dropped. For example, " #f00, ,#0f0" gives
                // two colors, and if none remain the colors key is left out.
                foreach (string part in tbColors.Text.Split(','))
                { string t = part.Trim(); if (t.Length > 0) clist.Add(t); }
                if (clist.Count > 0)
                {
                    cj.Append(",\"colors\":[");
                    for (int i = 0; i < clist.Count; i++)
                    {
                        if (i > 0) cj.Append(",");
                        cj.Append("\"" + clist[i].Replace("\"", "") + "\"");
                    }
                    cj.Append("]");
                }
                cj.Append(",\"anim\":\"" + animNames[cbAnim.SelectedIndex] + "\"");
                // Only the chosen type's keys are written, so changing the type drops the other
                // types' keys from the saved config.
                if (type == "ring")
                {
                    // Text that does not parse leaves wv at 0, and Math.Max lifts it to 1. So
                    // "abc" or "0" saves width 1.
                    int wv; int.TryParse(tbW.Text, out wv);
                    cj.Append(",\"width\":" + Math.Max(1, wv));
                    cj.Append(",\"glow\":\"" + tbGlow.Text.Trim().Replace("\"", "") + "\"");
                }
                else if (type == "image")
                {
                    // Index 0 ("—") saves an empty image name.
                    cj.Append(",\"image\":\"" + (cbImg.SelectedIndex > 0 ? cbImg.Text.Replace("\"", "") : "") + "\"");
                    // A value that does not parse or is not positive falls back to 1.5 and 1.1,
                    // the same defaults the editor shows.
                    double sc; double.TryParse(tbScale.Text, System.Globalization.NumberStyles.Any, inv, out sc);
                    double av; double.TryParse(tbAv.Text, System.Globalization.NumberStyles.Any, inv, out av);
                    cj.Append(",\"scale\":" + (sc <= 0 ? 1.5 : sc).ToString(inv));
                    cj.Append(",\"avscale\":" + (av <= 0 ? 1.1 : av).ToString(inv));
                }
                else
                {
                    cj.Append(",\"glow\":\"" + tbGlow.Text.Trim().Replace("\"", "") + "\"");
                }
                cj.Append("}");
                // Unparseable price or days become 0, and negative values are clamped to 0 in the
                // URL.
                int.TryParse(tbPrice.Text, out var pr); int.TryParse(tbDays.Text, out var dy);
                // id=0 is sent for a new item. Only name and config are URL-escaped; the other
                // values come from fixed arrays or integers.
                string url = "action=shop_save&id=" + (it != null ? it.Id : 0)
                    + "&kind=" + (cbKind.SelectedIndex == 1 ? "nametag" : "frame")
                    + "&name=" + Uri.EscapeDataString(tbName.Text.Trim())
                    + "&currency=" + ShopCurCodes[cbCur.SelectedIndex]
                    + "&price=" + Math.Max(0, pr) + "&days=" + Math.Max(0, dy)
                    + "&active=" + (cbActive.Checked ? 1 : 0)
                    + "&config=" + Uri.EscapeDataString(cj.ToString());
                // The await resumes on the UI thread, so LoadAdminData and Toast run there. Any
                // failure shows only the generic error toast.
                try { await Api.ChatAdminActionAsync(url); LoadAdminData(); }
                catch { Toast(Tr("chat.err.generic")); }
            }
        }

        // ⚙ Chat admin → Roles: color/permission role list (edit dialog, delete for non-default roles)
        private void AdminRoles(Panel content)
        {
            var list = AdminList(content);
            // Each card is as wide as the list minus 24.
            int cw = list.Width - 24;
            list.Controls.Add(new Label { Text = Tr("chat.roles.hint"), ForeColor = Soft, Font = Reg(9f),
                AutoSize = false, Size = new Size(cw, 32) });
            foreach (var r in _adminData.Roles)
            {
                var card = new Panel { Size = new Size(cw, HeadH), BackColor = Card, Margin = new Padding(0, 0, 0, 6) };
                // col is shared by the name label and the paint handler's color bar.
                Color col = HexColor(r.Color, Soft);
                // Draws the rounded card border, then a 4-pixel bar in the role color inset 6
                // pixels from the top and bottom.
                card.Paint += (s, e) =>
                {
                    Round(e.Graphics, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8, Card, Line);
                    using (var bb = new SolidBrush(col))
                        e.Graphics.FillRectangle(bb, 0, 6, 4, card.Height - 12);   // small color bar
                };
                card.Controls.Add(new Label { Text = r.Name, ForeColor = col, Font = Bold(10.5f),
                    AutoSize = false, Size = new Size(220, 20), Location = new Point(16, 8) });
                // The meta line is the position followed by each set flag, joined with " · ".
                string rm = Tr("chat.role.pos") + " " + r.Position
                    + (r.Hoist ? " · " + Tr("chat.role.hoist") : "")
                    + (r.CanAdmin ? " · " + Tr("chat.role.admincap") : "")
                    + (r.IsDefault ? " · " + Tr("chat.role.default") : "");
                card.Controls.Add(new Label { Text = rm, ForeColor = Faint, Font = Reg(8f),
                    AutoSize = false, Size = new Size(320, 14), Location = new Point(16, 30) });
                // bx2 is a right-to-left cursor. Edit takes x from cw-78 to cw-8, and delete is
                // placed 6 pixels to its left.
                int bx2 = cw - 8;
                var edit = new Button { Text = Tr("chat.edit"), Size = new Size(70, 28),
                    Location = new Point(bx2 - 70, 12) }; bx2 -= 76;
                RoundFlat(edit, Good, 6); edit.ForeColor = Color.White; edit.Font = Reg(9f);
                edit.Click += (s, e) => ShowRoleEditor(r);
                card.Controls.Add(edit);
                // Default roles get no delete button.
                if (!r.IsDefault)
                {
                    var del = new Button { Text = "🗑", Size = new Size(34, 28), Location = new Point(bx2 - 34, 12) };
                    bx2 -= 40;
                    RoundFlat(del, InputBg, 6); del.ForeColor = Accent;
                    int rid = r.Id;
                    // Posts role_del for this role's id and reloads the lists on success.
                    del.Click += async (s, e) =>
                    {
                        try { await Api.ChatAdminActionAsync("action=role_del&id=" + rid); LoadAdminData(); }
                        catch { Toast(Tr("chat.err.generic")); }
                    };
                    card.Controls.Add(del);
                }
                list.Controls.Add(card);
            }
            var add = new Button { Text = "+ " + Tr("chat.roles.add"), Size = new Size(160, 32),
                Margin = new Padding(0, 8, 0, 0) };
            RoundFlat(add, Accent, 7); add.ForeColor = Color.White;
            // A null role makes ShowRoleEditor open in create mode.
            add.Click += (s, e) => ShowRoleEditor(null);
            list.Controls.Add(add);
        }

        // role create/edit dialog: name, hex color, position, hoist, admin cap + permissions
        private void ShowRoleEditor(ChatAdminRole role)
        {
            bool isNew = role == null;
            using (Form f = new Form())
            {
                f.Text = isNew ? Tr("chat.roles.add") : Tr("chat.edit");
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(400, 520); f.BackColor = Card; f.ForeColor = Ink;
                f.MaximizeBox = false; f.MinimizeBox = false;
                // y is the layout cursor. lab places a label and advances it by 18, and fields
                // advance it by hand.
                int y = 16;
                Func<string, Control> lab = t =>
                {
                    var l = new Label { Text = t, ForeColor = Soft, Font = Reg(9f), AutoSize = false,
                        Size = new Size(360, 16), Location = new Point(16, y) };
                    f.Controls.Add(l); y += 18; return l;
                };
                lab(Tr("chat.role.name"));
                var tbName = new TextBox { Text = isNew ? "" : role.Name, Location = new Point(16, y),
                    Size = new Size(240, 24), BackColor = InputBg, ForeColor = Ink,
                    BorderStyle = BorderStyle.FixedSingle, MaxLength = 32 };
                f.Controls.Add(tbName);
                y += 34;
                lab(Tr("chat.role.color"));
                // New roles start with "5b8def". MaxLength 7 leaves room for a leading '#', which
                // is stripped when saving.
                var tbColor = new TextBox { Text = isNew ? "5b8def" : role.Color, Location = new Point(16, y),
                    Size = new Size(120, 24), BackColor = InputBg, ForeColor = Ink,
                    BorderStyle = BorderStyle.FixedSingle, MaxLength = 7 };
                var swatch = new Panel { Location = new Point(146, y), Size = new Size(24, 24),
                    BackColor = HexColor(tbColor.Text, Soft) };
                // The swatch follows every keystroke in the color box.
                tbColor.TextChanged += (s, e) => swatch.BackColor = HexColor(tbColor.Text, Soft);
                f.Controls.Add(tbColor); f.Controls.Add(swatch);
                y += 34;
                lab(Tr("chat.role.pos") + " (" + Tr("chat.role.pos.hint") + ")");
                // The stored position is clamped into 0..1000 before being assigned, because a
                // NumericUpDown rejects values outside its Minimum and Maximum. New roles start at
                // 10.
                var nudPos = new NumericUpDown { Minimum = 0, Maximum = 1000, Value = isNew ? 10 : Math.Max(0, Math.Min(1000, role.Position)),
                    Location = new Point(16, y), Size = new Size(80, 24), BackColor = InputBg, ForeColor = Ink };
                f.Controls.Add(nudPos);
                y += 34;
                // New roles start hoisted and without the admin capability.
                var cbHoist = new CheckBox { Text = Tr("chat.role.hoist"), Checked = isNew || role.Hoist,
                    ForeColor = Ink, AutoSize = true, Location = new Point(16, y) };
                var cbAdmin = new CheckBox { Text = Tr("chat.role.admincap"), Checked = !isNew && role.CanAdmin,
                    ForeColor = Ink, AutoSize = true, Location = new Point(200, y) };
                f.Controls.Add(cbHoist); f.Controls.Add(cbAdmin);
                y += 30;
                lab(Tr("chat.roles.perms"));
                var capChecks = new Dictionary<string, CheckBox>();
                // RoleCaps and RoleCapKeys are parallel arrays. RoleCaps[i] is the key looked up
                // in role.Caps and sent to the server, and RoleCapKeys[i] is its label's
                // translation key. Boxes go in two columns, so i=3 lands at x 201, one 24-pixel
                // row down.
                for (int i = 0; i < RoleCaps.Length; i++)
                {
                    // A capability missing from role.Caps shows as unchecked.
                    bool on = !isNew && role.Caps.ContainsKey(RoleCaps[i]) && role.Caps[RoleCaps[i]];
                    var cb = new CheckBox { Text = Tr(RoleCapKeys[i]), Checked = on, ForeColor = Ink,
                        AutoSize = false, Size = new Size(175, 22),
                        Location = new Point(16 + (i % 2) * 185, y + (i / 2) * 24) };
                    capChecks[RoleCaps[i]] = cb;
                    f.Controls.Add(cb);
                }
                // The row count rounds up, so 5 capabilities take 3 rows: 72 + 10 pixels.
                y += ((RoleCaps.Length + 1) / 2) * 24 + 10;
                var ok = new Button { Text = Tr("chat.save"), DialogResult = DialogResult.OK, Location = new Point(16, y), Size = new Size(170, 34) };
                var cancel = new Button { Text = Tr("chat.cancel"), DialogResult = DialogResult.Cancel, Location = new Point(204, y), Size = new Size(170, 34) };
                RoundFlat(ok, Accent, 8); ok.ForeColor = Color.White;
                RoundFlat(cancel, InputBg, 8); cancel.ForeColor = Ink;
                f.Controls.AddRange(new Control[] { ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                if (f.ShowDialog() != DialogResult.OK) return;
                if (tbName.Text.Trim().Length == 0) { Toast(Tr("chat.err.generic")); return; }
                // A new role is posted as role_add without an id, and an existing one as role_save
                // with its id.
                var sb = new StringBuilder(isNew ? "action=role_add" : "action=role_save&id=" + role.Id);
                sb.Append("&name=").Append(Uri.EscapeDataString(tbName.Text.Trim()));
                sb.Append("&color=").Append(Uri.EscapeDataString(tbColor.Text.Trim().TrimStart('#')));
                sb.Append("&position=").Append((int)nudPos.Value);
                sb.Append("&hoist=").Append(cbHoist.Checked ? 1 : 0);
                sb.Append("&canAdmin=").Append(cbAdmin.Checked ? 1 : 0);
                // Every capability is sent, with unchecked ones as 0, so the saved set always
                // matches the checkboxes.
                foreach (var kv in capChecks) sb.Append("&").Append(kv.Key).Append("=").Append(kv.Value.Checked ? 1 : 0);
                // Fire-and-forget: the continuation runs on a pool thread whether the save
                // succeeded or failed, so the reload or a generic toast on failure is marshalled
                // back with BeginInvoke, and the try swallows the error thrown once the panel's
                // handle is gone.
                Api.ChatAdminActionAsync(sb.ToString()).ContinueWith(t =>
                {
                    // Both a fault and a cancellation count as failure.
                    bool failed = t.Exception != null || t.IsCanceled;
                    try { BeginInvoke(new Action(() => { if (failed) Toast(Tr("chat.err.generic")); else LoadAdminData(); })); } catch { }
                });
            }
        }

        // admin form helpers
        private TextBox AdminInput(string text, int x, int y, int w)
        {
            // Width is at least 60, and height is fixed at 28.
            return new TextBox { Text = text, Location = new Point(x, y), Size = new Size(Math.Max(60, w), 28),
                BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Font = Reg(9.5f) };
        }
        private CheckBox AdminCheck(string label, int x, int y, bool on)
        { return AdminCheckW(label, x, y, on, 84); }              // default width
        private CheckBox AdminCheckW(string label, int x, int y, bool on, int wd)
        {
            return new CheckBox { Text = label, Checked = on, ForeColor = Soft, Font = Reg(8f),
                AutoSize = false, Size = new Size(wd, 22), Location = new Point(x, y), BackColor = Card };
        }
        private string ShortDate(string at)
        {
            DateTime dt;
            // A string that does not parse is returned unchanged.
            if (!DateTime.TryParse(at, out dt)) return at;
            // The year and seconds are dropped: only day.month hour:minute is kept.
            return dt.ToString("dd.MM HH:mm");
        }

        /// <summary>
        /// Maximizes by hand to the screen's working area instead of using WindowState. The bounds
        /// are saved first so the second call restores them. _maxed records which call comes next.
        /// </summary>
        private void ToggleMax()
        {
            Form f = FindForm();
            if (f == null) return;
            if (!_maxed)
            {
                _preSize = f.Size; _preLoc = f.Location;
                Rectangle wa = Screen.FromControl(f).WorkingArea;   // skip the taskbar
                f.Location = wa.Location; f.Size = wa.Size; _maxed = true;
            }
            else { f.Size = _preSize; f.Location = _preLoc; _maxed = false; }
        }
        // forgets the maximized state
        public void ResetMax() { _maxed = false; }

        /// <summary>
        /// Each call creates a new Font, and the receiving control or caller keeps it.
        /// </summary>
        static Font Reg(float s)   { return new Font("Segoe UI", s); }
        static Font Bold(float s)  { return new Font("Segoe UI", s, FontStyle.Bold); }
        static Font Black(float s) { return new Font("Segoe UI Black", s, FontStyle.Bold); }
        static Font Italic(float s){ return new Font("Segoe UI", s, FontStyle.Italic); }
        static Font Tiny()         { return new Font("Segoe UI", 8f, FontStyle.Bold); }

        /// <summary>
        /// Fixed 38x32 icon button clipped to a rounded region of radius 9, with Accent shown on
        /// hover.
        /// </summary>
        void IconBtn(Button b, string glyph)
        {
            b.Text = glyph; b.Size = new Size(38, 32);
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = Card;
            b.ForeColor = Ink; b.Font = Reg(13f); b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Accent;
            b.Region = RoundRegion(38, 32, 9);
        }
        /// <summary>
        /// Rebuilding the region on each Resize keeps the rounded clip matched to the button's
        /// current size.
        /// </summary>
        static void RoundFlat(Button b, Color bg, int r)
        {
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0;
            b.BackColor = bg; b.UseVisualStyleBackColor = false; b.Cursor = Cursors.Hand;
            b.Region = RoundRegion(b.Width, b.Height, r);
            b.Resize += (s, e) => { b.Region = RoundRegion(b.Width, b.Height, r); };
        }
    }
}
