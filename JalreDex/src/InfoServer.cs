/*
 * Runs a TCP server that sends each connected client one line framed as Prefix + message + Suffix,
 * sends the latest message to each new client on connect, and broadcasts every new message. Lines
 * arriving from server clients or from a UDP NMEA stream on the same port all pass through
 * ProcessLineReceived. That method batches them into LastLinesReceived and, while the outbound
 * client is connected, queues them with the vessel name in front. StartClient keeps one outbound
 * TCP connection to MapServer and writes the queued lines to it. Start launches the server, client
 * and UDP tasks together.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using FenneMex;
using FenneMex.Internet;
using FenneMex.NMEA;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.Windows.Threading;

namespace JalreDex
{
	/// <summary>
	/// Opt-in serialization: only Port, Prefix, Suffix and MapServer, the members marked
	/// JsonProperty, are written to JSON.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class InfoServer : GenericServer<GenericConnection>
	{
		readonly Builder _Builder = new Builder();
		string _LastMessage = "Just started!";
		private const int MAX_LAST_LINES = 8;
		StringBuilder _LastLinesReceivedStringBuilder = new StringBuilder();
		Action<string, string> _Log;
		Task _ServerTask;
		int _LastLinesReceivedCount;
		string _VesselName;
		/// <summary>
		/// Shared by ProcessLineReceived, which writes to it, and StartClient, which reads from it.
		/// It carries both outgoing data and the REQUEST_RECONNECT marker.
		/// </summary>
		BufferBlock<byte[]> _RequestQueue = new BufferBlock<byte[]>();

		public const int DEFAULT_PORT = 8000;

		int _Port = DEFAULT_PORT;
		[JsonProperty]
		[DefaultValue(DEFAULT_PORT)]
		public int Port
		{
			get { return _Port; }
			set { this.SetPropertyAndNotifyIfNeeded(ref _Port, value); }
		}

		public const string DEFAULT_PREFIX = "!AIVDM,1,1,,A,";
		string _Prefix = DEFAULT_PREFIX;
		[JsonProperty]
		[DefaultValue(DEFAULT_PREFIX)]
		public string Prefix
		{
			get { return _Prefix; }
			set { this.SetPropertyAndNotifyIfNeeded(ref _Prefix, value); }
		}

		public const string DEFAULT_SUFFIX = ",0";
		string _Suffix = DEFAULT_SUFFIX;
		[JsonProperty]
		[DefaultValue(DEFAULT_SUFFIX)]
		public string Suffix
		{
			get { return _Suffix; }
			set { this.SetPropertyAndNotifyIfNeeded(ref _Suffix, value); }
		}

		Task _ClientTask;
		SocketEx _ClientSocket;

		public const string DEFAULT_MAPSERVER = "203.0.113.10:9000";

		string _MapServer = DEFAULT_MAPSERVER;
		[JsonProperty]
		[DefaultValue(DEFAULT_MAPSERVER)]
		public string MapServer
		{
			get { return _MapServer; }
			set
			{
				// When the setter reports a change, the reconnect marker is queued so the client
				// loop ends its current connection and the next connect uses the new address.
				if (this.SetPropertyAndNotifyIfNeeded(ref _MapServer, value))
					_RequestQueue.Post(REQUEST_RECONNECT);
			}
		}

		/// <summary>
		/// StartClient compares against this by reference, so only this exact array means
		/// reconnect. A data array with the same bytes would be sent as data.
		/// </summary>
		private static readonly byte[] REQUEST_RECONNECT = new byte[] { (byte)'0', (byte)'1', (byte)'2', (byte)'3' };

		string _LastLinesReceived;
		public string LastLinesReceived
		{
			get { return _LastLinesReceived; }
			set { this.SetPropertyAndNotifyIfNeeded(ref _LastLinesReceived, value); }
		}

		bool _IsClientConnected;
		public bool IsClientConnected
		{
			get { return _IsClientConnected; }
			set { this.SetPropertyAndNotifyIfNeeded(ref _IsClientConnected, value); }
		}

		Task _UdpTask;
		public InfoServer(Dispatcher dispatcher) : base(dispatcher)
		{
		}

		byte[] BytesOfMessage(string message)
		{
			// With the defaults, message "X" gives "!AIVDM,1,1,,A,X,0". The first character goes
			// to Start and the rest to Append, then Finish ends the line with CRLF. The result is
			// UTF-8 encoded.
			var full = this.Prefix + message + this.Suffix;
			// Only reached when Prefix, message and Suffix are all empty; the client then gets a
			// bare CRLF.
			if (full.Length <= 0)
				return new byte[] { 13, 10 };
			_Builder.Start(full[0]);
			_Builder.Append(full.Substring(1));
			var line = _Builder.Finish("\r\n");
			return Encoding.UTF8.GetBytes(line);
		}

		public override void OnConnected(GenericConnection connection)
		{
			// Before any broadcast, a new client receives the initial "Just started!" text.
			byte[] message = BytesOfMessage(_LastMessage);
			connection.WriteQueue.Post(message);
		}

		public async Task Start(string vesselName, Action<string, string> log, CancellationToken cancellationToken)
		{
			_VesselName = vesselName;
			_Log = log;
			_ServerTask = base.Start(this.Port, cancellationToken);
			_ClientTask = StartClient(cancellationToken);
			// StartUdp blocks while it enumerates, so it runs on a pool thread. Start completes
			// only after all three tasks have finished.
			_UdpTask = Task.Run(delegate { StartUdp(this.Port, cancellationToken); });
			await Task.WhenAll(_ServerTask, _ClientTask, _UdpTask).ConfigureAwait(false);
		}

		private async Task StartClient(CancellationToken cancellationToken)
		{
			var confirmationTimeout = TimeSpan.FromSeconds(30);
			var sleepBetweenReconnects = TimeSpan.FromSeconds(10);
			while (true)
			{
				// A fresh socket for each connection; it is disposed after the 10 second pause
				// that follows a disconnect or a failed connect.
				using (_ClientSocket = new SocketEx(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
				{
					IsClientConnected = false;
					string host = null;
					int port = 0;
					// Splits MapServer at its first colon, so "example:9000" gives host "example"
					// and port 9000. A blank value, a leading or missing colon, or a bad port
					// retries after one second. An exception logs, waits 10 seconds and leaves the
					// loop.
					while (true)
					{
						var mapServer = this.MapServer?.Trim();
						try
						{
							if (!string.IsNullOrWhiteSpace(mapServer))
							{
								var colonIndex = mapServer.IndexOf(':');
								if (colonIndex > 0)
								{
									host = mapServer.Substring(0, colonIndex);
									if (FenneMex.U.InvariantCultureUtils.TryParseInt(mapServer.Substring(colonIndex + 1), out port))
									{
										var address = await Dns.GetOneHostAddress(host, confirmationTimeout, cancellationToken).ConfigureAwait(false);
										var ep = new System.Net.IPEndPoint(address, port);
										await _ClientSocket.ConnectAsync(ep, confirmationTimeout, cancellationToken).ConfigureAwait(false);
										break;
									}
								}
							}
						}
						catch (Exception ex)
						{
							_Log(nameof(InfoServer), FormattableString.Invariant($"Cannot connect because {ex.Message}"));
							await Task.Delay(sleepBetweenReconnects, cancellationToken).ConfigureAwait(false);
							break;
						}
						await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
					}
					// A socket whose connect failed cannot connect again: the next pass takes a new one.
					if (!_ClientSocket.IsConnected)
						continue;
					IsClientConnected = true;
					_Log(nameof(InfoServer), FormattableString.Invariant($"Connected to {host}:{port}"));

					// Discards lines and reconnect markers queued before this connection, so only
					// lines that arrive afterwards are forwarded.
					while (_RequestQueue.Count > 0)
						_RequestQueue.Receive();

					try
					{
						try
						{
							while (true)
							{
								byte[] data = await _RequestQueue.ReceiveAsync(cancellationToken).ConfigureAwait(false);
								// Breaking here ends the session normally; the finally block
								// clears the flag, and the pause follows.
								if (data == REQUEST_RECONNECT)
								{
									_Log(nameof(InfoServer), "Reconnect requested");
									break;
								}
								await _ClientSocket.WriteAllAsync(new ArraySegment<byte>(data),
									confirmationTimeout, cancellationToken).ConfigureAwait(false);
							}
						}
						catch (Exception ex)
						{
							_Log(nameof(InfoServer), FormattableString.Invariant($"Disconnected because {ex.Message}"));
						}
					}
					finally
					{
						IsClientConnected = false;
					}
					await Task.Delay(sleepBetweenReconnects, cancellationToken).ConfigureAwait(false);
				}
			}
		}

		private void StartUdp(int listenPort, CancellationToken cancellationToken)
		{
			foreach (var line in UdpReceiver.ReceiveNmeaStream(listenPort, _Log, cancellationToken))
				ProcessLineReceived(line);
		}

		public void BroadcastMessage(string message)
		{
			// Commas become semicolons so the text stays one field between Prefix and Suffix. The
			// duplicate check runs on the replaced text.
			message = message.Replace(',', ';');
			if (_LastMessage == message)
				return;
			byte[] fullLine = BytesOfMessage(message);
			_LastMessage = message;
			// Every connection is handed the same byte array.
			lock (this.Connections)
				foreach (var connection in this.Connections)
					connection.WriteQueue.Post(fullLine);
		}

		void ProcessLineReceived(string Line)
		{
			_LastLinesReceivedCount++;
			if (_LastLinesReceivedCount >= MAX_LAST_LINES)
			{
				_LastLinesReceivedStringBuilder.Append(Line);
				this.LastLinesReceived = _LastLinesReceivedStringBuilder.ToString();
				_LastLinesReceivedCount = 0;
				_LastLinesReceivedStringBuilder.Clear();
			}
			else
			{
				_LastLinesReceivedStringBuilder.AppendLine(Line);
			}

			if (this.IsClientConnected)
			{
				// The vessel name is joined with no separator, and the result is ASCII encoded.
				var messageWithPrefix = _VesselName + Line + "\r\n";
				var messageBytes = System.Text.Encoding.ASCII.GetBytes(messageWithPrefix);
				_RequestQueue.Post(messageBytes);
			}
		}

		public override void OnLineReceived(GenericConnection connection, string Line)
		{
			// Lines from TCP clients take the same path as UDP lines.
			ProcessLineReceived(Line);
		}
	}
}
