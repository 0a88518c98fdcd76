/*
 * Builds the visual pieces and dialogs of the chat panel and drives its moderator admin view.
 * Small helpers make role pills, short times, per-name colours and localized error text, which
 * Act, ShowWhois and the admin buttons use to turn server failures into toasts. The admin view is
 * an overlay panel rebuilt from scratch by BuildAdmin from shared state: the current tab, the
 * search query and the last loaded data. OpenAdmin resets that state and shows a loading screen;
 * LoadAdminData then fetches the data and calls BuildAdmin again. Every admin action reloads or
 * toasts through the same path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        /// <summary>
        /// Makes a fixed-height badge whose width is the measured text plus 14 pixels of padding.
        /// Its Paint handler fills a rounded shape in a translucent (alpha 40) tint of the badge
        /// colour and draws the text centred in the full colour.
        /// </summary>
        private Label RolePill(string text, Color c)
        {
            var l = new Label
            {
                Text = text, ForeColor = c, Font = new Font("Segoe UI", 7f, FontStyle.Bold),
                AutoSize = false, Height = 15,
                TextAlign = ContentAlignment.MiddleCenter, BackColor = Card
            };
            l.Width = TextRenderer.MeasureText(text, l.Font).Width + 14;
            l.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(Color.FromArgb(40, c)))
                    FillRound(e.Graphics, new Rectangle(0, 0, l.Width - 1, l.Height - 1), 7, b);
                TextRenderer.DrawText(e.Graphics, text, l.Font, new Rectangle(0, 0, l.Width, l.Height),
                    c, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            return l;
        }

        /// <summary>
        /// Gives the hour and minute of a parsable timestamp, or an empty string when parsing
        /// fails, so callers can show the result without checking.
        /// </summary>
        private string ShortTime(string at)
        {
            DateTime d;
            return DateTime.TryParse(at, out d) ? d.ToString("HH:mm") : "";
        }

        /// <summary>
        /// Despite the name, this is true when both stamps parse and lie less than five minutes
        /// apart in either order. A stamp that does not parse always gives false.
        /// </summary>
        private bool SameMinute(string a, string b)
        {
            DateTime da, db;
            return DateTime.TryParse(a, out da) && DateTime.TryParse(b, out db)
                && Math.Abs((db - da).TotalMinutes) < 5;
        }

        /// <summary>
        /// Picks a stable colour for a string from a 31-multiplier rolling hash, masked after each
        /// step so it stays non-negative. For "ab": 97, then 97*31+98 = 3105, and 3105 % 8 = 1, so
        /// the second palette entry. A null or empty string hashes to 0 and gets the first entry.
        /// </summary>
        private Color HashColor(string s)
        {
            int h = 0;
            foreach (char c in s ?? "") h = unchecked(h * 31 + c) & 0x7fffffff;
            var palette = new[] {
                Color.FromArgb(0xe0,0x34,0x3f), Color.FromArgb(0x2e,0x86,0xde),
                Color.FromArgb(0x3f,0xbf,0x6a), Color.FromArgb(0xf0,0xa5,0x3a),
                Color.FromArgb(0x9b,0x59,0xb6), Color.FromArgb(0x1a,0xbc,0x9c),
                Color.FromArgb(0xe0,0x6a,0x9c), Color.FromArgb(0x54,0x8a,0xa6)};
            return palette[h % palette.Length];
        }

        /// <summary>
        /// A name's colour: the member's own colour when it parses, else the owner colour for the
        /// owner, else fallback.
        /// </summary>
        private Color NameColor(string color, bool owner, Color fallback)
        {
            if (!string.IsNullOrEmpty(color)) return HexColor(color, owner ? Gm : fallback);
            return owner ? Gm : fallback;
        }

        /// <summary>
        /// The role with the highest Position (the first one on a tie), or null for a null or empty
        /// list. Callers decide what a role at position 0 lends.
        /// </summary>
        private static ChatRoleTag TopRole(List<ChatRoleTag> roles)
        {
            ChatRoleTag top = null;
            if (roles == null) return null;
            foreach (ChatRoleTag r in roles) if (r != null && (top == null || r.Position > top.Position)) top = r;
            return top;
        }

        /// <summary>
        /// Member status as the dots paint it: 1 online, 2 away, 3 do not disturb, anything else
        /// offline.
        /// </summary>
        private static string StatusText(int status)
        {
            switch (status)
            {
                case 1: return Tr("chat.st.online");
                case 2: return Tr("chat.st.away");
                case 3: return Tr("chat.st.dnd");
                default: return Tr("chat.st.offline");
            }
        }
        private static Color StatusColor(int status) { return status == 1 ? Good : status == 2 ? Afk : status == 3 ? Accent : Faint; }

        /// <summary>
        /// Short "how long ago" for a server timestamp: now, minutes, hours, then the date as
        /// ShortDate writes it. Text that does not parse comes back as it is (null as "").
        /// </summary>
        internal static string WhenText(string at)
        {
            DateTime d;
            if (string.IsNullOrEmpty(at) || !DateTime.TryParse(at, out d)) return at ?? "";
            TimeSpan ago = DateTime.Now - d;
            // A stamp slightly in the future (clocks apart) also reads as now.
            if (ago.TotalMinutes < 1) return Tr("chat.when.now");
            if (ago.TotalHours < 1) return Tr("chat.when.min", (int)ago.TotalMinutes);
            if (ago.TotalDays < 1) return Tr("chat.when.hours", (int)ago.TotalHours);
            return d.ToString("dd.MM HH:mm");
        }

        /// <summary>
        /// Turns a server error code into localized text. Several codes share one message, and any
        /// unknown or null code falls through to the generic message.
        /// </summary>
        private string MapErr(string code)
        {
            switch (code)
            {
                case "name_taken": return Tr("chat.err.name_taken");
                case "rename_cooldown": return Tr("chat.err.rename_cooldown");
                case "name_locked": return Tr("chat.err.name_locked");
                case "muted": return Tr("chat.err.muted");
                case "too_fast": return Tr("chat.err.too_fast");
                // These three codes build their key by appending the code itself, so each needs
                // its own "chat.err." translation entry.
                case "spam_warn1": case "spam_warn2": case "spam_ban":
                    return Tr("chat.err." + code);
                case "blocked_by": case "you_blocked": return Tr("chat.err.blocked");
                case "video_off": return Tr("chat.vid.off");
                case "video_full": return Tr("chat.vid.full");
                case "video_busy": return Tr("chat.vid.busy");
                case "video_day": return Tr("chat.vid.day");
                case "bad_video": case "shrink_failed": return Tr("chat.vid.bad");
                case "too_long": return Tr("chat.vid.toolong2");
                case "too_big": return Tr("chat.vid.toobig");
                default: return Tr("chat.err.generic");
            }
        }

        /// <summary>
        /// Sends a moderation form when page is "chatmod" and a profile action for any other value.
        /// Failures only raise a toast and are never rethrown, so callers that reload afterwards do
        /// so whether or not the action succeeded.
        /// </summary>
        private async System.Threading.Tasks.Task Act(string page, string form)
        {
            try
            {
                if (page == "chatmod") await Api.ChatModActionAsync(form);
                else await Api.ChatProfileActionAsync(form);
            }
            catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
        }

        /// <summary>
        /// Looks up an account and shows the result in a modal dialog. The reply must hold at least
        /// two entries: the login first, then a creation value that may be empty. On failure only a
        /// toast is shown and no dialog opens.
        /// </summary>
        private async System.Threading.Tasks.Task ShowWhois(string who, string name)
        {
            string[] r;
            try { r = await Api.ChatWhoisAsync(who); }
            catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); return; }
            catch { Toast(Tr("chat.err.generic")); return; }
            using (var f = new Form())
            {
                f.Text = name; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(380, 190); f.BackColor = Card; f.ForeColor = Ink;
                f.MaximizeBox = false; f.MinimizeBox = false; f.ShowInTaskbar = false;
                f.Controls.Add(new Label { Text = Tr("chat.pf.login"), ForeColor = Soft, AutoSize = true, Location = new Point(16, 12) });
                // A read-only text box rather than a label, so the login can be selected and
                // copied; the Shown handler focuses it and selects all of it.
                var tb = new TextBox
                {
                    Text = r[0], ReadOnly = true, Location = new Point(16, 34),
                    Size = new Size(340, 26), BackColor = InputBg, ForeColor = Ink,
                    BorderStyle = BorderStyle.FixedSingle, Font = Bold(10f)
                };
                f.Controls.Add(tb);
                // The creation line is added only when the server sent a value.
                if (!string.IsNullOrEmpty(r[1]))
                    f.Controls.Add(new Label { Text = Tr("chat.pf.created") + ": " + r[1], ForeColor = Faint, AutoSize = true, Location = new Point(16, 68) });
                f.Controls.Add(new Label { Text = Tr("chat.pf.whoislog"), ForeColor = Faint, AutoSize = true, Location = new Point(16, 90) });
                var cb = new Button { Text = Tr("chat.close"), DialogResult = DialogResult.OK, Location = new Point(256, 112), Size = new Size(100, 30) };
                RoundFlat(cb, InputBg, 8);
                cb.ForeColor = Ink;
                f.Controls.Add(cb);
                f.AcceptButton = cb;
                f.Shown += (s, e) => { tb.Focus(); tb.SelectAll(); };
                // Owned by the panel's form, so the dialog centres on it and blocks it until
                // closed.
                f.ShowDialog(FindForm());
            }
        }

        /// <summary>
        /// Builds a rounded, titled card centred on the panel. The caller must add it to a parent
        /// itself. The vertical position is clamped: a 400-high card on a 300-high panel gives
        /// (300-400)/2 = -50, which becomes 12.
        /// </summary>
        private Panel ModalCard(int w, int h, string title)
        {
            var p = new Panel { Size = new Size(w, h), BackColor = Card };
            p.Paint += (s, e) => Round(e.Graphics, new Rectangle(0, 0, p.Width, p.Height), 14, Card, Line);
            var t = new Label
            {
                Text = title, ForeColor = Ink, Font = Bold(12f), AutoSize = false,
                Size = new Size(w - 24, 24), Location = new Point(16, 14)
            };
            p.Controls.Add(t);
            p.Location = new Point((Width - w) / 2, Math.Max(12, (Height - h) / 2));
            return p;
        }

        /// <summary>
        /// Asks for one line of text in a modal dialog. It returns the trimmed text when Save or
        /// Enter is used, and null on Cancel, Escape or closing the window, so null means cancelled
        /// while an empty string means saved blank.
        /// </summary>
        private string Prompt(string title, string initial)
        {
            using (var f = new Form())
            {
                f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.Size = new Size(380, 158); f.BackColor = Card; f.ForeColor = Ink;
                f.MaximizeBox = false; f.MinimizeBox = false;
                var tb = new TextBox
                {
                    Text = initial, Location = new Point(16, 26), Size = new Size(340, 26),
                    BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle
                };
                var ok = new Button { Text = Tr("chat.save"), DialogResult = DialogResult.OK, Location = new Point(140, 74), Size = new Size(100, 32) };
                var cancel = new Button { Text = Tr("chat.cancel"), DialogResult = DialogResult.Cancel, Location = new Point(256, 74), Size = new Size(100, 32) };
                RoundFlat(ok, Accent, 8); ok.ForeColor = Color.White;
                RoundFlat(cancel, InputBg, 8); cancel.ForeColor = Ink;
                f.Controls.AddRange(new Control[] { tb, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                // The box is read here, before the using block disposes the form, because the text
                // is lost after disposal.
                return f.ShowDialog() == DialogResult.OK ? tb.Text.Trim() : null;
            }
        }

        /// <summary>
        /// Shows a note and starts its own one-shot timer. After 2.2 seconds the timer stops and
        /// disposes itself, sets the note to the Afk colour and hands the bar back to
        /// UpdateInputBar.
        /// </summary>
        private void Toast(string text)
        {
            _note.ForeColor = Ink;
            _note.Text = text; _note.Visible = true;
            _note.BringToFront();   // added last, it lies under the input box and buttons
            // The shop and the admin view cover the whole panel, input bar included, so there the
            // same text shows on the view itself, where the note would be.
            Control over = _adminView ?? _shopView;
            Label tip = over == null ? null : new Label { Text = text, ForeColor = Ink, BackColor = Bg, Font = _note.Font, TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(_inputWrap.Left + _note.Left, _inputWrap.Top + _note.Top, _note.Width, _note.Height) };
            if (tip != null) { over.Controls.Add(tip); tip.BringToFront(); }
            var t = new Timer { Interval = 2200 };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); _note.ForeColor = Afk; UpdateInputBar(); if (tip != null) tip.Dispose(); };
            t.Start();
        }

        /// <summary>
        /// Opens the admin overlay only when AdminGate allows it. Any earlier overlay and admin
        /// view are removed first so at most one exists. State is reset before the first
        /// BuildAdmin, so that build shows the loading text until LoadAdminData returns.
        /// </summary>
        private void OpenAdmin()
        {
            if (!AdminGate.Ensure(this)) return;
            HideOverlays();
            CloseAdmin();
            _adminTab = "reports";
            _adminData = null;
            _adminQuery = "";
            _adminView = new Panel { Bounds = new Rectangle(0, 0, Width, Height), BackColor = Bg };
            Controls.Add(_adminView);
            _adminView.BringToFront();
            BuildAdmin();
            LoadAdminData();
        }

        /// <summary>
        /// Removes and disposes the overlay, then clears the field; BuildAdmin checks that field,
        /// so a load that finishes after closing draws nothing.
        /// </summary>
        private void CloseAdmin()
        {
            if (_adminView != null)
            {
                Controls.Remove(_adminView);
                _adminView.Dispose();
                _adminView = null;
            }
        }

        /// <summary>
        /// async void so button handlers can call it without awaiting. Any failure raises a toast,
        /// and the view keeps what it last showed.
        /// </summary>
        private async void LoadAdminData()
        {
            try
            {
                _adminData = await Api.LoadChatAdminAsync(_adminQuery);
                BuildAdmin();
            }
            catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
        }

        /// <summary>
        /// Rebuilds the whole overlay from _adminTab, _adminQuery and _adminData. Switching tabs
        /// calls this again without fetching, so the tab shows the data already loaded.
        /// </summary>
        private void BuildAdmin()
        {
            if (_adminView == null) return;
            _adminView.SuspendLayout();
            ClearRows(_adminView);
            int w = _adminView.Width;

            var top = new Panel { Bounds = new Rectangle(0, 0, w, HeadH), BackColor = Head };
            top.Paint += (s, e) => { using (var p = new Pen(Line)) e.Graphics.DrawLine(p, 0, 51, top.Width, 51); };
            top.Controls.Add(new Label { Text = "🛠  " + Tr("chat.admin"), ForeColor = Gold, Font = Bold(12.5f), AutoSize = false, Size = new Size(170, 24), Location = new Point(16, 14) });
            var bx = new Button(); IconBtn(bx, "✕"); bx.Location = new Point(w - 50, 10);
            bx.Click += (s, e) => CloseAdmin();
            top.Controls.Add(bx);

            int tx = 190;
            // Tab buttons are placed left to right from x = 190, each 130 wide plus a 6-pixel gap:
            // 190, 326, 462 and so on. The selected tab is drawn in the accent colour.
            Action<string, string> btn = (key, label) =>
            {
                var b = new Button { Text = label, Location = new Point(tx, 12), Size = new Size(130, 28) };
                RoundFlat(b, key == _adminTab ? Accent : Card, 7);
                b.ForeColor = key == _adminTab ? Color.White : Ink;
                b.Click += (s, e) => { _adminTab = key; BuildAdmin(); };
                top.Controls.Add(b);
                tx += 136;
            };
            btn("reports", Tr("chat.a.reports"));
            btn("users", Tr("chat.members"));
            btn("channels", Tr("chat.channels"));
            // The roles, shop and video tabs exist only for the owner.
            if (_state.Me.Owner) btn("roles", Tr("chat.roles"));
            if (_state.Me.Owner) btn("shop", Tr("chat.shop"));
            if (_state.Me.Owner) btn("video", Tr("chat.a.video"));
            _adminView.Controls.Add(top);

            var content = new Panel
            {
                Bounds = new Rectangle(0, HeadH, w, _adminView.Height - HeadH),
                BackColor = Bg, AutoScroll = true, Padding = new Padding(18)
            };
            _adminView.Controls.Add(content);

            // While the data is null only the loading text is shown; a tab key with no branch
            // leaves the content empty.
            if (_adminData == null)
            {
                content.Controls.Add(new Label { Text = Tr("chat.loading"), ForeColor = Soft, AutoSize = true, Location = new Point(20, 20) });
            }
            else if (_adminTab == "reports") AdminReports(content);
            else if (_adminTab == "users") AdminUsers(content);
            else if (_adminTab == "channels") AdminChannels(content);
            else if (_adminTab == "roles") AdminRoles(content);
            else if (_adminTab == "shop") AdminShop(content);
            else if (_adminTab == "video") AdminVideo(content);
            _adminView.ResumeLayout();
        }

        /// <summary>
        /// Adds a vertical scrolling list that fills the content area inside an 18-pixel margin and
        /// is anchored on all sides, so it follows the panel's size.
        /// </summary>
        private FlowLayoutPanel AdminList(Panel content)
        {
            var flow = new FlowLayoutPanel
            {
                Location = new Point(18, 18), Size = new Size(content.Width - 40, content.Height - 36),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Bg
            };
            content.Controls.Add(flow);
            return flow;
        }

        /// <summary>
        /// Lists reports as cards with action buttons. The delete button needs the "reports"
        /// permission. Ban, mute and profile buttons appear only when the report names an account.
        /// </summary>
        private void AdminReports(Panel content)
        {
            var flow = AdminList(content);
            int w = flow.Width - 24;
            if (_adminData.Reports.Count == 0)
            {
                flow.Controls.Add(new Label { Text = Tr("chat.a.noreports"), ForeColor = Faint, AutoSize = true });
                return;
            }
            bool mod = _state.Me.Can("reports");
            foreach (var rr in _adminData.Reports)
            {
                var card = new Panel { Size = new Size(w, 74), BackColor = Card, Margin = new Padding(0, 0, 0, 8) };
                card.Paint += (s, e) => Round(e.Graphics, new Rectangle(0, 0, card.Width - 1, card.Height - 1), 8, Card, Line);
                card.Controls.Add(new Label { Text = rr.Body, ForeColor = Ink, Font = Reg(9.5f), AutoSize = false, Size = new Size(w - 24, 32), Location = new Point(12, 7), AutoEllipsis = true });
                card.Controls.Add(new Label { Text = ShortDate(rr.At), ForeColor = Faint, Font = Reg(8f), AutoSize = false, Size = new Size(200, 14), Location = new Point(12, 46), TextAlign = ContentAlignment.TopLeft });
                // Buttons are laid out right to left, each 72 pixels further left (68 wide plus a
                // gap). For w = 500 the first lands at 420, the next at 348, then 276.
                int bx = w - 8;
                Action<string, Color, Action> ab = (t, col, act) =>
                {
                    bx -= 72;
                    var b = new Button { Text = t, Size = new Size(68, 26), Location = new Point(bx, 42) };
                    RoundFlat(b, col, 6); b.ForeColor = Ink;
                    b.Click += (s, e) => act();
                    card.Controls.Add(b);
                };
                if (mod)
                {
                    ab(Tr("chat.mod.delete"), Accent, async () =>
                    {
                        // Delete reloads the list even when the request failed, since the error is
                        // ignored.
                        try { await Api.ChatAdminActionAsync("action=report_del&id=" + rr.Id); } catch { }
                        LoadAdminData();
                    });
                }
                if (!string.IsNullOrEmpty(rr.ReportedAcc))
                {
                    if (_state.Me.Can("ban"))
                        ab(Tr("chat.mod.ban"), Accent, async () =>
                        {
                            try { await Api.ChatModActionAsync("action=ban&who=" + Uri.EscapeDataString(rr.ReportedAcc)); Toast("✓ " + Tr("chat.mod.ban") + " · " + rr.ReportedName); }
                            catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
                            catch { Toast(Tr("chat.err.generic")); }
                        });
                    if (_state.Me.Can("mute"))
                        ab(Tr("chat.mod.mute") + "…", Card, () => MuteWithPrompt(rr.ReportedAcc, rr.ReportedName));
                    // The profile button is passed into its own click handler. The lambda captures
                    // the variable, which is set right after the button becomes the card's last
                    // control, so by click time it holds that button.
                    Button prof = null;
                    ab(Tr("chat.pf.open"), Card, () => OpenProfileByAcc(rr.ReportedAcc, rr.ReportedName, prof));
                    prof = (Button)card.Controls[card.Controls.Count - 1];
                }
                flow.Controls.Add(card);
            }
        }

        /// <summary>
        /// Shows a search box above the member list. Enter stores the trimmed query and refetches;
        /// suppressing the key press stops the text box from handling the Enter itself.
        /// </summary>
        private void AdminUsers(Panel content)
        {
            var searchBox = new RoundBox(InputBg, 8) { Size = new Size(300, 32), Location = new Point(18, 14) };
            var tb = new TextBox
            {
                BorderStyle = BorderStyle.None, BackColor = InputBg, ForeColor = Ink,
                Font = Reg(10f), Location = new Point(10, 7), Width = 280, Text = _adminQuery
            };
            tb.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; _adminQuery = tb.Text.Trim(); LoadAdminData(); } };
            searchBox.Controls.Add(tb);
            content.Controls.Add(searchBox);

            var flow = new FlowLayoutPanel
            {
                Location = new Point(18, MineH), Size = new Size(content.Width - 40, content.Height - 74),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = Bg
            };
            content.Controls.Add(flow);
            int w = flow.Width - 24;

            foreach (var u in _adminData.Users)
            {
                var row = new Panel { Size = new Size(w, 44), BackColor = Card, Margin = new Padding(0, 0, 0, 6) };
                row.Paint += (s, e) => Round(e.Graphics, new Rectangle(0, 0, row.Width - 1, row.Height - 1), 8, Card, Line);
                // Owners show "OWNER"; otherwise role names are joined with " · ", for example "A
                // · B", and a user with no roles shows "—".
                string roleName = u.Owner ? "OWNER" : (u.Roles != null && u.Roles.Count > 0
                    ? string.Join(" · ", u.Roles.Select(r => Rn(r.Name)).ToArray()) : "—");
                var name = new Label { Text = u.Name, ForeColor = NameColor(u.Color, u.Owner, Ink), Font = Bold(9.5f), AutoSize = false, Size = new Size(200, 18), Location = new Point(12, 5), AutoEllipsis = true };
                string meta = roleName;
                if (u.Banned) meta += " · BAN";
                if (u.Muted) meta += " · MUTE";
                var metaL = new Label { Text = meta, ForeColor = Faint, Font = Reg(8f), AutoSize = false, Size = new Size(240, 14), Location = new Point(12, 24), AutoEllipsis = true };
                row.Controls.Add(name); row.Controls.Add(metaL);
                // Action buttons appear only for non-owners whose power is strictly below the
                // viewer's, so equal-power members get none.
                if (!u.Owner && u.Power < _state.Me.Power)
                {
                    int bx = w - 8;
                    Action<string, Color, Action> ab = (t, col, act) =>
                    {
                        bx -= 74;
                        var b = new Button { Text = t, Size = new Size(70, 28), Location = new Point(bx, 8) };
                        RoundFlat(b, col, 6); b.ForeColor = Ink;
                        b.Click += (s, e) => act();
                        row.Controls.Add(b);
                    };
                    if (_state.Me.Can("ban"))
                        ab(u.Banned ? "Unban" : "Ban", u.Banned ? Card : Accent, async () =>
                        {
                            // The label and the action are both decided from u.Banned as it was
                            // when the row was built, then the list is reloaded.
                            await Act("chatmod", "action=" + (u.Banned ? "unban" : "ban") + "&who=" + Uri.EscapeDataString(u.Account));
                            LoadAdminData();
                        });
                    if (_state.Me.Can("mute"))
                        ab(u.Muted ? "Unmute" : "Mute", Card, async () =>
                        {
                            // Unmuting is sent directly and then reloads, toasting any error; muting
                            // goes through MuteWithPrompt instead.
                            if (u.Muted)
                            {
                                try { await Api.ChatModActionAsync("action=unmute&who=" + Uri.EscapeDataString(u.Account)); }
                                catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
                                catch { Toast(Tr("chat.err.generic")); }
                                LoadAdminData();
                            }
                            else MuteWithPrompt(u.Account, u.Name);
                        });
                    if (_state.Me.Can("roles"))
                        ab(Tr("chat.roles") + "▾", Card, () => AdminRoleMenu(u));
                }
                flow.Controls.Add(row);
            }
        }

        /// <summary>
        /// Builds a checkable menu of roles the viewer may grant or remove for a member, ordered by
        /// position from high to low and then by name, ignoring case.
        /// </summary>
        private void AdminRoleMenu(ChatAdminUser u)
        {
            var m = new ContextMenuStrip();
            m.Closed += (s, e) => BeginInvoke((Action)m.Dispose);
            int my = _state.Me.Power;
            var has = new HashSet<int>();
            if (u.Roles != null) foreach (var r in u.Roles) has.Add(r.Id);
            foreach (var r in _state.Roles.OrderByDescending(x => x.Position).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Skips roles whose position is at or above the viewer's power, and default roles
                // unless the viewer is the owner.
                if (r.Position >= my || (r.IsDefault && !_state.Me.Owner)) continue;
                bool had = has.Contains(r.Id);
                var it = new ToolStripMenuItem(Rn(r.Name)) { Checked = had, ForeColor = HexColor(r.Color, Color.Black) };
                // had and rid are copied per role so each item's handler keeps its own values.
                // Clicking removes a role marked as held and adds one that is not, based on the
                // state when the menu was opened.
                int rid = r.Id;
                it.Click += async (s, e) =>
                {
                    await Act("chatmod", "action=" + (had ? "removerole" : "addrole") + "&who=" + Uri.EscapeDataString(u.Account) + "&role=" + rid);
                    LoadAdminData();
                };
                m.Items.Add(it);
            }
            // When no role is eligible, a disabled "—" item keeps the menu from opening empty.
            if (m.Items.Count == 0) m.Items.Add(new ToolStripMenuItem("—") { Enabled = false });
            m.Show(Cursor.Position);
        }
    }
}
