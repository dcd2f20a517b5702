using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace FenneMex
{
    /// <summary>
    /// Awaiting with a timeout and a cancellation token. A default(TimeSpan) timeout means none.
    /// </summary>
    public static class AsyncEx
    {
        private static Task Delay(TimeSpan timeout, CancellationToken cancellationToken)
            => Task.Delay(timeout == default(TimeSpan) ? Timeout.InfiniteTimeSpan : timeout, cancellationToken);

        /// <summary>
        /// The exception to throw when the delay (a timeout or a cancellation) finished before the task.
        /// </summary>
        public static Exception ExceptionOfTimeoutOrCancellation(string tag, Task operation, Task delay, Task completed, CancellationToken cancellationToken)
        {
            // The abandoned operation's exception must not go unobserved.
            operation?.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            if (cancellationToken.IsCancellationRequested) { return new OperationCanceledException($"{tag} cancelled", cancellationToken); }
            return new TimeoutException($"{tag} timed out");
        }

        public static async Task<T> ExecuteWithCancel<T>(string tag, Task<T> task, TimeSpan timeout, CancellationToken cancellationToken)
        {
            await ExecuteWithCancel(tag, (Task)task, timeout, cancellationToken);
            return task.Result;
        }

        public static async Task ExecuteWithCancel(string tag, Task task, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var delay = Delay(timeout, cts.Token);
                var completed = await Task.WhenAny(task, delay);
                cts.Cancel();
                if (completed != task) { throw ExceptionOfTimeoutOrCancellation(tag, task, delay, completed, cancellationToken); }
                await task;
            }
        }

        public static async Task<WebResponse> GetResponseAsync(WebRequest request, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(request.Abort))
                return await ExecuteWithCancel("GetResponseAsync", request.GetResponseAsync(), timeout, cancellationToken);
        }

        public static async Task<Stream> GetRequestStreamAsync(WebRequest request, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(request.Abort))
                return await ExecuteWithCancel("GetRequestStreamAsync", request.GetRequestStreamAsync(), timeout, cancellationToken);
        }

        /// <summary>
        /// Copies until the end of the source; the timeout bounds each read and write, progress gets the
        /// bytes copied so far. Returns the number of bytes copied.
        /// </summary>
        public static async Task<long> CopyStream(Stream source, Stream destination, Action<long> progress, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var buffer = new byte[81920];
            long total = 0;
            while (true)
            {
                var n = await ExecuteWithCancel("CopyStream.Read", source.ReadAsync(buffer, 0, buffer.Length, cancellationToken), timeout, cancellationToken);
                if (n <= 0) { return total; }
                await ExecuteWithCancel("CopyStream.Write", destination.WriteAsync(buffer, 0, n, cancellationToken), timeout, cancellationToken);
                total += n;
                progress?.Invoke(total);
            }
        }
    }
}
