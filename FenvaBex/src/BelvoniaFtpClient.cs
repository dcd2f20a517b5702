/*
 * Wraps a FluentFTP client so that each remote operation also reports its outcome to a callback.
 * When a call returns normally, the callback gets true. When it throws, the callback gets false
 * and the exception is rethrown unchanged. The wrapped client and the callback are the only state.
 * AssignAsync moves both from another wrapper into this one, leaves the source with no client and
 * a no-op callback, then closes and disposes the client this wrapper held before. Dispose drops
 * the reference before disposing it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;

namespace FenvaBex
{
    public class BelvoniaFtpClient : IDisposable
    {
        /// <summary>
        /// The wrapped connection; null after Dispose, or after this instance served as the source
        /// of AssignAsync.
        /// </summary>
        private FtpClient _FtpClient;
        /// <summary>
        /// Receives true after each successful operation and false when one throws.
        /// </summary>
        private Action<bool> _SetIsOnline;

        public BelvoniaFtpClient(FtpClient ftpClient, Action<bool> setIsOnline)
        {
            _FtpClient = ftpClient;
            _SetIsOnline = setIsOnline;
        }

        /// <summary>
        /// FluentFTP keeps ConnectTimeout in milliseconds, so 15000 becomes a 15-second TimeSpan.
        /// </summary>
        public TimeSpan ConnectTimeout => TimeSpan.FromMilliseconds(_FtpClient.ConnectTimeout);

        public bool HasFtpClient => _FtpClient != null;

        /// <summary>
        /// Fields are swapped first, so this instance already uses the new client while the old one
        /// is being closed. If source is null, both fields here become null.
        /// </summary>
        public async Task AssignAsync(BelvoniaFtpClient source, CancellationToken cancellationToken)
        {
            var previousClient = _FtpClient;
            _FtpClient = source?._FtpClient;
            _SetIsOnline = source?._SetIsOnline;
            if (source != null)
            {
                source._FtpClient = null;
                // The emptied source gets a no-op callback, so any later call on it no longer
                // reports status through the shared callback.
                source._SetIsOnline = b => { };
            }

            if (previousClient != null)
            {
                // Failures while closing the old connection are swallowed so a dead previous link
                // cannot abort the handover; the old client is disposed either way.
                try
                {
                    await previousClient.DisconnectAsync(cancellationToken);
                }
                catch (Exception)
                {
                }
                finally
                {
                    previousClient.Dispose();
                }
            }
        }

        /// <summary>
        /// Every operation below follows this pattern. Cancellation also lands in the catch, since
        /// OperationCanceledException is an Exception, so a cancelled call reports false as well.
        /// </summary>
        public async Task CreateDirectoryAsync(string path, bool force, CancellationToken token = default)
        {
            try
            {
                await _FtpClient.CreateDirectoryAsync(path, force, token);
                _SetIsOnline(true);
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        public async Task DeleteFileAsync(string path, CancellationToken token = default)
        {
            try
            {
                await _FtpClient.DeleteFileAsync(path, token);
                _SetIsOnline(true);
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        /// <summary>
        /// The field is cleared before disposing, so a second Dispose returns early. The status
        /// callback is not called here.
        /// </summary>
        public void Dispose()
        {
            var client = _FtpClient;
            _FtpClient = null;
            if (client == null)
                return;
            client.Dispose();
        }

        /// <summary>
        /// A clean disconnect reports true, so the flag tracks whether the last call succeeded
        /// rather than whether a link is open.
        /// </summary>
        public async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            try
            {
                await _FtpClient.DisconnectAsync(cancellationToken);
                _SetIsOnline(true);
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        /// <summary>
        /// Returns the whole remote file as a byte array held in memory.
        /// </summary>
        public async Task<byte[]> DownloadAsync(string remotePath, CancellationToken token = default)
        {
            try
            {
                var result = await _FtpClient.DownloadAsync(remotePath, token);
                _SetIsOnline(true);
                return result;
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        public async Task<bool> DownloadAsync(Stream outStream, string remotePath, long restartPosition = 0, IProgress<FtpProgress> progress = null, CancellationToken token = default)
        {
            try
            {
                var result = await _FtpClient.DownloadAsync(outStream, remotePath, restartPosition, progress, token);
                // FluentFTP 33 answers an IOException on a dropped connection with false as well;
                // false is kept for a missing file only.
                if (!result && await _FtpClient.FileExistsAsync(remotePath, token))
                    throw new IOException(remotePath + ": download interrupted");
                _SetIsOnline(true);
                return result;
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        public async Task<bool> DownloadFileAsync(string localPath, string remotePath, FtpLocalExists existsMode = FtpLocalExists.Overwrite, FtpVerify verifyOptions = FtpVerify.None, IProgress<FtpProgress> progress = null, CancellationToken token = default)
        {
            try
            {
                var result = await _FtpClient.DownloadFileAsync(localPath, remotePath, existsMode, verifyOptions, progress, token);
                _SetIsOnline(true);
                // Only Success maps to true. Skipped, for example with FtpLocalExists.Skip and an
                // existing local file, and Failed both return false while still reporting true to
                // the callback.
                return result == FtpStatus.Success;
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        public async Task<FtpListItem[]> GetListingAsync(string path, CancellationToken token = default)
        {
            try
            {
                var result = await _FtpClient.GetListingAsync(path, token);
                _SetIsOnline(true);
                return result;
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        /// <summary>
        /// Returns FluentFTP's own bool result unchanged.
        /// </summary>
        public async Task<bool> MoveFileAsync(string path, string dest, FtpRemoteExists existsMode = FtpRemoteExists.Overwrite, CancellationToken token = default)
        {
            try
            {
                var result = await _FtpClient.MoveFileAsync(path, dest, existsMode, token);
                _SetIsOnline(true);
                return result;
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        public async Task SetModifiedTimeAsync(string path, DateTime date, CancellationToken token = default)
        {
            try
            {
                await _FtpClient.SetModifiedTimeAsync(path, date, token);
                _SetIsOnline(true);
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        /// <summary>
        /// The timestamp is returned exactly as FluentFTP produces it, with no time-zone conversion
        /// here.
        /// </summary>
        public async Task<DateTime> GetModifiedTimeAsync(string path, CancellationToken token = default)
        {
            try
            {
                var result = await _FtpClient.GetModifiedTimeAsync(path, token);
                _SetIsOnline(true);
                return result;
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        public async Task<bool> UploadAsync(byte[] fileData, string remotePath, FtpRemoteExists existsMode = FtpRemoteExists.Overwrite, bool createRemoteDir = false, IProgress<FtpProgress> progress = null, CancellationToken token = default)
        {
            try
            {
                var result = await _FtpClient.UploadAsync(fileData, remotePath, existsMode, createRemoteDir, progress, token);
                _SetIsOnline(true);
                // As with DownloadFileAsync, any status other than Success, including Skipped,
                // yields false.
                return result == FtpStatus.Success;
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }

        public async Task<bool> UploadFileAsync(string localPath, string remotePath, FtpRemoteExists existsMode = FtpRemoteExists.Overwrite, bool createRemoteDir = false, FtpVerify verifyOptions = FtpVerify.None, IProgress<FtpProgress> progress = null, CancellationToken token = default)
        {
            try
            {
                var result = await _FtpClient.UploadFileAsync(localPath, remotePath, existsMode, createRemoteDir, verifyOptions, progress, token);
                _SetIsOnline(true);
                return result == FtpStatus.Success;
            }
            catch (Exception)
            {
                _SetIsOnline(false);
                throw;
            }
        }
    }
}
