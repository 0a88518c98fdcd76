/*
 * Stand-in for the Windows Runtime members VideoShrink (src/ChatPanel.Media.cs) calls, so the
 * launcher builds and runs where there is no Windows Runtime (see Foundation.cs).
 * This file: encoding profiles. CreateFromFileAsync fills the video size and frame rate and the
 * audio channel count from the MP4's own header; the CreateMp4 preset is plain values that
 * VideoShrink overwrites.
 */
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Media.MediaProperties
{
    public enum VideoEncodingQuality { HD720p = 3 }

    public sealed class MediaRatio
    {
        public uint Numerator { get; set; }
        public uint Denominator { get; set; }
    }

    public sealed class VideoEncodingProperties
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        public uint Bitrate { get; set; }
        public MediaRatio FrameRate { get; } = new MediaRatio();
    }

    public sealed class AudioEncodingProperties
    {
        public uint SampleRate { get; set; }
        public uint ChannelCount { get; set; }
        public uint Bitrate { get; set; }

        public static AudioEncodingProperties CreateAac(uint sampleRate, uint channelCount, uint bitrate)
        {
            return new AudioEncodingProperties { SampleRate = sampleRate, ChannelCount = channelCount, Bitrate = bitrate };
        }
    }

    public sealed class MediaEncodingProfile
    {
        public VideoEncodingProperties Video { get; set; }
        public AudioEncodingProperties Audio { get; set; }

        /// <summary>Fails when the file is not an MP4/MOV this header reader understands.</summary>
        public static IAsyncOperation<MediaEncodingProfile> CreateFromFileAsync(StorageFile file)
        {
            return new StandInOperation<MediaEncodingProfile>(ct =>
            {
                var h = Mp4Header.Read(file.Path);
                var p = new MediaEncodingProfile();
                if (h.HasVideo)
                {
                    p.Video = new VideoEncodingProperties { Width = h.Width, Height = h.Height };
                    p.Video.FrameRate.Numerator = h.FrameRateNumerator;
                    p.Video.FrameRate.Denominator = h.FrameRateDenominator;
                }
                if (h.AudioChannels != 0)
                    p.Audio = new AudioEncodingProperties { ChannelCount = h.AudioChannels, SampleRate = h.AudioSampleRate };
                return p;
            });
        }

        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality)
        {
            var p = new MediaEncodingProfile
            {
                Video = new VideoEncodingProperties { Width = 1280, Height = 720, Bitrate = 5000000 },
                Audio = AudioEncodingProperties.CreateAac(48000, 2, 192000),
            };
            p.Video.FrameRate.Numerator = 30;
            p.Video.FrameRate.Denominator = 1;
            return p;
        }
    }
}
