/*
 * Queues in-memory file contents from any thread and writes them one at a time on the thread that
 * calls Run, which blocks until it stops. Upload adds requests to a shared blocking queue. Run
 * takes them in order, writes each file and completes the optional TaskCompletionSource. Stop adds
 * a null marker. Run must already be running before Upload is called, because Upload checks
 * IsRunning for each request.
 */
using FenneMex.U;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace FenneMex.MapServer
{
    public class LocalFileUploader
    {
        public bool IsRunning { get; private set; } = false;

        /// <summary>
        /// Unbounded queue shared by any number of Upload callers and the single Run loop; null
        /// entries are stop markers.
        /// </summary>
        BlockingCollection<FileItem> _Queue = new BlockingCollection<FileItem>();
        private readonly Action<string, string> Log;

        public LocalFileUploader(Action<string,string> log)
        {
            Log = log;
        }

        public void Run(CancellationToken cancellationToken)
        {
            IsRunning = true;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Blocks until an item arrives; a cancellation while waiting makes TryTake
                    // throw OperationCanceledException, which leaves Run through the finally
                    // block.
                    if (_Queue.TryTake(out FileItem itm, -1, cancellationToken))
                    {
                        // A null item, as queued by Stop, ends the loop; items already queued
                        // behind it stay unwritten and fail below.
                        if (itm == null || string.IsNullOrWhiteSpace(itm.DestinationFilePath) || itm.SourceData == null)
                        {
                            // An item with a blank path or no data also ends the loop, just like
                            // the null from Stop.
                            Log.Invoke("LocalFileUploader", "Stopping after request.");
                            return;
                        }

                        try
                        {
                            // OpenOrCreate keeps an existing file's bytes, so SetLength after the
                            // copy cuts off any tail left from a longer old file.
                            using (var targetFile = FileUtils.NewFileStream(itm.DestinationFilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read|FileShare.Write|FileShare.Delete))
                            {
                                // Rewinds so the whole stream is written, wherever the caller left
                                // its position.
                                itm.SourceData.Position = 0;
                                itm.SourceData.CopyTo(targetFile);
                                targetFile.SetLength(itm.SourceData.Length);
                            }
                            // Completion is signalled only after the using block has closed the
                            // file.
                            itm.TaskCompletion?.SetResult(true);
                            Log.Invoke("LocalFileUploader", FormattableString.Invariant($"Wrote {itm.DestinationFilePath}"));
                        }
                        catch(Exception ex)
                        {
                            Log.Invoke("LocalFileUploader", FormattableString.Invariant($"Cannot write {itm.DestinationFilePath} because: {ex.Message}"));
                            // A failed write only fails this request; the loop goes on with the
                            // next item.
                            itm.TaskCompletion?.SetException(ex);
                        }
                    }
                    else
                    {
                        Log.Invoke("LocalFileUploader", $"Stopping after fetch failure.");
                        return;
                    }
                }
            }
            finally
            {
                IsRunning = false;
                // Requests left in the queue fail, so no caller waits for them.
                while (_Queue.TryTake(out FileItem left))
                    left?.TaskCompletion?.TrySetException(new InvalidOperationException("LocalFileUploader stopped"));
            }
        }

        /// <summary>
        /// Run reads sourceData later on its own thread, so the caller should leave the stream
        /// unchanged until taskCompletion completes.
        /// </summary>
        public void Upload(string destinationFilepath, MemoryStream sourceData, TaskCompletionSource<bool> taskCompletion = null)
        {
            // Requests that arrive before Run starts or after it ends are logged and dropped, and
            // their TaskCompletion fails.
            if (!IsRunning)
            {
                Log?.Invoke("LocalFileUploader", FormattableString.Invariant($"Problem: got a request to write a file when not running: {destinationFilepath} of length {sourceData.Length} bytes."));
                taskCompletion?.TrySetException(new InvalidOperationException("LocalFileUploader not running"));
                return;
            }
            _Queue.Add(new FileItem() { DestinationFilePath = destinationFilepath, SourceData = sourceData, TaskCompletion=taskCompletion });
        }

        public void Stop()
        {
            // Items queued before this marker are still written before Run returns; if Run has not
            // started, the marker stays queued and ends Run at its first take.
            _Queue.Add(null); // null packet interpreted as request to stop thread.
        }

        class FileItem
        {
            public string DestinationFilePath;
            public MemoryStream SourceData;
            public TaskCompletionSource<bool> TaskCompletion;
        }
    }
}
