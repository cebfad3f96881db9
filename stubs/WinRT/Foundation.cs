// Stands in for Windows.Foundation (WinRT): the async operation and typed event handler that the Bluetooth LE
// stand-in hands out. An operation is awaitable and turns into a Task with AsTask(ct), as WinRT's does.
using System.Runtime.CompilerServices;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask(CancellationToken cancellationToken = default);
        TaskAwaiter<TResult> GetAwaiter();
    }

    internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        public Task<TResult> AsTask(CancellationToken cancellationToken = default) => !cancellationToken.CanBeCanceled ? task
            : task.ContinueWith(t => t, cancellationToken, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default).Unwrap();

        public TaskAwaiter<TResult> GetAwaiter() => task.GetAwaiter();
    }

    internal static class AsyncOperation
    {
        // Runs work after a radio's latency, off the caller's thread.
        public static IAsyncOperation<T> Run<T>(int latencyMs, Func<T> work) =>
            new AsyncOperation<T>(Task.Run(async () => { await Task.Delay(latencyMs).ConfigureAwait(false); return work(); }));
    }
}
