/*
 * Implements the chat panel's image viewer, message card layout, row hover and drag selection,
 * sending, @mention suggestions and composer state. The viewer downloads a picture on a background
 * task, optionally stamps it into a circular avatar with a frame asset, and hands the bitmap back
 * to the UI thread. The layout pass stacks each message card from its tagged child controls, then
 * either follows the bottom or restores the saved scroll offset. Hover, selection and suggestions
 * share state across calls: _hovered, _actions, the _selA/_selB id range with
 * _selPending/_selDrag, and _mnacItems/_mnacStart. Sending sets _stick so that later layout passes
 * keep following the newest message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        // ── window-photo zoom ──────────────────────────────────────────
        // One viewer at a time: opening a new one closes the previous one.
        void ShowImageZoom(string url, bool allowDownload = true, string frameCfg = null)
        {
            // An empty url returns before anything else runs, so an already open viewer stays
            // open.
            if (string.IsNullOrEmpty(url)) return;
            Touch();
            if (_imgZoom != null)
            {
                // Closing a form that is already being torn down can throw, so errors are
                // swallowed and the reference is dropped either way.
                try { if (!_imgZoom.IsDisposed) _imgZoom.Close(); } catch { }
                _imgZoom = null;
            }
            var frm = new Form
            {
                FormBorderStyle = FormBorderStyle.Sizable,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.FromArgb(15, 17, 21),
                Size = new Size(900, 650),
                Text = "AlnoVio", ShowIcon = false, MinimizeBox = false,
            };
            _imgZoom = frm;   // owned here so the next zoom can close it
            // The identity check matters when an older viewer finishes closing after a newer one
            // was assigned: its handler then leaves the newer reference in place.
            frm.FormClosed += (_, __) => { if (_imgZoom == frm) _imgZoom = null; };

            var bar = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Head };
            // The button is placed against the bar's width before docking. The Right anchor keeps
            // the same right-edge distance once the bar docks and stretches.
            var close = new Button
            {
                Text = "✕", Size = new Size(40, 30),
                Location = new Point(bar.Width - 50, 7),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            RoundFlat(close, Card, 7);
            close.ForeColor = Soft;
            close.Click += (_, __) => frm.Close();
            var pic = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(15, 17, 21) };
            bar.Controls.Add(close);

            Button bd = null;
            if (allowDownload)
            {
                bd = new Button { Text = "⬇  " + Tr("chat.img.download"), Size = new Size(160, 30), Location = new Point(10, 7) };
                RoundFlat(bd, Accent, 7);
                bd.ForeColor = Color.White;
                bar.Controls.Add(bd);
            }
            // Docking is laid out from the back of the z-order, so adding the picture first lets
            // the Top bar claim its strip and the Fill picture take what remains.
            frm.Controls.Add(pic);
            frm.Controls.Add(bar);

            // The frame style is parsed on the UI thread before the task starts; the task only
            // reads zSt.
            var zSt = ShopStyle.Parse(this, frameCfg);
            // The download and decoding stay off the UI thread. If the download fails, nothing is
            // assigned and the viewer stays empty.
            Task.Run(() =>
            {
                byte[] b = DownloadBytes(url);
                if (b == null) return;
                try
                {
                    using (var ms = new MemoryStream(b))
                    {
                        // Image.FromStream needs its stream alive for the image's lifetime.
                        // Copying into a new Bitmap detaches it before the MemoryStream is
                        // disposed.
                        Image im;
                        using (var src = Image.FromStream(ms)) im = new Bitmap(src);
                        // Compositing happens only for an "image" style that names an asset while
                        // Api is available. Every other case shows the plain picture.
                        if (zSt.Ok && zSt.Type == "image" && !string.IsNullOrEmpty(zSt.Image) && Api != null)
                        {
                            Image deco = null;
                            byte[] fb = DownloadBytes(Api.FrameUrl(zSt.Image));
                            // If the frame bytes are missing or fail to decode, deco stays null
                            // and ComposeFramed still draws the round-clipped avatar without a
                            // frame.
                            if (fb != null) { try { using (var fm = new MemoryStream(fb)) using (var fs = Image.FromStream(fm)) deco = new Bitmap(fs); } catch { } }
                            using (Image plain = im) using (deco) im = ComposeFramed(plain, deco, zSt);
                        }
                        // BeginInvoke marshals the assignment to the viewer's thread. The try
                        // covers a viewer that was closed, and lost its handle, before the
                        // download finished.
                        try { frm.BeginInvoke((Action)(() => { pic.Image = im; })); } catch { }
                    }
                }
                catch { }
            });

            // Saving fetches the original file again instead of reading the
            // picture box, whose image is disposed with the dialog.
            if (bd != null)
                bd.Click += (_, __) =>
                {
                    try
                    {
                        // Only a .png suffix on the url keeps a .png default name; every other url
                        // is offered as .jpg, while the bytes are always written unchanged.
                        bool isPng = url.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
                        using (var dlg = new SaveFileDialog
                        {
                            Filter = "Images|*.png;*.jpg;*.jpeg",
                            FileName = "alnovio_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + (isPng ? ".png" : ".jpg"),
                        })
                        {
                            // Cancelling the dialog returns before any download starts.
                            if (dlg.ShowDialog() != DialogResult.OK) return;
                            // The picker only chooses a place and a name;
                            // the bytes are written as downloaded.
                            byte[] b = DownloadBytes(url);
                            // The download runs synchronously on the UI thread here. A null result
                            // writes no file.
                            if (b != null) File.WriteAllBytes(dlg.FileName, b);
                        }
                    }
                    catch { Toast(Tr("chat.err.generic")); }
                };

            // Showing the form with the panel's form as owner keeps it above that form and closes
            // it together with that form.
            frm.Show(FindForm());
        }

        // Plain download with the launcher's user agent; null on any failure.
        byte[] DownloadBytes(string url)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    wc.Headers["User-Agent"] = "AlnoVioLauncher/" + LauncherApi.AppVersion();
                    // DownloadData blocks the calling thread until the whole body has arrived.
                    return wc.DownloadData(url);
                }
            }
            catch { return null; }
        }

        // Stamps the avatar, clipped to a circle, and the frame asset `deco`
        // onto one square canvas.
        Image ComposeFramed(Image av, Image deco, ShopStyle st)
        {
            // The canvas is square: the frame covers 94 percent of it, and the avatar is sized
            // relative to the frame.
            int S = 660;
            var b = new Bitmap(S, S);
            using (var g = Graphics.FromImage(b))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Non-positive values fall back to the defaults, so a style without scales gives a
                // frame 1.5 times the avatar's base size.
                double sc = st.Scale <= 0 ? 1.5 : st.Scale;
                double as2 = st.AvScale <= 0 ? 1.0 : st.AvScale;
                int dw = (int)(S * 0.94);
                // Worked example with the defaults: dw = (int)(660 * 0.94) = 620, ad = (int)(620 *
                // 1.0 / 1.5) = 413. With Ox = 0.05, ox = 31, so x = (660 - 413) / 2 + 31 = 154.
                // The Math.Max keeps the avatar at least 16 pixels wide.
                int ad = Math.Max(16, (int)(dw * as2 / sc));
                int ox = (int)Math.Round(st.Ox * dw);
                int oy = (int)Math.Round(st.Oy * dw);
                int x = (S - ad) / 2 + ox, y = (S - ad) / 2 + oy;
                using (var p = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    p.AddEllipse(x, y, ad, ad);
                    // Clipping to the ellipse makes the square avatar round. ResetClip comes
                    // before the frame is drawn, so the frame itself is not clipped.
                    g.SetClip(p);
                    g.DrawImage(av, x, y, ad, ad);
                    g.ResetClip();
                }
                // The avatar is drawn first so the frame overlays its edge. The frame is centred
                // with a (660 - 620) / 2 = 20 pixel margin.
                if (deco != null)
                {
                    int dx = (S - dw) / 2;
                    g.DrawImage(deco, dx, dx, dw, dw);
                }
            }
            return b;
        }

        // The width budget is the host's width minus the scrollbar/padding gutter.
        int MsgWidth() { return Math.Max(160, _msgHost.ClientSize.Width - 12); }

        void RelayoutMessages()
        {
            RelayoutMessagesCore();
            // The core pass has already picked bottom or the saved offset. A sticky list is pushed
            // to the bottom once more after that.
            if (_stick) ScrollBottom();
        }

        void RelayoutMessagesCore()
        {
            // While cards change height, drop any hover chrome; afterwards
            // either follow the bottom or restore the previous scroll offset.
            HideRowActions(); _hovered = null;
            // The bottom decision is taken before the scroll position is reset to zero, because
            // NearBottom reads the live scroll value.
            bool bottom = _stick || NearBottom();
            // AutoScrollPosition reads back as negative values, so negating it gives the scrolled
            // offset.
            int prevScroll = -_msgHost.AutoScrollPosition.Y;
            // With AutoScroll, child locations are relative to the visible area. Scrolling to the
            // top first makes each card's Location equal to its position in the content.
            _msgHost.AutoScrollPosition = new Point(0, 0);
            int w = MsgWidth();
            int y = 4;
            _msgHost.SuspendLayout();
            foreach (Control c in _msgHost.Controls)
            {
                var card = c as Panel;
                if (card == null || !(card.Tag is ChatMessage)) continue;
                card.Width = w;
                Label body = null, trans = null; Control img = null; Panel rx = null; Control fav = null;
                TextBox etb = null; Label ehint = null;
                // Children are recognised by both type and Tag string; a control of the right type
                // with a different tag is left out of the layout.
                foreach (Control cc in card.Controls)
                {
                    if (cc is TextBox && (string)cc.Tag == "edit") etb = (TextBox)cc;
                    else if (cc is Label && (string)cc.Tag == "edithint") ehint = (Label)cc;
                    else if (cc is Label && (string)cc.Tag == "body") body = (Label)cc;
                    else if (cc is Label && (string)cc.Tag == "trout") trans = (Label)cc;
                    else if ((cc is ImageThumb || cc is VideoTile || cc is FileTile) && (string)cc.Tag == "img") img = cc;
                    else if (cc is Panel && (string)cc.Tag == "rx") rx = (Panel)cc;
                    else if (cc is FramedAvatar && (string)cc.Tag == "fav") fav = cc;
                }
                // Layout both content blocks explicitly: the attachment position
                // depends on whether text is showing, which only this pass knows.
                int rt = etb != null ? etb.Top : (body != null ? body.Top : (img != null ? img.Top : 26));
                int rl = etb != null ? etb.Left : (body != null ? body.Left : (img != null ? img.Left : MineH));
                int cy = rt;
                if (etb != null)
                {
                    etb.Width = Math.Max(120, w - etb.Left - 12);
                    // Measuring the text plus "\nW" counts one extra line, so the box grows before
                    // the caret needs a new line. The 8 pixels leave room for the box's inner
                    // padding. The height is then held between 44 and 220.
                    var sz = TextRenderer.MeasureText((etb.Text ?? "") + "\nW", etb.Font, new Size(etb.Width - 8, 0),
                        TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    etb.Height = Math.Max(44, Math.Min(220, sz.Height + 10));
                    etb.Top = cy;
                    cy = etb.Top + etb.Height;
                    if (ehint != null) { ehint.Left = etb.Left; ehint.Top = cy + 2; cy = ehint.Bottom; }
                }
                if (body != null)
                {
                    body.Width = w - body.Left - 12;
                    var msz = TextRenderer.MeasureText(body.Text, body.Font, new Size(body.Width, 0),
                        TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    body.Height = Math.Max(18, msz.Height);
                    body.Top = cy;
                    cy = body.Top + body.Height;
                }
                if (img != null)
                {
                    // The attachment is capped at 360 pixels wide, and each tile's Fit returns the
                    // size it takes at that width.
                    int iw = Math.Min(360, w - img.Left - 12);
                    Size sz = img is VideoTile ? ((VideoTile)img).Fit(iw)
                        : img is FileTile ? ((FileTile)img).Fit(iw)
                        : ((ImageThumb)img).Fit(iw);
                    img.Size = sz;
                    // The 6 pixel gap is added only when body text sits above the attachment.
                    img.Top = body != null ? cy + 6 : cy;
                    cy = img.Top + img.Height;
                }
                if (trans != null)
                {
                    // The translation lines up with the content anchor rather than the attachment,
                    // and sits 4 pixels below whatever came last.
                    trans.Left = rl;
                    trans.Width = w - trans.Left - 12;
                    var tsz = TextRenderer.MeasureText(trans.Text, trans.Font, new Size(trans.Width, 0),
                        TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    trans.Height = Math.Max(18, tsz.Height);
                    trans.Top = cy + 4;
                    cy = trans.Top + trans.Height;
                }
                if (rx != null) { rx.Left = rl; rx.Top = cy + 4; cy = rx.Top + rx.Height; }
                card.Height = cy + 6;
                // A card is at least as tall as its framed avatar plus 4 pixels, even when its
                // text is shorter.
                if (fav != null) card.Height = Math.Max(card.Height, fav.Bottom + 4);
                // Cards are stacked edge to edge from y = 4, with y running through the loop.
                card.Location = new Point(0, y);
                y += card.Height;
            }
            _msgHost.ResumeLayout();
            // Followers of the newest message go to the end; everyone else gets
            // the saved offset back, clamped by AutoScroll itself.
            if (bottom) { ScrollBottom(); return; }
            // The setter takes a positive offset and clamps it to the new content height. A
            // failure simply leaves the list at the top.
            try { _msgHost.AutoScrollPosition = new Point(0, Math.Max(0, prevScroll)); } catch { }
        }

        // ── per-message hover actions + drag selection (Discord-style) ──────
        // WinForms routes mouse input to the control directly under the cursor —
        // which is rarely the row panel itself, but a nested label/button/image
        // covering it — so hover can't lean on the panel's own
        // MouseEnter/MouseLeave. One move hook on the host picks the row under
        // the cursor instead, and `_hovered` keeps the current one lit between
        // moves.
        void EnterRow(Panel row)
        {
            // Only message rows count, and re-entering the current row does nothing, so repeated
            // moves don't rebuild the action pill.
            if (row == null || !(row.Tag is ChatMessage)) return;
            if (row == _hovered) return;
            if (_hovered != null) SetRowBg(_hovered, false);
            _hovered = row; SetRowBg(_hovered, true);
            ShowRowActions(_hovered);
        }
        void ClearHover()
        {
            if (_hovered != null) { SetRowBg(_hovered, false); _hovered = null; }
            HideRowActions();
        }
        void HostMove(Point pt)
        {
            // GetChildAtPoint only sees direct children of the host. Over the action pill it
            // returns the pill, which is not a message row, so the current hover stays lit.
            Control c = _msgHost.GetChildAtPoint(pt);
            if (c == null) { ClearHover(); return; }
            var row = c as Panel;
            if (row != null && row.Tag is ChatMessage) EnterRow(row);
        }

        // The selection range is kept as message ids, which skips the
        // interleaved day separators.
        void SetRowBg(Panel row, bool on)
        {
            // The selection colour takes priority over the hover colour.
            row.BackColor = IsSel(row) ? SelRowBg
                : on ? Color.FromArgb(22, 25, 32) : Bg;
        }
        bool IsSel(Panel row)
        {
            var m = row == null ? null : row.Tag as ChatMessage;
            // A _selA of 0 means no selection, so a message with id 0 can never be selected.
            if (m == null || _selA == 0) return false;
            // The range is inclusive whatever the drag direction. For example, _selA = 42 and
            // _selB = 37 selects ids 37 through 42.
            return m.Id >= Math.Min(_selA, _selB) && m.Id <= Math.Max(_selA, _selB);
        }
        void PaintSelection()
        {
            foreach (Control c in _msgHost.Controls)
            {
                var card = c as Panel;                // days are plain Panels — skip them
                if (card != null && card.Tag is ChatMessage) SetRowBg(card, card == _hovered);
            }
        }
        void ClearSelection()
        {
            // With no selection there is nothing to repaint.
            if (_selA == 0) return;
            _selA = _selB = 0; PaintSelection();
        }
        // Hooks the card and all of its children, so a drag can start anywhere on it.
        void HookSelect(Control c, Panel row)
        {
            // Text boxes get no hooks, so dragging inside them selects text instead of rows.
            if (c is TextBoxBase) return;          // a text box places its own caret
            c.MouseDown += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // Pressing the button only records a pending row; selection starts once the
                // pointer has moved far enough.
                _selPending = ((ChatMessage)row.Tag).Id;
                _selDrag = false; _selDown = Cursor.Position;
            };
            c.MouseMove += (_, e) =>
            {
                if (e.Button != MouseButtons.Left || _selPending == 0) return;
                Point sp = Cursor.Position;
                // The threshold is a Manhattan distance of 6 pixels: moving 3 right and 2 down (5)
                // still counts as a click.
                if (!_selDrag && Math.Abs(sp.X - _selDown.X) + Math.Abs(sp.Y - _selDown.Y) < 6) return;
                if (!_selDrag)
                {
                    // The drag is anchored at the row where the button went down.
                    _selDrag = true; _selA = _selB = _selPending;
                    HideRowActions();
                }
                // Screen coordinates are used because the move events arrive at whichever child
                // captured the mouse, so e.Location is relative to that child.
                Point pt = _msgHost.PointToClient(sp);
                // Dragging past either edge scrolls the list and keeps the
                // selection going.
                if (pt.Y < 0)
                {
                    // Every move event beyond an edge scrolls the list by 20 pixels. The point is
                    // then pulled just inside, so the hit test finds the edge row.
                    _msgHost.AutoScrollPosition = new Point(0, Math.Max(0, -_msgHost.AutoScrollPosition.Y - 20));
                    pt.Y = 1;
                }
                else if (pt.Y > _msgHost.ClientSize.Height)
                {
                    _msgHost.AutoScrollPosition = new Point(0, -_msgHost.AutoScrollPosition.Y + 20);
                    pt.Y = _msgHost.ClientSize.Height - 1;
                }
                // X is clamped into the host, so a pointer off to the side still hits a row. A hit
                // on a gap or separator leaves _selB unchanged.
                var under = _msgHost.GetChildAtPoint(new Point(Math.Max(1, Math.Min(pt.X, _msgHost.ClientSize.Width - 2)), pt.Y)) as Panel;
                ChatMessage m = under == null ? null : under.Tag as ChatMessage;
                if (m != null && m.Id != _selB) { _selB = m.Id; PaintSelection(); }
            };
            c.MouseUp += (_, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                // A release without a drag is a plain click and clears any selection.
                if (!_selDrag) ClearSelection();
                else
                {
                    // Hand keyboard focus back so ^C/Esc still land with us.
                    try { if (_input.Visible && _input.Enabled) { _input.Focus(); _input.SelectionLength = 0; } }
                    catch { }
                }
                _selPending = 0; _selDrag = false;
            };
            // The recursion covers children present at call time, so the card's contents must be
            // built before it is hooked.
            foreach (Control cc in c.Controls) HookSelect(cc, row);
        }
        bool CopySelection()
        {
            if (_selA == 0) return false;
            long lo = Math.Min(_selA, _selB), hi = Math.Max(_selA, _selB);
            var sb = new StringBuilder();
            int n = 0;
            foreach (ChatMessage m in _shown)
            {
                // Rows are taken in _shown order. Deleted messages in the id range are skipped and
                // not counted.
                if (m.Id < lo || m.Id > hi || m.Deleted) continue;
                string t = m.Body ?? "";
                // Trim drops the leading space when the body is empty: "" + " [image]" gives
                // "[image]".
                if (m.AttType == 1) t = (t + " [image]").Trim();
                else if (m.AttType == 2) t = (t + " [video]").Trim();
                // Each message becomes one "[time] name: text" line ending in CRLF.
                sb.Append('[').Append(ShortTime(m.At)).Append("] ")
                  .Append(m.FromName).Append(": ").Append(t).Append("\r\n");
                n++;
            }
            // Returning false when nothing qualified lets Ctrl+C fall through to the base
            // handling.
            if (n == 0) return false;
            // Clipboard.SetText throws when another process holds the clipboard. The toast only
            // appears if the copy succeeded.
            try { Clipboard.SetText(sb.ToString()); Toast("✔ " + Fmt("chat.copied", n.ToString())); }
            catch { }
            return true;
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey sees the key before the focused child does, which is why Ctrl+C and
            // Esc can be claimed for the selection here.
            if (keyData == (Keys.Control | Keys.C) && _selA != 0)
            {
                // The composer's own text still wins when it actually holds a
                // text selection — otherwise ^C always belongs to the chat.
                var ctb = FindFocused(this) as TextBoxBase;
                if (ctb == null || ctb.SelectionLength == 0) { if (CopySelection()) return true; }
            }
            // Esc is consumed only while a selection exists; otherwise it goes on to normal
            // handling.
            if (keyData == Keys.Escape && _selA != 0) { ClearSelection(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        static Control FindFocused(Control c)
        {
            var cc = c as ContainerControl;
            // Follows ActiveControl through nested containers down to the innermost one. Then it
            // checks that control's direct children and the control itself, and finally falls back
            // to the active form's active control.
            while (cc != null && cc.ActiveControl != null) { c = cc.ActiveControl; cc = c as ContainerControl; }
            foreach (Control ch in c.Controls) if (ch.Focused) return ch;
            if (c.Focused) return c;
            return Form.ActiveForm != null ? Form.ActiveForm.ActiveControl : null;
        }
        // DoubleBuffered is protected; flicker-free cards matter with many of them.
        static void SetDoubleBuffered(Control c)
        {
            try
            {
                // The property is set through reflection; if that fails, the control just keeps
                // normal painting.
                typeof(Control).GetProperty("DoubleBuffered",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(c, true, null);
            }
            catch { }
        }
        void ShowRowActions(Panel row)
        {
            HideRowActions();
            var m = row.Tag as ChatMessage;
            if (m == null) return;
            var act = MessageActions(m);
            // An empty pill is disposed at once instead of being added, so no invisible control
            // lingers.
            if (act.Controls.Count == 0)                 // nothing to show (e.g. plain tombstone)
            {
                act.Dispose();
                return;
            }
            // The pill goes to the row's right edge, 12 pixels in and at least 4 from the left. It
            // sits 2 pixels below the row's top in host coordinates, which already include the
            // scroll.
            act.Location = new Point(Math.Max(4, row.Width - act.Width - 12), row.Location.Y + 2);
            act.MouseMove += (_, __) => { };             // moving onto them isn't a row change
            // It is added to the host, not the row, so HostMove hits the pill itself and the hover
            // stays on the row.
            _msgHost.Controls.Add(act);
            act.BringToFront();
            _actions = act;
        }
        void HideRowActions()
        {
            HideActName();                 // belongs to the hovered row's pill too
            if (_actions == null) return;
            _msgHost.Controls.Remove(_actions);
            _actions.Dispose();
            _actions = null;
        }

        bool NearBottom()
        {
            var s = _msgHost.VerticalScroll;
            // With no scrollbar the list counts as at the bottom. Otherwise it must be within 120
            // pixels: Value 880, height 400 and Maximum 1400 gives 1280 >= 1280, which is true.
            return s.Visible ? (s.Value + _msgHost.ClientSize.Height >= s.Maximum - 120) : true;
        }
        void ScrollBottom()
        {
            // A Y past the end is clamped by AutoScroll to the last position.
            try { _msgHost.AutoScrollPosition = new Point(0, _msgHost.DisplayRectangle.Height); }
            catch { }
        }

        async Task DoSend()
        {
            Touch();
            MnacHide();
            string text = _input.Text.Trim();
            // An empty _target means no open conversation, so nothing is sent.
            if (text.Length == 0 || _target == "") return;
            // Disabling the input while the request is awaited stops a second Enter from sending
            // the same text again.
            _input.Enabled = false;
            _stick = true;
            try
            {
                await Api.ChatSendAsync(_scope, _target, text);
                // The text is cleared only after the send succeeded, so a failed send keeps the
                // draft.
                _input.Text = "";
                // Fetching from _lastId pulls the just-sent message and anything newer.
                string tgt = _target;
                var got = await Api.FetchChatAsync(_scope, _target, _lastId, true, ChannelVisibleNow(), null);
                if (got != null && tgt == _target) AppendMessages(got);
                ScrollBottom();
                // The second, deferred scroll runs after queued layout work has grown the content.
                BeginInvoke((Action)(ScrollBottom));
                if (_scope == "dm") LoadStateNow();  // requests bar / new conversation surfaces right away
            }
            catch (LauncherApi.ApiException x)
            {
                Toast(MapErr(x.Code));
            }
            catch { Toast(Tr("chat.err.generic")); }
            finally
            {
                // The finally block re-enables the input on success and on failure alike.
                _input.Enabled = true;
                _input.Focus();
            }
        }

        void Input_KeyDown(object sender, KeyEventArgs e)
        {
            Touch();
            // While suggestions are showing, the arrow keys, Enter, Tab and Esc drive the list
            // instead of the text box.
            if (_mnac.Visible && _mnacItems != null && _mnacItems.Count > 0)
            {
                if (e.KeyCode == Keys.Down)
                {
                    // The selection wraps around: with 5 items, index 4 goes to 0.
                    _mnac.SelectedIndex = (_mnac.SelectedIndex + 1) % _mnacItems.Count;
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Up)
                {
                    // Adding Count keeps the result non-negative: with 5 items, index 0 goes to (0
                    // - 1 + 5) % 5 = 4.
                    _mnac.SelectedIndex = (_mnac.SelectedIndex - 1 + _mnacItems.Count) % _mnacItems.Count;
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)
                {
                    MnacAccept(_mnac.SelectedIndex);
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Escape)
                {
                    MnacHide();
                    e.Handled = e.SuppressKeyPress = true;
                    return;
                }
            }
            // Shift+Enter is not suppressed, so the text box handles it.
            if (e.KeyCode == Keys.Return && !e.Shift)
            {
                e.SuppressKeyPress = true;
                // The task is discarded because DoSend reports its own errors through toasts.
                _ = DoSend();
            }
        }

        // @mention autocomplete: suggests channel members and friends as you type.

        // The @token under the caret, if any: [at, partial without the @] — or
        // (-1, "") when there's no mention in progress to complete.
        bool MnacToken(string val, int caret, out int at, out string partial)
        {
            // The walk goes back from the caret until it meets an @ or whitespace.
            at = -1; partial = "";
            if (val == null || caret < 0 || caret > val.Length) return false;
            for (int i = caret - 1; i >= 0; i--)
            {
                char ch = val[i];
                if (ch == '@')
                {
                    char prev = i > 0 ? val[i - 1] : ' ';
                    // An @ counts only at the start or after whitespace or an opening bracket. In
                    // "hi @an" with the caret at 6: i = 3, prev is a space, so at = 3 and partial
                    // = "an". In "mail@x" it returns false.
                    if (i == 0 || char.IsWhiteSpace(prev) || prev == '(' || prev == '[' || prev == '{')
                    { at = i; partial = val.Substring(i + 1, caret - (i + 1)); return true; }
                    return false;
                }
                // Whitespace between the caret and an @ means no mention is in progress.
                if (char.IsWhiteSpace(ch)) return false;
            }
            return false;
        }

        List<ChatMember> MnacCandidates(string partial)
        {
            // Matching is a case-insensitive prefix test, and an empty partial matches everyone.
            string lp = (partial ?? "").ToLowerInvariant();
            var seen = new HashSet<string>();
            var list = new List<ChatMember>();
            // Members come before friends, so when a name appears in both lists the member entry
            // is kept; duplicates are compared by lowercased name.
            foreach (ChatMember m in _state.Members.Concat(_state.Friends))
            {
                string nm = m.Name ?? "";
                if (nm == "" || nm.IndexOf(' ') >= 0) continue;   // the token can't hold a space
                string key = nm.ToLowerInvariant();
                if (seen.Contains(key)) continue;
                if (lp.Length > 0 && !key.StartsWith(lp)) continue;
                seen.Add(key); list.Add(m);
            }
            list.Sort((a, b) =>
            {
                // Status 0 sorts after every other status; ties are broken by name, ignoring case.
                int oa = a.Status == 0 ? 1 : 0, ob = b.Status == 0 ? 1 : 0;
                if (oa != ob) return oa - ob;                       // online first
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return list.Take(6).ToList();
        }

        void MnacUpdate()
        {
            // While MnacAccept rewrites the text, this flag is set, so any update triggered by
            // that rewrite is ignored and doesn't reopen the list.
            if (_mnacBusy) return;
            int at; string partial;
            // A partial longer than 20 characters hides the list.
            if (!MnacToken(_input.Text, _input.SelectionStart, out at, out partial) || partial.Length > 20)
            { MnacHide(); return; }
            var cand = MnacCandidates(partial);
            if (cand.Count == 0) { MnacHide(); return; }
            _mnacItems = cand; _mnacStart = at;
            _mnac.BeginUpdate(); _mnac.Items.Clear();
            foreach (ChatMember m in cand) _mnac.Items.Add(m.Name);
            _mnac.EndUpdate(); _mnac.SelectedIndex = 0;
            // The height fits up to 6 rows plus 2 pixels, and the width stays between 160 and 280.
            int h = Math.Min(6, cand.Count) * _mnac.ItemHeight + 2;
            int w = Math.Max(160, Math.Min(280, _inputWrap.Width - 80));
            _mnac.Size = new Size(w, h);
            // The list opens above the input area, 16 pixels in and with a 4 pixel gap.
            _mnac.Location = new Point(_inputWrap.Left + 16, _inputWrap.Top - h - 4);
            _mnac.Visible = true;
            _mnac.BringToFront();
        }

        void MnacHide()
        {
            if (_mnac.Visible) _mnac.Visible = false;
            // A _mnacStart of -1 marks that no token is being completed.
            _mnacItems = null; _mnacStart = -1;
        }

        void MnacAccept(int idx)
        {
            if (_mnacItems == null || idx < 0 || idx >= _mnacItems.Count || _mnacStart < 0)
            { MnacHide(); return; }
            ChatMember m = _mnacItems[idx];
            string val = _input.Text;
            int caret = _input.SelectionStart;
            // If the caret has moved before the token, everything from the @ to the end of the
            // text is replaced. For example, "hi @an" with the caret at 6 and Anna picked gives
            // "hi @Anna " with the caret at 9.
            if (caret < _mnacStart) caret = val.Length;
            string head = val.Substring(0, _mnacStart);
            string tail = val.Substring(Math.Min(caret, val.Length));
            string ins = "@" + m.Name + " ";
            _mnacBusy = true;
            _input.Text = head + ins + tail;
            int newCaret = (head + ins).Length;
            _input.SelectionStart = newCaret; _input.SelectionLength = 0;
            _mnacBusy = false;
            _input.Focus();
            MnacHide();
        }

        void Mnac_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Draw requests with an index outside the current list are ignored.
            if (e.Index < 0 || _mnacItems == null || e.Index >= _mnacItems.Count) return;
            ChatMember m = _mnacItems[e.Index];
            using (var bg = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Hover : Card))
                e.Graphics.FillRectangle(bg, e.Bounds);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // A non-zero status draws the Good-coloured dot and status 0 the Faint one, matching
            // the online-first sort.
            using (var dot = new SolidBrush(m.Status != 0 ? Good : Faint))
                e.Graphics.FillEllipse(dot, e.Bounds.X + 8, e.Bounds.Y + 8, 8, 8);
            using (var ink = new SolidBrush(Ink))
                e.Graphics.DrawString(m.Name, _mnac.Font, ink, e.Bounds.X + 22, e.Bounds.Y + 4);
        }

        void UpdateInputBar()
        {
            string why = "";
            bool readOnly = false;
            // Being muted takes priority over every channel rule.
            if (_state.Me.Muted) { why = Tr("chat.mutedbar"); readOnly = true; }
            else if (_scope == "channel")
            {
                // Channel ids are compared as strings against _target.
                ChatChannel ch = _state.Channels.FirstOrDefault(c => c.Id.ToString() == _target);
                // Staff can still write in read-only channels.
                if (ch != null && ch.ReadOnly && !_state.Me.Staff) { why = Tr("chat.readonly"); readOnly = true; }
            }
            _note.Text = why;
            _note.Visible = readOnly;
            _inputBox.Visible = !readOnly;
            _send.Visible = !readOnly;
            _emoji.Visible = !readOnly;
            _attach.Visible = !readOnly;
            bool showVid = !readOnly && (_state.VideoOn || _state.Me.Staff);
            _attachVid.Visible = showVid;
            bool showFile = !readOnly && _state.Me.Can("files");
            // The panel is resized only when the file button's visibility actually changes, which
            // avoids a relayout on every call.
            if (_attachFile.Visible != showFile) { _attachFile.Visible = showFile; OnResize(EventArgs.Empty); }
            _dmDelete.Visible = _scope == "dm" && _target != "";
        }

        void ConfirmDmClear()
        {
            if (_scope != "dm" || _target == "") return;
            Touch();
            if (MessageBox.Show(Fmt("chat.dm.clearq", _targetTitle), "AlnoVio Online",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The result of the action is not inspected. The continuation runs off the UI thread,
            // so the refresh is marshalled back, and the try covers a panel that is already gone.
            Act("chatprofile", "action=dmclear&with=" + Uri.EscapeDataString(_target)).ContinueWith(_ =>
            {
                try { BeginInvoke((Action)(() => { RefreshConversation(); LoadStateNow(); })); } catch { }
            });
        }

        void StyleInputBtn(Button b)
        {
            b.Size = new Size(34, 34);
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = InputBg; b.ForeColor = Ink;
            b.Font = new Font("Segoe UI Emoji", 11F);
            b.Cursor = Cursors.Hand;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = Hover;
            // The region clips the flat button to a rounded 34 by 34 shape.
            b.Region = RoundRegion(34, 34, 8);
        }

        void UpdateInputHeight()
        {
            int lines = _input.Lines != null ? _input.Lines.Length : 1;
            if (lines < 1) lines = 1;
            // Each extra line adds 18 pixels, up to 5 extra lines. For example, 3 lines gives
            // InputH + 36.
            int h = InputH + Math.Min(5, lines - 1) * 18;
            // The layout is redone only when the height actually changes.
            if (h != _inputH) { _inputH = h; DoLayout(); }
        }
    }
}
