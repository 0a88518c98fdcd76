/*
 * Stand-in for the Windows Runtime members VideoShrink (src/ChatPanel.Media.cs) calls, so the
 * launcher builds and runs where there is no Windows Runtime (see Foundation.cs).
 * This file: a reader for an MP4/MOV (ISO base media) file's own header, standing in for the
 * media decoders the real properties come from. From 'moov' it takes 'mvhd' (timescale,
 * duration), the first video 'trak' ('tkhd' width/height in 16.16, else the 'stsd' entry's size;
 * frame rate from 'stts' sample count over 'mdhd' duration) and the first sound 'trak' (channel
 * count and sample rate of its 'stsd' entry). Anything else fails with InvalidDataException.
 */
using System;
using System.IO;
using System.Text;

namespace Windows
{
    internal sealed class Mp4Header
    {
        public TimeSpan Duration;
        public bool HasVideo;
        public uint Width, Height, FrameRateNumerator, FrameRateDenominator;
        public uint AudioChannels, AudioSampleRate;

        const long MaxMoov = 64L * 1024 * 1024;

        public static Mp4Header Read(string path)
        {
            byte[] moov = null;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var hdr = new byte[16];
                long pos = 0, len = fs.Length;
                while (pos + 8 <= len)
                {
                    fs.Position = pos;
                    ReadFully(fs, hdr, 8);
                    long size = U32(hdr, 0), head = 8;
                    string type = Encoding.ASCII.GetString(hdr, 4, 4);
                    if (size == 1) { ReadFully(fs, hdr, 8); size = (long)U64(hdr, 0); head = 16; }
                    else if (size == 0) size = len - pos;
                    if (size < head || pos + size > len) break;
                    if (type == "moov")
                    {
                        if (size - head > MaxMoov) throw new InvalidDataException("The 'moov' box is too large.");
                        moov = new byte[size - head];
                        ReadFully(fs, moov, moov.Length);
                        break;
                    }
                    pos += size;
                }
            }
            if (moov == null) throw new InvalidDataException("Not an MP4/MOV file: no 'moov' box.");

            try { return Parse(moov); }
            catch (IndexOutOfRangeException) { throw new InvalidDataException("A box in 'moov' is cut short."); }
        }

        static Mp4Header Parse(byte[] moov)
        {
            var h = new Mp4Header();
            bool mvhd = false, sound = false;
            for (int i = 0, end; Next(moov, ref i, moov.Length, out string type, out end); i = end)
            {
                if (type == "mvhd")
                {
                    int v = moov[i];
                    uint ts = U32(moov, i + (v == 1 ? 20 : 12));
                    ulong dur = v == 1 ? U64(moov, i + 24) : U32(moov, i + 16);
                    if (ts == 0) throw new InvalidDataException("The 'mvhd' timescale is 0.");
                    h.Duration = TimeSpan.FromTicks((long)(dur * (decimal)TimeSpan.TicksPerSecond / ts));
                    mvhd = true;
                }
                else if (type == "trak")
                    ReadTrak(moov, i, end, h, ref sound);
            }
            if (!mvhd) throw new InvalidDataException("No 'mvhd' box.");
            return h;
        }

        static void ReadTrak(byte[] b, int start, int stop, Mp4Header h, ref bool sound)
        {
            uint tw = 0, th = 0, mdTs = 0, ew = 0, eh = 0, ch = 0, rate = 0;
            ulong mdDur = 0, samples = 0;
            string handler = null;
            for (int i = start, end; Next(b, ref i, stop, out string type, out end); i = end)
            {
                if (type == "tkhd")
                {
                    int at = i + (b[i] == 1 ? 88 : 76);
                    tw = U32(b, at) >> 16;
                    th = U32(b, at + 4) >> 16;
                }
                else if (type == "mdia" || type == "minf" || type == "stbl")
                {
                    // descend: the boxes below are read in this same loop
                    end = i;
                    continue;
                }
                else if (type == "mdhd")
                {
                    int v = b[i];
                    mdTs = U32(b, i + (v == 1 ? 20 : 12));
                    mdDur = v == 1 ? U64(b, i + 24) : U32(b, i + 16);
                }
                else if (type == "hdlr" && handler == null)   // mdia's; a MOV's minf has its own after it
                    handler = Encoding.ASCII.GetString(b, i + 8, 4);
                else if (type == "stsd" && end - i >= 16 + 28)
                {
                    int e = i + 8 + 8;   // first sample entry's fields, past its own size and type
                    ew = U16(b, e + 24); eh = U16(b, e + 26);   // visual entry
                    ch = U16(b, e + 16); rate = U32(b, e + 24) >> 16;   // audio entry
                }
                else if (type == "stts" && end - i >= 8)
                {
                    uint n = U32(b, i + 4);
                    for (uint k = 0; k < n && i + 8 + k * 8 + 8 <= end; k++)
                        samples += U32(b, i + 8 + (int)k * 8);
                }
            }
            if (handler == "vide" && !h.HasVideo)
            {
                h.HasVideo = true;
                h.Width = tw != 0 ? tw : ew;
                h.Height = th != 0 ? th : eh;
                if (samples > 0 && mdTs > 0 && mdDur > 0)
                {
                    h.FrameRateNumerator = (uint)Math.Round(samples * (double)mdTs / mdDur * 1000);
                    h.FrameRateDenominator = 1000;
                }
            }
            else if (handler == "soun" && !sound)
            {
                sound = true;
                h.AudioChannels = ch;
                h.AudioSampleRate = rate;
            }
        }

        /// <summary>
        /// Reads the box header at i (within stop): on return i is its payload start and end its
        /// end. False at the end of the range or on a malformed size.
        /// </summary>
        static bool Next(byte[] b, ref int i, int stop, out string type, out int end)
        {
            type = null; end = stop;
            if (i + 8 > stop) return false;
            long size = U32(b, i), head = 8;
            type = Encoding.ASCII.GetString(b, i + 4, 4);
            if (size == 1)
            {
                if (i + 16 > stop) return false;
                size = (long)U64(b, i + 8); head = 16;
            }
            else if (size == 0) size = stop - i;
            if (size < head || i + size > stop) return false;
            end = (int)(i + size);
            i += (int)head;
            return true;
        }

        static void ReadFully(Stream s, byte[] buf, int count)
        {
            for (int got = 0, n; got < count; got += n)
                if ((n = s.Read(buf, got, count - got)) <= 0) throw new EndOfStreamException();
        }

        static uint U16(byte[] b, int i) { return (uint)(b[i] << 8 | b[i + 1]); }
        static uint U32(byte[] b, int i) { return (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]); }
        static ulong U64(byte[] b, int i) { return (ulong)U32(b, i) << 32 | U32(b, i + 4); }
    }
}
