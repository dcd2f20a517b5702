/*
 * Relays the NTRIP caster's correction bytes to the GNSS receiver's serial port, feeds the
 * receiver's GGA positions back to the caster, and fans the receiver's lines out to TCP clients
 * and the map server. Config must be set before Start or RefreshNtripStreams. Start copies Config
 * into the serial port and map server connection, then awaits four loops together until the token
 * is cancelled. RunNtrip owns the caster socket and publishes it in _NtripSocket only after a good
 * handshake. OnSerialLine and SendLastCoordinatesToNtrip write to that socket under a lock on it.
 * Log serialises its file appends with _LogLock.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FenneMex;
using FenneMex.Internet;
using FenneMex.NMEA;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace NtripMixer
{
	/// <summary>
	/// Relays the NTRIP caster's corrections to the GNSS receiver on the serial port, sends the
	/// receiver's position back to the caster, and hands the receiver's NMEA lines on to TCP clients
	/// and to the map server.
	/// </summary>
	public class NtripMixerModelView : PropertyChangedNotifier
	{
		/// <summary>
		/// TIMEOUT is the limit for each DNS lookup, connect, line read and data read with the
		/// caster.
		/// </summary>
		static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(30);
		static readonly TimeSpan WAIT_TO_RECONNECT = TimeSpan.FromSeconds(10);

		readonly ActiveSerialPort _SerialPort = new ActiveSerialPort();
		readonly GenericServer<GenericConnection> _Server = new GenericServer<GenericConnection>();
		readonly VesselServerConnection _MapServer = new VesselServerConnection();
		readonly object _LogLock = new object();
		/// <summary>
		/// This field is non-null only between a successful caster handshake and the end of that
		/// connection. Readers copy it to a local first, because RunNtrip can clear it at any
		/// moment.
		/// </summary>
		SocketEx _NtripSocket;

		string _NtripStatus;
		NtripMixerConfiguration _Config;
		int _Port;
		double _GpsLatitude;
		double _GpsLongitude;
		string _SelectedNtripSource;

		/// <summary>
		/// Where Log appends; nothing is written while it is null.
		/// </summary>
		public string LogFilePath;

		public NtripMixerModelView()
		{
			// Status changes of the three components are forwarded to Log, each with its own
			// prefix.
			_SerialPort.LineReceived += OnSerialLine;
			_SerialPort.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == nameof(ActiveSerialPort.LogMessage)) { Log("Serial port: " + _SerialPort.LogMessage); }
				else if (e.PropertyName == nameof(ActiveSerialPort.IsOpen)) { Log("Serial port " + _SerialPort.PortName + (_SerialPort.IsOpen ? " opened" : " closed")); }
			};
			_Server.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(_Server.Message)) { Log("Server: " + _Server.Message); } };
			_MapServer.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(_MapServer.LogMessage)) { Log("Map server: " + _MapServer.LogMessage); } };
		}

		public string NtripStatus
		{
			get { return _NtripStatus; }
			set { SetPropertyAndNotifyIfNeeded(ref _NtripStatus, value); }
		}

		public NtripMixerConfiguration Config
		{
			get { return _Config; }
			set { SetPropertyAndNotifyIfNeeded(ref _Config, value); }
		}

		public int Port
		{
			get { return _Port; }
			set { SetPropertyAndNotifyIfNeeded(ref _Port, value); }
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

		public string SelectedNtripSource
		{
			get { return _SelectedNtripSource; }
			set { SetPropertyAndNotifyIfNeeded(ref _SelectedNtripSource, value); }
		}

		/// <summary>
		/// Runs the TCP server on Port, the serial port, the map server connection and the caster
		/// connection until cancelled; each of them reconnects after failures on its own.
		/// </summary>
		public async Task Start(CancellationToken cancellationToken)
		{
			_SerialPort.PortName = Config.SerialPortName;
			_SerialPort.BaudRate = Config.SerialPortBaudRate;
			_MapServer.ServerAddress = Config.MapServerAddress;
			_MapServer.VesselName = Config.VesselName;
			var server = _Server.Start(Port, cancellationToken);
			// The registration disposes the serial port once the token is cancelled. The using
			// removes the registration after all four tasks finish.
			using (cancellationToken.Register(_SerialPort.Dispose))
			{
				// Task.Run keeps the serial port's Start off the calling thread.
				await Task.WhenAll(server, Task.Run(() => _SerialPort.Start(cancellationToken)), _MapServer.Start(cancellationToken), RunNtrip(cancellationToken));
			}
		}

		async Task RunNtrip(CancellationToken cancellationToken)
		{
			while (true)
			{
				// The caster text is rebuilt on each attempt, so changed settings take effect at
				// the next reconnect.
				var caster = FormattableString.Invariant($"{Config.NtripHost}:{Config.NtripPort}/{Config.NtripStream}");
				try
				{
					using (var socket = await ConnectToCaster("/" + Config.NtripStream, cancellationToken))
					{
						var answer = await socket.ReadLineAsync(1000, TIMEOUT, cancellationToken);
						// An "HTTP/... 200" answer is followed by headers up to an empty line, and
						// these are skipped. After "ICY 200" the data follows at once. Any other
						// answer fails the attempt.
						if (answer.StartsWith("HTTP/", StringComparison.Ordinal) && answer.Contains(" 200 "))
						{
							while ((await socket.ReadLineAsync(1000, TIMEOUT, cancellationToken)).Length > 0) { }
						}
						else if (!answer.StartsWith("ICY 200", StringComparison.Ordinal))
						{
							throw new Exception("the caster answered " + answer);
						}
						SetStatus("Connected to " + caster);
						_NtripSocket = socket;
						// Sends the last known position at once, so the caster has one before the
						// receiver's next GGA.
						SendLastCoordinatesToNtrip();
						var buffer = new byte[4096];
						long total = 0;
						while (true)
						{
							var count = await socket.ReadAsync(new ArraySegment<byte>(buffer), TIMEOUT, cancellationToken);
							if (count <= 0) { throw new Exception("the caster closed the connection"); }
							_SerialPort.Write(buffer, 0, count);
							total += count;
							// The total counts per connection. For example, reads of 4096, 4096
							// and 812 bytes show "9004 bytes received".
							NtripStatus = FormattableString.Invariant($"Connected to {caster}, {total} bytes received");
						}
					}
				}
				catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
				{
					// Failures are only reported while not cancelled. On cancellation the
					// exception leaves RunNtrip, which ends the loop.
					SetStatus("Not connected to " + caster + ": " + ex.Message);
				}
				finally
				{
					// This runs after the using has disposed the socket. A writer still holding
					// the old reference gets an exception, which SendToNtrip catches.
					_NtripSocket = null;
				}
				await Task.Delay(WAIT_TO_RECONNECT, cancellationToken);
			}
		}

		/// <summary>
		/// Connects to NtripHost:NtripPort and sends an NTRIP 1.0 request for path with the configured
		/// user and password.
		/// </summary>
		async Task<SocketEx> ConnectToCaster(string path, CancellationToken cancellationToken)
		{
			if (string.IsNullOrWhiteSpace(Config.NtripHost)) { throw new Exception("no NTRIP host is set"); }
			var socket = new SocketEx(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try
			{
				var address = await FenneMex.Internet.Dns.GetOneHostAddress(Config.NtripHost, TIMEOUT, cancellationToken);
				await socket.ConnectAsync(new IPEndPoint(address, Config.NtripPort), TIMEOUT, cancellationToken);
				var authorization = new BasicAuthenticationHeaderValue(Config.NtripUsername, Config.NtripPassword);
				await socket.WriteLineAsync("GET " + path + " HTTP/1.0\r\nUser-Agent: NTRIP NtripMixer/" + Version.STRING
					+ "\r\nAuthorization: " + authorization + "\r\n", TIMEOUT, cancellationToken);
				return socket;
			}
			catch
			{
				// On any failure the socket is disposed here. Only a socket that is returned
				// belongs to the caller, who must dispose it.
				socket.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Reads the caster's source table into Config.NtripStreams (the mount points of its STR lines).
		/// </summary>
		public async Task RefreshNtripStreams(CancellationToken cancellationToken)
		{
			var streams = new ObservableCollection<string>();
			using (var socket = await ConnectToCaster("/", cancellationToken))
			{
				var answer = await socket.ReadLineAsync(1000, TIMEOUT, cancellationToken);
				if (!answer.StartsWith("SOURCETABLE 200", StringComparison.Ordinal))
				{
					throw new Exception("The caster answered " + answer);
				}
				// The line starts empty, so the first pass adds nothing. The 100000 limit leaves
				// room for long STR lines. For example, "STR;MOUNT1;..." adds "MOUNT1".
				for (var line = ""; line != "ENDSOURCETABLE"; line = await socket.ReadLineAsync(100000, TIMEOUT, cancellationToken))
				{
					var fields = line.Split(';');
					if (fields.Length > 1 && fields[0] == "STR") { streams.Add(fields[1]); }
				}
			}
			// The collection is replaced only after a complete read, so a failed read keeps the
			// previous list.
			Config.NtripStreams = streams;
			Log(FormattableString.Invariant($"{streams.Count} NTRIP streams found"));
		}

		/// <summary>
		/// Sends a GGA of GpsLatitude and GpsLongitude to the caster, when connected.
		/// </summary>
		public void SendLastCoordinatesToNtrip()
		{
			// Point takes the longitude first.
			var line = GGA.LineOf(DateTime.UtcNow, new Point(GpsLongitude, GpsLatitude));
			Log(SendToNtrip(line) ? "Sent to NTRIP: " + line : "Not connected to NTRIP, not sent: " + line);
		}

		bool SendToNtrip(string line)
		{
			var socket = _NtripSocket;
			if (socket == null) { return false; }
			try
			{
				// The lock keeps a receiver GGA and a manual send from interleaving on the socket.
				lock (socket) { socket.WriteLine(line); }
				return true;
			}
			catch (Exception ex)
			{
				Log("Cannot send to NTRIP: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// A line from the receiver goes to the TCP clients; a GGA updates the coordinates and goes to
		/// the caster; position lines (or all lines, with AllMessagesToMapServer) go to the map server.
		/// </summary>
		void OnSerialLine(string line)
		{
			// Every line reaches the TCP clients, including a GGA that fails to parse.
			_Server.Broadcast(Encoding.ASCII.GetBytes(line + "\r\n"));
			var isGga = NMEA.IsSentence(line, GGA.SENTENCE);
			if (isGga)
			{
				try
				{
					// When parsing fails, the coordinates stay as they were and nothing goes to
					// the caster. The line still reaches the map server, because isGga stays true.
					var gga = GGA.Parse(line);
					GpsLatitude = gga.Latitude;
					GpsLongitude = gga.Longitude;
					SendToNtrip(line);
				}
				catch (Exception)
				{
					Log("GGA without position: " + line);
				}
			}
			if (isGga || NMEA.IsSentence(line, GNS.SENTENCE) || Config.AllMessagesToMapServer)
			{
				_MapServer.PostLine(line);
			}
		}

		void SetStatus(string status)
		{
			NtripStatus = status;
			Log(status);
		}

		void Log(string message)
		{
			// All file errors are swallowed, so logging can never stop the relay loops.
			var path = LogFilePath;
			if (path == null) { return; }
			try
			{
				lock (_LogLock)
				{
					File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + message + "\r\n");
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
