/*
 * Stand-in for the Windows Runtime members VideoShrink (src/ChatPanel.Media.cs) calls, so the
 * launcher builds and runs where there is no Windows Runtime (see Foundation.cs).
 * This file: the transcoder. IT CANNOT RE-ENCODE: TranscodeAsync writes the destination as a
 * byte-for-byte copy of the source, whatever the profile asks, and reports progress 0..100 (whole
 * percents of bytes copied). So the "shrunk" clip is exactly as large as the original.
 */
using System;
using System.IO;
using Windows.Foundation;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace Windows.Media.Transcoding
{
    public sealed class MediaTranscoder
    {
        public bool HardwareAccelerationEnabled { get; set; }

        /// <summary>CanTranscode is true when the source's header has a video track.</summary>
        public IAsyncOperation<PrepareTranscodeResult> PrepareFileTranscodeAsync(StorageFile source, StorageFile destination, MediaEncodingProfile profile)
        {
            return new StandInOperation<PrepareTranscodeResult>(ct =>
            {
                if (source == null) throw new ArgumentNullException(nameof(source));
                if (destination == null) throw new ArgumentNullException(nameof(destination));
                if (profile == null) throw new ArgumentNullException(nameof(profile));
                bool ok;
                try { ok = Mp4Header.Read(source.Path).HasVideo && profile.Video != null; }
                catch (IOException) { throw; }
                catch (Exception) { ok = false; }
                return new PrepareTranscodeResult(ok, source.Path, destination.Path);
            });
        }
    }

    public sealed class PrepareTranscodeResult
    {
        readonly string _src, _dst;
        internal PrepareTranscodeResult(bool canTranscode, string src, string dst)
        {
            CanTranscode = canTranscode; _src = src; _dst = dst;
        }

        public bool CanTranscode { get; }

        public IAsyncActionWithProgress<double> TranscodeAsync()
        {
            if (!CanTranscode) throw new InvalidOperationException("The source cannot be transcoded.");
            return new StandInAction<double>((ct, progress) =>
            {
                progress?.Report(0);
                int last = 0;
                using (var inp = new FileStream(_src, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var outp = new FileStream(_dst, FileMode.Create, FileAccess.Write))
                {
                    long total = inp.Length, done = 0;
                    var buf = new byte[81920];
                    int n;
                    while ((n = inp.Read(buf, 0, buf.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        outp.Write(buf, 0, n);
                        done += n;
                        int pct = (int)(done * 100 / total);
                        if (pct != last) { last = pct; progress?.Report(pct); }
                    }
                }
                if (last != 100) progress?.Report(100);
            });
        }
    }
}
