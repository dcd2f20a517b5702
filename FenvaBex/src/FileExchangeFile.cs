using System;
using System.Collections.Generic;
using System.IO;

using FenneMex;

using RemoteFileInfo = FenneMex.Internet.Ftp.FileInfo;

namespace FenvaBex
{
	/// <summary>
	/// One remote file being synchronised, with its local copy (null when there is none) and the
	/// progress shown in the list while it transfers.
	/// </summary>
	public class FileExchangeFile : PropertyChangedNotifier
	{
		public const string TEMPORARY_EXTENSION = ".tmp";

		private RemoteFileInfo _RemoteFileInfo;
		public RemoteFileInfo RemoteFileInfo
		{
			get => _RemoteFileInfo;
			set => SetPropertyAndNotifyIfNeeded(ref _RemoteFileInfo, value);
		}
		private System.IO.FileInfo _LocalFileInfo;
		public System.IO.FileInfo LocalFileInfo
		{
			get => _LocalFileInfo;
			set => SetPropertyAndNotifyIfNeeded(ref _LocalFileInfo, value);
		}
		private FileStatus _Status = FileStatus.CHECKING_TIME_SIZE;
		public FileStatus Status
		{
			get => _Status;
			set => SetPropertyAndNotifyIfNeeded(ref _Status, value);
		}
		private string _StatusMessage = "";
		public string StatusMessage
		{
			get => _StatusMessage;
			set => SetPropertyAndNotifyIfNeeded(ref _StatusMessage, value);
		}
		private double _SpeedMbyteSec = 0;
		public double SpeedMbyteSec
		{
			get => _SpeedMbyteSec;
			set => SetPropertyAndNotifyIfNeeded(ref _SpeedMbyteSec, value);
		}

		/// <summary>
		/// The download goes to the remote name plus ".tmp" in localDirectory, so an unfinished
		/// transfer never stands under the real name.
		/// </summary>
		public string GetLocalTemporaryFilepath(string localDirectory)
		{
			return Path.Combine(localDirectory, RemoteFileInfo.Name + TEMPORARY_EXTENSION);
		}

		/// <summary>
		/// Adds the remote name in upper case, as Windows file names ignore case.
		/// </summary>
		public void AddUpcaseToSet(HashSet<string> set)
		{
			set.Add(RemoteFileInfo.Name.ToUpperInvariant());
		}
	}
}
