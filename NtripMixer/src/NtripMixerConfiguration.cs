/*
 * Holds the mixer's settings as properties that raise change notifications: server port, serial
 * port, NTRIP caster and stream, GPS position, map server and vessel name. Fields start from the
 * constants and literals declared here. [DefaultValue] marks what a loader may populate.
 * FixIfNeeded restores defaults for values left zero or null, whether the object was loaded or
 * newly constructed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using FenneMex;
using FenneMex.U;

namespace NtripMixer
{
	public class NtripMixerConfiguration : PropertyChangedNotifier
	{
		/// <summary>
		/// FixIfNeeded substitutes these constants for a zero port or a null string, and the field
		/// initializers below reuse them, so each default is changed in one place.
		/// </summary>
		public const string NTRIP_HOST_DEFAULT = "";
		public const int NTRIP_PORT_DEFAULT = 8080;
		public const string NTRIP_USERNAME_DEFAULT = "";
		public const string NTRIP_PASSWORD_DEFAULT = "";
		public const string NTRIP_STREAM_DEFAULT = "CMR+";

		public const int SERVER_PORT_DEFAULT = 7070;

		// CTOR params
		int _ServerPort = SERVER_PORT_DEFAULT;
		string _SerialPortName = "COM1";
		int _SerialPortBaudRate = 115200;
		int _NtripPort = NTRIP_PORT_DEFAULT;
		string _NtripUsername = NTRIP_USERNAME_DEFAULT;
		string _NtripPassword = NTRIP_PASSWORD_DEFAULT;
		string _NtripStream = NTRIP_STREAM_DEFAULT;
		/// <summary>
		/// This starting position is also what FixIfNeeded copies in when both coordinates are
		/// zero.
		/// </summary>
		double _GpsLatitude = 59.240000d;
		double _GpsLongitude = 24.400000d;

		// Properties
		string _NtripHost;
		ObservableCollection<string> _NtripStreams;
		string _MapServerAddress;
		bool _AllMessagesToMapServer;
		string _VesselName;

		public int ServerPort
		{
			get { return _ServerPort; }
			set { SetPropertyAndNotifyIfNeeded(ref _ServerPort, value); }
		}

		/// <summary>
		/// The attribute value matches the field initializer, so populated defaults and plain
		/// construction give the same result.
		/// </summary>
		[DefaultValue("COM1")]
		public string SerialPortName
		{
			get { return _SerialPortName; }
			set { SetPropertyAndNotifyIfNeeded(ref _SerialPortName, value); }
		}

		[DefaultValue(115200)]
		public int SerialPortBaudRate
		{
			get { return _SerialPortBaudRate; }
			set { SetPropertyAndNotifyIfNeeded(ref _SerialPortBaudRate, value); }
		}

		public string NtripHost
		{
			get { return _NtripHost; }
			set { SetPropertyAndNotifyIfNeeded(ref _NtripHost, value); }
		}

		public int NtripPort
		{
			get { return _NtripPort; }
			set { SetPropertyAndNotifyIfNeeded(ref _NtripPort, value); }
		}

		public string NtripUsername
		{
			get { return _NtripUsername; }
			set { SetPropertyAndNotifyIfNeeded(ref _NtripUsername, value); }
		}

		public string NtripPassword
		{
			get { return _NtripPassword; }
			set { SetPropertyAndNotifyIfNeeded(ref _NtripPassword, value); }
		}

		public string NtripStream
		{
			get { return _NtripStream; }
			set { SetPropertyAndNotifyIfNeeded(ref _NtripStream, value); }
		}

		public double GpsLatitude
		{
			get { return _GpsLatitude; }
			set { SetPropertyAndNotifyIfNeeded(ref _GpsLatitude, value); }
		}

		public double GpsLongitude
		{
			get { return _GpsLongitude; }
			set { SetPropertyAndNotifyIfNeeded(ref _GpsLongitude, value); }
		}

		public ObservableCollection<string> NtripStreams
		{
			get { return _NtripStreams; }
			set { SetPropertyAndNotifyIfNeeded(ref _NtripStreams, value); }
		}

		[DefaultValue(FenneMex.Internet.VesselServerConnection.DEFAULT_MAPSERVER)]
		public string MapServerAddress
		{
			get { return _MapServerAddress; }
			set { SetPropertyAndNotifyIfNeeded(ref _MapServerAddress, value); }
		}

		[DefaultValue(false)]
		public bool AllMessagesToMapServer
		{
			get { return _AllMessagesToMapServer; }
			set { SetPropertyAndNotifyIfNeeded(ref _AllMessagesToMapServer, value); }
		}

		/// <summary>
		/// The same literal is repeated in FixIfNeeded, so the two must change together.
		/// </summary>
		[DefaultValue("Zalvimex")]
		public string VesselName
		{
			get { return _VesselName; }
			set { SetPropertyAndNotifyIfNeeded(ref _VesselName, value); }
		}

		/// <summary>
		/// Loading the .ini with DefaultValueHandling.Populate zeroes the members that have no
		/// [DefaultValue], and a new configuration leaves some null: this fills them in.
		/// </summary>
		internal void FixIfNeeded()
		{
			// Each fix goes through the property setter, so listeners get a change notification.
			// For example, an .ini without ServerPort yields 0, which becomes 7070.
			if (_ServerPort == 0) { ServerPort = SERVER_PORT_DEFAULT; }
			if (_NtripHost == null) { NtripHost = NTRIP_HOST_DEFAULT; }
			if (_NtripPort == 0) { NtripPort = NTRIP_PORT_DEFAULT; }
			if (_NtripUsername == null) { NtripUsername = NTRIP_USERNAME_DEFAULT; }
			if (_NtripPassword == null) { NtripPassword = NTRIP_PASSWORD_DEFAULT; }
			if (_NtripStream == null) { NtripStream = NTRIP_STREAM_DEFAULT; }
			// Only both coordinates being zero counts as unset, so a position such as (0, 24.4) on
			// one zero axis is kept.
			if (_GpsLatitude == 0 && _GpsLongitude == 0)
			{
				// A new instance supplies the initializer values 59.24 and 24.4, so they are not
				// written twice.
				var defaults = new NtripMixerConfiguration();
				GpsLatitude = defaults.GpsLatitude;
				GpsLongitude = defaults.GpsLongitude;
			}
			// Callers receive an empty list to fill instead of null.
			if (_NtripStreams == null) { NtripStreams = new ObservableCollection<string>(); }
			if (_MapServerAddress == null) { MapServerAddress = FenneMex.Internet.VesselServerConnection.DEFAULT_MAPSERVER; }
			if (_VesselName == null) { VesselName = "Zalvimex"; }
		}
	}
}
