/*
 * Uploads, appends and deletes files on a web server in the background, grouping requests into
 * multipart POSTs. Public methods only post messages into a buffer block. A loop started by the
 * constructor opens a session, fetches the server's limits, then drains the block and merges
 * messages with the same path and operation into batch entries. A batch is sent when its oldest
 * message nears one second of age, when it reaches the server's entry limit, on an explicit flush,
 * or before a message that would push it past the server's size limit; that message is then sent
 * alone, in chunks if needed. Each message's completion source gets the server's per-file answer,
 * and a failed session is retried after a growing pause.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace FenneMex.Internet {
    /// <summary>
    /// One instance serves one upload URL and runs its own background loop from construction until
    /// disposal; the public request methods only enqueue and return.
    /// </summary>
    public class WebServerUploader: PropertyChangedNotifier, IDisposable {
        /// <summary>
        /// Hands the Log delegate to U.ExceptionLogger together with the given prefix, message and
        /// exception.
        /// </summary>
        internal void LogException(string prefix, string message, Exception exception) {
            U.ExceptionLogger.Log(Log, prefix, message, exception);
        }

        /// <summary>
        /// Set true once a session has fetched the server settings and starts taking requests.
        /// RunAsync sets it false each time a session ends, so it stays false during the pause
        /// between reconnections.
        /// </summary>
        public bool IsRunning {
            get { return _IsRunning; }
            private set { SetPropertyAndNotifyIfNeeded(ref _IsRunning, value); }
        }

        /// <summary>
        /// Holds the settings of the most recent successful fetch; null until the first session
        /// gets them, and replaced at the start of each later session.
        /// </summary>
        public WebServerConfiguration ServerConfiguration {
            get => _ServerConfiguration;
            private set { SetPropertyAndNotifyIfNeeded(ref _ServerConfiguration, value); }
        }

        /// <summary>
        /// Overwrite, Append and Delete name a file change. The two flush values carry no path or
        /// content and only drain the batch; the second also asks the server to purge its test
        /// directory.
        /// </summary>
        enum FileOperation {
            Overwrite, Append, Delete, FlushQueue,
            FlushQueueAndPurgeTestDirectory
        }

        readonly struct FileProcessingMessage {
            /// <summary>
            /// Stamped when the request is posted, not when it is received; the age of a batch is
            /// measured from its oldest message's stamp.
            /// </summary>
            public readonly DateTime StartTimeUtc;
            public readonly FileOperation Operation;
            public readonly string Filepath;
            /// <summary>
            /// Null for deletes and flushes. For uploads the stream is read later on the background
            /// task, so it must stay readable and report its Length, and the caller must not move
            /// or dispose it until the request is done.
            /// </summary>
            public readonly Stream Content;
            /// <summary>
            /// Null for the Post* methods, which is why every completion below goes through ?.
            /// </summary>
            public readonly TaskCompletionSource<string> CompletionSource;

            public FileProcessingMessage(FileOperation operation, string path, Stream content,
                    TaskCompletionSource<string> completionSource) {
                StartTimeUtc = DateTime.UtcNow;
                Operation = operation;
                Filepath = path;
                Content = content;
                CompletionSource = completionSource;
            }
        }

        /// <summary>
        /// Bytes added to the size estimate of each batch entry. It is also counted as the whole
        /// size of a request without content and added as slack to the chunk buffer.
        /// </summary>
        private const int OVERHEAD_PER_FILE = 1024;

        /// <summary>
        /// One batch entry: a run of messages for the same path and the same operation that goes
        /// out as a single part of the multipart POST. Messages is never empty, since the
        /// constructor adds the first one.
        /// </summary>
        class AggregateProcessingRequest {
            public readonly List<FileProcessingMessage> Messages;
            public long TotalSize;
            /// <summary>
            /// Operation and path come from the first message; RunOneConnectionUnsafe only appends
            /// messages that match both.
            /// </summary>
            public FileOperation Operation => Messages[0].Operation;
            public string Filepath => Messages[0].Filepath;
            public AggregateProcessingRequest(FileProcessingMessage msg) {
                // Convenience function to create a new element of the batch
                Messages = new List<FileProcessingMessage>();
                Messages.Add(msg);
                // The overhead is counted once per entry; messages merged later add only their
                // content length. Example: a first append of 500 bytes gives 1524, and a second of
                // 300 makes it 1824.
                TotalSize = msg.Content == null ? OVERHEAD_PER_FILE : msg.Content.Length + OVERHEAD_PER_FILE;
            }

            /// <summary>
            /// Used when a message can't join an existing entry, so it always makes a new entry at
            /// the end of the batch and returns it.
            /// </summary>
            public static AggregateProcessingRequest CreateAndAdd(List<AggregateProcessingRequest> batch, FileProcessingMessage msg) {
                var req = new AggregateProcessingRequest(msg);
                batch.Add(req);
                return req;
            }
        }

        /// <summary>
        /// Limits the server reports as JSON when its upload URL is fetched. The upload loop uses
        /// max_file_uploads as the most entries per batch and post_max_size as the byte bound on a
        /// batch or chunk.
        /// </summary>
        [JsonObject]
        public class WebServerConfiguration {
            /// <summary>
            /// Populate gives a field that is missing from the JSON the value of its DefaultValue
            /// attribute instead of the type default of zero.
            /// </summary>
            public static readonly JsonSerializerSettings MyJsonSettings = new JsonSerializerSettings {
                DefaultValueHandling=DefaultValueHandling.Populate
            };
            [JsonProperty] [System.ComponentModel.DefaultValue(20)]
            public readonly int max_file_uploads;
            /// <summary>
            /// 32 MiB, that is 33554432 bytes, when the server does not send it.
            /// </summary>
            [JsonProperty] [System.ComponentModel.DefaultValue(1024*1024*32)]
            public readonly int post_max_size;
            [JsonProperty]
            public readonly string test_directory_path;

            /// <summary>
            /// GETs the upload URL itself and parses the reply. Any HTTP or JSON failure propagates
            /// to the retry loop in RunOneConnectionUnsafe.
            /// </summary>
            public static async Task<WebServerConfiguration> Fetch(HttpClient httpClient, string queryUrl, CancellationToken cancellationToken) {
                string jsonString = await httpClient.GetStringAsync(queryUrl);
                return JsonConvert.DeserializeObject<WebServerConfiguration>(jsonString, MyJsonSettings);
            }

            /// <summary>
            /// Deserialized from an empty object, so it holds 20 uploads, 33554432 bytes and a null
            /// test_directory_path.
            /// </summary>
            public static readonly WebServerConfiguration Default = JsonConvert.DeserializeObject<WebServerConfiguration>("{}", MyJsonSettings);
        }

        /// <summary>
        /// The only channel from the public methods to the background loop. It keeps messages in
        /// posting order, and the loop takes them one at a time.
        /// </summary>
        BufferBlock<FileProcessingMessage> _ProcessingRequests = new BufferBlock<FileProcessingMessage>();
        // A receive still pending when a session ends by an exception; the next session takes its
        // message.
        Task<FileProcessingMessage> _PendingReceive;
        /// <summary>
        /// Its token is given to the loop at construction and cancelled by Dispose, which makes the
        /// loop stop at its next cancellation check or cancellable wait.
        /// </summary>
        CancellationTokenSource _CTS = new CancellationTokenSource();
        /// <summary>
        /// The background loop started by the constructor; nothing here awaits it.
        /// </summary>
        Task _Task;
        readonly Action<string, string> Log;
        readonly string _UploadUrl;
        /// <summary>
        /// Supplied by the caller; it gets the server settings or the exception of the first
        /// session, and no later outcome.
        /// </summary>
        readonly TaskCompletionSource<WebServerConfiguration> _UserStartupTcs;
        /// <summary>
        /// Marks that the first session's outcome has been reported, so neither startup source is
        /// set twice.
        /// </summary>
        readonly TaskCompletionSource<string> _StartupTcs = new TaskCompletionSource<string>();
        readonly System.Net.Http.Headers.AuthenticationHeaderValue _Authentication;
        private bool _IsDisposed = false;
        /// <summary>
        /// Shared by all chunked uploads and only ever grown, never shrunk; it is used only from
        /// the background task.
        /// </summary>
        private byte[] _ChunkBuffer; // allocate 10% larger buffer to avoid thrashing
        /// <summary>
        /// Put before the file path in the query value: overwrite, append and delete.
        /// </summary>
        const string PREFIX_OVERWRITE = "=";
        const string PREFIX_APPEND = "+";
        const string PREFIX_DELETE = "-";
        const string RESPONSE_OK = "OK";

        static readonly TimeSpan RETRY_DELAY = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Tries per session to fetch the server settings, made one after another without a pause.
        /// </summary>
        const int SERVER_MAX_RETRIES = 3;
        /// <summary>
        /// A batch is flushed once its oldest message reaches this age. Past the 0.9 s watermark it
        /// is flushed at once instead of waiting out the remaining time.
        /// </summary>
        static readonly TimeSpan DELAY_MAX = TimeSpan.FromSeconds(1);
        static readonly TimeSpan DELAY_MAX_WATERMARK = TimeSpan.FromSeconds(DELAY_MAX.TotalSeconds * 0.9);
        /// <summary>
        /// Form field names and query keys are this prefix plus the entry's index in the batch, as
        /// uf_0, uf_1 and so on; the server answers with lines keyed the same way.
        /// </summary>
        const string UPFILE_PREFIX = "uf_";
        const string PURGE_TEST_DIRECTTORY_PARAMETER = "purgetTestDirectory";
        private bool _IsRunning;
        private WebServerConfiguration _ServerConfiguration;
        /// <summary>
        /// Splitting on both characters with empty entries removed handles replies with either CRLF
        /// or LF line ends.
        /// </summary>
        static readonly char[] NEWLINES = "\r\n".ToCharArray();

        /// <summary>
        /// Starts the background loop at once on the thread pool, so requests may be posted right
        /// after construction; they wait in the buffer block until a session has fetched the server
        /// settings.
        /// </summary>
        public WebServerUploader(string uploadUrl, Action<string, string> log, System.Net.Http.Headers.AuthenticationHeaderValue authentication=null,
                TaskCompletionSource<WebServerConfiguration> userStartupTcs=null) {
            _UploadUrl = uploadUrl;
            _UserStartupTcs = userStartupTcs;
            _Authentication = authentication;
            Log = log;
            _Task = Task.Run(()=>RunAsync(_CTS.Token));
        }

        /// <summary>
        /// Uploads one message, or one byte range of it, as a single-part POST. It returns the
        /// server's reason text for part uf_0, or an error string. Used only for messages too large
        /// to join the batch: streamOffset and streamLength pick the range, and
        /// RunOneConnectionUnsafe calls it once per chunk, in order.
        /// </summary>
        async Task<string> FlushFileProcessingMessageAsync(FileProcessingMessage msg, long streamOffset, int streamLength, HttpClient httpClient, CancellationToken cancellationToken) {
            Stream contentStream;
            // The stream is sent as it is only when the range covers it from start to end; any
            // other range is copied into _ChunkBuffer.
            if (streamOffset==0 && streamLength==(msg.Content==null ? 0 : msg.Content.Length)) {
                // send the entire content
                contentStream = msg.Content;
            } else {
                // send the sub-content
                if (_ChunkBuffer == null || _ChunkBuffer.Length < streamLength) {
                    // Grows to about 11% above the chunk, plus the overhead. Example: a
                    // 30000000-byte chunk gives 33333333 + 1024 = 33334357 bytes, so later chunks
                    // of that size reuse it.
                    _ChunkBuffer = new byte[10 * streamLength / 9 + OVERHEAD_PER_FILE];
                }
                // A seek is needed only when the stream is not already at the chunk start; chunks
                // come in order, so after each full read the position already matches the next
                // offset.
                if (msg.Content.Position != streamOffset) {
                    msg.Content.Seek(streamOffset, SeekOrigin.Begin);
                }
                // Read may return fewer bytes than asked, so this loops until the chunk is full or
                // the stream ends.
                for (int read = 0, n; read < streamLength && (n = msg.Content.Read(_ChunkBuffer, read, streamLength - read)) > 0; read += n) { }

                // Wraps only the first streamLength bytes of the buffer, which may be longer.
                contentStream = new MemoryStream(_ChunkBuffer, 0, streamLength);
            }

            var uploadUrl = new StringBuilder();
            uploadUrl.Append(_UploadUrl);
            using (var form = new MultipartFormDataContent()) {
                // The part after the last '/' becomes the multipart file name. A path without '/'
                // gives LastIndexOf -1 and so keeps the whole path. Example: logs/a.txt gives
                // a.txt.
                var relativeFilepath = msg.Filepath.Substring(msg.Filepath.LastIndexOf('/') + 1);
                string prefix = null;
                bool isOverwrite = msg.Operation == FileOperation.Overwrite;
                if (isOverwrite || msg.Operation == FileOperation.Append) {
                    form.Add(new StreamContent(contentStream), UPFILE_PREFIX + 0, relativeFilepath);
                    // Only the first chunk of an overwrite uses '='. Every later chunk, and every
                    // chunk of an append, uses '+' so the server adds it to what came before.
                    prefix = isOverwrite && streamOffset==0 ? PREFIX_OVERWRITE : PREFIX_APPEND;
                } else {
                    // Deletes and flushes have no content and are not routed here by the loop;
                    // they would only get this error string.
                    Log("WebServerUploader", $"Unknown operation {msg.Operation} on a file {msg.Filepath}");
                    return $"FlushFileProcessingMessageAsync: Invalid operation {msg.Operation} on a file {msg.Filepath}";
                }
                uploadUrl.Append('?');
                uploadUrl.Append(UPFILE_PREFIX + 0);
                uploadUrl.Append('=');
                // The query value is the prefix plus the full path, escaped. Example: overwriting
                // logs/a.txt gives ?uf_0=%3Dlogs%2Fa.txt.
                uploadUrl.Append(Uri.EscapeDataString(prefix + msg.Filepath));

                string url = uploadUrl.ToString();
                using (var rq = new HttpRequestMessage(HttpMethod.Post, url) { Content = form })
                using (var response = await httpClient.SendAsync(rq)) {
                    // A non-success status throws HttpRequestException, which reaches the caller's
                    // catch in RunOneConnectionUnsafe.
                    response.EnsureSuccessStatusCode();
                    var content = await response.Content.ReadAsStringAsync();
                    string[] responses = content.Split(NEWLINES, StringSplitOptions.RemoveEmptyEntries);
                    string fileUploadKey = UPFILE_PREFIX + 0;
                    foreach (var r in responses) {
                        // Takes the first line of the form uf_0:reason; the colon check keeps a
                        // line such as uf_01:OK from matching.
                        if (r.Length > fileUploadKey.Length && r.StartsWith(fileUploadKey) && r[fileUploadKey.Length] == ':') {
                            return r.Substring(fileUploadKey.Length + 1).Trim();
                        }
                    }
                }
            }
            // Reached when no line answers uf_0.
            return "Unrecognized response from the web server";
        }

        /// <summary>
        /// Sends every batch entry in one multipart POST and completes each entry's messages from
        /// the server's per-entry reply lines. The batch is empty afterwards whether or not the
        /// send worked. It returns at once on an empty batch, so callers may call it freely.
        /// </summary>
        async Task FlushQueueIfAnyAsync(List<AggregateProcessingRequest> batch, HttpClient httpClient, CancellationToken cancellationToken) {
            if (batch.Count == 0) { return; }
            try {
                // Build the URL
                var uploadUrl = new StringBuilder();
                uploadUrl.Append(_UploadUrl);
                string[] fileUploadKeys = new string[batch.Count];
                bool first = true;
                using (var form = new MultipartFormDataContent()) {
                    for (int i = 0; i < batch.Count; ++i) {
                        AggregateProcessingRequest x = batch[i];
                        // The batch index is the key, and the reply lines refer back to entries by
                        // it.
                        string fileUploadKey = $"{UPFILE_PREFIX}{i}";
                        fileUploadKeys[i] = fileUploadKey;
                        var relativeFilepath = x.Filepath.Substring(x.Filepath.LastIndexOf('/') + 1);
                        string prefix = null; // add file
                        switch (x.Operation) {
                            case FileOperation.FlushQueue:
                                // no-op
                            break;
                            case FileOperation.FlushQueueAndPurgeTestDirectory:
                                // handled by caller
                            break;
                            case FileOperation.Overwrite: {
                                // Only the last message's content is sent, since each overwrite
                                // replaces the file; the earlier messages still get the entry's
                                // result.
                                var content = new StreamContent(x.Messages.Last().Content);
                                form.Add(content, fileUploadKey, relativeFilepath);
                                prefix = PREFIX_OVERWRITE;
                                }
                            break;
                            case FileOperation.Append: {
                                StreamContent content;
                                if (x.Messages.Count == 1) {
                                    content = new StreamContent(x.Messages[0].Content);
                                } else {
                                    // Several appends to one path are joined in posting order into
                                    // one stream, so the server gets a single append per entry.
                                    // Example: appends of abc and de send abcde.
                                    var stream = new MemoryStream();
                                    foreach (var m in x.Messages) { m.Content.CopyTo(stream); }
                                    stream.Seek(0, SeekOrigin.Begin);
                                    content = new StreamContent(stream);
                                }
                                form.Add(content, fileUploadKey, relativeFilepath);
                                prefix = PREFIX_APPEND;
                            }
                            break;
                            // A delete sends no form part; the request lives only in the query
                            // string.
                            case FileOperation.Delete:
                                prefix = PREFIX_DELETE;
                            break;
                            default:
                                Log("WebServerUploader", $"Unknown operation {x.Operation} on a file {x.Filepath}");
                            break;
                        } // switch (x.Operation)

                        // Entries without a prefix stay out of the query but keep their index, so
                        // the keys of later entries still match their batch positions.
                        if (!string.IsNullOrWhiteSpace(prefix)) {
                            if (first) { uploadUrl.Append('?'); } else { uploadUrl.Append('&'); }
                            first = false;
                            uploadUrl.Append(fileUploadKey);
                            uploadUrl.Append('=');
                            uploadUrl.Append(Uri.EscapeDataString(prefix + x.Filepath));
                        }
                    } // for i
                    string url = uploadUrl.ToString();
                    using (var rq = new HttpRequestMessage(HttpMethod.Post, url) { Content = form })
                    using (var response = await httpClient.SendAsync(rq)) {
                        response.EnsureSuccessStatusCode();
                        var content = await response.Content.ReadAsStringAsync();
                        string[] responses = content.Split(NEWLINES, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var r in responses) {
                            // Each reply line is read as uf_<index>:<reason>. The characters from
                            // position 3 up to the first colon are parsed as the index. Example:
                            // uf_12:OK gives entry 12 with reason OK.
                            int next_colon = r.IndexOf(':');
                            if (next_colon > UPFILE_PREFIX.Length) {
                                string index = r.Substring(UPFILE_PREFIX.Length, next_colon - UPFILE_PREFIX.Length);
                                int idx = -1;
                                if (!int.TryParse(index, out idx)) {
                                    Log("WebServerUploader", $"Unrecognized response: {r}");
                                    continue;
                                }
                                // An index outside the batch is logged and skipped, so a stray
                                // line can't complete another entry.
                                if (idx < 0 || idx >= batch.Count) {
                                    Log("WebServerUploader", $"Invalid response received: {r}");
                                    continue;
                                }
                                AggregateProcessingRequest request = batch[idx];
                                string upload_reason = r.Substring(next_colon + 1).Trim();
                                // An empty reason counts as success, as does OK.
                                if (string.IsNullOrEmpty(upload_reason) || string.Equals(upload_reason, RESPONSE_OK)) {
                                    // notify clients that their files have been successfuly uploaded
                                    foreach (var m in request.Messages) {
                                        m.CompletionSource?.TrySetResult(upload_reason);
                                    }
                                } else {
                                    // notify cliends that their files have NOT been uploaded
                                    foreach (var m in request.Messages) {
                                        // Any other reason fails every message of that entry with
                                        // an ApplicationException naming the operation, path and
                                        // reason.
                                        var msg = $"WebServerUploader: {request.Operation} on {request.Filepath} FAILED because: {upload_reason}";
                                        Log("WebServerUploader", msg);
                                        m.CompletionSource?.TrySetException(new ApplicationException(msg));
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception exc) when(!cancellationToken.IsCancellationRequested) {
                // The filter lets exceptions raised after cancellation pass straight out without
                // touching the completion sources.
                HttpRequestException httpReqExc = exc as HttpRequestException;
                if (!cancellationToken.IsCancellationRequested) {
                    // need exception if not cancelled on purpose
                    LogException("WebServerUploader", "FlushQueueIfAnyAsync", exc);
                }
                // Any exception cancels every caller in the batch. An HttpRequestException is also
                // rethrown, which ends this connection so RunAsync reconnects. Other exceptions are
                // logged and not rethrown.
                // ensure that all TaskCompletionSources complete
                foreach (var req in batch) {
                    foreach (var m in req.Messages) {
                        // Callers see a canceled task rather than the exception that caused it.
                        m.CompletionSource?.TrySetCanceled(cancellationToken);
                    }
                }
                if (cancellationToken.IsCancellationRequested || httpReqExc!=null) {
                    throw;
                }
            } finally {
                // Runs on every exit, so a failed batch is dropped and never resent.
                batch.Clear();
            }
        }

        /// <summary>
        /// Runs one session on one HttpClient. It fetches the server settings, reports startup,
        /// then loops taking requests and decides for each whether to batch it, send it alone or
        /// flush. Any exception leaves it and reaches RunAsync, which reconnects.
        /// </summary>
        async Task RunOneConnectionUnsafe(HttpClient httpClient, List<AggregateProcessingRequest> batch, int sessionCount, CancellationToken cancellationToken) {
            Task taskTimeout = null;
            // Null on the first session; a fresh receive is started inside the loop when none is
            // pending.
            Task<FileProcessingMessage> taskReceive = _PendingReceive;

            // Initialize the upload by quering some settings from the server
            if (_Authentication != null) {
                // Sent on every request of this client, the settings fetch included.
                httpClient.DefaultRequestHeaders.Authorization = _Authentication;
            }
            WebServerConfiguration serverSettings = null;
            Exception exceptionCaught = null;
            // Stops at the first success. After three failures, the exception kept is the first
            // one.
            for (int nRetries = 0; nRetries < SERVER_MAX_RETRIES && serverSettings==null; ++nRetries) {
                try {
                    serverSettings = await WebServerConfiguration.Fetch(httpClient, _UploadUrl, cancellationToken);
                } catch (Exception exc) {
                    if (exceptionCaught == null) { exceptionCaught = exc; }
                    Log("WebServerUploader", $"Failed to query server settings from {_UploadUrl} because: {Utils.InnermostMessage(exc)}");
                }
            }
            if (serverSettings == null) {
                Log("WebServerUploader", $"Failed to fetch server settings because: {Utils.InnermostMessage(exceptionCaught)}");
                // Only the first session reports to the startup sources; a failure in a later
                // session is only logged.
                if (!_StartupTcs.Task.IsCompleted) {
                    _StartupTcs.SetException(exceptionCaught);
                    _UserStartupTcs?.SetException(exceptionCaught);
                }
                // Ends the session; RunAsync then waits out its pause and tries again.
                throw exceptionCaught;
            }
            ServerConfiguration = serverSettings;
            if (!_StartupTcs.Task.IsCompleted) {
                _StartupTcs.SetResult(RESPONSE_OK);
                _UserStartupTcs?.SetResult(serverSettings);
            }

            if (sessionCount > 0) {
                Log("WebServerUploader", "Connection to web server restored");
            }
            IsRunning = true;
            while (!cancellationToken.IsCancellationRequested) {
                // check to see if the batch is about to expire
                if (taskTimeout == null && batch.Count > 0) {
                    DateTime batch_time_created = batch[0].Messages[0].StartTimeUtc;
                    var time_now = DateTime.UtcNow;
                    var time_elapsed = time_now.Subtract(batch_time_created);
                    // Age is taken from the oldest message. Example: a first message posted 0.3 s
                    // ago sets a 0.7 s timer; one posted 0.95 s ago is past the 0.9 s watermark
                    // and is flushed now.
                    if (time_elapsed > DELAY_MAX_WATERMARK) {
                        // flush batch now
                        await FlushQueueIfAnyAsync(batch, httpClient, cancellationToken);
                        continue;
                    } else {
                        var time_to_wait = DELAY_MAX.Subtract(time_elapsed);
                        taskTimeout = Task.Delay(time_to_wait, cancellationToken);
                    }
                }

                // Get the next element
                if (taskReceive == null) {
                    // Stored in _PendingReceive as well, so an exception before the message is
                    // taken leaves it for the next session.
                    taskReceive = _PendingReceive = _ProcessingRequests.ReceiveAsync(cancellationToken);
                }

                Task first_completed;
                // With no timer there is nothing to wait for but the next message.
                if (taskTimeout == null) {
                    await taskReceive;
                    first_completed = taskReceive;
                } else {
                    // WhenAny returns whichever task finishes first without throwing, so a
                    // canceled delay also arrives here as a finished task.
                    first_completed = await Task.WhenAny(taskReceive, taskTimeout);
                }
                if (first_completed == taskReceive) {
                    var fpm = taskReceive.Result;
                    // Clearing both marks the message as taken, so a failure from here on won't
                    // make the next session process it again.
                    taskReceive = _PendingReceive = null; // below we should either call flush, or push into the queue

                    // A flush first sends what is batched and only then completes its own source.
                    // Its task therefore ends after every request posted before it has been sent
                    // or has failed.
                    if (fpm.Operation == FileOperation.FlushQueue || fpm.Operation==FileOperation.FlushQueueAndPurgeTestDirectory) {
                        // explicit flush requested by the calller, flush immediately
                        try {
                            await FlushQueueIfAnyAsync(batch, httpClient, cancellationToken);
                        } catch (Exception exc) {
                            // Here any flush failure goes to the flush caller only, and the
                            // session keeps running.
                            fpm.CompletionSource?.SetException(exc);
                            continue;
                        }
                        // at this point batch is guaranteed to be empty
                        if (fpm.Operation == FileOperation.FlushQueue) {
                            fpm.CompletionSource?.SetResult(RESPONSE_OK);
                        } else {
                            string response;
                            try {
                                // The purge is a GET on the upload URL with the purge parameter
                                // set to 1; only a reply of OK, after trimming, counts as success.
                                response = (await httpClient.GetStringAsync(
                                    $"{_UploadUrl}?{PURGE_TEST_DIRECTTORY_PARAMETER}=1")).Trim();
                            } catch (Exception exc) {
                                fpm.CompletionSource?.SetException(exc);
                                continue;
                            }
                            if (response == RESPONSE_OK) {
                                fpm.CompletionSource?.SetResult(response);
                            } else {
                                fpm.CompletionSource?.SetException(new ApplicationException(
                                    $"WebServerUploader: Cannot purge test directory because: {response}"));
                            }
                        }
                        continue;
                    }

                    // Potential problem: we need to ensure POST_MAX_SIZE is not exceeded
                    long incomingCount = fpm.Content == null ? OVERHEAD_PER_FILE : fpm.Content.Length;
                    // Example with the default 33554432: entries totalling 20000000 plus an
                    // incoming 14000000 forecast 34000000, so the batch is sent first and the
                    // 14000000-byte file then goes alone.
                    long total_batch_memory_forecast = batch.Sum(x => x.TotalSize) + incomingCount;
                    // If this message would push the batch to post_max_size, the batch goes first.
                    // The message is then sent on its own, never batched. A delete sends no
                    // content, so it always joins the batch.
                    if (fpm.Content != null && total_batch_memory_forecast >= serverSettings.post_max_size) {
                        string resp = null;
                        try {
                            await FlushQueueIfAnyAsync(batch, httpClient, cancellationToken);
                            // A file that fits in one request together with its overhead is sent
                            // whole in one call.
                            if (incomingCount + OVERHEAD_PER_FILE < serverSettings.post_max_size) {
                                resp = await FlushFileProcessingMessageAsync(fpm, 0, (int)incomingCount, httpClient, cancellationToken);
                            } else {
                                try {
                                    // Chunks are counted so that each one, grown by 10/9, fits
                                    // post_max_size. Example: 60000000 bytes with 33554432 gives
                                    // (66666666 + 33554431) / 33554432 = 2 chunks of 30000000
                                    // bytes.
                                    int nChunks = (int)((10 * incomingCount / 9 + serverSettings.post_max_size - 1) / serverSettings.post_max_size);
                                    int chunk_length = (int)(incomingCount / nChunks);
                                    // Chunks go in order, and the last takes whatever is left; the
                                    // first chunk not answered with OK ends the upload.
                                    for (long chunk_offset = 0; chunk_offset < incomingCount; chunk_offset += chunk_length) {
                                        int this_chunk_length = (int) Math.Min(incomingCount - chunk_offset, chunk_length);
                                        resp = await FlushFileProcessingMessageAsync(fpm, chunk_offset, this_chunk_length, httpClient, cancellationToken);
                                        if (resp != RESPONSE_OK) {
                                            break;
                                        }
                                    }
                                } finally {
                                    // The stream is disposed after a chunked upload whatever the
                                    // outcome, so the caller must not use it again.
                                    fpm.Content?.Dispose();
                                }
                            }
                            // Success needs an exact OK; any other server text becomes the message
                            // of an ApplicationException.
                            if (resp == RESPONSE_OK) {
                                fpm.CompletionSource?.SetResult(resp);
                            } else {
                                Log("WebServerUploader", $"Upload of file {fpm.Filepath} failed because: {resp}");
                                fpm.CompletionSource?.SetException(new ApplicationException($"WebServerUploader: {resp}"));
                            }
                        } catch (Exception exc) {
                            // Errors here, HTTP failures included, go to this message's caller
                            // only, and the session keeps running.
                            Log("WebServerUploader", $"Upload of file {fpm.Filepath} failed because: {Utils.InnermostMessage(exc)}");
                            fpm.CompletionSource?.SetException(exc);
                        }
                        continue;
                    }

                    // Otherwise, add this one to the batch
                    AggregateProcessingRequest addTo = null;
                    // Check if can add to one of the existing processing requests
                    if (fpm.Filepath != null) {
                        // Only the latest entry for the same path is considered, and it must have
                        // the same operation. Example: append, append to a.txt makes one entry;
                        // append, delete, append makes three, so the server sees the changes in
                        // order.
                        var lastRequest = batch.LastOrDefault(x => x.Filepath == fpm.Filepath);
                        if (lastRequest != null && lastRequest.Operation == fpm.Operation) {
                            addTo = lastRequest;
                        }
                    }
                    if (addTo == null) {
                        // Append to the end of the list
                        addTo = AggregateProcessingRequest.CreateAndAdd(batch, fpm);
                    } else {
                        addTo.Messages.Add(fpm);
                        // Merged messages add their length without another overhead.
                        addTo.TotalSize += incomingCount;
                    }
                    // max_file_uploads bounds entries, not messages, so merged appends don't count
                    // toward it.
                    if (batch.Count >= serverSettings.max_file_uploads) {
                        await FlushQueueIfAnyAsync(batch, httpClient, cancellationToken);
                    }
                } else if (taskTimeout != null && first_completed == taskTimeout) {
                    // taskTimeout must have signalled
                    taskTimeout = null;
                    // A timer can outlive its batch when the batch was sent in between, for
                    // example by the entry limit; then there is nothing to do.
                    if (batch.Count == 0) {
                        continue;
                    }
                    // The age is checked again because the batch may have been replaced since the
                    // timer was set; a younger batch just gets a new timer for its own remaining
                    // time.
                    DateTime batch_time_created = batch[0].Messages[0].StartTimeUtc;
                    var time_now = DateTime.UtcNow;
                    var time_elapsed = time_now.Subtract(batch_time_created);
                    if (time_elapsed > DELAY_MAX_WATERMARK) {
                        // flush batch now
                        await FlushQueueIfAnyAsync(batch, httpClient, cancellationToken);
                    } else {
                        var time_to_wait = DELAY_MAX.Subtract(time_elapsed);
                        taskTimeout = Task.Delay(time_to_wait, cancellationToken);
                    }
                }
            } // while (!cancellationToken.IsCancellationRequested)
        }

        /// <summary>
        /// Keeps reconnecting until cancelled. Each session gets a fresh HttpClient. The batch list
        /// is made once and passed to every session, so entries still queued when a session ends
        /// carry over to the next.
        /// </summary>
        async Task RunAsync(CancellationToken cancellationToken) {
            var batch = new List<AggregateProcessingRequest>();
            // Pause between sessions, in seconds, kept between these bounds.
            int CEASEFIRE_MIN = 10; // seconds
            int CEASEFIRE_MAX = 60; // seconds
            int ceasefire_seconds = CEASEFIRE_MIN;
            int session_count = 0;
            while (!cancellationToken.IsCancellationRequested) {
                var time_started = DateTime.UtcNow;
                try {
                    // Disposing the client at the end of the session also disposes its handler.
                    using (var httpClient = new System.Net.Http.HttpClient(new Http2CustomHandler())) {
                        await RunOneConnectionUnsafe(httpClient, batch, session_count, cancellationToken);
                    }
                } catch (Exception exc) {
                    // Reports the failure to the startup sources if no session has reported yet.
                    if (!_StartupTcs.Task.IsCompleted) {
                        _StartupTcs.SetException(exc);
                        _UserStartupTcs?.SetException(exc);
                    }
                    if (!cancellationToken.IsCancellationRequested) {
                        LogException("WebServerUploader", "ERROR: web server disconnected", exc);
                    }
                } finally {
                    // Runs on every exit, so IsRunning is false during the pause and session_count
                    // tells the next session it is a reconnection.
                    IsRunning = false;
                    ++session_count;
                }
                // Check if we need to change the time between connection attempts
                var time_stopped = DateTime.UtcNow;
                var time_alive_seconds = time_stopped.Subtract(time_started).TotalSeconds;

                if (cancellationToken.IsCancellationRequested) { break; }
                // A session shorter than a minute doubles the pause, up to 60 s; one longer than
                // five minutes resets it to 10 s; between the two it stays. Example: repeated
                // quick failures wait 20, 40, 60, 60 s, since the first doubling happens before
                // the first wait.
                if (time_alive_seconds < 60) {
                    // connection immediately reset by server, ceasefire
                    ceasefire_seconds = Math.Min(CEASEFIRE_MAX, 2 * ceasefire_seconds);
                } else if (time_alive_seconds > 60 * 5) {
                    // successful or near successful connection
                    ceasefire_seconds = CEASEFIRE_MIN;
                }
                // Cancellation during this wait throws out of the loop, which ends the background
                // task as canceled.
                await Task.Delay(TimeSpan.FromSeconds(ceasefire_seconds), cancellationToken);
            }
        }

        /// <summary>
        /// Returns a task that completes when the server confirms this file, or fails or is
        /// canceled along with its batch; the stream belongs to the uploader until then.
        /// </summary>
        public Task OverwriteFileAsync(string filepath, Stream contents) {
            var tcs = new TaskCompletionSource<string>();
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.Overwrite, filepath, contents, tcs));
            return tcs.Task;
        }

        /// <summary>
        /// Fire-and-forget form: with no completion source, failures show only where the loop logs
        /// them.
        /// </summary>
        public void PostOverwriteFileRequest(string filepath, Stream contents) {
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.Overwrite, filepath, contents, null));
        }

        public Task AppendFileAsync(string filepath, Stream contents) {
            var tcs = new TaskCompletionSource<string>();
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.Append, filepath, contents, tcs));
            return tcs.Task;
        }

        public void PostAppendFileRequest(string filepath, Stream contents) {
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.Append, filepath, contents, null));
        }

        /// <summary>
        /// The array is wrapped, not copied, so it must not change until the upload is sent.
        /// </summary>
        public void PostAppendFileRequestBytes(string filepath, byte[] data) {
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.Append, filepath, new MemoryStream(data), null));
        }

        /// <summary>
        /// Text is sent as UTF-8 without a byte order mark.
        /// </summary>
        public void PostAppendFileRequestText(string filepath, string s) {
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.Append, filepath, new MemoryStream(Encoding.UTF8.GetBytes(s)), null));
        }


        /// <summary>
        /// Deletes carry no content, so they always join the batch whatever its size.
        /// </summary>
        public Task DeleteFileAsync(string filepath) {
            var tcs = new TaskCompletionSource<string>();
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.Delete, filepath, null, tcs));
            return tcs.Task;
        }

        public void PostDeleteFileRequest(string filepath) {
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.Delete, filepath, null, null));
        }

        /// <summary>
        /// Forces the current batch out without waiting for it to reach its one-second age.
        /// </summary>
        public Task FlushAsync() {
            var tcs = new TaskCompletionSource<string>();
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.FlushQueue, null, null, tcs));
            return tcs.Task;
        }

        /// <summary>
        /// Flushes, then asks the server to purge its test directory; the task fails if the purge
        /// reply is anything but OK.
        /// </summary>
        public Task FlushAndPurgeTestDirectoryAsync() {
            var tcs = new TaskCompletionSource<string>();
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.FlushQueueAndPurgeTestDirectory, null, null, tcs));
            return tcs.Task;
        }


        /// <summary>
        /// With no completion source, the flush and purge outcome is not reported to the caller.
        /// </summary>
        public void PostFlushAndPurgeTestDirectoryRequest() {
            _ProcessingRequests.Post(new FileProcessingMessage(FileOperation.FlushQueueAndPurgeTestDirectory, null, null, null));
        }

        // trick with a generic method to nullify the parameter passed by reference rather than the local variable
        private static void ClearAndDispose<T>(ref T t) where T : class { // dispose+nullify
            // Clears the field before disposing, so the field never refers to a disposed object;
            // exceptions from Dispose are swallowed.
            var tmp = t; t = null;
            if (tmp is IDisposable d) { try { d.Dispose(); } catch (Exception) {} }
        }
        /// <summary>
        /// Only the first call acts. With disposing true it cancels the loop's token and disposes
        /// the source; it doesn't wait for the loop, so an upload in progress may still be running
        /// when it returns.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (_IsDisposed) { return; }
            _IsDisposed = true;
            if (disposing) {
                // Cancel(true) stops at the first exception thrown by a registered callback and
                // rethrows it.
                _CTS?.Cancel(true);
                ClearAndDispose(ref _CTS);
            }
            _IsDisposed = true;
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
