/*
 * Chat panel actions for emoji, attachments, clips, admin video limits, profiles and mutes. Emoji
 * insertion edits the input box at the caret. Image, file and clip sending each follow the same
 * path: upload to get a token, send a message carrying that token, then fetch and append messages
 * newer than _lastId. Clip sending and clip downloading share one cancellation source, _vidCts,
 * and one banner with a cancel button, so only one clip operation can run at a time. The profile
 * helpers look a player up in members, then friends, and otherwise build a stand-alone ChatMember.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        void ShowEmoji()
        {
            // The button toggles the picker: if a popup is already open, this call only closes it.
            if (_pop != null) { HidePop(); return; }
            Touch();
            int cols = 8, cell = 30, pad = 8, hdr = 26;
            // With 8 columns of 30 px and 8 px padding the popup is 256 px wide; the height adds a
            // 26 px header, 30 px per row and a bottom margin, so 20 emojis make 3 rows and a 128
            // px tall popup.
            int w = cols * cell + pad * 2;
            int rows = (int)Math.Ceiling(Emojis.Length / (double)cols);
            var p = new Panel { Size = new Size(w, hdr + rows * cell + pad + 4), BackColor = Card };
            p.Paint += delegate(object s, PaintEventArgs e) { Round(e.Graphics, new Rectangle(0, 0, p.Width, p.Height), 12, Card, Line); };
            for (int i = 0; i < Emojis.Length; i++)
            {
                // Copied into a loop-local variable so each button's click handler inserts its own
                // emoji.
                string em = Emojis[i];
                var b = new Button
                {
                    Text = em, Size = new Size(cell - 2, cell - 2),
                    Location = new Point(pad + (i % cols) * cell, hdr + (i / cols) * cell),
                    FlatStyle = FlatStyle.Flat, BackColor = Card,
                    Font = new Font("Segoe UI Emoji", 12f), Cursor = Cursors.Hand
                };
                b.FlatAppearance.BorderSize = 0;
                b.FlatAppearance.MouseOverBackColor = Hover;
                b.Click += delegate(object s, EventArgs e) { InsertAtCaret(em); HidePop(); };
                p.Controls.Add(b);
            }
            // правый-нижний угол чат-панели, над полем ввода
            int px = Math.Max(8, this.Width - _right.Width - p.Width - 70);
            // Both coordinates are clamped to at least 8 so a small panel never pushes the popup
            // off the top or left edge.
            int py = Math.Max(8, this.Height - _inputH - p.Height - 6);
            p.Location = new Point(px, py);
            // _pop is what the toggle check at the top tests, so it must be set before the popup
            // is shown.
            _pop = p;
            this.Controls.Add(p);
            p.BringToFront();
            AddCloseX(p);
        }

        void InsertAtCaret(string s)
        {
            int at = _input.SelectionStart;
            // The caret position is clamped to the text length before inserting; the selected text
            // is not replaced.
            _input.Text = _input.Text.Insert(Math.Min(at, _input.Text.Length), s);
            _input.SelectionStart = at + s.Length;
            _input.Focus();
        }

        async Task AttachImage()
        {
            // Does nothing when no conversation target is set.
            if (_target == "") return;
            string path = PickImage();
            if (path == null) return;
            Touch();
            _stick = true;
            // The attach button stays disabled until the finally block, which blocks a second
            // upload from double clicks.
            _attach.Enabled = false;
            try
            {
                Toast("📷 …");
                string token = await Api.ChatUploadImageAsync(path);
                string text = _input.Text.Trim();
                // Whatever is typed in the input box goes out as the image's caption; the box is
                // cleared only after the send succeeds.
                await Api.ChatSendAsync(_scope, _target, text, 1, token);
                _input.Text = "";
                // Fetches only messages after _lastId, so the new image message is appended rather
                // than the whole history reloaded.
                string tgt = _target;
                var fresh = await Api.FetchChatAsync(_scope, _target, _lastId, true, ChannelVisibleNow(), null);
                if (fresh != null && tgt == _target) AppendMessages(fresh);
                ScrollBottom();
                if (_scope == "dm") LoadStateNow();
                UpdateInputBar();
            }
            catch (LauncherApi.ApiException ax) { Toast(MapErr(ax.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
            finally { _attach.Enabled = true; }
        }

        async Task AttachFile()
        {
            if (_target == "") return;
            string path;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "rar / txt / Launcher.exe|*.rar;*.txt;*.exe";
                dlg.Title = Tr("chat.file.attach");
                if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            // Files over the fixed byte limit are refused before any upload; if the size cannot be
            // read, the method quietly does nothing.
            try { if (new System.IO.FileInfo(path).Length > 39845888L) { Toast(Tr("chat.file.big")); return; } } catch { return; }
            Touch();
            _stick = true;
            _attachFile.Enabled = false;
            try
            {
                Toast("📎 " + Tr("chat.file.sending"));
                string token = await Api.ChatUploadFileAsync(path);
                // The same send call as for images, with 3 as the message kind in place of the 1
                // used for images and the 2 used for clips.
                await Api.ChatSendAsync(_scope, _target, _input.Text.Trim(), 3, token);
                _input.Text = "";
                string tgt = _target;
                var fresh = await Api.FetchChatAsync(_scope, _target, _lastId, true, ChannelVisibleNow(), null);
                if (fresh != null && tgt == _target) AppendMessages(fresh);
                ScrollBottom();
                if (_scope == "dm") LoadStateNow();
            }
            catch (LauncherApi.ApiException ax) { Toast(FileErr(ax.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
            finally { _attachFile.Enabled = true; }
        }

        string FileErr(string code)
        {
            // File-specific server codes get their own messages; every other code falls through to
            // the shared MapErr mapping.
            switch (code)
            {
                case "file_kind": return Tr("chat.file.kind");
                case "file_big": return Tr("chat.file.big");
                case "file_blocked": return Tr("chat.file.blocked");
                case "file_expired": return Tr("chat.file.expired");
                default: return MapErr(code);
            }
        }

        internal async void DownloadFile(ChatMessage m)
        {
            string dest;
            using (var d = new SaveFileDialog())
            {
                // Suggests the sender's file name, or "file" when it is empty, in the user's
                // Downloads folder.
                d.FileName = string.IsNullOrEmpty(m.FileName) ? "file" : m.FileName;
                d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads";
                if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
                dest = d.FileName;
            }
            try
            {
                Toast("⬇ " + m.FileName);
                await Api.ChatDownloadFileAsync(m.Att, dest);
                // After a successful download, Explorer opens with the saved file selected; a
                // failure to open it is ignored.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + dest + "\""); } catch { }
            }
            catch (LauncherApi.ApiException ax) { Toast(FileErr(ax.Code)); }
            catch { Toast(Tr("chat.file.expired")); }
        }

        // --- клипы: баннер операции + отправка/загрузка с прогрессом и отменой ---

        void VidBarShow(string text)
        {
            // The banner is built once and then reused; later calls only change its text and show
            // it again.
            if (_vidBar == null)
            {
                _vidBar = new Panel { BackColor = Card };
                _vidBar.Paint += delegate(object s, PaintEventArgs e) { Round(e.Graphics, new Rectangle(0, 0, _vidBar.Width - 1, _vidBar.Height - 1), 9, Card, Line); };
                _vidLabel = new Label { ForeColor = Ink, Font = Reg(9.5f), AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, BackColor = Card };
                var cancel = new Button { Text = Tr("chat.cancel"), Size = new Size(96, 28) };
                RoundFlat(cancel, InputBg, 7);
                cancel.ForeColor = Ink;
                // Cancels whichever clip operation currently owns _vidCts, upload or download;
                // when none is running, the click does nothing.
                cancel.Click += delegate(object s, EventArgs e) { if (_vidCts != null) _vidCts.Cancel(); };
                _vidBar.Controls.Add(_vidLabel);
                _vidBar.Controls.Add(cancel);
                _vidBar.Resize += delegate(object s, EventArgs e)
                {
                    // The label keeps at least 40 px of width and leaves room on the right for the
                    // 96 px cancel button.
                    _vidLabel.Bounds = new Rectangle(12, 4, Math.Max(40, _vidBar.Width - 130), _vidBar.Height - 8);
                    cancel.Location = new Point(_vidBar.Width - 106, (_vidBar.Height - 28) / 2);
                };
                Controls.Add(_vidBar);
                // Raises the panel's own resize handling right after adding the banner so it is
                // placed at once.
                OnResize(EventArgs.Empty);
            }
            _vidLabel.Text = text;
            _vidBar.Visible = true;
            _vidBar.BringToFront();
        }

        void VidBarHide()
        {
            if (_vidBar != null) _vidBar.Visible = false;
        }

        // Image file chooser; null when cancelled.
        static string PickImage()
        {
            using (var d = new OpenFileDialog())
            {
                d.Filter = "Image|*.png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp";
                d.Multiselect = false;
                return d.ShowDialog() == DialogResult.OK ? d.FileName : null;
            }
        }

        /// <summary>
        /// Uploads a picked picture as the user's own avatar, then makes it the avatar through the
        /// profile setup form (kind 1 with the stored name). A server that already applied the
        /// upload may refuse that second step; only the upload's failure is shown.
        /// </summary>
        async Task UploadAvatarMine()
        {
            string path = PickImage();
            if (path == null) return;
            Touch();
            try
            {
                Toast("📷 …");
                string name = await Api.ChatUploadAvatarAsync(path);
                try { if (!string.IsNullOrEmpty(name)) await Api.ChatSetupAsync(_state.Me.PublicName, 1, name); } catch { }
                LoadStateNow();
            }
            catch (LauncherApi.ApiException ax) { Toast(MapErr(ax.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
        }

        static string PickVideo()
        {
            using (var d = new OpenFileDialog())
            {
                d.Filter = "Video|*.mp4;*.mkv;*.mov;*.avi;*.webm;*.wmv;*.m4v|*.*|*.*";
                d.Multiselect = false;
                return d.ShowDialog() == DialogResult.OK ? d.FileName : null;
            }
        }

        static string MinSec(double s)
        {
            // Negative input is treated as zero and the value is rounded to whole seconds: 125.4
            // becomes 125, shown as "2:05".
            int t = (int)Math.Round(Math.Max(0, s));
            return (t / 60) + ":" + (t % 60).ToString("00");
        }

        async Task AttachVideo()
        {
            // A non-null _vidCts means a clip upload or download is already running, so a second
            // one is refused.
            if (_target == "" || Api == null || _vidCts != null) return;
            string path = PickVideo();
            if (path == null) return;
            Touch();
            _stick = true;

            // The conversation is captured here so the clip still goes to the chat it was picked
            // for, even if the user switches chats during the upload.
            string scope = _scope, target = _target;
            _vidCts = new System.Threading.CancellationTokenSource();
            var ct = _vidCts.Token;
            _attachVid.Enabled = false;
            VideoShrink.Result res = null;
            try
            {
                VidBarShow(Tr("chat.vid.shrink", 0));
                // Progress<int> is created on the UI thread, so each report comes back on that
                // thread and can update the banner directly.
                var prog = new Progress<int>(v => VidBarShow(Tr("chat.vid.shrink", v)));
                res = await VideoShrink.ShrinkAsync(path, _state.VideoMaxSeconds, _state.VideoMaxMB, prog, ct);

                VidBarShow(Tr("chat.vid.send", 0));
                var up = new Progress<int>(v => VidBarShow(Tr("chat.vid.send", v)));
                string token = await Api.ChatUploadVideoAsync(res.Mp4, res.Thumb, up, ct);
                // The typed caption is used only if the user is still in the same conversation;
                // otherwise the clip is sent without a caption and the input box is left alone.
                string cap = (_scope == scope && _target == target) ? _input.Text.Trim() : "";
                await Api.ChatSendAsync(scope, target, cap, 2, token);
                if (_scope == scope && _target == target)
                {
                    _input.Text = "";
                    var fresh = await Api.FetchChatAsync(_scope, _target, _lastId, true, ChannelVisibleNow(), null);
                    if (fresh != null && _scope == scope && _target == target) AppendMessages(fresh);
                    ScrollBottom();
                    if (_scope == "dm") LoadStateNow();
                }
                // The banner is hidden only after success here; every catch block hides it as
                // well.
                VidBarHide();
                UpdateInputBar();
            }
            catch (OperationCanceledException) { VidBarHide(); UpdateInputBar(); }
            catch (VideoShrink.ShrinkException sx)
            {
                VidBarHide();
                // The toast shows the clip's length and the allowed length, both in minutes and
                // seconds through MinSec.
                if (sx.Code == "too_long") Toast(Tr("chat.vid.toolong", MinSec(sx.Seconds), MinSec(_state.VideoMaxSeconds)));
                else if (sx.Code == "too_big") Toast(Tr("chat.vid.toobig"));
                else Toast(Tr("chat.vid.bad"));
            }
            catch (LauncherApi.ApiException ax)
            {
                VidBarHide();
                string m = ax.Message ?? "";
                // When the server says to wait and its message starts with "wait:", the text after
                // that prefix is passed into the wait message.
                if (ax.Code == "video_wait" && m.StartsWith("wait:")) Toast(Tr("chat.vid.wait", m.Substring(5)));
                else if (ax.Code == "too_big" && res != null) Toast(Tr("chat.vid.toobig"));
                else Toast(MapErr(ax.Code));
            }
            catch (Exception ex) when (ex is TypeLoadException || ex is System.IO.FileNotFoundException || ex is NotSupportedException)
            {
                VidBarHide();
                Toast(Tr("chat.vid.nowin"));
            }
            catch { VidBarHide(); Toast(Tr("chat.err.generic")); }
            finally
            {
                // Temporary files from shrinking are always deleted, whether sending succeeded,
                // failed or was cancelled.
                if (res != null) { VideoShrink.TryDelete(res.Mp4); VideoShrink.TryDelete(res.Thumb); }
                _vidCts.Dispose();
                // Clearing _vidCts frees the single clip slot for the next upload or download.
                _vidCts = null;
                _attachVid.Enabled = true;
                // Not here: UpdateInputBar clears the note, so a refusal's toast would vanish at
                // once; the toast's own timer calls it.
            }
        }

        async void OpenVideo(ChatMessage m)
        {
            // Refused while another clip operation holds _vidCts, or when the message's clip is
            // not marked as available.
            if (m == null || !m.VidOk || Api == null || _vidCts != null) return;
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string dir = System.IO.Path.Combine(profile, "Downloads", "AlnoVio Clips");
            // Uses the first 19 characters of the message time, with colons changed to dashes and
            // "T" to a space so the name is valid on Windows; if the time is shorter, the current
            // local time is used.
            string date = (m.At ?? "").Length >= 19 ? m.At.Substring(0, 19).Replace(':', '-').Replace('T', ' ') : DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            string file = System.IO.Path.Combine(dir, date + " #" + m.Id + ".mp4");
            try
            {
                // A clip already saved under this name is opened straight away without downloading
                // it again.
                if (!System.IO.File.Exists(file))
                {
                    System.IO.Directory.CreateDirectory(dir);
                    // _vidCts is only created when a download actually starts, so the finally
                    // block only disposes it in that case.
                    _vidCts = new System.Threading.CancellationTokenSource();
                    var ct = _vidCts.Token;
                    string url = Api.ChatVideoUrl(m.Att, false);
                    VidBarShow(Tr("chat.vid.dl", 0));
                    var prog = new Progress<int>(v => VidBarShow(Tr("chat.vid.dl", v)));
                    // The blocking download runs on a worker thread, and its progress reports come
                    // back to the UI through prog.
                    await Task.Run(() => DownloadTo(url, file, prog, ct));
                }

                VidBarHide();
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true });
            }
            catch (OperationCanceledException)
            {
                VidBarHide();
            }
            catch (System.Net.WebException we)
            {
                VidBarHide();
                var resp = we.Response as System.Net.HttpWebResponse;
                if (resp != null && resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 means the server no longer has the clip, so the message is marked
                    // unavailable and redrawn without it.
                    m.VidOk = false;
                    m.VidLeft = 0;
                    RedrawShown();
                    Toast(Tr("chat.vid.expired"));
                }
                else Toast(Tr("chat.err.generic"));
            }
            catch { VidBarHide(); Toast(Tr("chat.err.generic")); }
            finally { if (_vidCts != null) { _vidCts.Dispose(); _vidCts = null; } }
        }

        // GET по вебу с прогрессом в файл; всё — во временный <file>.part, переименование
        // только при полной загрузке; большой буфер; прогресс не чаще раза на процент.
        static void DownloadTo(string url, string file, IProgress<int> prog, System.Threading.CancellationToken ct)
        {
            string part = file + ".part";
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
            // Requests carry the launcher version in their user agent; the connection times out
            // after 30 s and each read after 60 s.
            req.UserAgent = "AlnoVioLauncher/" + LauncherApi.AppVersion();
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            try
            {
                using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                using (var inp = resp.GetResponseStream())
                using (var outp = System.IO.File.Create(part))
                {
                    // ContentLength is -1 when the server does not send a length; then the
                    // percentage stays 0 and is reported only once.
                    long total = resp.ContentLength, got = 0;
                    var buf = new byte[65536];
                    int n, last = -1;
                    while ((n = inp.Read(buf, 0, buf.Length)) > 0)
                    {
                        // Cancellation is checked once after each block is read, so it takes
                        // effect at the next received block.
                        if (ct.IsCancellationRequested) throw new OperationCanceledException();
                        outp.Write(buf, 0, n);
                        got += n;
                        // For example, 65536 bytes received out of 200000 gives 32 %; a report is
                        // sent only when the whole percent changes.
                        int pct = total > 0 ? (int)(got * 100 / total) : 0;
                        if (pct != last) { last = pct; prog.Report(pct); }
                    }
                }
                // The .part file replaces the final file only after the stream has ended, so an
                // interrupted download never leaves a partial .mp4 under the final name.
                if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
                System.IO.File.Move(part, file);
            }
            finally { try { if (System.IO.File.Exists(part)) System.IO.File.Delete(part); } catch { } }
        }

        // --- video settings tab for admins ---

        void AdminVideo(Panel content)
        {
            var s = _adminData.Video;
            // Settings missing from the admin data show as 0.
            Func<string, int> G = k => { int v; return s.TryGetValue(k, out v) ? v : 0; };
            int y = 18, pad = 18;
            content.Controls.Add(new Label { Text = Tr("chat.a.video"), ForeColor = Ink, Font = Bold(11.5f), AutoSize = true, Location = new Point(pad, y) });
            y += 34;
            var enabled = new CheckBox { Text = Tr("chat.a.v.enabled"), Checked = G("enabled") == 1, ForeColor = Ink, AutoSize = true, Location = new Point(pad, y) };
            content.Controls.Add(enabled);
            y += 34;
            var boxes = new Dictionary<string, TextBox>();
            // Each key gets a label and an input box on its own 34 px row; the key is also the
            // suffix of the label's text key and the name sent on save.
            foreach (string key in new[] { "maxSeconds", "maxMB", "keepHours", "keepHoursRep", "gapSeconds", "perDay", "diskGB" })
            {
                content.Controls.Add(new Label { Text = Tr("chat.a.v." + key), ForeColor = Soft, Font = Reg(9.5f), AutoSize = false, Size = new Size(420, 20), Location = new Point(pad, y + 5) });
                var tb = new TextBox { Text = G(key).ToString(), Location = new Point(pad + 430, y), Size = new Size(90, 28), BackColor = InputBg, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle, Font = Reg(9.5f) };
                content.Controls.Add(tb);
                boxes[key] = tb;
                y += 34;
            }
            content.Controls.Add(new Label { Text = Tr("chat.a.v.used", _adminData.VideoUsedMB), ForeColor = Faint, Font = Reg(9f), AutoSize = true, Location = new Point(pad, y + 4) });
            y += 34;
            var save = new Button { Text = Tr("chat.save"), Location = new Point(pad, y), Size = new Size(140, 32) };
            RoundFlat(save, Accent, 8);
            save.ForeColor = Color.White;
            save.Click += async delegate (object s2, EventArgs e2)
            {
                var dict = new Dictionary<string, int>();
                dict["enabled"] = enabled.Checked ? 1 : 0;
                foreach (var kv in boxes)
                {
                    int v;
                    // Every box must hold a non-negative integer; the first bad box is focused and
                    // selected, and nothing is sent.
                    if (!int.TryParse(kv.Value.Text.Trim(), out v) || v < 0) { kv.Value.Focus(); kv.Value.SelectAll(); return; }
                    dict[kv.Key] = v;
                }
                save.Enabled = false;
                try
                {
                    await Api.ChatVideoSettingsSaveAsync(dict);
                    Toast(Tr("chat.a.v.saved"));
                    // Reloads the admin data after saving so the tab shows what the server now
                    // holds, including the used-space figure.
                    LoadAdminData();
                }
                catch (LauncherApi.ApiException ax) { Toast(MapErr(ax.Code)); }
                catch { Toast(Tr("chat.err.generic")); }
                finally { save.Enabled = true; }
            };
            content.Controls.Add(save);
        }

        void OpenProfileFromMsg(ChatMessage m, Control near)
        {
            Touch();
            // Looks in members first, then friends; a sender found in neither gets a profile built
            // from the message's own fields, with Status 1.
            var member = _state.Members.FirstOrDefault(x => x.Account == m.From)
                         ?? _state.Friends.FirstOrDefault(x => x.Account == m.From)
                         ?? new ChatMember { Account = m.From, Name = m.FromName, Avatar = m.Avatar, AvatarKind = m.AvatarKind, Color = m.Color, Owner = m.Owner, Status = 1 };
            ShowProfile(member, near);
        }

        public void OpenMyProfile()
        {
            Touch();
            var me = _state.Me;
            var member = _state.Members.FirstOrDefault(x => x.Account == me.Account)
                         ?? _state.Friends.FirstOrDefault(x => x.Account == me.Account);
            // Unlike the other lookups there is no fallback here: if the user's own entry is not
            // found, no profile opens.
            if (member != null) ShowProfile(member, _mine);
        }

        void OpenProfileByAcc(string acc, string name, Control near)
        {
            if (string.IsNullOrEmpty(acc)) return;
            Touch();
            var member = _state.Members.FirstOrDefault(x => x.Account == acc)
                         ?? _state.Friends.FirstOrDefault(x => x.Account == acc)
                         ?? new ChatMember { Account = acc, Name = string.IsNullOrEmpty(name) ? acc : name, Status = 0 };
            ShowProfile(member, near);
        }

        // Мьют: только минуты (без дат) — action=mute&who=&minutes=.
        async void MuteWithPrompt(string account, string name)
        {
            string v = Prompt(Tr("chat.mod.mute") + " · " + Tr("chat.mod.minutes"), "10");
            if (string.IsNullOrEmpty(v)) return;
            int mins;
            // Non-digit characters are removed before parsing, so "15 min" gives 15; input with no
            // digits, a zero or a number too large for int is rejected.
            if (!int.TryParse(new string(v.Trim().Where(char.IsDigit).ToArray()), out mins) || mins <= 0)
            {
                Toast(Tr("chat.err.generic"));
                return;
            }
            try
            {
                // The account is URL-escaped so the query string stays well formed.
                await Api.ChatModActionAsync("action=mute&who=" + Uri.EscapeDataString(account) + "&minutes=" + mins);
                Toast("✓ " + Tr("chat.mod.mute") + " · " + name + " · " + mins + " " + Tr("chat.mod.minutes"));
            }
            catch (LauncherApi.ApiException ax) { Toast(MapErr(ax.Code)); }
            catch { Toast(Tr("chat.err.generic")); }
        }

        static string FmtSince(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Takes the first 10 characters, splits them on dashes and reorders the three parts as
            // day.month.year; input that does not split into three parts is returned unchanged.
            var p = (s.Length >= 10 ? s.Substring(0, 10) : s).Split('-');
            if (p.Length != 3) return s;
            return p[2] + "." + p[1] + "." + p[0];
        }

        static Image FadeImage(Image src)
        {
            Image cached;
            // Faded copies are cached per source image, so each icon is only redrawn once.
            if (_fadedIcons.TryGetValue(src, out cached)) return cached;
            var bmp = new Bitmap(src.Width, src.Height);
            using (var g = Graphics.FromImage(bmp))
            using (var attr = new System.Drawing.Imaging.ImageAttributes())
            {
                var m = new System.Drawing.Imaging.ColorMatrix();
                // A default ColorMatrix is the identity; setting Matrix33 to 0.5 halves only the
                // alpha, giving a half-transparent copy.
                m.Matrix33 = 0.5f;
                attr.SetColorMatrix(m);
                g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attr);
            }
            _fadedIcons[src] = bmp;
            return bmp;
        }
    }
}
