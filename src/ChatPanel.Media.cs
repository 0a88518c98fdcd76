/*
 * Fills in the user's own bar at the top of the chat panel, plays the notification sound,
 * and re-encodes a video into a smaller MP4 with a still image before upload. MineBar.Set
 * rebuilds the avatar, name and subtitle from a ChatMe on every call and then re-runs its own
 * layout. ShrinkAsync checks the source, encodes through EncodeAsync
 * up to twice to fit the size cap, and hands the file to FinishAsync for the thumbnail. Any
 * failure other than cancellation reaches the caller as a ShrinkException with a code.
 * (The copy of LauncherSkin that stood here is in Unbuilt/ChatPanel.Media.LauncherSkin.cs; the built
 * one is LauncherSkin.cs.)
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        private sealed partial class MineBar : Panel
        {
            /// <summary>
            /// Chooses between a framed avatar and the plain _av control, and between a styled name
            /// and the plain _name label, then places the subtitle at the same X as whichever name
            /// is shown.
            /// </summary>
            public void Set(ChatMe me)
            {
                int presence = me.Presence == 1 ? 3 : 1;   // 1 dnd→busy, else online
                // The previous frame is removed and disposed first, so repeated Set calls never
                // stack a second framed avatar.
                if (_fav != null) { Controls.Remove(_fav); _fav.Dispose(); _fav = null; }
                ShopStyle fs = ShopStyle.Parse(_p, me.Frame);
                // 54 is the name's left edge when no frame is drawn; the framed branch can only
                // push it further right.
                _nameX = 54;
                if (fs.Ok)
                {
                    _av.Visible = false;
                    // The value from Reserve(34) is treated as extra room around the 34 px avatar:
                    // the control moves up and left by half of it, and the name starts 8 px past
                    // its right half. For over = 40 the frame sits at (9, 8) and _nameX = max(54,
                    // 29 + 20 + 8) = 77; for over = 20 it sits at (19, 18) and _nameX stays 54.
                    int over = fs.Reserve(34);
                    _fav = new FramedAvatar(_p, 34, fs, me.AvatarKind, me.Avatar,
                                            me.PublicName, presence)
                           { Location = new Point(29 - over / 2, 28 - over / 2), Cursor = Cursors.Hand };
                    _fav.Click += (s, e) => _p.OpenMyProfile();
                    Controls.Add(_fav); _fav.BringToFront();
                    _nameX = Math.Max(54, 29 + over / 2 + 8);
                }
                else
                {
                    _av.Visible = true;
                    _av.Set(me.AvatarKind, me.Avatar, me.PublicName, presence);
                }
                // Same teardown as for the frame, so a nametag removed since the last call falls
                // back to the plain label.
                if (_nameFx != null) { Controls.Remove(_nameFx); _nameFx.Dispose(); _nameFx = null; }
                ShopStyle nfs = ShopStyle.Parse(_p, me.Nametag);
                // Only a valid style of type "text" gets the effect label; any other type, or a
                // failed parse, shows the plain label.
                if (nfs.Ok && nfs.Type == "text")
                {
                    _name.Visible = false;
                    // The styled label takes the same colour the plain label would, so switching
                    // styles keeps the name's colour.
                    _nameFx = new NameFxLabel(_p, nfs, me.PublicName, Bold(9.5f),
                                              _p.NameColor(me.Color, me.Owner, Ink), 0) { Location = new Point(_nameX, 10), Cursor = Cursors.Hand };
                    _nameFx.Click += (s, e) => _p.OpenMyProfile(); Controls.Add(_nameFx); _nameFx.BringToFront();
                }
                else
                {
                    _name.Visible = true;
                    _name.Location = new Point(_nameX, 10);
                    _name.Text = me.PublicName;
                    _name.ForeColor = _p.NameColor(me.Color, me.Owner, Ink);
                }
                _sub.Location = new Point(_nameX, 28);
                // The top role's name, or the presence status when there is no role.
                ChatRoleTag top = TopRole(me.Roles);
                _sub.Text = top != null ? Rn(top.Name) : (me.Presence == 1 ? Tr("chat.st.dnd") : Tr("chat.st.online"));
                // Only a role with Position above 0 lends its colour; a role at position 0, or no
                // role at all, keeps the soft text colour.
                _sub.ForeColor = (top != null && top.Position > 0) ? HexColor(top.Color, Soft) : Soft;
                // _nameX may have changed, so the widths that depend on it are recomputed now
                // rather than at the next real resize.
                OnResize(EventArgs.Empty);
            }
            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // Both labels run from _nameX to 42 px short of the right edge, leaving room for
                // the gear at Width - 40, and never shrink below 20 px.
                _name.Size = new Size(Math.Max(20, Width - _nameX - 42), 16);
                _sub.Size = new Size(Math.Max(20, Width - _nameX - 42), 14);
                _gear.Location = new Point(Width - 40, 13);
            }
        }// MineBar
    }// ChatPanel

    /// Notification sound — plays `notification.mp4` from the application folder.
    /// Played through a MediaPlayer rather than SoundPlayer because SoundPlayer only reads WAV.
    internal static class ChatSound
    {
        /// <summary>
        /// Created on first use and reused for every later sound.
        /// </summary>
        static System.Windows.Media.MediaPlayer _mp;

        /// <summary>
        /// Returns the full path only when the file exists; an absent file or any error yields an
        /// empty string, which Play treats as no sound.
        /// </summary>
        public static string FilePath()
        {
            try
            {
                string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notification.mp4");
                if (File.Exists(p)) return p;
            }
            catch { }
            return "";
        }

        /// Fire and forget — must never throw.
        public static void Play()
        {
            string p = FilePath();
            if (string.IsNullOrEmpty(p)) return;
            try
            {
                if (_mp == null)
                {
                    _mp = new System.Windows.Media.MediaPlayer();
                    _mp.Volume = 1.0;
                }
                // Reopening and rewinding on each call restarts the sound from the beginning even
                // if it is still playing.
                _mp.Open(new Uri(p, UriKind.Absolute));
                _mp.Position = TimeSpan.Zero;
                _mp.Play();
            }
            catch { }
        }
    }

    /// <summary>
    /// Client-side video shrink, run before an upload — re-encodes to MP4 with the shorter side at
    /// most 720 px and the frame rate capped at 60, using Windows.Media.Transcoding.
    /// </summary>
    internal static class VideoShrink
    {
        /// <summary>
        /// Returns the duration in seconds; unlike ShrinkAsync it lets any Windows Runtime error
        /// reach the caller.
        /// </summary>
        public static async System.Threading.Tasks.Task<double> DurationAsync(string path)
        {
            return (await (await Windows.Storage.StorageFile.GetFileFromPathAsync(path)
                .AsTask().ConfigureAwait(false)).Properties.GetVideoPropertiesAsync().AsTask().ConfigureAwait(false)).Duration.TotalSeconds;
        }

        /// <summary>
        /// maxSeconds of 0 or less disables the length check, and maxMB of 0 or less becomes 100.
        /// Cancellation surfaces as OperationCanceledException; every other failure is a
        /// ShrinkException with Code bad_video, too_long, too_big or shrink_failed.
        /// </summary>
        public static async System.Threading.Tasks.Task<Result> ShrinkAsync(
            string inPath, int maxSeconds, int maxMB,
            System.IProgress<int> progress, System.Threading.CancellationToken ct)
        {
            if (maxMB <= 0) maxMB = 100;
            Windows.Storage.StorageFile src;
            Windows.Media.MediaProperties.MediaEncodingProfile inProf;
            // Cancellation is rethrown unchanged so the caller can tell it apart from an
            // unreadable file, which becomes bad_video.
            try
            {
                src = await Windows.Storage.StorageFile.GetFileFromPathAsync(inPath).AsTask(ct).ConfigureAwait(false);
                inProf = await Windows.Media.MediaProperties.MediaEncodingProfile
                    .CreateFromFileAsync(src).AsTask(ct).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) { throw; }
            catch { throw new ShrinkException("bad_video", 0); }
            // A profile with no video stream or zero height cannot be scaled, so it is rejected
            // before any output file exists.
            if (inProf == null || inProf.Video == null || inProf.Video.Height == 0)
                throw new ShrinkException("bad_video", 0);

            // If the duration cannot be read, secs stays 0: the length check passes and the
            // bitrate stays at its 2500 kbps ceiling.
            double secs = 0;
            try
            {
                var vp = await src.Properties.GetVideoPropertiesAsync().AsTask(ct).ConfigureAwait(false);
                secs = vp.Duration.TotalSeconds;
            }
            catch { }
            // Half a second of slack: with maxSeconds = 60, a 60.4 s clip passes and a 60.6 s clip
            // is refused.
            if (maxSeconds > 0 && secs > maxSeconds + 0.5)
                throw new ShrinkException("too_long", secs);

            string dir = Path.Combine(Path.GetTempPath(), "AlnoVioClips");
            Directory.CreateDirectory(dir);
            // sweep stale clips (>6h) from earlier sends
            foreach (string f in Directory.GetFiles(dir))
            {
                // Errors on single files are swallowed, so a locked or vanished file does not stop
                // the send.
                try { if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddHours(-6)) File.Delete(f); }
                catch { }
            }
            // A local timestamp plus six characters of a new GUID keeps two sends in the same
            // second apart; the thumbnail reuses this base name.
            string name = "clip_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")
                        + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(dir).AsTask(ct).ConfigureAwait(false);

            bool hasAudio = inProf.Audio != null && inProf.Audio.ChannelCount != 0;

            // Video bitrate budgeted against the size cap and the clip length (target ~85 % of cap).
            int kbps = 2500;
            // The cap in kilobits, times 0.85 and spread over the clip's length, minus 96 for the
            // audio track, capped at 2500 and raised to at least 400. With maxMB = 100, a 600 s
            // clip gets floor(696320 / 600) - 96 = 1064 kbps, a 60 s clip hits 2500, and a 3600 s
            // clip computes 97 and is raised to 400.
            if (secs > 0)
                kbps = (int)Math.Min(2500, Math.Floor(maxMB * 0.85 * 8d * 1024d / secs) - 96);
            if (kbps < 400) kbps = 400;
            // maxMB is widened to long before multiplying, so large caps do not overflow int.
            long limit = (long)maxMB * 1048576;

            string outPath = Path.Combine(dir, name + ".mp4");
            // At most two encodes. If the first output is over the limit, the bitrate drops to 70
            // % (1064 becomes 744) and the clip is encoded again. A second miss, or a first miss
            // already at 400 kbps, deletes the output and throws too_big.
            for (int attempt = 0; ; attempt++)
            {
                // ReplaceExisting lets the second attempt overwrite the first attempt's oversized
                // file under the same name.
                var outFile = await folder.CreateFileAsync(name + ".mp4",
                    Windows.Storage.CreationCollisionOption.ReplaceExisting).AsTask(ct).ConfigureAwait(false);
                await EncodeAsync(src, outFile, inProf, hasAudio, (uint)kbps, outPath, secs, progress, ct)
                    .ConfigureAwait(false);
                if (new FileInfo(outPath).Length <= limit) break;
                if (attempt >= 1 || kbps <= 400) { TryDelete(outPath); throw new ShrinkException("too_big", secs); }
                kbps = Math.Max(400, (int)(kbps * 0.7));
            }
            return await FinishAsync(outPath, dir, name, secs, ct).ConfigureAwait(false);
        }

        static async System.Threading.Tasks.Task EncodeAsync(
            Windows.Storage.StorageFile src, Windows.Storage.StorageFile dst,
            Windows.Media.MediaProperties.MediaEncodingProfile inProf, bool hasAudio,
            uint kbps, string outPath, double secs,
            System.IProgress<int> progress, System.Threading.CancellationToken ct)
        {
            // Scales the shorter side down to at most 720 px and never upscales: 1920×1080 becomes
            // 1280×720, 1080×1920 becomes 720×1280, and 640×480 is left as is.
            uint w0 = inProf.Video.Width, h0 = inProf.Video.Height;
            double scale = Math.Min(1.0, 720.0 / Math.Min(w0, h0));
            // Clearing the lowest bit rounds each side down to an even number, so 853 becomes 852,
            // with 2 as the floor.
            uint w = ((uint)Math.Round(w0 * scale)) & ~1u;
            uint h = ((uint)Math.Round(h0 * scale)) & ~1u;
            if (w < 2) w = 2;
            if (h < 2) h = 2;
            // The source ratio is rounded and clamped to 1–60, so 30000/1001 gives 30 and 120
            // gives 60; a zero denominator or a ratio of 0 gives 60.
            double fr = inProf.Video.FrameRate.Denominator > 0
                      ? (double)inProf.Video.FrameRate.Numerator / inProf.Video.FrameRate.Denominator : 60;
            uint frn = (uint)Math.Max(1, Math.Min(60, Math.Round(fr)));
            if (fr <= 0) frn = 60;

            // The HD720p MP4 preset is only a base: size, frame rate and bitrate are overwritten
            // from the values above.
            var prof = Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(
                Windows.Media.MediaProperties.VideoEncodingQuality.HD720p);
            prof.Video.Width = (uint)w;
            prof.Video.Height = (uint)h;
            prof.Video.FrameRate.Numerator = frn;
            prof.Video.FrameRate.Denominator = 1;
            // kbps is in kilobits; the profile takes bits per second.
            prof.Video.Bitrate = kbps * 1000;
            // Audio becomes stereo 48 kHz AAC at 96 kbps, matching the 96 subtracted in the
            // bitrate budget.
            if (hasAudio)
                prof.Audio = Windows.Media.MediaProperties.AudioEncodingProperties.CreateAac(48000, 2, 96000);
            else
                prof.Audio = null;

            var transcoder = new Windows.Media.Transcoding.MediaTranscoder();
            transcoder.HardwareAccelerationEnabled = true;
            // Every exit by exception deletes the partial output first. Cancellation and
            // ShrinkException keep their type; anything else becomes shrink_failed.
            try
            {
                var prepared = await transcoder.PrepareFileTranscodeAsync(src, dst, prof).AsTask(ct).ConfigureAwait(false);
                if (!prepared.CanTranscode)
                    throw new ShrinkException("bad_video", secs);
                // Progress is clamped to 0–100 and truncated to int, and it is dropped when no
                // progress sink was given.
                var prog = new System.Progress<double>(v => { if (progress != null) progress.Report((int)Math.Max(0, Math.Min(100, v))); });
                await prepared.TranscodeAsync().AsTask(ct, prog).ConfigureAwait(false);
            }
            catch (System.OperationCanceledException) { TryDelete(outPath); throw; }
            catch (ShrinkException) { TryDelete(outPath); throw; }
            catch { TryDelete(outPath); throw new ShrinkException("shrink_failed", secs); }
        }

        /// <summary>
        /// Builds the Result from the finished file and tries to add a 640 px JPEG still beside it.
        /// Any failure there leaves Thumb null, while Mp4, Seconds and Bytes are still returned.
        /// </summary>
        static async System.Threading.Tasks.Task<Result> FinishAsync(
            string outPath, string dir, string name, double secs, System.Threading.CancellationToken ct)
        {
            var res = new Result { Mp4 = outPath, Seconds = secs, Bytes = new FileInfo(outPath).Length };
            // thumbnail off the output so the chat can show a still of the clip
            try
            {
                var f = await Windows.Storage.StorageFile.GetFileFromPathAsync(outPath).AsTask(ct).ConfigureAwait(false);
                using (var thumb = await f.GetThumbnailAsync(
                    Windows.Storage.FileProperties.ThumbnailMode.VideosView, 640,
                    Windows.Storage.FileProperties.ThumbnailOptions.ResizeThumbnail).AsTask(ct).ConfigureAwait(false))
                {
                    // Only an Image thumbnail is saved; any other type leaves Thumb null.
                    if (thumb != null && thumb.Type == Windows.Storage.FileProperties.ThumbnailType.Image)
                    {
                        string jpg = Path.Combine(dir, name + ".jpg");
                        using (var s = thumb.AsStreamForRead())
                        using (var img = System.Drawing.Image.FromStream(s))
                            img.Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
                        res.Thumb = jpg;
                    }
                }
            }
            catch { res.Thumb = null; }
            return res;
        }

        /// <summary>
        /// Swallows every error, so cleanup inside a catch cannot replace the exception being
        /// thrown.
        /// </summary>
        public static void TryDelete(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        internal sealed class Result
        {
            public string Mp4, Thumb;
            public double Seconds;
            public long Bytes;
        }

        internal sealed class ShrinkException : Exception
        {
            /// <summary>
            /// Code is one of the fixed strings passed in by the shrink methods and also serves as
            /// the message. Seconds is the duration known at the time of failure, 0 if it was not
            /// yet read.
            /// </summary>
            public readonly string Code;
            public readonly double Seconds;
            public ShrinkException(string code, double seconds) : base(code) { Code = code; Seconds = seconds; }
        }
    }
}
