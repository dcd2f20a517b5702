/*
 * Keeps one FTP endpoint's settings and moves files to and from it with FluentFTP, retrying each
 * transfer until it finishes. Each operation builds remote paths by joining Directory and the
 * given names with "/". CreateFtpClient connects and wraps the client in a BelvoniaFtpClient, and
 * ReconnectIfNeeded reuses that wrapper. The transfer loops catch and log errors, drop the broken
 * connection through AssignAsync(null), wait one timeout and try again. Only cancellation, or a
 * file that has vanished, ends a loop early. UpdateUtcOffset measures how far the server clock is
 * from the local clock, and DateTimeNowUtc uses that offset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using FluentFTP;

using Newtonsoft.Json;

using FenneMex;

using static System.FormattableString;

using static FenneMex.Internet.Ftp;

using FtpProgress = FluentFTP.FtpProgress;
using FileInfo = FenneMex.Internet.Ftp.FileInfo;

namespace FenvaBex
{
	/// <summary>
	/// With OptIn, JSON holds only members marked [JsonProperty]: the ship name, the connection
	/// settings and the directories. IsOnLine, UtcOffset and UtcOffsetUpdatedTime are not
	/// persisted.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class FileExchangePoint : PropertyChangedNotifier
	{
		/// <summary>
		/// Progress of one download across its retry passes, kept in memory so a later pass resumes
		/// where the last one stopped.
		/// </summary>
		class TransferState
		{
			public DateTime Time;
			/// <summary>
			/// Bytes in the temporary file after the last pass; it is the resume offset for the
			/// next request.
			/// </summary>
			public long SoFar;

			public DateTime ShowTime;
			public long ShowSoFar;
		}

		public const string HISTORY_PREFIX = "History_";
		public const string PARTIAL_UPDATE_DIRECTORY = "PartialUpdate";
		/// <summary>
		/// A blank ShipName gives just "History_"; otherwise it is trimmed, so " Aurora " gives
		/// "History_Aurora".
		/// </summary>
		public string HistoryDirectory => HISTORY_PREFIX + (String.IsNullOrWhiteSpace(ShipName) ? "" : ShipName.Trim());
		private string _ShipName = "MyShip";
		[JsonProperty, DefaultValue("MyShip")]
		public string ShipName
		{
			get => _ShipName;
			set => SetPropertyAndNotifyIfNeeded(ref _ShipName, value);
		}
		private string _Server = "";
		[JsonProperty, DefaultValue("")]
		public string Server
		{
			get => _Server;
			set => SetPropertyAndNotifyIfNeeded(ref _Server, value);
		}
		private int _ServerPort = 21;
		[JsonProperty, DefaultValue(21)]
		public int ServerPort
		{
			get => _ServerPort;
			set => SetPropertyAndNotifyIfNeeded(ref _ServerPort, value);
		}
		private string _Username = "";
		[JsonProperty, DefaultValue("")]
		public string Username
		{
			get => _Username;
			set => SetPropertyAndNotifyIfNeeded(ref _Username, value);
		}

		private string _Password = "";
		[JsonProperty, DefaultValue("")]
		public string Password
		{
			get => _Password;
			set => SetPropertyAndNotifyIfNeeded(ref _Password, value);
		}

		private string _Directory = "";
		// This is a mixed directory with forward slashes in it, so no Path.Combine.
		[JsonProperty, DefaultValue("")]
		public string Directory
		{
			get => _Directory;
			set => SetPropertyAndNotifyIfNeeded(ref _Directory, value);
		}

		public const string DEFAULT_SCREENSHOT_DIRECTORY = "Screenshot";
		private string _ScreenshotDirectory = DEFAULT_SCREENSHOT_DIRECTORY;
		[JsonProperty, DefaultValue(DEFAULT_SCREENSHOT_DIRECTORY)]
		public string ScreenshotDirectory
		{
			get => _ScreenshotDirectory;
			set => SetPropertyAndNotifyIfNeeded(ref _ScreenshotDirectory, value);
		}

		private bool _IsOnLine = false;
		public bool IsOnLine
		{
			get => _IsOnLine;
			set => SetPropertyAndNotifyIfNeeded(ref _IsOnLine, value);
		}

		private TimeSpan _UtcOffset = TimeSpan.Zero;
		public TimeSpan UtcOffset
		{
			get => _UtcOffset;
			set => SetPropertyAndNotifyIfNeeded(ref _UtcOffset, value);
		}
		private DateTime _UtcOffsetUpdatedTime = DateTime.MinValue;
		public DateTime UtcOffsetUpdatedTime
		{
			get => _UtcOffsetUpdatedTime;
			set => SetPropertyAndNotifyIfNeeded(ref _UtcOffsetUpdatedTime, value);
		}
		public FileExchangePoint()
		{
		}

		/// <summary>
		/// Method form of the IsOnLine setter, passed as a callback to each BelvoniaFtpClient
		/// created below.
		/// </summary>
		public void SetIsOnLine(bool isOnLine)
		{
			IsOnLine = isOnLine;
		}
		/// <summary>
		/// Connects a new FluentFTP client and wraps it. It does not set IsOnLine to true itself.
		/// On a failed connect it sets IsOnLine false, disposes the client and rethrows, so the
		/// caller never gets a half-built client.
		/// </summary>
		public async Task<BelvoniaFtpClient> CreateFtpClient(TimeSpan timeout, CancellationToken cancellationToken)
		{
			var ftp_client = new FtpClient(Server, ServerPort, new NetworkCredential(Username, Password));

			{
				// With a huge retry count, the loops below rely on the timeouts and on
				// cancellation to stop stalled operations.
				ftp_client.RetryAttempts = 1000000;
				// The cast assumes the timeout fits in int milliseconds, which is about 24.8 days.
				int timeout_milliseconds = (int)timeout.TotalMilliseconds;
				ftp_client.ReadTimeout = timeout_milliseconds;          // This seems to work: it breaks upon data transfer problem
				ftp_client.ConnectTimeout = timeout_milliseconds;       // This prevents lost during connect, but it makes us retry during list which is pretty useless.
				ftp_client.DataConnectionConnectTimeout = timeout_milliseconds;
				ftp_client.DataConnectionReadTimeout = timeout_milliseconds;    // This makes us retry in upload when it goes bad, which is the primary reason we need timeout during upload.
			}

			// We need to distinguish ftp-client problems from server communication problems. This should be server communications
			// only, so it is in a TRY and switches us to off-line if needed.
			try
			{
				await ftp_client.ConnectAsync(cancellationToken);
			}
			catch (Exception)
			{
				SetIsOnLine(false);
				ftp_client.Dispose();
				throw;
			}

			// SetIsOnLine is passed along so the wrapper can report connection state back through
			// IsOnLine.
			return new BelvoniaFtpClient(ftp_client, SetIsOnLine);
		}
		/// <summary>
		/// Returns the same wrapper the caller passed, so its reference stays valid. A missing
		/// wrapper is created. A wrapper with no inner client, after AssignAsync(null), gets a new
		/// connection. A wrapper that already has a client is left as it is.
		/// </summary>
		public async Task<BelvoniaFtpClient> ReconnectIfNeeded(BelvoniaFtpClient previousClient, TimeSpan timeout, CancellationToken cancellationToken)
		{
			if (previousClient == null)
				return await CreateFtpClient(timeout, cancellationToken);

			if (!previousClient.HasFtpClient)
			{
				var new_ftp_client = await CreateFtpClient(timeout, cancellationToken);
				await previousClient.AssignAsync(new_ftp_client, cancellationToken);
			}

			return previousClient;
		}
		/// <summary>
		/// Resumable download into localDirectory/filename that loops until the local file holds at
		/// least expectedLength bytes. It returns the final local length, or -1 if the server
		/// reports the file as missing. Example: expectedLength 1000, and a pass writes 600 bytes
		/// before a timeout. The error is logged, the connection is dropped, and after a wait the
		/// next pass reopens the file in Append mode and asks the server for data from offset 600.
		/// </summary>
		public async Task<long> DownloadFileAsync(BelvoniaFtpClient ftp_client, string localDirectory, string remoteDirectory, string filename, long expectedLength, Action<FluentFTP.FtpProgress> progress, CancellationToken cancellationToken)
		{
			long so_far = 0;
			// The wrapper's own connect timeout is used for reconnects and for the wait between
			// passes.
			var connect_timeout = ftp_client.ConnectTimeout;

			do
			{
				bool remote_file_deleted = false;
				var local_filepath = Path.Combine(localDirectory, filename);
				var local_fileinfo = File.Exists(local_filepath) ? new System.IO.FileInfo(local_filepath) : null;
				// Directory "/data", remoteDirectory "in" and filename "a.bin" give
				// "/data/in/a.bin".
				string remote_filepath = Directory + "/" + remoteDirectory + "/" + filename;
				// Each pass reads the resume offset from the file on disk, not from memory, so a
				// partial file from an earlier run is also resumed.
				so_far = local_fileinfo == null ? 0 : local_fileinfo.Length;
				try
				{
					await ReconnectIfNeeded(ftp_client, connect_timeout, cancellationToken);
					using (var fout = new FileStream(local_filepath, so_far > 0 ? FileMode.Append : FileMode.Create))
					{
						try
						{
							// Trims the file to the length just measured and sets the position, so
							// the appended bytes line up with the server offset.
							fout.SetLength(so_far);
							fout.Seek(so_far, SeekOrigin.Begin);

							bool file_existed = await ftp_client.DownloadAsync(fout, remote_filepath, so_far, progress == null ? null : new ProgressAction<FtpProgress>(progress), cancellationToken);

							remote_file_deleted = !file_existed;
						}
						finally
						{
							// Done in finally so that bytes received before a failure count toward
							// the next pass's offset.
							so_far = fout.Length;
						}
					}
				}
				catch (FtpException ftp_ex)
				{
					Logger.Log(Logger.LOG_FROM_SERVER, $"{remote_filepath}: Timeout, resume in {connect_timeout.TotalSeconds} seconds because of FtpException: {ftp_ex.InnermostMessage()}");
				}
				catch (TimeoutException timeout_ex)
				{
					Logger.Log(Logger.LOG_FROM_SERVER, $"{remote_filepath}: Timeout, resume in {connect_timeout.TotalSeconds} seconds because of TimeoutException: {timeout_ex.InnermostMessage()}");
				}
				catch (OperationCanceledException)
				{
					// Cancellation is the only exception that leaves the loop; the partial local
					// file is kept.
					Logger.Log(Logger.LOG_FROM_SERVER, remote_filepath + ": Download cancelled, will not resume.");
					throw;
				}
				catch (Exception ex)
				{
					Logger.Log(Logger.LOG_FROM_SERVER, $"{remote_filepath}: Timeout, resume in {connect_timeout.TotalSeconds} seconds because of Exception: {ex.InnermostMessage()}");
				}

				if (remote_file_deleted)
				{
					Logger.Log(Logger.LOG_FROM_SERVER, remote_filepath + ": Remote file deleted, giving up.");
					// Removes the partial copy so that a later call does not resume from stale
					// data.
					if (File.Exists(local_filepath))
						File.Delete(local_filepath);
					return -1;
				}

				// When expectedLength is 0 or less, the loop makes a single pass.
				if (so_far < expectedLength)
				{
					// The connection of a failed pass is dropped, so the next pass reconnects.
					await ftp_client.AssignAsync(null, cancellationToken);
					await Task.Delay(connect_timeout, cancellationToken);
				}
			}
			while (so_far < expectedLength);

			return so_far;
		}

		/// <summary>
		/// Downloads a listed remote file into its temporary local path, retrying until the byte
		/// count matches the remote length, and reports status, percentage and speed through the
		/// FileExchangeFile. Each pass opens and disconnects its own client. Unlike
		/// DownloadFileAsync, the offset lives in memory and starts at 0. The first pass therefore
		/// truncates any existing temporary file. Cancellation also deletes the temporary file.
		/// </summary>
		public async Task<string> DownloadFileToTemporary(FileExchangeFile file, string localDirectory, HashSet<string> updatedFilesSet, TimeSpan timeout, CancellationToken cancellationToken)
		{
			{
				string tmp_filename = file.GetLocalTemporaryFilepath(localDirectory);
				FileInfo remote_file = file.RemoteFileInfo;

				// Files are fetched straight from Directory, with no subdirectory.
				var download_path = Directory + "/" + remote_file.Name;

				Logger.Log(Logger.LOG_FROM_SERVER, $"{remote_file.Name}, {remote_file.Length} bytes.");
				if (file.LocalFileInfo == null)
				{
					Logger.Log(Logger.LOG_FROM_SERVER, remote_file.Name + ":  local write time: missing; size: missing");
				}
				else
				{
					Logger.Log(Logger.LOG_FROM_SERVER, $"{remote_file.Name}:  local write time: {file.LocalFileInfo.LastWriteTime:u}={file.LocalFileInfo.LastWriteTime.Ticks}; size:{file.LocalFileInfo.Length}");
				}

				Logger.Log(Logger.LOG_FROM_SERVER, $"{remote_file.Name}: remote write time: {file.RemoteFileInfo.LastWriteTime:u}={file.RemoteFileInfo.LastWriteTime.Ticks}; size:{file.RemoteFileInfo.Length}");
				DateTime dl_begin = DateTime.Now;
				// Only SoFar is read after this point; the other members just start at the begin
				// time and 0.
				var dl_state = new TransferState() { Time = dl_begin, SoFar = 0, ShowTime = dl_begin, ShowSoFar = 0 };

				do
				{
					file.Status = FileStatus.DOWNLOADING;

					bool remote_file_deleted = false;
					try
					{
						using (var ftp_client = await CreateFtpClient(timeout, cancellationToken))
						{
							try
							{
								using (var fout = new FileStream(tmp_filename, dl_state.SoFar > 0 ? FileMode.Append : FileMode.Create))
								{
									try
									{
										fout.SetLength(dl_state.SoFar);
										fout.Seek(dl_state.SoFar, SeekOrigin.Begin);

										bool file_existed = await ftp_client.DownloadAsync(fout, download_path, dl_state.SoFar, new ProgressAction<FtpProgress>((FtpProgress progress) =>
										{
											// The lambda runs on every progress report, so the UI
											// sees live percentage and speed during each pass.
											file.StatusMessage = $"{progress.Progress:0.##}%";
											file.SpeedMbyteSec = progress.TransferSpeed / (1024.0 * 1024.0);
										}),
										cancellationToken);

										remote_file_deleted = !file_existed;
									}
									finally
									{
										// Recorded even when the pass fails, so the next pass
										// appends from the bytes already on disk.
										dl_state.SoFar = fout.Length;
									}
								}
							}
							finally
							{
								// Disconnects before the using block disposes the wrapper, so a
								// failed pass never leaves a session open.
								await ftp_client.DisconnectAsync(cancellationToken);
							}
						}
					}
					catch (FtpException ftp_ex)
					{
						Logger.Log(Logger.LOG_FROM_SERVER, $"{remote_file.Name}: Timeout, resume in {timeout.TotalSeconds} seconds because of FtpException: {ftp_ex.InnermostMessage()}");
					}
					catch (TimeoutException timeout_ex)
					{
						Logger.Log(Logger.LOG_FROM_SERVER, $"{remote_file.Name}: Timeout, resume in {timeout.TotalSeconds} seconds because of TimeoutException: {timeout_ex.InnermostMessage()}");
					}
					catch (OperationCanceledException)
					{
						Logger.Log(Logger.LOG_FROM_SERVER, remote_file.Name + ": Download cancelled, will not resume.");
						// A cancelled download leaves no partial temporary file behind.
						if (File.Exists(tmp_filename))
							File.Delete(tmp_filename);
						throw;
					}
					catch (Exception ex)
					{
						Logger.Log(Logger.LOG_FROM_SERVER, $"{remote_file.Name}: Timeout, resume in {timeout.TotalSeconds} seconds because of Exception: {ex.InnermostMessage()}");
					}

					if (remote_file_deleted)
					{
						file.Status = FileStatus.ERROR;
						Logger.Log(Logger.LOG_FROM_SERVER, remote_file.Name + ": Remote file deleted, giving up.");
						if (File.Exists(tmp_filename))
							File.Delete(tmp_filename);
						// These return strings are status texts for the caller, not exceptions.
						return "Remote file deleted";
					}

					if (dl_state.SoFar < remote_file.Length)
					{
						// Resume the download after a short wait
						await Task.Delay(timeout, cancellationToken);
						// continue [above] main while loop:
					}
				}
				while (dl_state.SoFar < remote_file.Length);

				var dl_end = DateTime.Now;
				var dl_seconds = dl_end.Subtract(dl_begin).TotalSeconds;
				// Wall time includes the retry waits. For example, 10485760 bytes over 4 seconds
				// gives 10 / 4 = 2.5 Mbyte/sec, which replaces the last per-pass speed.
				var dl_speed = remote_file.Length / (1024.0 * 1024.0) / dl_seconds;
				file.SpeedMbyteSec = dl_speed;
				Logger.Log(Logger.LOG_FROM_SERVER, $"{remote_file.Name}: downloaded {remote_file.Length} bytes at {dl_speed:F3} Mbyte/sec");
				// The timestamp is copied so that a later local-versus-remote comparison sees
				// matching write times.
				File.SetLastWriteTime(tmp_filename, remote_file.LastWriteTime); // won't be identical: sub-second information is truncated

				file.AddUpcaseToSet(updatedFilesSet);
				return "Data received OK!";
			}
		}
		/// <summary>
		/// Maps the public enum to FluentFTP's policy; any value outside the two named cases falls
		/// back to Overwrite.
		/// </summary>
		static private FtpRemoteExists FtpRemoteExistsOfUploadExisting(UploadExisting uploadExisting)
		{
			switch (uploadExisting)
			{
				case UploadExisting.OVERWRITE:
					return FtpRemoteExists.Overwrite;
				case UploadExisting.APPEND:
					return FtpRemoteExists.Append;
				default:
					return FtpRemoteExists.Overwrite;
			}
		}

		public enum UploadExisting { OVERWRITE, APPEND };
		/// <summary>
		/// Uploads one local file under its own name and loops until FluentFTP reports a verified
		/// upload. It then copies the local write time to the remote file and returns the local
		/// length. It returns 0 if the local file disappears between attempts. Cancellation still
		/// ends the loop, since the awaits after the catch blocks take the cancelled token; at the
		/// latest Task.Delay throws.
		/// </summary>
		public async Task<long> UploadFileAsync(BelvoniaFtpClient ftp_client, string localFilePath, string remoteDirectory, UploadExisting uploadExisting, Action<FluentFTP.FtpProgress> progress, TimeSpan timeout, CancellationToken cancellationToken)
		{ 
			string local_filename = Path.GetFileName(localFilePath);
			var local_fileinfo = new System.IO.FileInfo(localFilePath);
			// A remoteDirectory that starts with "/" is used as it is; any other value is placed
			// under Directory.
			string remote_directory_path = remoteDirectory.StartsWith("/") ? remoteDirectory : Directory + "/" + remoteDirectory;
			string remote_filepath = remote_directory_path + "/" + local_filename;

			// Counts attempts only so that retries can be logged as resumed.
			int round_count = 0;
			while (true)
			{
				// Always reconnect, as it seems we are getting unresponsive on upload sometimes
				bool was_exception = true;
				try
				{
					if (!ftp_client.HasFtpClient)
					{
						var new_ftp_client = await CreateFtpClient(timeout, cancellationToken);
						await ftp_client.AssignAsync(new_ftp_client, cancellationToken);
					}

					if (round_count > 0)
					{
						Logger.Log(Logger.LOG_TO_SERVER, local_filename + ": Resumed.");
					}

					// FtpVerify.Retry makes FluentFTP check the transfer and retry it internally;
					// a false result means that check still failed.
					var reliable_upload = await ftp_client.UploadFileAsync(
						localFilePath,
						remote_filepath,
						FtpRemoteExistsOfUploadExisting(uploadExisting),
						createRemoteDir: true,
						FtpVerify.Retry,
						new ProgressAction<FtpProgress>(progress),
						cancellationToken
					);
					if (reliable_upload)
					{
						// Stored as UTC so the remote timestamp matches the local write time
						// whatever the local time zone.
						var local_content_utc = local_fileinfo.LastWriteTime.ToUniversalTime();
						await ftp_client.SetModifiedTimeAsync(remote_filepath, local_content_utc, cancellationToken);
						return local_fileinfo.Length;
					}
					// else continue main while loop:

					Logger.Log(Logger.LOG_TO_SERVER, local_filename + ": Upload failed for unknown reason");
					// A plain failure result keeps the connection; only exceptions drop it before
					// the retry.
					was_exception = false;
				}
				catch (FtpException ftp_ex)
				{
					Logger.Log(Logger.LOG_TO_SERVER, $"{local_filename}: Timeout, resume in {timeout.TotalSeconds} seconds because of FtpException: {ftp_ex.InnermostMessage()}");
				}
				catch(TimeoutException timeout_ex)
				{
					Logger.Log(Logger.LOG_TO_SERVER, $"{local_filename}: Timeout, resume in {timeout.TotalSeconds} seconds because of TimeoutException: {timeout_ex.InnermostMessage()}");
				}
				catch (Exception ex)
				{
					Logger.Log(Logger.LOG_TO_SERVER, $"{local_filename}: Timeout, resume in {timeout.TotalSeconds} seconds because of Exception: {ex.InnermostMessage()}");
				}

				if (was_exception)
					await ftp_client.AssignAsync(null, cancellationToken);

				// Has the local file gone?
				if (!File.Exists(localFilePath))
				{
					Logger.Log(Logger.LOG_FROM_SERVER, localFilePath + ": Local file deleted, giving up.");
					return 0;
				}

				// Resume the upload after a short wait
				await Task.Delay(timeout, cancellationToken);
				round_count++;
			}
		}

		/// <summary>
		/// Renames a file inside Directory, overwriting any existing target, then sets the target's
		/// modified time from destinationLastWriteTime in UTC. It retries every timeout until it
		/// succeeds and stops early only on cancellation. It has no give-up check like
		/// UploadFileAsync's local-file test.
		/// </summary>
		public async Task MoveFileAsync(BelvoniaFtpClient ftp_client, string filename, string destinationFilename, DateTime destinationLastWriteTime, TimeSpan timeout, CancellationToken cancellationToken)
		{ 
			string path = Directory + "/" + filename;
			string destination_path = Directory + "/" + destinationFilename;

			while (true)
			{
				// Always reconnect, as it seems we are getting unresponsive on move sometimes
				bool was_exception = true;
				try
				{
					if (!ftp_client.HasFtpClient)
					{
						var new_ftp_client = await CreateFtpClient(timeout, cancellationToken);
						await ftp_client.AssignAsync(new_ftp_client, cancellationToken);
					}

					if ( await ftp_client.MoveFileAsync(path, destination_path, FtpRemoteExists.Overwrite, cancellationToken) )
					{
						// Move was successful, fix the last write time and return
						var destination_last_write_time_utc = destinationLastWriteTime.ToUniversalTime();
						await ftp_client.SetModifiedTimeAsync(destination_path, destination_last_write_time_utc, cancellationToken);

						// Job done successfully
						break;
					}

					Logger.Log(Logger.LOG_TO_SERVER, path + ": Rename to " + destination_path + " failed for unknown reason");
					// The connection is kept because no exception showed it to be broken.
					was_exception = false;
				}
				catch (FtpException ftp_ex)
				{
					Logger.Log(Logger.LOG_TO_SERVER, $"{path}: Timeout, resume in {timeout.TotalSeconds} seconds because of FtpException: {ftp_ex.InnermostMessage()}");
				}
				catch (TimeoutException timeout_ex)
				{
					Logger.Log(Logger.LOG_TO_SERVER, $"{path}: Timeout, resume in {timeout.TotalSeconds} seconds because of TimeoutException: {timeout_ex.InnermostMessage()}");
				}
				catch (Exception ex)
				{
					Logger.Log(Logger.LOG_TO_SERVER, $"{filename}: Timeout, resume in {timeout.TotalSeconds} seconds because of Exception: {ex.InnermostMessage()}");
				}

				if (was_exception)
					await ftp_client.AssignAsync(null, cancellationToken);

				// Retry the move after a short wait
				await Task.Delay(timeout, cancellationToken);
			}
		}

		/// <summary>
		/// Lists Directory, or Directory/subdirectory when subdirectory is not null, as FileInfo
		/// entries. It has no retry loop, so connection errors reach the caller.
		/// </summary>
		public async Task<List<FileInfo>> ListDirectoryAsync(BelvoniaFtpClient ftpClient, string subdirectory, TimeSpan timeout, CancellationToken cancellationToken)
		{
			string directory = subdirectory == null ? Directory : Directory + "/" + subdirectory;

			FtpListItem[] items = await ftpClient.GetListingAsync(directory, cancellationToken);
			var ret = new List<FileInfo>();
			foreach (var item in items)
			{
				// Converted to local time so the entries compare directly with local file write
				// times.
				var modified = item.Modified.ToLocalTime();
				ret.Add(new FileInfo(item.Name, item.Size, modified, item.Type == FtpFileSystemObjectType.Directory));
			}
			return ret;
		}

		/// <summary>
		/// Estimates the offset between the local UTC clock and the server clock by writing a
		/// 10-byte file to the history directory and reading back its server modified time. The
		/// local reference time is the midpoint of the upload. For example, with t0 at 12:00:00 UTC
		/// and t1 at 12:00:02, it is 12:00:01; a server stamp of 12:00:00 gives an offset of +1 s.
		/// It returns null if the upload fails. Listing a missing history directory raises an
		/// exception here.
		/// </summary>
		public async Task<TimeSpan?> UpdateUtcOffset(BelvoniaFtpClient ftp_client, CancellationToken cancellationToken)
		{
			var directory = Invariant($"{Directory}/{HistoryDirectory}");
			var filepath = Invariant($"{Directory}/{HistoryDirectory}/timestamp.txt");

			var existing_directory_items = await ftp_client.GetListingAsync(directory, cancellationToken);
			var testItem = existing_directory_items.FirstOrDefault(x => x.Name == "timestamp.txt");
			if (testItem != null)
				await ftp_client.DeleteFileAsync(filepath, cancellationToken);

			var t0 = DateTime.Now;
			var upload_succeeded = await ftp_client.UploadAsync(new byte[10], filepath, FtpRemoteExists.Overwrite, false, null, cancellationToken);
			if (!upload_succeeded)
				return null;
			var t1 = DateTime.Now;
			var my_time = t0.AddSeconds(0.5 * t1.Subtract(t0).TotalSeconds);
			var my_time_utc = my_time.ToUniversalTime();
			// The server time is treated as UTC so the subtraction compares two UTC values.
			var server_time = DateTime.SpecifyKind(await ftp_client.GetModifiedTimeAsync(filepath, cancellationToken), DateTimeKind.Utc);
			var utc_offset = my_time_utc.Subtract(server_time);

			// Both values are stored together so callers can judge how old the offset is.
			UtcOffset = utc_offset;
			UtcOffsetUpdatedTime = DateTime.Now;

			return utc_offset;
		}

		public DateTime DateTimeNowUtc()
		{
			var t = DateTime.Now;
			// This is local UTC less the stored offset (local minus server), i.e. the server's clock.
			return t.ToUniversalTime().Subtract(UtcOffset);
		}
	}
}
