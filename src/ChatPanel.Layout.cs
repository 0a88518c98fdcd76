/*
 * Builds the chat panel's role editor dialog, its palette and font and shape helpers, the live
 * layout of the three columns and input bar, and the shop avatar frames. The role editor takes an
 * existing ChatAdminRole, or none for a new role, and collects edits in a modal form. On OK it
 * sends one URL-encoded query through Api.ChatAdminActionAsync, then reloads admin data on the UI
 * thread. DoLayout runs on every resize and works out all column, header and input-bar bounds from
 * the client size. Shop frame cfg JSON is parsed into a ShopStyle, which sizes a FramedAvatar and
 * drives DrawRing. Animated avatars share one timer that repaints them about fifteen times a
 * second.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Update
{
    // In-launcher chat: 3-column layout on the launcher's web API (channels, history, send, edit, delete,
    // reactions, members, admin roles), tied to the launcher account.
    internal sealed partial class ChatPanel : Panel
    {
        /// <summary>
        /// The palette is static, so nested control classes such as HoverRowPanel and the role
        /// dialog paint with the same values as the panel.
        /// </summary>
        static readonly Color Bg = Color.FromArgb(15, 17, 21), Rail = Color.FromArgb(21, 24, 31), Head = Color.FromArgb(18, 20, 26);
        static readonly Color Card = Color.FromArgb(28, 32, 41), Hover = Color.FromArgb(35, 40, 51), SelBg = Color.FromArgb(43, 49, 64);
        static readonly Color Line = Color.FromArgb(42, 47, 59), Ink = Color.FromArgb(232, 234, 240), Soft = Color.FromArgb(154, 163, 180), Faint = Color.FromArgb(107, 114, 128);
        static readonly Color Accent = Color.FromArgb(224, 52, 63), Good = Color.FromArgb(67, 197, 104), Afk = Color.FromArgb(240, 180, 41);
        static readonly Color Gold = Color.FromArgb(245, 196, 81), Blue = Color.FromArgb(91, 141, 239);
        static readonly Color InputBg = Color.FromArgb(36, 41, 51);
        static readonly Color SelRowBg = Color.FromArgb(35, 58, 92);
        static readonly Color Gm = Color.FromArgb(26, 188, 156);

        /// <summary>
        /// The heart keeps its U+FE0F variation selector so it is shown in emoji style rather than
        /// as a plain text symbol.
        /// </summary>
        static readonly string[] ReactEmojis = new string[] { "👍", "❤\uFE0F", "😂", "😮", "😢", "🔥", "🎉", "👎" };
        /// <summary>
        /// Matches http or https links up to the first whitespace, angle bracket or quote; it is
        /// built once and shared because it is static.
        /// </summary>
        static readonly Regex UrlRx = new Regex("https?://[^\\s<>\"']+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly string[] ShopCurCodes = new string[] { "WC", "WP", "WG", "RD", "AT" };

        // role permissions: server field name + translation key (same order)
        static readonly string[] RoleCaps = new string[] { "CanDelete", "CanEdit", "CanMute", "CanBan", "CanLockName", "CanRemoveName", "CanChannels", "CanRoles", "CanReports", "CanSeeAccount", "CanFiles" };
        /// <summary>
        /// The role editor walks RoleCaps and RoleCapKeys with one index, so a length mismatch
        /// throws IndexOutOfRangeException and an order mismatch puts the wrong label on a
        /// permission.
        /// </summary>
        static readonly string[] RoleCapKeys = new string[] { "chat.cap.delete", "chat.cap.edit", "chat.cap.mute", "chat.cap.ban", "chat.cap.lockname", "chat.cap.removename", "chat.cap.channels", "chat.cap.roles", "chat.cap.reports", "chat.cap.seeaccount", "chat.cap.files" };

        // ---- role editor (new role when role == null) ----
        void ShowRoleEditor(ChatAdminRole role)
        {
            // A null role means the dialog creates a role; every later read of a role field is
            // guarded by isNew.
            bool isNew = role == null;
            // The using block disposes the form only after the query string has been built from
            // its controls; the async request captures just that string.
            using (var f = new Form())
            {
                f.Text = isNew ? Tr("chat.roles.add") : Tr("chat.edit");
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(400, 520); f.BackColor = Card; f.ForeColor = Ink;
                f.MaximizeBox = false; f.MinimizeBox = false;
                // y is the running top edge: each caption and each row moves it down, so the
                // controls stack in the order they are added.
                int y = 16;
                // The lambda captures y itself, not a copy, so each caption places its label at
                // the current y and pushes y 18 pixels down for the control below it.
                Action<string> caption = t =>
                {
                    f.Controls.Add(new Label { Text = t, ForeColor = Soft, Font = Reg(9f), AutoSize = false, Size = new Size(360, 16), Location = new Point(16, y) });
                    y += 18;
                };

                caption(Tr("chat.role.name"));
                var name = new TextBox { Text = isNew ? "" : role.Name, Location = new Point(16, y), Size = new Size(240, 24), BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, MaxLength = 32 };
                f.Controls.Add(name);
                y += 34;

                caption(Tr("chat.role.color"));
                // The color is edited as hex text, and seven characters leave room for a leading
                // #. New roles start with the same value as the Blue palette color.
                var color = new TextBox { Text = isNew ? "5b8def" : role.Color, Location = new Point(16, y), Size = new Size(120, 24), BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, MaxLength = 7 };
                // The swatch shows the parsed color, or Soft when the text does not parse, and is
                // refreshed on every keystroke through TextChanged.
                var swatch = new Panel { Location = new Point(146, y), Size = new Size(24, 24), BackColor = HexColor(color.Text, Soft) };
                color.TextChanged += delegate { swatch.BackColor = HexColor(color.Text, Soft); };
                f.Controls.Add(color); f.Controls.Add(swatch);
                y += 34;

                caption(Tr("chat.role.pos") + " (" + Tr("chat.role.pos.hint") + ")");
                // The stored position is clamped because NumericUpDown throws
                // ArgumentOutOfRangeException when Value lies outside Minimum and Maximum; a
                // stored 1500, for example, shows as 1000.
                var pos = new NumericUpDown { Minimum = 0, Maximum = 1000, Value = isNew ? 10 : Math.Max(0, Math.Min(1000, role.Position)), Location = new Point(16, y), Size = new Size(80, 24), BackColor = InputBg, ForeColor = Ink };
                f.Controls.Add(pos);
                y += 34;

                // New roles start hoisted and without admin rights, while existing roles show
                // their stored flags.
                var hoist = new CheckBox { Text = Tr("chat.role.hoist"), Checked = isNew || role.Hoist, ForeColor = Ink, AutoSize = true, Location = new Point(16, y) };
                var canAdmin = new CheckBox { Text = Tr("chat.role.admincap"), Checked = !isNew && role.CanAdmin, ForeColor = Ink, AutoSize = true, Location = new Point(200, y) };
                f.Controls.Add(hoist); f.Controls.Add(canAdmin);
                y += 30;

                caption(Tr("chat.roles.perms"));
                var caps = new Dictionary<string, CheckBox>();
                for (int n = 0; n < RoleCaps.Length; n++)
                {
                    // A permission missing from role.Caps counts as off, because ContainsKey is
                    // checked before the indexer, which would otherwise throw
                    // KeyNotFoundException.
                    bool on = !isNew && role.Caps.ContainsKey(RoleCaps[n]) && role.Caps[RoleCaps[n]];
                    // The permissions sit in two columns 185 pixels apart: n % 2 picks the column
                    // and n / 2 the row, 24 pixels each. For example, n = 5 lands at x 201, y +
                    // 48.
                    var cb = new CheckBox { Text = Tr(RoleCapKeys[n]), Checked = on, ForeColor = Ink, AutoSize = false, Size = new Size(175, 22), Location = new Point(16 + n % 2 * 185, y + n / 2 * 24) };
                    caps[RoleCaps[n]] = cb;
                    f.Controls.Add(cb);
                }
                // Rounding the row count up covers an odd count: 11 permissions give (11 + 1) / 2
                // = 6 rows, or 144 pixels, plus a 10-pixel gap before the buttons.
                y += (RoleCaps.Length + 1) / 2 * 24 + 10;

                // Setting DialogResult on each button closes the modal form with that result, so
                // no click handlers are needed.
                var ok = new Button { Text = Tr("chat.save"), DialogResult = DialogResult.OK, Location = new Point(16, y), Size = new Size(170, 34) };
                var cancel = new Button { Text = Tr("chat.cancel"), DialogResult = DialogResult.Cancel, Location = new Point(204, y), Size = new Size(170, 34) };
                RoundFlat(ok, Accent, 8); ok.ForeColor = Color.White;
                RoundFlat(cancel, InputBg, 8); cancel.ForeColor = Ink;
                f.Controls.AddRange(new Control[] { ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;

                // Cancel or closing the window sends nothing. An empty or whitespace-only name is
                // rejected only after the dialog has closed, so those edits are dropped and the
                // toast is the only feedback.
                if (f.ShowDialog() != DialogResult.OK) return;
                if (name.Text.Trim().Length == 0) { Toast(Tr("chat.err.generic")); return; }

                // Uses the role_add action for a new role and role_save with the role's id
                // otherwise. Text values are escaped with Uri.EscapeDataString and flags are sent
                // as 1 or 0.
                var q = new StringBuilder(isNew ? "action=role_add" : "action=role_save&id=" + role.Id);
                q.Append("&name=").Append(Uri.EscapeDataString(name.Text.Trim()));
                // Every leading # is stripped, so the color goes out as bare hex whether or not
                // the user typed the #.
                q.Append("&color=").Append(Uri.EscapeDataString(color.Text.Trim().TrimStart('#')));
                q.Append("&position=").Append((int)pos.Value);
                q.Append("&hoist=").Append(hoist.Checked ? 1 : 0);
                q.Append("&canAdmin=").Append(canAdmin.Checked ? 1 : 0);
                // Every permission in the dictionary is sent each time, checked or not, under its
                // server field name from RoleCaps.
                foreach (var kv in caps) q.Append("&").Append(kv.Key).Append("=").Append(kv.Value.Checked ? 1 : 0);
                // The continuation runs on whichever thread completes the task, so LoadAdminData
                // is posted back to the UI thread with BeginInvoke. It reloads whether the action
                // succeeded or failed, and the empty catch drops a BeginInvoke failure, for
                // example when the panel has no handle any more.
                Api.ChatAdminActionAsync(q.ToString()).ContinueWith(delegate (Task t)
                {
                    try { BeginInvoke(new Action(LoadAdminData)); } catch { }
                });
            }
        }

        TextBox AdminInput(string text, int x, int y, int w)
        {
            // The width is held to at least 60 pixels so a narrow admin layout still leaves a
            // usable box; the height is always 28.
            return new TextBox { Text = text, Location = new Point(x, y), Size = new Size(Math.Max(60, w), 28), BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Font = Reg(9.5f) };
        }
        /// <summary>
        /// Same as AdminCheckW with a default width of 84 pixels.
        /// </summary>
        CheckBox AdminCheck(string label, int x, int y, bool on) { return AdminCheckW(label, x, y, on, 84); }
        CheckBox AdminCheckW(string label, int x, int y, bool on, int wd)
        {
            return new CheckBox { Text = label, Checked = on, ForeColor = Soft, Font = Reg(8f), AutoSize = false, Size = new Size(wd, 22), Location = new Point(x, y), BackColor = Card };
        }
        string ShortDate(string at)
        {
            DateTime d;
            // Text that cannot be parsed with the current culture is returned unchanged; a parsed
            // value prints as day.month hour:minute with no year.
            if (!DateTime.TryParse(at, out d)) return at;
            return d.ToString("dd.MM HH:mm");
        }

        // chat fills the screen's working area and back (title-bar button)
        void ToggleMax()
        {
            // Works on the hosting form, so it does nothing until the panel sits on one.
            var f = FindForm();
            if (f == null) return;
            if (!_maxed)
            {
                // The size and location are saved before the form fills the working area, so the
                // second toggle can put them back exactly. WorkingArea is taken from the screen
                // holding the form and excludes the taskbar.
                _preSize = f.Size; _preLoc = f.Location;
                var wa = Screen.FromControl(f).WorkingArea;
                f.Location = wa.Location; f.Size = wa.Size;
                _maxed = true;
                return;
            }
            f.Size = _preSize; f.Location = _preLoc;
            _maxed = false;
        }

        /// <summary>
        /// Only clears the flag and leaves the saved bounds untouched, so the next ToggleMax
        /// maximizes instead of restoring.
        /// </summary>
        public void ResetMax() { _maxed = false; }

        // ---- tiny design helpers ----
        static Font Reg(float s) { return new Font("Segoe UI", s); }
        static Font Bold(float s) { return new Font("Segoe UI", s, FontStyle.Bold); }
        static Font Black(float s) { return new Font("Segoe UI Black", s, FontStyle.Bold); }
        static Font Italic(float s) { return new Font("Segoe UI", s, FontStyle.Italic); }
        static Font Tiny() { return new Font("Segoe UI", 8f, FontStyle.Bold); }
        /// <summary>
        /// "RRGGBB" with or without a leading "#" as a colour; null, empty, partial or non-hex text
        /// gives fallback. Never throws, since the role editor calls it on every keystroke.
        /// </summary>
        static Color HexColor(string hex, Color fallback)
        {
            string v = (hex ?? "").Trim().TrimStart('#');
            int rgb;
            if (v.Length != 6 || !int.TryParse(v, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out rgb)) return fallback;
            return Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
        }

        void IconBtn(Button b, string glyph)
        {
            // The 38 by 32 size matches the rounded region built below. Unlike RoundFlat, no
            // Resize handler is attached, so the region does not follow a later size change.
            b.Text = glyph; b.Size = new Size(38, 32);
            b.FlatStyle = FlatStyle.Flat; b.BackColor = Card; b.ForeColor = Ink;
            b.Font = Reg(13f); b.Cursor = Cursors.Hand; b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Accent;
            b.Region = RoundRegion(38, 32, 9);
        }

        static void RoundFlat(Button b, Color bg, int r)
        {
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.BackColor = bg; b.UseVisualStyleBackColor = false; b.Cursor = Cursors.Hand;
            // The region is rebuilt on every Resize so the rounded clip follows the button's
            // bounds at any size.
            b.Region = RoundRegion(b.Width, b.Height, r);
            b.Resize += delegate { b.Region = RoundRegion(b.Width, b.Height, r); };
        }
        static void RoundLabel(Label l, int r)
        {
            l.Region = RoundRegion(l.Width, l.Height, r);
            l.Resize += delegate { l.Region = RoundRegion(l.Width, l.Height, r); };
        }
        static Region RoundRegion(int w, int h, int r)
        {
            using (var gp = new GraphicsPath())
            {
                // AddArc takes an r by r bounding box, so r is the corner's diameter and the
                // visible corner radius is r / 2.
                gp.AddArc(0, 0, r, r, 180, 90); gp.AddArc(w - r, 0, r, r, 270, 90);
                gp.AddArc(w - r, h - r, r, r, 0, 90); gp.AddArc(0, h - r, r, r, 90, 90);
                gp.CloseFigure();
                return new Region(gp);
            }
        }
        static void Round(Graphics g, Rectangle rc, int r, Color fill, Color border)
        {
            // Antialiasing is switched on for the caller's Graphics and stays on after the call.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = Path(rc, r)) { using (var b = new SolidBrush(fill)) g.FillPath(b, p); using (var pen = new Pen(border)) g.DrawPath(pen, p); }
        }
        static void FillRound(Graphics g, Rectangle rc, int r, Brush b) { using (var p = Path(rc, r)) g.FillPath(b, p); }
        static GraphicsPath Path(Rectangle rc, int r)
        {
            // Builds the same rounded outline as RoundRegion, offset to rc; the caller owns the
            // returned path and disposes it, as Round and FillRound do.
            var gp = new GraphicsPath();
            gp.AddArc(rc.X, rc.Y, r, r, 180, 90); gp.AddArc(rc.Right - r, rc.Y, r, r, 270, 90);
            gp.AddArc(rc.Right - r, rc.Bottom - r, r, r, 0, 90); gp.AddArc(rc.X, rc.Bottom - r, r, r, 90, 90);
            gp.CloseFigure();
            return gp;
        }
        static string Tr(string k) { return LauncherText.T(k); }
        static string Tr(string k, params object[] a) { return LauncherText.T(k, a); }
        static string Rn(string n)   // Role NAME, translated only if it is a default (role.administrator / role.default / ...)
        {
            // Null and empty names are returned as they are, without a lookup.
            if (string.IsNullOrEmpty(n)) return n;
            var key = "role." + n;                  // e.g. "role.administrator"
            var tr = LauncherText.T(key);           // returns the key itself if not a built-in role
            return (tr != key) ? tr : n;
        }
        static string Fmt(string k, object a) { return LauncherText.T(k, a); }

        public void Retranslate()
        {
            // Reapplies the texts after a language change; an unsent draft is kept. The lists are
            // rebuilt only once the state with its channels has loaded, because the rebuilds read
            // it.
            _send.Text = "➤";
            _memHdr.Text = Tr("chat.members").ToUpperInvariant();
            if (_state != null && _state.Channels != null) { RebuildLeft(); RebuildMembers(); UpdateInputBar(); }
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }

        void DoLayout()
        {
            // Order matters: the column widths come first because the header, message area and
            // input bar all derive from them, and RelayoutMessages runs last on the final
            // message-host size.
            LayoutWeb();
            int w = ClientSize.Width, h = ClientSize.Height;
            // Each side column takes a fifth of the width within fixed limits. At 1400 pixels wide
            // both get 280; at 900 the 180 is raised to 220 on the left and 230 on the right.
            LeftW = Math.Max(220, Math.Min(300, w / 5));
            RightW = Math.Max(230, Math.Min(300, w / 5));
            // A hidden member list gives its width back to the centre column.
            int rp = _right.Visible ? RightW : 0;
            _left.Bounds = new Rectangle(0, 0, LeftW, h);
            _brand.Bounds = new Rectangle(0, 0, LeftW, HeadH);
            _leftList.Bounds = new Rectangle(0, HeadH, LeftW, h - HeadH - MineH);
            _mine.Bounds = new Rectangle(0, h - MineH, LeftW, MineH);
            _right.Bounds = new Rectangle(w - rp, 0, rp, h);

            int ccX = LeftW, ccW = w - LeftW - rp;
            _header.Bounds = new Rectangle(ccX, 0, ccW, HeadH);
            _headTitle.Size = new Size(Math.Max(60, ccW - 214), 20);
            _headTopic.Size = new Size(Math.Max(60, ccW - 214), 16);
            // The header buttons sit at fixed offsets from the centre column's right edge, 44
            // pixels apart. BringToFront keeps them above the title labels, which are sized to the
            // column minus 214.
            _close.Location = new Point(ccW - 48, 10);
            _admin.Location = new Point(ccW - 92, 10);
            _dmDelete.Location = new Point(ccW - 136, 10);
            _dmDelete.BringToFront(); _admin.BringToFront(); _close.BringToFront();
            if (_adminView != null) _adminView.Bounds = new Rectangle(0, 0, w, h);

            int inH = _inputH;
            _msgHost.Bounds = new Rectangle(ccX, HeadH, ccW, h - HeadH - inH);
            _inputWrap.Bounds = new Rectangle(ccX, h - inH, ccW, inH);
            int btnH = 34, btnY = (inH - btnH) / 2;
            // The send button's left edge sits InputH from the right; the emoji and attach buttons
            // step left 40 pixels each.
            _send.Bounds = new Rectangle(ccW - InputH, btnY, 48, btnH);
            _emoji.Bounds = new Rectangle(ccW - InputH - 40, btnY, 34, btnH);
            _attach.Bounds = new Rectangle(ccW - InputH - 80, btnY, 34, btnH);
            _attachVid.Bounds = new Rectangle(ccW - InputH - 120, btnY, 34, btnH);
            _attachFile.Bounds = new Rectangle(ccW - InputH - 160, btnY, 34, btnH);
            // The text box ends before the leftmost visible button, and the file button reserves
            // 40 more pixels only when shown. The 80 and 40 floors keep both boxes non-negative on
            // tiny windows.
            int boxW = ccW - InputH - (_attachFile.Visible ? 160 : 120) - 8;
            _inputBox.Bounds = new Rectangle(14, 12, Math.Max(80, boxW - 14), inH - 24);
            _input.Bounds = new Rectangle(12, 8, Math.Max(40, _inputBox.Width - 20), inH - 24 - 16);
            _emoji.BringToFront(); _attach.BringToFront(); _attachVid.BringToFront(); _attachFile.BringToFront(); _send.BringToFront();
            // The video bar floats 42 pixels above the input bar, over the messages, and is at
            // least 220 pixels wide.
            if (_vidBar != null) { _vidBar.Bounds = new Rectangle(ccX + 14, h - inH - 42, Math.Max(220, ccW - 28), 38); _vidBar.BringToFront(); }
            _note.Bounds = new Rectangle(14, 12, ccW - 28, inH - 24);
            if (_setup != null) _setup.Bounds = new Rectangle(0, 0, w, h);
            // An open popup that would cross the right edge is slid left to leave an 8-pixel
            // margin, never further left than x = 8; its vertical position is kept.
            if (_pop != null) { if (_pop.Location.X + _pop.Width > w) _pop.Location = new Point(Math.Max(8, w - _pop.Width - 8), _pop.Location.Y); }
            RelayoutMessages();
        }

        // ---- cosmetic frame (animation support) ----
        // Fetch a frame image (served by the website); URL relative (/assets/store/avf_..._300.png).
        Image FrameImage(string file)
        {
            // Returns null without an API or a file name; otherwise the resolved URL goes through
            // CachedRemote.
            if (Api == null || string.IsNullOrEmpty(file)) return null;
            return CachedRemote(Api.FrameUrl(file));
        }
        // Shop frame profile: cfg JSON → style, drawn entirely with GDI+.
        sealed class ShopStyle
        {
            /// <summary>
            /// Defaults apply when the cfg is missing or a key is absent; an empty Type leaves Ok
            /// false.
            /// </summary>
            public string Type = "";
            public readonly List<Color> Colors = new List<Color>();
            public string Anim = "none";
            public int Width = 2;
            public string Image = "";
            public double Scale = 1.5, AvScale = 1.0;
            public double Ox, Oy;                     // image offset
            public Color? Glow; public bool Ok;

            /// <summary>
            /// Each key is read on its own: a missing key keeps its default, and a number Convert
            /// cannot read is dropped by the empty catch instead of failing the whole profile.
            /// </summary>
            public static ShopStyle Parse(ChatPanel p, string cfgJson)
            {
                var s = new ShopStyle();
                if (string.IsNullOrEmpty(cfgJson) || p.Api == null) return s;
                Dictionary<string, object> o; object v;
                o = p.Api.ParseObj(cfgJson);
                if (o == null) return s;
                if (o.TryGetValue("type", out v) && v != null) s.Type = v.ToString();
                if (o.TryGetValue("anim", out v) && v != null) s.Anim = v.ToString();
                if (o.TryGetValue("image", out v) && v != null) s.Image = v.ToString();
                string gl = "";
                // Each non-null entry of the colors list becomes a color, with gray for text that
                // does not parse.
                if (o.TryGetValue("colors", out v) && v is System.Collections.IEnumerable) foreach (var c in (System.Collections.IEnumerable)v) if (c != null) s.Colors.Add(HexColor(c.ToString(), Color.Gray));
                if (o.TryGetValue("width", out v) && v != null) { try { s.Width = Convert.ToInt32(v); } catch { } }
                if (o.TryGetValue("scale", out v) && v != null) { try { s.Scale = Convert.ToDouble(v); } catch { } }
                if (o.TryGetValue("avscale", out v) && v != null) { try { s.AvScale = Convert.ToDouble(v); } catch { } }
                if (o.TryGetValue("ox", out v) && v != null) { try { s.Ox = Convert.ToDouble(v); } catch { } }
                if (o.TryGetValue("oy", out v) && v != null) { try { s.Oy = Convert.ToDouble(v); } catch { } }
                if (o.TryGetValue("glow", out v) && v != null) gl = v.ToString();
                if (!string.IsNullOrEmpty(gl)) s.Glow = HexColor(gl, Color.White);
                // Only ring, image and text mark the style usable; any other type leaves Ok false,
                // although the other fields are still filled.
                s.Ok = (s.Type == "ring" || s.Type == "image" || s.Type == "text");
                return s;
            }
            public int Reserve(int baseSize)   // container size
            {
                // Image frames get a box Scale times the avatar, never smaller than the avatar,
                // and a scale of 0 or below falls back to 1.5. A 40-pixel avatar at scale 1.5
                // gives 60.
                if (Type == "image") return Math.Max(baseSize, (int)Math.Round(baseSize * (Scale <= 0 ? 1.5 : Scale)));
                // Rings add the stroke on both sides plus 4 pixels: a 40-pixel avatar with width 2
                // gives 48.
                if (Type == "ring") return baseSize + Math.Max(1, Width) * 2 + 4;
                return baseSize;
            }
        }

        // Draws the ring shapes: multi-color ring (anim "spin" = 4s rotation), single-color or gold ring otherwise.
        void DrawRing(Graphics g, int cx, int cy, int avSize, ShopStyle st)
        {
            int w = Math.Max(1, st.Width);
            // r is the radius of the ring's centre line: half the avatar, plus half the stroke,
            // plus one pixel, so the inner edge clears the avatar. A 40-pixel avatar with width 2
            // gives r = 22.
            float r = avSize / 2f + w / 2f + 1;
            // glow halo from the shop cfg; "pulse" animates its opacity
            if (st.Glow != null)
            {
                const int period = 1700;
                // ph is the position from 0 to 1 within a 1.7-second cycle, taken from the tick
                // count, so all pulsing avatars stay in step without keeping state of their own.
                double ph = (Environment.TickCount % period) / (double)period;
                // Pulse swings the alpha between 40 and 110 along a sine, and any other anim holds
                // it at 70. The three halo strokes use alpha a / i, never below 8: with a = 70
                // they get 23, 35 and 70 at widths w+6, w+4 and w+2.
                int a = (st.Anim == "pulse") ? (int)(40 + 70 * (0.5 + 0.5 * Math.Sin(ph * 2 * Math.PI))) : 70;
                for (int i = 3; i >= 1; i--)
                    using (var p = new Pen(Color.FromArgb(Math.Max(8, a / i), st.Glow.Value), (float)(w + i * 2))) g.DrawEllipse(p, cx - r, cy - r, r * 2, r * 2);
            }
            if (st.Colors.Count >= 2)
            {
                int seg = st.Colors.Count;
                // The colors share the circle evenly, and each arc runs 1.5 degrees past its share
                // so neighbouring segments overlap. Four colors give 90-degree pieces drawn 91.5
                // degrees long.
                float piece = 360f / seg;
                // Without spin the first segment starts at -90 degrees, the top; spin turns the
                // ring once every 4 seconds.
                float rot = st.Anim == "spin" ? (Environment.TickCount % 4000) / 4000f * 360f : -90f;
                for (int i = 0; i < seg; i++) using (var p = new Pen(st.Colors[i], w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawArc(p, cx - r, cy - r, r * 2, r * 2, rot + i * piece, piece + 1.5f);
            }
            else using (var p = new Pen(st.Colors.Count == 1 ? st.Colors[0] : Gold, w)) g.DrawEllipse(p, cx - r, cy - r, r * 2, r * 2);
        }

        // Only FramedAvatars that are currently animated are registered here — a single shared ~15fps timer
        // invalidates them.
        public void RegisterAnim(Control c)
        {
            _animCtls.Add(c);
            // The timer is created on the first registration and restarted here whenever it
            // stopped after its list emptied.
            if (_frmTimer == null)
            {
                _frmTimer = new Timer { Interval = 66 };
                _frmTimer.Tick += delegate
                {
                    // Walking backwards lets disposed controls be removed mid-loop without
                    // skipping entries. Hidden controls, or ones without a handle, stay listed but
                    // are not repainted.
                    for (int i = _animCtls.Count - 1; i >= 0; i--)
                    {
                        var ctl = _animCtls[i];
                        if (ctl == null || ctl.IsDisposed) { _animCtls.RemoveAt(i); continue; }
                        if (ctl.Visible && ctl.IsHandleCreated) ctl.Invalidate();
                    }
                    // Once nothing animated remains the timer stops, and the next RegisterAnim
                    // starts it again.
                    if (_animCtls.Count == 0) _frmTimer.Stop();
                };
            }
            if (!_frmTimer.Enabled) _frmTimer.Start();
        }

        // Avatar with shop frame (static picture / rotating segmented ring / pulsing ring / image frame).
        sealed partial class FramedAvatar : Control
        {
            readonly ChatPanel _p; readonly int _base; readonly ShopStyle _st; readonly int _kind, _status; readonly string _val, _name;
            public FramedAvatar(ChatPanel p, int baseSize, ShopStyle st, int kind, string val, string name, int status = -1)
            {
                _p = p; _base = baseSize; _st = st; _kind = kind; _val = val; _name = name; _status = status;
                DoubleBuffered = true; Cursor = Cursors.Hand;
                // The control is square and sized by the frame's Reserve, so a ring or image frame
                // fits around the base avatar.
                int cs = st.Reserve(baseSize);
                Size = new Size(cs, cs);
                // Only spin and pulse join the shared timer; every other frame is painted only
                // when Windows asks for it.
                if (st.Anim == "spin" || st.Anim == "pulse") p.RegisterAnim(this);
            }
        }
        /// <summary>
        /// The dictionary is keyed by Image instance, which compares by reference, and is static,
        /// so all panels share it.
        /// </summary>
        static readonly Dictionary<Image, Image> _fadedIcons = new Dictionary<Image, Image>();

        // ======================  MEMBERS PANEL  ======================

        /// <summary>
        /// Refills the member column from _state.Members: online members first, grouped under
        /// their highest hoisted role (higher positions first) or under "online", then the offline
        /// ones. A click on a row opens the profile. The scroll position is kept.
        /// </summary>
        void RebuildMembers()
        {
            if (_memList.IsDisposed || _state == null) return;
            int keep = -_memList.AutoScrollPosition.Y;
            _memList.SuspendLayout();
            ClearRows(_memList);
            int w = Math.Max(120, _memList.ClientSize.Width - _memList.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth);
            var groups = new List<KeyValuePair<ChatRoleTag, List<ChatMember>>>();
            var online = new List<ChatMember>();
            var offline = new List<ChatMember>();
            foreach (ChatMember m in _state.Members)
            {
                if (m.Status == 0) { offline.Add(m); continue; }
                ChatRoleTag hoist = TopRole(m.Roles.Where(r => r.Hoist).ToList());
                if (hoist == null) { online.Add(m); continue; }
                var g = groups.FirstOrDefault(x => x.Key.Id == hoist.Id);
                if (g.Key == null) { g = new KeyValuePair<ChatRoleTag, List<ChatMember>>(hoist, new List<ChatMember>()); groups.Add(g); }
                g.Value.Add(m);
            }
            foreach (var g in groups.OrderByDescending(x => x.Key.Position))
            {
                _memList.Controls.Add(Section(Rn(g.Key.Name).ToUpperInvariant() + " — " + g.Value.Count, w, g.Key.Position > 0 ? HexColor(g.Key.Color, Faint) : Faint));
                foreach (ChatMember m in g.Value) _memList.Controls.Add(PersonRow(m, w, true));
            }
            if (online.Count > 0) _memList.Controls.Add(Section(Tr("chat.st.online").ToUpperInvariant() + " — " + online.Count, w, Faint));
            foreach (ChatMember m in online) _memList.Controls.Add(PersonRow(m, w, true));
            if (offline.Count > 0) _memList.Controls.Add(Section(Tr("chat.st.offline").ToUpperInvariant() + " — " + offline.Count, w, Faint));
            foreach (ChatMember m in offline) _memList.Controls.Add(PersonRow(m, w, true));
            _memList.ResumeLayout();
            try { _memList.AutoScrollPosition = new Point(0, keep); } catch { }
        }

        sealed class HoverRowPanel : Panel
        {
            /// <summary>
            /// A selected row keeps SelBg and an accent bar, whatever the hover state.
            /// </summary>
            readonly bool _sel;
            public HoverRowPanel(bool sel) { _sel = sel; DoubleBuffered = true; Cursor = Cursors.Hand; SetBg(false); MouseEnter += delegate { SetBg(true); }; MouseLeave += delegate { SetBg(false); }; }
            void SetBg(bool hover) { BackColor = _sel ? SelBg : (hover ? Hover : Rail); Invalidate(); }
            /// <summary>
            /// Enter and leave fire per control, so moving onto a child raises the row's
            /// MouseLeave. Hooking each added child sets the hover again, and leaving a child
            /// clears it only when the cursor is outside the row's rectangle.
            /// </summary>
            protected override void OnControlAdded(ControlEventArgs e)
            {
                base.OnControlAdded(e);
                e.Control.MouseEnter += delegate { SetBg(true); };
                e.Control.MouseLeave += delegate
                {
                    var pt = PointToClient(Cursor.Position);
                    if (!ClientRectangle.Contains(pt)) SetBg(false);
                };
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                // The selection mark is a 3-pixel accent bar at the left edge, inset 4 pixels at
                // the top and bottom.
                if (_sel) using (var b = new SolidBrush(Accent)) e.Graphics.FillRectangle(b, 0, 4, 3, Height - 8);
            }
        }

        /// <summary>
        /// Picker choices; the entries with U+FE0F ask for emoji-style display.
        /// </summary>
        static readonly string[] Emojis = new string[]{"😀","😁","😂","🤣","😊","😍","😘","😉",
            "😎","🤩","🥳","😇","🙂","😅","😜","🤔","😢","😭","😡","😱","😴","🤗","🙄","😬","😏",
            "🤝","👍","👎","👏","🙏","💪","🔥","❤\uFE0F","💛","💚","💙","💜","🖤","💯","⭐","✨",
            "🎉","🎁","👑","⚔\uFE0F","🛡\uFE0F","🐉","💀","😈","👀","💬","✅","❌","⚡","💰","🎮","🏆","🌟","☠\uFE0F","🤡","👋","🤙","🥰","😤" };

        // ======================  AVATAR CACHE (remote URL -> Image)  ======================
        static readonly Dictionary<string, Image> _avCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        static readonly object _avLock = new object();
        // Under _avLock too: downloads in flight, and when a download last failed (retried after a minute).
        static readonly HashSet<string> _avBusy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, DateTime> _avFailed = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // UI thread only: round copies per (source image, size), and letter avatars per (name, size).
        static readonly Dictionary<Tuple<Image, int>, Image> _clipCache = new Dictionary<Tuple<Image, int>, Image>();
        static readonly Dictionary<string, Image> _letterAv = new Dictionary<string, Image>();

        /// <summary>
        /// Never blocks: gives the cached image, or null while it loads. A miss starts one
        /// background download; when it lands, the panel repaints, so paint code simply asks
        /// again. Pictures larger than 1024 px are scaled down for the cache.
        /// </summary>
        Image CachedRemote(string url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            lock (_avLock)
            {
                Image have;
                if (_avCache.TryGetValue(url, out have)) return have;
                DateTime failedAt;
                if (_avBusy.Contains(url) || (_avFailed.TryGetValue(url, out failedAt) && (DateTime.Now - failedAt).TotalSeconds < 60)) return null;
                _avBusy.Add(url);
            }
            Task.Run(() =>
            {
                Image got = null;
                try
                {
                    byte[] b = DownloadBytes(url);
                    if (b != null && b.Length > 0)
                        using (var ms = new MemoryStream(b))
                        using (Image raw = Image.FromStream(ms))
                        {
                            int big = Math.Max(raw.Width, raw.Height);
                            double k = big > 1024 ? 1024.0 / big : 1.0;
                            got = new Bitmap(raw, Math.Max(1, (int)(raw.Width * k)), Math.Max(1, (int)(raw.Height * k)));
                        }
                }
                catch { got = null; }
                lock (_avLock)
                {
                    _avBusy.Remove(url);
                    if (got != null) { _avCache[url] = got; _avFailed.Remove(url); }
                    else _avFailed[url] = DateTime.Now;
                }
                if (got != null) try { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)(() => Invalidate(true))); } catch { }
            });
            return null;
        }

        /// <summary>
        /// A size×size round avatar: the uploaded picture (kind 1), a built-in one from the
        /// launcher's avatars folder (kind 2), else, and while a picture loads, the initial of the
        /// name on a HashColor disc. Results are cached; callers draw them and never dispose them.
        /// </summary>
        Image AvatarImage(int kind, string val, string name, int size)
        {
            size = Math.Max(8, size);
            Image src = null;
            if (kind == 1 && !string.IsNullOrEmpty(val) && Api != null) src = CachedRemote(Api.AvatarUrl(1, val));
            else if (kind == 2 && !string.IsNullOrEmpty(val)) src = LocalAvatar(val);
            if (src != null) return CircleClip(src, size);
            string nm = string.IsNullOrEmpty(name) ? (val ?? "") : name;
            string key = nm + "|" + size;
            Image img;
            if (_letterAv.TryGetValue(key, out img)) return img;
            string letter = nm.Trim().Length == 0 ? "?" : nm.Trim().Substring(0, char.IsSurrogate(nm.Trim()[0]) && nm.Trim().Length > 1 ? 2 : 1).ToUpperInvariant();
            var bmp = new Bitmap(size, size);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var disc = new SolidBrush(HashColor(nm)))
            using (var f = new Font("Segoe UI", Math.Max(6f, size * 0.42f), FontStyle.Bold, GraphicsUnit.Pixel))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.FillEllipse(disc, 0, 0, size - 1, size - 1);
                g.DrawString(letter, f, Brushes.White, new RectangleF(0, 0, size, size), sf);
            }
            _letterAv[key] = bmp;
            return bmp;
        }

        // Built-in avatar `val` from the avatars folder next to the launcher (.png assumed when no
        // extension is given); null when absent. Only the file name is used, never a path.
        Image LocalAvatar(string val)
        {
            string key = "local:" + val;
            lock (_avLock)
            {
                Image have;
                if (_avCache.TryGetValue(key, out have)) return have;
            }
            Image img = null;
            try
            {
                string file = System.IO.Path.GetFileName(val);
                if (!System.IO.Path.HasExtension(file)) file += ".png";
                string p = System.IO.Path.Combine(System.IO.Path.Combine(Application.StartupPath, "avatars"), file);
                if (File.Exists(p)) using (Image raw = Image.FromFile(p)) img = new Bitmap(raw);
            }
            catch { img = null; }
            lock (_avLock) _avCache[key] = img;
            return img;
        }

        /// <summary>
        /// The middle square of src scaled to size×size inside a smooth circle (transparent
        /// corners). Cached per source image and size, since paint code calls it on every frame.
        /// </summary>
        Image CircleClip(Image src, int size)
        {
            if (src == null) return null;
            size = Math.Max(1, size);
            var key = Tuple.Create(src, size);
            Image have;
            if (_clipCache.TryGetValue(key, out have)) return have;
            var b = new Bitmap(size, size);
            int s = Math.Max(1, Math.Min(src.Width, src.Height));
            using (var sq = new Bitmap(size, size))
            {
                using (Graphics g0 = Graphics.FromImage(sq))
                {
                    g0.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g0.DrawImage(src, new Rectangle(0, 0, size, size), new Rectangle((src.Width - s) / 2, (src.Height - s) / 2, s, s), GraphicsUnit.Pixel);
                }
                using (Graphics g = Graphics.FromImage(b))
                using (var tb = new TextureBrush(sq))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.FillEllipse(tb, 0, 0, size - 1, size - 1);
                }
            }
            _clipCache[key] = b;
            return b;
        }
    }
}
