/*
 * Stand-in for the Windows Runtime members VideoShrink (src/ChatPanel.Media.cs) calls, so the
 * launcher builds and runs where there is no Windows Runtime (dotnet build on Linux, Mono).
 * It is not the Windows Runtime: it cannot decode or re-encode video. It reads the size,
 * duration and tracks from an MP4/MOV file's own header, and its "transcoder" writes the output
 * file as a byte copy of the input (see Transcoding.cs).
 * This file: the async operation types and the AsTask/GetAwaiter/AsStreamForRead extensions.
 * An operation starts when it is first awaited or turned into a task, and runs once.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult> { }

    public interface IAsyncActionWithProgress<TProgress> { }

    internal sealed class StandInOperation<TResult> : IAsyncOperation<TResult>
    {
        readonly Func<CancellationToken, TResult> _work;
        Task<TResult> _task;
        internal StandInOperation(Func<CancellationToken, TResult> work) { _work = work; }

        internal Task<TResult> Start(CancellationToken ct)
        {
            lock (this)
                return _task ?? (_task = Task.Run(() => _work(ct), ct));
        }
    }

    internal sealed class StandInAction<TProgress> : IAsyncActionWithProgress<TProgress>
    {
        readonly Action<CancellationToken, IProgress<TProgress>> _work;
        Task _task;
        internal StandInAction(Action<CancellationToken, IProgress<TProgress>> work) { _work = work; }

        internal Task Start(CancellationToken ct, IProgress<TProgress> progress)
        {
            lock (this)
                return _task ?? (_task = Task.Run(() => _work(ct, progress), ct));
        }
    }
}

namespace System
{
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask(CancellationToken.None);
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return ((StandInOperation<TResult>)source).Start(cancellationToken);
        }

        public static Task AsTask<TProgress>(this IAsyncActionWithProgress<TProgress> source,
            CancellationToken cancellationToken, IProgress<TProgress> progress)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            return ((StandInAction<TProgress>)source).Start(cancellationToken, progress);
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter GetAwaiter<TProgress>(this IAsyncActionWithProgress<TProgress> source)
        {
            return source.AsTask(CancellationToken.None, null).GetAwaiter();
        }
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>The thumbnail's data as a readable .NET stream.</summary>
        public static Stream AsStreamForRead(this global::Windows.Storage.FileProperties.StorageItemThumbnail windowsRuntimeStream)
        {
            if (windowsRuntimeStream == null) throw new ArgumentNullException(nameof(windowsRuntimeStream));
            return windowsRuntimeStream.Data;
        }
    }
}
