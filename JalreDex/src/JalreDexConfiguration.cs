using FenvaBex;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace JalreDex
{
	public enum UpdateStatus
	{
		IDLE = 0,
		DOWNLOADING = 1,
		STOP_PDS = 2,
		GRACE_PERIOD = 3,
		START_PDS = 4
	}


	/// <summary>
	/// Every property setter routes through SetPropertyAndNotifyIfNeeded, so new properties should
	/// follow the same pattern to stay observable.
	/// </summary>
	public class JalreDexConfiguration: FenneMex.PropertyChangedNotifier
	{
		/// <summary>
		/// Skips dated history files: four digits, dash, two digits, dash, two digits, two
		/// underscores, a number, two underscores, then LAST or LAST_TUG and DTM. Case is ignored.
		/// IsMatch is unanchored, so a name that only contains this form is also matched.
		/// </summary>
		private static readonly Regex last_history_rx = new Regex(
			@"\d\d\d\d-\d\d-\d\d__\d+__LAST(_TUG)?.DTM",
			RegexOptions.Compiled | RegexOptions.IgnoreCase
		);

		private FileExchangePoint _FEP;

		private bool _IsSurveyor = default;

		private bool _EnablePartialUpdateUpload = default;

		public const int DEFAULT_CHECK_PERIOD_SEC = 600;

		private int _RemoteCheckPeriodSec = DEFAULT_CHECK_PERIOD_SEC;

		private string _LocalDirectory = "";

		private string _ForeshoreProjectDirectory = "";

		private ObservableCollection<string> _AcquisitionProgramNameList;

		public const int DEFAULT_TRANSFER_TIMEOUT_SEC = 60;

		/// <summary>
		/// The field initializer gives the starting value. The DefaultValue attribute on the
		/// property does not set the field.
		/// </summary>
		private int _TransferTimeoutSec = DEFAULT_TRANSFER_TIMEOUT_SEC;

		public const double DEFAULT_LOG_UPLOAD_PERIOD_MINUTES = 10.0;

		private double _LogUploadPeriodMinutes = DEFAULT_LOG_UPLOAD_PERIOD_MINUTES;

		public const double DEFAULT_SCREENSHOT_UPLOAD_PERIOD_MINUTES = 15.0;

		private double _ScreenshotUploadPeriodMinutes = DEFAULT_SCREENSHOT_UPLOAD_PERIOD_MINUTES;

		public const int DEFAULT_ACQUISITION_STOP_WARN_SECONDS = 60;

		private int _AcquisitionStopWarnSeconds = DEFAULT_ACQUISITION_STOP_WARN_SECONDS;

		private bool _EnableAcquisitionRestart;
		private InfoServer _InfoServer;

		public const string DEFAULT_WORK_FILE = "SURVEY2020.dtm";

		private string _WorkFile = DEFAULT_WORK_FILE;

		public const double DEFAULT_WORK_FILE_INTERVAL_HOURS = 12.0;

		private double _WorkFileIntervalHours = DEFAULT_WORK_FILE_INTERVAL_HOURS;

		private bool _EnableAutoDownloadLast = default;

		public const double DEFAULT_DOWNLOAD_LAST_INTERVAL_HOURS = 1.0;

		private double _AutoDownloadLastIntervalHours = DEFAULT_DOWNLOAD_LAST_INTERVAL_HOURS;

		private bool _EnableTugSpecialLast = default;

		private bool _EnableExtraLog = default;

		public FileExchangePoint FEP
		{
			get
			{
				return _FEP;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _FEP, value);
			}
		}


		[DefaultValue(false)]
		public bool IsSurveyor
		{
			get
			{
				return _IsSurveyor;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _IsSurveyor, value);
			}
		}


		[DefaultValue(false)]
		public bool EnablePartialUpdateUpload
		{
			get
			{
				return _EnablePartialUpdateUpload;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _EnablePartialUpdateUpload, value);
			}
		}


		[DefaultValue(DEFAULT_CHECK_PERIOD_SEC)]
		public int RemoteCheckPeriodSec
		{
			get
			{
				return _RemoteCheckPeriodSec;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _RemoteCheckPeriodSec, value);
			}
		}


		[DefaultValue("")]
		public string LocalDirectory
		{
			get
			{
				return _LocalDirectory;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _LocalDirectory, value);
			}
		}


		[DefaultValue("")]
		public string ForeshoreProjectDirectory
		{
			get
			{
				return _ForeshoreProjectDirectory;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _ForeshoreProjectDirectory, value);
			}
		}


		public ObservableCollection<string> AcquisitionProgramNameList
		{
			get
			{
				return _AcquisitionProgramNameList;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _AcquisitionProgramNameList, value);
			}
		}


		[DefaultValue(DEFAULT_TRANSFER_TIMEOUT_SEC)]
		public int TransferTimeoutSec
		{
			get
			{
				return _TransferTimeoutSec;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _TransferTimeoutSec, value);
			}
		}

		[DefaultValue(DEFAULT_LOG_UPLOAD_PERIOD_MINUTES)]
		public double LogUploadPeriodMinutes
		{
			get
			{
				return _LogUploadPeriodMinutes;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _LogUploadPeriodMinutes, value);
			}
		}

		[DefaultValue(DEFAULT_SCREENSHOT_UPLOAD_PERIOD_MINUTES)]
		public double ScreenshotUploadPeriodMinutes
		{
			get
			{
				return _ScreenshotUploadPeriodMinutes;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _ScreenshotUploadPeriodMinutes, value);
			}
		}


		[DefaultValue(DEFAULT_ACQUISITION_STOP_WARN_SECONDS)]
		public int AcquisitionStopWarnSeconds
		{
			get
			{
				return _AcquisitionStopWarnSeconds;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _AcquisitionStopWarnSeconds, value);
			}
		}


		[DefaultValue(false)]
		public bool EnableAcquisitionRestart
		{
			get
			{
				return _EnableAcquisitionRestart;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _EnableAcquisitionRestart, value);
			}
		}

		public InfoServer InfoServer
		{
			get
			{
				return _InfoServer;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _InfoServer, value);
			}
		}


		[DefaultValue(DEFAULT_WORK_FILE)]
		public string WorkFile
		{
			get
			{
				return _WorkFile;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _WorkFile, value);
			}
		}


		[DefaultValue(DEFAULT_WORK_FILE_INTERVAL_HOURS)]
		public double WorkFileIntervalHours
		{
			get
			{
				return _WorkFileIntervalHours;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _WorkFileIntervalHours, value);
			}
		}


		[DefaultValue(false)]
		public bool EnableAutoDownloadLast
		{
			get
			{
				return _EnableAutoDownloadLast;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _EnableAutoDownloadLast, value);
			}
		}


		[DefaultValue(DEFAULT_DOWNLOAD_LAST_INTERVAL_HOURS)]
		public double AutoDownloadLastIntervalHours
		{
			get
			{
				return _AutoDownloadLastIntervalHours;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _AutoDownloadLastIntervalHours, value);
			}
		}


		[DefaultValue(false)]
		public bool EnableTugSpecialLast
		{
			get
			{
				return _EnableTugSpecialLast;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _EnableTugSpecialLast, value);
			}
		}


		[DefaultValue(false)]
		public bool EnableExtraLog
		{
			get
			{
				return _EnableExtraLog;
			}
			set
			{
				SetPropertyAndNotifyIfNeeded(ref _EnableExtraLog, value);
			}
		}

		/// <summary>
		/// Fills in settings that a loaded file may lack and keeps existing values. Changes go
		/// through the property setters, so anything bound to these properties sees each
		/// replacement.
		/// </summary>
		public void FixIfNeeded(System.Windows.Threading.Dispatcher dispatcher)
		{
			if (_FEP is null)
			{
				FEP = new FileExchangePoint();
			}
			// Only zero counts as unset here. Any other value, including a negative one, is kept.
			if (_TransferTimeoutSec == 0)
			{
				TransferTimeoutSec = DEFAULT_TRANSFER_TIMEOUT_SEC;
			}
			if (_AcquisitionProgramNameList is null)
			{
				AcquisitionProgramNameList = new ObservableCollection<string>();
			}
			// The new InfoServer receives the dispatcher passed in, so call this with the
			// dispatcher that server should use.
			if (InfoServer is null)
			{
				InfoServer = new InfoServer(dispatcher);
			}
		}


		public IEnumerable<string> EnumerateFilesInLocalDirectory(string pattern)
		{
			// The enumeration is lazy. The folder is read only when the caller starts iterating,
			// so an empty or missing LocalDirectory throws there, not at this call.
			// Directory.EnumerateFiles rejects an empty path.
			foreach (var path in Directory.EnumerateFiles(LocalDirectory, pattern))
			{
				// Only the bare file name is tested, so folder names in the path never cause a
				// file to be skipped.
				var fname = Path.GetFileName(path);
				if (!last_history_rx.IsMatch(fname))
				{
					yield return path;
				}
			}
		}
	}

}
