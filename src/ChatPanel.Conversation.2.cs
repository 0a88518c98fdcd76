/*
 * Builds and lays out a chat panel's message list. It covers hover action bars with a shared name
 * label, in-place editing, per-row translation, link- and mention-aware body labels, a zoomed
 * image viewer with optional frame composition, and sending and key handling for the input box.
 * Rows are Panels in _msgHost tagged with their ChatMessage, and their parts are found by string
 * Tag ("edit", "edithint", "body", "trout", "img", "rx", "fav"). Hover flows HostMove → EnterRow →
 * ShowRowActions → MessageActions, with at most one action bar in _actions. Edits and translations
 * change _editingId or _trans, then rebuild or patch rows and call RelayoutMessagesCore to restack
 * them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace Update {
    internal sealed partial class ChatPanel : Panel {
        // Floating action bar for one message (own: edit/delete; mod: delete;
        // others: report). Kept short so it never overflows.
        Panel MessageActions(ChatMessage m) {
            // Height 28 fits the 22 px buttons placed at y = 3 below with equal margins.
            Panel bar = new Panel { BackColor = Card, Height = 28 };
            List<Button> btns = new List<Button>();
            bool canEdit = m.Mine || _state.Me.Can("edit");
            bool canDelete = m.Mine || _state.Me.Can("delete");
            // canEdit is already true for the user's own messages, so in effect the edit button
            // appears only on the user's own messages, whatever the "edit" permission says.
            if (m.Mine && canEdit)
                btns.Add(MakeAct("✎", Soft, Tr("chat.edit"), delegate { PromptEdit(m); }));
            // Delete is offered to the author or to holders of the "delete" permission, and never
            // on an already deleted message; after the request the whole conversation is
            // refreshed.
            if (canDelete && !m.Deleted)
                btns.Add(MakeAct("🗑", Accent, Tr("chat.mod.delete"), async delegate {
                    await Act("chatmod", "action=delete&id=" + m.Id);
                    RefreshConversation();
                }));
            // _reported holds ids flagged in this panel, so the flag button appears once per
            // message; after a successful report the bar is rebuilt for the hovered row, which
            // drops the flag.
            if (!m.Mine && !m.Deleted && !_reported.Contains(m.Id))
                btns.Add(MakeAct("⚑", Afk, Tr("chat.pf.report"), async delegate {
                    try { await Api.ReportMessageAsync(m.Id); _reported.Add(m.Id); if (_hovered != null) ShowRowActions(_hovered); else HideRowActions(); }
                    catch (LauncherApi.ApiException ex) { Toast(MapErr(ex.Code)); }
                    catch { Toast(Tr("chat.err.generic")); }
                }));
            // Translation needs text, so image-only or deleted messages get no globe button.
            if (!m.Deleted && !string.IsNullOrEmpty(m.Body))
                btns.Add(MakeAct("🌐", Good, Tr("chat.translate"), delegate { TranslateRow(m); }));
            if (!m.Deleted)
                btns.Add(MakeAct("😊", Soft, Tr("chat.react"), delegate { ShowReactPicker(m, _actions); }));
            // Buttons are 22 px wide on a 26 px step starting at 4; three buttons end with x = 82,
            // giving a bar 84 px wide.
            int x = 4;
            foreach (Button b in btns) { b.Location = new Point(x, 3); bar.Controls.Add(b); x += 26; }
            // The 28 px floor only matters for an empty bar, which ShowRowActions discards anyway.
            bar.Width = Math.Max(28, x + 2);
            bar.Paint += delegate(object s, PaintEventArgs e) {
                Round(e.Graphics, new Rectangle(0, 0, bar.Width - 1, bar.Height - 1), 7, Card, Line);
            };
            bar.MouseMove += delegate(object s, MouseEventArgs e) {  };
            return bar;
        }
        /// <summary>
        /// Makes a 22×22 borderless glyph button whose hover shows the shared name label for tip.
        /// </summary>
        Button MakeAct(string glyph, Color fg, string tip, Action onClick) {
            Button b = new Button { Text = glyph, Size = new Size(22, 22), FlatStyle = FlatStyle.Flat, ForeColor = fg, BackColor = Card, Font = Reg(9f), Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = Hover;
            // Floating label above the icon.
            b.MouseEnter += delegate { ShowActName(b, tip); };
            b.MouseLeave += delegate { HideActName(); };
            // Exceptions thrown synchronously by the handler are swallowed so a click cannot bring
            // down the panel.
            b.Click += delegate { try { onClick(); } catch {} };
            return b;
        }
        /// <summary>
        /// One label is created lazily and reused for every button; it is placed relative to the
        /// current action bar in _msgHost coordinates.
        /// </summary>
        void ShowActName(Control btn, string text) {
            // The position is derived from _actions, so nothing is shown without an action bar.
            if (String.IsNullOrEmpty(text) || _actions == null || btn == null) return;
            if (_actName == null) {
                _actName = new Label { AutoSize = true, Font = Reg(8.5f), ForeColor = Ink, BackColor = Card, Padding = new Padding(7, 3, 7, 3), Tag = "actname" };
                _actName.Paint += delegate(object s, PaintEventArgs e) { using (Pen p = new Pen(Line)) e.Graphics.DrawRectangle(p, 0, 0, _actName.Width - 1, _actName.Height - 1); };
            }
            _actName.Text = text;
            // Re-added only when it is not already a child, e.g. after RedrawShown cleared the
            // host.
            if (!ReferenceEquals(_actName.Parent, _msgHost)) _msgHost.Controls.Add(_actName);
            // Lines the label up 4 px left of the hovered button, measured from the bar's left
            // edge.
            int x = _actions.Left + btn.Left - 4;
            int y = _actions.Top - _actName.PreferredHeight - 3;
            // AutoScrollPosition is negative when scrolled: scrolled 300 px gives Y = -300, so top
            // = 300.
            int top = -_msgHost.AutoScrollPosition.Y;       // viewport top in host coords
            // Example: bar Top 305 and label height 22 give y = 280, which is above top + 2 = 302,
            // so the label moves to 3 px below the bar.
            if (y < top + 2) y = _actions.Bottom + 3;       // no room above → below the bar
            // Clamps x so the label stays between 4 px from the left and 6 px from the right edge
            // of the host.
            x = Math.Max(4, Math.Min(x, _msgHost.ClientSize.Width - _actName.PreferredWidth - 6));
            _actName.Location = new Point(x, y);
            _actName.BringToFront();
            _actName.Visible = true;
        }
        void HideActName() { if (_actName != null) _actName.Visible = false; }
        // Inline edit: EDIT LITERALLY IN PLACE — the message text box itself becomes
        // editable where it is (WhatsApp-style), no separate popup.
        void PromptEdit(ChatMessage m) {
            // Null or deleted messages cannot be edited.
            if (m == null || m.Deleted) return;
            HidePop(); HideActName();
            // _editingId is set before the rebuild so the rebuilt row for this message can carry
            // the TextBox tagged "edit" that the loop below looks for.
            _editingId = m.Id;
            RedrawShown();
            foreach (Control c in _msgHost.Controls) {
                Panel row = c as Panel; var rm = row != null ? row.Tag as ChatMessage : null;
                if (rm != null && rm.Id == m.Id) {
                    foreach (Control k in row.Controls)
                        if (k is TextBox && (string)k.Tag == "edit") {
                            TextBox et = (TextBox)k;
                            // Puts the caret at the end of the existing text with nothing
                            // selected.
                            et.Focus(); et.SelectionStart = et.TextLength; et.SelectionLength = 0;
                            // A failed scroll is ignored; the editor is still focused.
                            try { _msgHost.ScrollControlIntoView(row); } catch {}
                        }
                }
            }
        }
        /// <summary>
        /// An _editingId of 0 means no edit is open; otherwise clearing it and rebuilding removes
        /// the editor.
        /// </summary>
        void CancelInlineEdit() { if (_editingId == 0) return; _editingId = 0; RedrawShown(); }
        void SaveInlineEdit(ChatMessage m, string val) {
            // Both sides are trimmed, so whitespace-only changes count as unchanged.
            val = (val ?? "").Trim();
            // Unchanged text sends no request and just closes the editor.
            if (val == (m.Body ?? "").Trim()) { CancelInlineEdit(); return; }
            // Example: clearing a plain text message (AttType not 1) returns here and leaves the
            // editor open with no request sent.
            if (val.Length == 0 && m.AttType != 1) return;    // keep an image-only caption
            // Cleared before the request so the refresh that follows rebuilds rows without an
            // editor.
            _editingId = 0;
            // The body is URL-escaped into the query. ContinueWith runs off the UI thread, so the
            // refresh is marshalled with BeginInvoke and runs whether the request succeeded or
            // failed.
            Act("chatmod", "action=edit&id=" + m.Id + "&body=" + Uri.EscapeDataString(val)).ContinueWith(delegate {
                try { BeginInvoke(new Action(RefreshConversation)); } catch {}
            });
        }
        // Re-render the already-loaded conversation so an in-place edit can
        // mount its editor.
        void RedrawShown() {
            // _shown is copied because it is cleared below and then refilled from this copy.
            List<ChatMessage> held = new List<ChatMessage>(_shown);
            // _stick is saved and restored around the rebuild so a rebuild does not change whether
            // the view follows new messages.
            bool st = _stick;
            List<Control> gone = new List<Control>();
            // The name label and action bar are kept out of the disposal list because they live in
            // fields: ShowActName reuses the label, and HideRowActions disposes the bar.
            foreach (Control c in _msgHost.Controls) if (!ReferenceEquals(c, _actName) && !ReferenceEquals(c, _actions)) gone.Add(c);
            // _lastId, _shown and the host's controls are reset together, so AppendMessages starts
            // from an empty list.
            _lastId = 0; _shown.Clear(); _msgHost.Controls.Clear();
            Action drop = delegate { foreach (Control c in gone) c.Dispose(); };
            // With a handle, old rows are disposed on a later message-loop pass, after they have
            // left the host. Without a handle BeginInvoke cannot be used, so they are disposed at
            // once.
            if (IsHandleCreated) BeginInvoke(drop); else drop();
            _stick = st;
            // Layout runs only when rows were appended.
            AppendMessages(held); if (held.Count > 0) RelayoutMessagesCore();
        }
        // Show/hide a message in the translator's language under its bubble.
        async void TranslateRow(ChatMessage m) {
            // A toggle: the first call fetches a translation, and a second call on the same
            // message removes it.
            if (m == null || String.IsNullOrEmpty(m.Body) || Api == null) return;
            if (_trans.ContainsKey(m.Id)) { _trans.Remove(m.Id); RefreshTroutFor(m.Id); return; }
            // A placeholder entry is shown at once while the request is pending.
            _trans[m.Id] = "…"; RefreshTroutFor(m.Id);
            try {
                string t = await Api.TranslateAsync(m.Body, LauncherText.CurrentIso);
                // If the user toggled the translation off during the await, the late result is
                // dropped.
                if (!_trans.ContainsKey(m.Id)) return;
                // An empty result or a failure both show the globe with a dash instead of text.
                _trans[m.Id] = String.IsNullOrEmpty(t) ? "🌐 —" : "🌐 " + t;
                RefreshTroutFor(m.Id);
            } catch { if (_trans.ContainsKey(m.Id)) { _trans[m.Id] = "🌐 —"; RefreshTroutFor(m.Id); } }
        }
        /// <summary>
        /// Replaces the "trout" label of the row whose message id matches, then restacks all rows
        /// even when no row matches.
        /// </summary>
        void RefreshTroutFor(long id) {
            Panel row = null;
            foreach (Control c in _msgHost.Controls) { Panel p = c as Panel; var mm = p != null ? p.Tag as ChatMessage : null; if (mm != null && mm.Id == id) { row = p; break; } }
            if (row != null) {
                // Remove any existing trout, then add a fresh one in position.
                Label old = null; foreach (Control k in row.Controls) if (k is Label && (string)k.Tag == "trout") old = (Label)k;
                // The old label is disposed, not only removed, so repeated toggles do not keep
                // handles alive.
                if (old != null) { row.Controls.Remove(old); old.Dispose(); }
                // A label is added only while _trans holds the id, so a toggle-off leaves the row
                // without one.
                string t; if (_trans.TryGetValue(id, out t)) row.Controls.Add(MakeTrout(t));
            }
            RelayoutMessagesCore();
        }
        // Build a mention-aware body label for a message. The mentioned word
        // itself is linked (WhatsApp-style "link on the message"): click opens
        // that user's profile. URLs render as links too; otherwise a plain
        // label.
        Label MakeBody(ChatMessage m, int x, int y) {
            // Deleted messages show a localized placeholder and get no links.
            string body = m.Deleted ? ("🚫 " + Tr("chat.deleted")) : m.Body;
            // WhatsApp-style "Edited" mark (also inside the in-place editor).
            if (!m.Deleted && m.Edited) body += "  " + Tr("chat.edited");
            // taken marks character positions already claimed by a link, so URLs and mentions
            // never overlap; the array has at least one slot even for an empty body.
            bool[] taken = new bool[Math.Max(1, body.Length)];
            List<int[]> urlRanges = new List<int[]>();
            if (!m.Deleted) foreach (System.Text.RegularExpressions.Match mu in UrlRx.Matches(body)) {
                // Trailing punctuation is cut from the match; a match ending in ")." loses those
                // two characters, so closing text is not linked.
                int start = mu.Index, end = mu.Index + mu.Value.TrimEnd('.', ',', ')', ']', '}', '!', '?').Length;
                // URLs are claimed before mentions, so a mention inside a URL is not linked.
                if (end - start > 0) { urlRanges.Add(new int[] { start, end - start }); for (int k = start; k < end && k < taken.Length; k++) taken[k] = true; }
            }
            List<int[]> mentionRanges = new List<int[]>();
            List<string> mentionNames = new List<string>();
            if (!m.Deleted && m.Mentions != null && m.Mentions.Count > 0) {
                List<string> names = new List<string>(m.Mentions);
                // Longest names first: with mentions "ab" and "abc", "@abc" is claimed whole
                // before "@ab" could claim its prefix.
                names.Sort(delegate(string a, string b) { return (b == null ? 0 : b.Length) - (a == null ? 0 : a.Length); });
                foreach (string name in names) {
                    if (String.IsNullOrEmpty(name)) continue;
                    string needle = "@" + name;
                    int pos = 0;
                    // Every occurrence is found, case-insensitively.
                    while (pos <= body.Length - needle.Length) {
                        int idx = body.IndexOf(needle, pos, StringComparison.OrdinalIgnoreCase);
                        if (idx < 0) break;
                        bool hit = true;
                        // An occurrence touching any claimed character is skipped.
                        for (int k = idx; k < idx + needle.Length; k++) if (taken[k]) { hit = false; break; }
                        if (hit) { for (int k = idx; k < idx + needle.Length; k++) taken[k] = true; mentionRanges.Add(new int[] { idx, needle.Length }); mentionNames.Add(name); }
                        // The scan moves past each occurrence whether it was linked or not.
                        pos = idx + needle.Length;
                    }
                }
            }
            // A LinkLabel is used only when at least one link exists; otherwise a plain Label is
            // returned.
            if (urlRanges.Count > 0 || mentionRanges.Count > 0) {
                // When any mention exists, every link in the label, URLs included, uses Accent.
                Color linkColor = mentionRanges.Count > 0 ? Accent : Blue;
                LinkLabel ll = new LinkLabel {
                    AutoSize = false, Location = new Point(x, y), Font = Reg(10.5f), Text = body, Tag = "body",
                    ForeColor = Ink, LinkColor = linkColor, ActiveLinkColor = Accent, VisitedLinkColor = linkColor,
                    BackColor = Bg, LinkBehavior = LinkBehavior.HoverUnderline
                };
                // A URL link carries its own text as data; mention links carry "mn:" plus the name
                // so the click handler can tell them apart.
                foreach (int[] r in urlRanges) ll.Links.Add(r[0], r[1], body.Substring(r[0], r[1]));
                for (int i = 0; i < mentionRanges.Count; i++) ll.Links.Add(mentionRanges[i][0], mentionRanges[i][1], "mn:" + mentionNames[i]);
                ll.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) {
                    Touch();
                    string data = e.Link.LinkData != null ? e.Link.LinkData.ToString() : "";
                    if (data.StartsWith("mn:")) { OpenMentionProfile(data.Substring(3), s as Control); return; }
                    // Only data that WebLinkTarget accepts as http or https is opened.
                    string target = WebLinkTarget(data);
                    if (target == null) return;
                    // Process.Start hands the address to the system's default handler; failures
                    // are ignored.
                    try { System.Diagnostics.Process.Start(target); } catch {}
                };
                return ll;
            }
            Label plain = new Label { AutoSize = false, Location = new Point(x, y), Font = Reg(10.5f), Tag = "body",
                                      ForeColor = m.Deleted ? Faint : Ink, Text = body };
            // Deleted messages render italic and smaller in the faint color.
            if (m.Deleted) plain.Font = Italic(9.5f);
            return plain;
        }
        // Web address for a link in a message body; anything that is not http(s) yields null.
        static string WebLinkTarget(string data) {
            if (String.IsNullOrEmpty(data)) return null;
            Uri u;
            if (!Uri.TryCreate(data, UriKind.Absolute, out u)) Uri.TryCreate("http://" + data, UriKind.Absolute, out u);
            // u stays null when both parses fail; other schemes such as file or mailto are
            // rejected.
            if (u == null || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return null;
            // AbsoluteUri gives the normalized form of the address that is passed on.
            return u.AbsoluteUri;
        }
        // Open the profile of the chat member whose name matches the mention.
        void OpenMentionProfile(string name, Control near) {
            if (String.IsNullOrEmpty(name)) return;
            // The first member whose name matches case-insensitively is opened; if none matches,
            // nothing happens.
            foreach (ChatMember mb in _state.Members)
                if (String.Equals(mb.Name, name, StringComparison.OrdinalIgnoreCase)) { OpenProfileByAcc(mb.Account, mb.Name, near); return; }
        }
        // Fullscreen image viewer: the full image fit to the window with a close
        // (also Esc). The picture is framed by the sender's avatar frame — the
        // same shop composition as chat bubbles.
        void ShowImageZoom(string url, bool allowDownload = true, string frameCfg = null) {
            if (String.IsNullOrEmpty(url)) return;
            Touch();
            // Only one viewer at a time: an open one is closed before a new one is built.
            if (_imgZoom != null) { try { if (!_imgZoom.IsDisposed) _imgZoom.Close(); } catch {} _imgZoom = null; }
            Form f = new Form {
                FormBorderStyle = FormBorderStyle.Sizable, StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.FromArgb(15, 17, 21), Size = new Size(900, 650), Text = "AlnoVio", ShowIcon = false, MinimizeBox = false
            };
            _imgZoom = f;
            // The field is cleared only if it still points at this form, so closing a replaced
            // viewer does not forget the newer one.
            f.FormClosed += delegate { if (ReferenceEquals(_imgZoom, f)) _imgZoom = null; };
            Panel bar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Head };
            // Anchored to the top right, so the close button follows the bar's right edge as the
            // window is resized.
            Button x = new Button { Text = "✕", Size = new Size(40, 30), Location = new Point(bar.Width - 50, 7), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            RoundFlat(x, Card, 7); x.ForeColor = Soft;
            x.Click += delegate { f.Close(); };
            PictureBox pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(15, 17, 21) };
            bar.Controls.Add(x);
            Button dl = null;
            if (allowDownload) {
                dl = new Button {
                    Text = "⬇  " + Tr("chat.img.download"),
                    Size = new Size(160, 30), Location = new Point(10, 7)
                };
                RoundFlat(dl, Accent, 7); dl.ForeColor = Color.White;
                bar.Controls.Add(dl);
            }
            // The filling picture is added before the top bar, so the bar docks first and the
            // picture fills only the space below it.
            f.Controls.Add(pic); f.Controls.Add(bar);
            // The frame config is parsed on the UI thread, before the background work uses it.
            ShopStyle zst = ShopStyle.Parse(this, frameCfg);
            // Download and decoding run off the UI thread; the viewer opens empty and the image
            // appears when ready.
            System.Threading.Tasks.Task.Run(delegate() {
                byte[] bytes = DownloadBytes(url);
                // A failed download leaves the viewer blank with no message.
                if (bytes == null) return;
                try {
                    using (MemoryStream ms = new MemoryStream(bytes)) {
                        Image raw;
                        // The decoded image is copied into a Bitmap so it no longer depends on the
                        // stream, which is disposed at the end of the using block.
                        using (Image src = Image.FromStream(ms)) raw = new Bitmap(src);
                        Image img;
                        // A frame is drawn only for style type "image" with a named image and an
                        // available Api.
                        if (zst.Ok && zst.Type == "image" && !String.IsNullOrEmpty(zst.Image) && Api != null) {
                            Image dec = null;
                            byte[] db = DownloadBytes(Api.FrameUrl(zst.Image));
                            // If the frame download or decode fails, dec stays null and
                            // ComposeFramed draws the circular picture without a frame.
                            if (db != null) try { using (MemoryStream dms = new MemoryStream(db)) using (Image ds = Image.FromStream(dms)) dec = new Bitmap(ds); } catch {}
                            img = ComposeFramed(raw, dec, zst);
                            if (dec != null) dec.Dispose();
                        } else img = new Bitmap(raw);
                        raw.Dispose();
                        // The image is handed to the UI thread; if the form is already closed,
                        // BeginInvoke throws and the error is ignored.
                        try { f.BeginInvoke(new Action(delegate { pic.Image = img; })); } catch {}
                    }
                } catch {}
            });
            if (dl != null)
                dl.Click += delegate {
                    try {
                        // Native save dialog.
                        bool png = url.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
                        // The suggested name carries a local timestamp; the extension is .png only
                        // when the URL ends in .png, otherwise .jpg.
                        using (SaveFileDialog sd = new SaveFileDialog {
                                   Filter = "Images|*.png;*.jpg;*.jpeg",
                                   FileName = "alnovio_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (png ? ".png" : ".jpg")
                               })
                            if (sd.ShowDialog() == DialogResult.OK) {
                                // The image is downloaded again on the UI thread rather than
                                // reusing the displayed copy.
                                byte[] b = DownloadBytes(url);
                                // A failed download writes no file and shows no message.
                                if (b != null) File.WriteAllBytes(sd.FileName, b);
                            }
                    } catch { Toast(Tr("chat.err.generic")); }
                };
            // Shown modeless, owned by the panel's form.
            f.Show(FindForm());
        }
        byte[] DownloadBytes(string url) {
            // Every request sends a User-Agent carrying the app version; any failure yields null.
            try { using (System.Net.WebClient wc = new System.Net.WebClient()) { wc.Headers["User-Agent"] = "AlnoVioLauncher/" + LauncherApi.AppVersion(); return wc.DownloadData(url); } }
            catch { return null; }
        }
        // Shop-frame composition for the zoom.
        Image ComposeFramed(Image av, Image deco, ShopStyle st) {
            // Draws the picture as a circle inside a 660 px square, with the frame drawn over it.
            const int box = 660; // displayed size
            Bitmap c = new Bitmap(box, box);
            using (Graphics g = Graphics.FromImage(c)) {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                double scale = st.Scale <= 0 ? 1.5 : st.Scale;
                double avs = st.AvScale <= 0 ? 1.0 : st.AvScale;
                // Example with defaults (scale 1.5, AvScale 1.0): fr = 620 and d = 413.
                int fr = (int)(box * 0.94);                       // frame nearly fills the box
                int d = Math.Max(16, (int)(fr * avs / scale));    // avatar diameter
                int ox = (int)Math.Round(st.Ox * fr), oy = (int)Math.Round(st.Oy * fr);
                // With zero offsets the circle is centered: ax = ay = (660 - 413) / 2 = 123.
                int ax = (box - d) / 2 + ox, ay = (box - d) / 2 + oy;
                using (System.Drawing.Drawing2D.GraphicsPath pth = new System.Drawing.Drawing2D.GraphicsPath()) {
                    // The ellipse clip crops the picture to a circle.
                    pth.AddEllipse(ax, ay, d, d);
                    g.SetClip(pth); g.DrawImage(av, ax, ay, d, d); g.ResetClip();
                }
                if (deco != null) {
                    // The frame is centered: fx = (660 - 620) / 2 = 20.
                    int fx = (box - fr) / 2;
                    g.DrawImage(deco, fx, fx, fr, fr);
                }
            }
            return c;
        }
        /// <summary>
        /// Rows are 12 px narrower than the host's client area, but never narrower than 160 px.
        /// </summary>
        int MsgWidth() { return Math.Max(160, _msgHost.ClientSize.Width - 12); }
        /// <summary>
        /// Also pins the view to the bottom when _stick is set.
        /// </summary>
        void RelayoutMessages() { RelayoutMessagesCore(); if (_stick) ScrollBottom(); }
        void RelayoutMessagesCore() {
            // The hover bar's position depends on row positions, so it is removed before rows
            // move.
            HideRowActions(); _hovered = null;
            // Whether the view was at the bottom is captured before any geometry changes.
            bool wasBottom = _stick || NearBottom();
            System.Drawing.Point _pos = _msgHost.AutoScrollPosition; int keepY = -_pos.Y;
            // With scroll at 0, the row Locations set below equal their content offsets.
            _msgHost.AutoScrollPosition = new Point(0, 0);             // lock scroll geometry while relaying out
            int w = MsgWidth(); int y = 4;
            _msgHost.SuspendLayout();
            foreach (Control ctl in _msgHost.Controls) {
                // Only message rows are stacked; other children, such as the name label, are
                // skipped.
                Panel row = ctl as Panel; if (row == null || !(row.Tag is ChatMessage)) continue;
                row.Width = w;
                Label body = null; ImageThumb thumb = null; Label tr = null; Panel rx = null; Control fav = null; TextBox edit = null; Label ehint = null;
                foreach (Control c in row.Controls) {
                    if (c is TextBox && (string)c.Tag == "edit") edit = (TextBox)c;
                    else if (c is Label && (string)c.Tag == "edithint") ehint = (Label)c;
                    else if (c is Label && (string)c.Tag == "body") body = (Label)c;
                    else if (c is Label && (string)c.Tag == "trout") tr = (Label)c;
                    else if (c is ImageThumb && (string)c.Tag == "img") thumb = (ImageThumb)c;
                    else if (c is Panel && (string)c.Tag == "rx") rx = (Panel)c;
                    else if (c is FramedAvatar && (string)c.Tag == "fav") fav = c;
                }
                // Content starts at the editor, else the body, else the thumbnail, else the
                // fallback top 26 and left MineH.
                int textTop = edit != null ? edit.Top : (body != null ? body.Top : (thumb != null ? thumb.Top : 26));
                int textLeft = edit != null ? edit.Left : (body != null ? body.Left : (thumb != null ? thumb.Left : MineH));
                int bodyBottom = textTop;
                if (edit != null) {
                    edit.Width = Math.Max(120, w - edit.Left - 12);
                    // The extra "\nW" measures one more line than the text holds, so the editor
                    // has room for the next line.
                    Size esz = System.Windows.Forms.TextRenderer.MeasureText(edit.Text + "\nW", edit.Font, new Size(edit.Width - 8, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    // Height is clamped to 44..220; a measured 100 gives 110, and a measured 300
                    // gives 220.
                    edit.Height = Math.Max(44, Math.Min(220, esz.Height + 10));
                    edit.Top = bodyBottom; bodyBottom = edit.Top + edit.Height;
                    if (ehint != null) { ehint.Left = edit.Left; ehint.Top = bodyBottom + 2; bodyBottom = ehint.Bottom; }
                }
                if (body != null) {
                    body.Width = w - body.Left - 12;
                    Size bsz = System.Windows.Forms.TextRenderer.MeasureText(body.Text, body.Font, new Size(body.Width, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    body.Height = Math.Max(18, bsz.Height);
                    body.Top = bodyBottom; bodyBottom = body.Top + body.Height;
                }
                if (thumb != null) {
                    // Thumbnails fit at most 360 px wide, or less on narrow rows.
                    Size ts = thumb.Fit(Math.Min(360, w - thumb.Left - 12));
                    thumb.Size = ts; thumb.Top = (body != null) ? bodyBottom + 6 : bodyBottom;
                    bodyBottom = thumb.Top + thumb.Height;
                }
                // The translation sits in the text column 4 px below everything above it, sized to
                // its wrapped text with an 18 px minimum.
                if (tr != null) { tr.Left = textLeft; tr.Width = w - tr.Left - 12; Size tsz = System.Windows.Forms.TextRenderer.MeasureText(tr.Text, tr.Font, new Size(tr.Width, 0), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak); tr.Height = Math.Max(18, tsz.Height); tr.Top = bodyBottom + 4; bodyBottom = tr.Top + tr.Height; }
                if (rx != null) { rx.Left = textLeft; rx.Top = bodyBottom + 4; bodyBottom = rx.Top + rx.Height; }
                row.Height = bodyBottom + 6;
                // A tall avatar can make the row taller than its text.
                if (fav != null) row.Height = Math.Max(row.Height, fav.Bottom + 4);
                // Rows are stacked top to bottom with no gaps, starting at y = 4.
                row.Location = new Point(0, y); y += row.Height;
            }
            _msgHost.ResumeLayout();
            // Otherwise the earlier offset is restored, never below 0.
            if (wasBottom) ScrollBottom();                               // stay docked to the last message
            else { try { _msgHost.AutoScrollPosition = new Point(0, Math.Max(0, keepY)); } catch {} }
        }
        void EnterRow(Panel row) {
            if (row == null || !(row.Tag is ChatMessage)) return;
            // Repeated moves over the same row do not rebuild its action bar.
            if (ReferenceEquals(row, _hovered)) return;
            if (_hovered != null) SetRowBg(_hovered, false);
            _hovered = row; SetRowBg(_hovered, true); ShowRowActions(_hovered);
        }
        void ClearHover() { if (_hovered != null) { SetRowBg(_hovered, false); _hovered = null; } HideRowActions(); }
        // Track the hovered row via coordinates.
        void HostMove(Point pt) {
            // An empty spot clears the hover. A child that is not a message row, such as the
            // action bar, leaves the hover unchanged.
            Control c = _msgHost.GetChildAtPoint(pt);
            if (c == null) { ClearHover(); return; }
            Panel row = c as Panel;
            if (row != null && row.Tag is ChatMessage) EnterRow(row);
        }
        void SetRowBg(Panel row, bool on) {
            row.BackColor = on ? Color.FromArgb(22, 25, 32) : Bg;
        }
        static void SetDoubleBuffered(Control c) {
            // DoubleBuffered is protected, so it is set through reflection; any failure is
            // ignored.
            try { typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(c, true, null); } catch { }
        }
        void ShowRowActions(Panel row) {
            // At most one action bar exists; the previous one is disposed first.
            HideRowActions();
            ChatMessage m = row.Tag as ChatMessage;
            if (m == null) return;
            Panel bar = MessageActions(m);
            // A message with no allowed actions gets no bar.
            if (bar.Controls.Count == 0) { bar.Dispose(); return; }
            // The bar is right-aligned with a 12 px margin, 2 px below the row's top, in the
            // host's current coordinates.
            bar.Location = new Point(Math.Max(4, row.Width - bar.Width - 12), row.Location.Y + 2);
            bar.MouseMove += delegate(object s, MouseEventArgs e) {  };
            _msgHost.Controls.Add(bar); bar.BringToFront();
            _actions = bar;
        }
        /// <summary>
        /// Hides the name label too, since its position was tied to the bar.
        /// </summary>
        void HideRowActions() { HideActName(); if (_actions != null) { _msgHost.Controls.Remove(_actions); _actions.Dispose(); _actions = null; } }
        bool NearBottom() {
            VScrollProperties v = _msgHost.VerticalScroll;
            // Without a vertical scrollbar everything is visible, so it counts as the bottom.
            if (!v.Visible) return true;
            // Within 120 px counts as the bottom: Value 880, client height 400 and Maximum 1380
            // give 1280 ≥ 1260.
            return v.Value + _msgHost.ClientSize.Height >= v.Maximum - 120;
        }
        void ScrollBottom() {
            // Asking for the full display height scrolls as far down as the host allows.
            try { _msgHost.AutoScrollPosition = new Point(0, _msgHost.DisplayRectangle.Height); } catch { }
        }

        async System.Threading.Tasks.Task DoSend() {
            Touch(); MnacHide();
            string text = _input.Text.Trim();
            // Nothing is sent for blank text or an empty target.
            if (text.Length == 0 || _target == "") return;
            // The input is disabled while the send is in flight so it cannot be submitted twice;
            // _stick makes the view follow the new message.
            _input.Enabled = false; _stick = true;
            try {
                await Api.ChatSendAsync(_scope, _target, text);
                _input.Text = "";
                // The target is captured so messages fetched after the await are not appended if
                // the user switched conversations meanwhile.
                string tgt = _target;
                // Fetches only messages newer than _lastId, including the one just sent.
                List<ChatMessage> page = await Api.FetchChatAsync(_scope, _target, _lastId, true, ChannelVisibleNow(), null);
                if (page != null && tgt == _target) AppendMessages(page);
                ScrollBottom();
                // Scrolls again on a later message-loop pass, after pending layout has grown the
                // list.
                BeginInvoke(new Action(ScrollBottom));
                if (_scope == "dm") LoadStateNow();    // move the thread to the top of the list
            } catch (LauncherApi.ApiException ex) {
                Toast(MapErr(ex.Code));
            } catch { Toast(Tr("chat.err.generic")); }
            finally { _input.Enabled = true; _input.Focus(); }
        }

        /// <summary>
        /// While the mention list is open it takes the navigation keys; otherwise Enter sends.
        /// </summary>
        void Input_KeyDown(object sender, KeyEventArgs e) {
            Touch();
            if (_mnac.Visible && _mnacItems != null && _mnacItems.Count > 0) {
                // Selection wraps: with 3 items, Down from 2 goes to 0 and Up from 0 goes to 2.
                if (e.KeyCode == Keys.Down) { _mnac.SelectedIndex = (_mnac.SelectedIndex + 1) % _mnacItems.Count; e.Handled = e.SuppressKeyPress = true; return; }
                if (e.KeyCode == Keys.Up) { _mnac.SelectedIndex = (_mnac.SelectedIndex - 1 + _mnacItems.Count) % _mnacItems.Count; e.Handled = e.SuppressKeyPress = true; return; }
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab) { MnacAccept(_mnac.SelectedIndex); e.Handled = e.SuppressKeyPress = true; return; }
                if (e.KeyCode == Keys.Escape) { MnacHide(); e.Handled = e.SuppressKeyPress = true; return; }
            }
            // Shift+Enter is left to the text box. DoSend is not awaited; it catches its own
            // errors.
            if (e.KeyCode == Keys.Return && !e.Shift) { e.SuppressKeyPress = true; DoSend(); }
        }

        // Active "@word" sitting immediately before the caret: an '@' preceded by
        // start/space/bracket, with no whitespace between it and the caret.
        bool MnacToken(string val, int caret, out int at, out string partial) {
            // Returns true with at and partial set only when an '@' starts the word that ends at
            // the caret.
            at = -1; partial = "";
            if (val == null || caret < 0 || caret > val.Length) return false;
            // Scans backwards from the character before the caret.
            for (int i = caret - 1; i >= 0; i--) {
                char c = val[i];
                if (c == '@') {
                    char p = i > 0 ? val[i - 1] : ' ';
                    // Example: "hi @ab" with caret 6 finds '@' at 3 after a space, so at = 3 and
                    // partial = "ab".
                    if (i == 0 || char.IsWhiteSpace(p) || p == '(' || p == '[' || p == '{') { at = i; partial = val.Substring(i + 1, caret - (i + 1)); return true; }
                    // An '@' inside a word, as in "a@b", is not a mention.
                    return false;
                }
                // Reaching whitespace before any '@' means the caret is not in a mention.
                if (char.IsWhiteSpace(c)) return false;
            }
            return false;
        }
    }
}
