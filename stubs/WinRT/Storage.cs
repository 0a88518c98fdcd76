/*
 * Stand-in for the Windows Runtime members VideoShrink (src/ChatPanel.Media.cs) calls, so the
 * launcher builds and runs where there is no Windows Runtime (see Foundation.cs).
 * This file: StorageFile and StorageFolder over plain paths, and the file properties. Video
 * properties come from the MP4's own header (Mp4Header.cs). There is no frame decoder, so
 * GetThumbnailAsync gives a placeholder picture (a dark BMP) in the clip's shape.
 */
using System;
using System.IO;
using Windows.Foundation;
using Windows.Storage.FileProperties;

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        ReplaceExisting = 1,
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path) { Path = path; }

        public string Path { get; }

        public StorageItemContentProperties Properties { get { return new StorageItemContentProperties(this); } }

        /// <summary>Like the real one: the path must be absolute and the file must exist.</summary>
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return new StandInOperation<StorageFile>(ct =>
            {
                if (string.IsNullOrEmpty(path) || !System.IO.Path.IsPathRooted(path))
                    throw new ArgumentException("The path must be absolute.", nameof(path));
                if (!File.Exists(path)) throw new FileNotFoundException("File not found.", path);
                return new StorageFile(System.IO.Path.GetFullPath(path));
            });
        }

        public IAsyncOperation<StorageItemThumbnail> GetThumbnailAsync(ThumbnailMode mode, uint requestedSize, ThumbnailOptions options)
        {
            return new StandInOperation<StorageItemThumbnail>(ct =>
            {
                if (!File.Exists(Path)) throw new FileNotFoundException("File not found.", Path);
                var h = Mp4Header.Read(Path);
                if (!h.HasVideo || h.Width == 0 || h.Height == 0) return null;
                // The longer side becomes requestedSize: 640 for a 1280×720 clip gives 640×360.
                double s = (double)requestedSize / Math.Max(h.Width, h.Height);
                return new StorageItemThumbnail(new MemoryStream(Bmp(Math.Max(1, (int)Math.Round(h.Width * s)), Math.Max(1, (int)Math.Round(h.Height * s)))), ThumbnailType.Image);
            });
        }

        /// <summary>A 24-bit BMP of w×h, dark blue-grey getting lighter towards the top.</summary>
        static byte[] Bmp(int w, int h)
        {
            int row = (w * 3 + 3) & ~3;
            var b = new byte[54 + row * h];
            Action<int, int> put = (at, v) => { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24); };
            b[0] = (byte)'B'; b[1] = (byte)'M';
            put(2, b.Length); put(10, 54); put(14, 40); put(18, w); put(22, h);
            b[26] = 1; b[28] = 24;
            put(34, row * h);
            for (int y = 0; y < h; y++)            // rows are stored bottom-up
                for (int x = 0, v = 24 + 40 * y / h; x < w; x++)
                {
                    int at = 54 + y * row + x * 3;
                    b[at] = (byte)(v + 14); b[at + 1] = (byte)(v + 4); b[at + 2] = (byte)v;
                }
            return b;
        }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path) { Path = path; }

        public string Path { get; }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return new StandInOperation<StorageFolder>(ct =>
            {
                if (string.IsNullOrEmpty(path) || !System.IO.Path.IsPathRooted(path))
                    throw new ArgumentException("The path must be absolute.", nameof(path));
                if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Folder not found: " + path);
                return new StorageFolder(System.IO.Path.GetFullPath(path));
            });
        }

        /// <summary>ReplaceExisting leaves an empty file under that name.</summary>
        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            return new StandInOperation<StorageFile>(ct =>
            {
                string p = System.IO.Path.Combine(Path, desiredName);
                using (new FileStream(p, FileMode.Create, FileAccess.Write)) { }
                return new StorageFile(p);
            });
        }
    }
}

namespace Windows.Storage.FileProperties
{
    public enum ThumbnailMode { VideosView = 1 }

    [Flags]
    public enum ThumbnailOptions : uint { ResizeThumbnail = 2 }

    public enum ThumbnailType { Image = 0, Icon = 1 }

    public sealed class StorageItemContentProperties
    {
        readonly StorageFile _file;
        internal StorageItemContentProperties(StorageFile file) { _file = file; }

        /// <summary>Fails when the file is not an MP4/MOV this header reader understands.</summary>
        public IAsyncOperation<VideoProperties> GetVideoPropertiesAsync()
        {
            return new StandInOperation<VideoProperties>(ct =>
            {
                var h = Mp4Header.Read(_file.Path);
                return new VideoProperties { Duration = h.Duration, Width = h.Width, Height = h.Height };
            });
        }
    }

    public sealed class VideoProperties
    {
        public TimeSpan Duration { get; internal set; }
        public uint Width { get; internal set; }
        public uint Height { get; internal set; }
    }

    public sealed class StorageItemThumbnail : IDisposable
    {
        internal StorageItemThumbnail(Stream data, ThumbnailType type) { Data = data; Type = type; }

        internal Stream Data { get; }

        public ThumbnailType Type { get; }

        public void Dispose() { Data.Dispose(); }
    }
}
