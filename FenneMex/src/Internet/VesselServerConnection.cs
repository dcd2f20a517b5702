/*
 * Keeps one outgoing TCP connection to the host:port in ServerAddress and writes queued byte
 * payloads to it without reading replies. PostLine turns a line into ASCII bytes and posts them to
 * a BufferBlock shared with Start. Start connects, empties that queue, then writes each item as it
 * arrives. Setting ServerAddress to a new value posts a marker array; when Start reads it, it
 * leaves the send loop, waits, disposes the socket and connects again with the current address.
 * IsConnected and LogMessage report progress through change notifications, and Start loops until
 * its token is cancelled.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json;
using FenneMex.Dxf;
using FenneMex.U;

namespace FenneMex.Internet {
	[JsonObject(MemberSerialization.OptIn)]
	public class VesselServerConnection : PropertyChangedNotifier {
		BufferBlock<Byte[]> _RequestQueue = new BufferBlock<Byte[]>();
		String _LogMessage = "Not started yet.";

		/// <summary>
		/// The prefix argument is ignored; only the message reaches LogMessage.
		/// </summary>
		void _Log(String prefix, String message) => LogMessage = message;

		SocketEx _ClientSocket;
		Boolean _IsConnected;

		public async Task Start(System.Threading.CancellationToken cancellationToken) {
			var connectTimeout = TimeSpan.FromSeconds(30.0);
			var waitToReconnect = TimeSpan.FromSeconds(10.0);
			while (true) {
				using (_ClientSocket = new SocketEx(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp)) {
					IsConnected = false;
					// Connect
					String host = null;
					Int32 port = 0;
					// A blank address, or one not in host:port form, is re-read every second. A
					// failed DNS lookup or connect waits 10 s, then retries on a new socket, since a
					// socket whose connect failed cannot connect again.
					for (; ; ) {
						var serverAddress = ServerAddress?.Trim();
						try {
							if (!String.IsNullOrWhiteSpace(serverAddress)) {
								// Splits at the first colon, so "ship:9000" gives host "ship" and
								// port 9000; a colon at index 0 counts as malformed.
								var colon = serverAddress.IndexOf(':');
								if (colon > 0) {
									host = serverAddress.Substring(0, colon);
									if (InvariantCultureUtils.TryParseInt(serverAddress.Substring(colon + 1), out port)) {
										var ipAddress = await Dns.GetOneHostAddress(host, connectTimeout, cancellationToken);
										var ipEndPoint = new System.Net.IPEndPoint(ipAddress, port);
										await _ClientSocket.ConnectAsync(ipEndPoint, connectTimeout, cancellationToken);
										break;
									}
								}
							}
						} catch (Exception ex) {
							_Log("InfoServer", $"Cannot connect because {ex.Message}");
							await Task.Delay(waitToReconnect, cancellationToken);
							break;
						}
						await Task.Delay(TimeSpan.FromSeconds(1.0), cancellationToken);
					}
					// A connect failure leaves the socket unconnected; continue disposes it
					// through the using block and starts over on a new one.
					if (!_ClientSocket.IsConnected) continue;
					IsConnected = true;
					_Log("InfoServer", FormattableString.Invariant($"Connected to {host}:{port}"));

					// Clear All Requests
					while (_RequestQueue.Count > 0) _RequestQueue.Receive();

					try {
						while (true) {
							var nextRequest = await _RequestQueue.ReceiveAsync(cancellationToken);
							// Compares references, so only the static marker instance triggers a
							// reconnect; a posted line with the same four bytes is sent like any
							// other.
							if (nextRequest == REQUEST_RECONNECT) {
								_Log("InfoServer", "Reconnect requested");
								break;
							} //if
							// Each write is limited to the 30 s connect timeout; a failure or
							// timeout ends up in the catch below.
							await _ClientSocket.WriteAllAsync(new ArraySegment<Byte>(nextRequest), connectTimeout, cancellationToken);
							// No Response, so continue;
						} //loop forever
					} catch (Exception ex) {
						_Log("InfoServer", $"Disconnected because {ex.Message}");
					} //if socket connection is finally lost
					finally {
						IsConnected = false;
					}

					// The socket stays open through this 10 s wait and is disposed only when the
					// using block ends.
					await Task.Delay(waitToReconnect, cancellationToken);
				}
			} // forever
		} //method

		static readonly Byte[] REQUEST_RECONNECT = new Byte[] { (Byte)'0', (Byte)'1', (Byte)'2', (Byte)'3', };

		[JsonProperty]
		[DefaultValue(DEFAULT_MAPSERVER)]
		public String ServerAddress {
			get { return _ServerAddress; }
			set {
				// The reconnect marker is posted only when SetPropertyAndNotifyIfNeeded returns
				// true.
				if (SetPropertyAndNotifyIfNeeded(ref _ServerAddress, value, nameof(ServerAddress))) {
					_RequestQueue.Post(REQUEST_RECONNECT);
				}
			}
		}
		String _ServerAddress;
		public const String DEFAULT_MAPSERVER = "203.0.113.10:9000";

		[JsonProperty]
		[DefaultValue(DEFAULT_VESSELNAME)]
		public String VesselName { get { return _VesselName; } set { SetPropertyAndNotifyIfNeeded(ref _VesselName, value, nameof(VesselName)); } }
		String _VesselName;
		const String DEFAULT_VESSELNAME = "";

		public Boolean IsConnected { get { return _IsConnected; } set { SetPropertyAndNotifyIfNeeded(ref _IsConnected, value, nameof(IsConnected)); } }
		public String LogMessage { get { return _LogMessage; } set { SetPropertyAndNotifyIfNeeded(ref _LogMessage, value, nameof(LogMessage)); } }

		/// <summary>
		/// With VesselName "V1" and line "$GPRMC" the bytes sent are "V1$GPRMC\r\n"; ASCII encoding
		/// turns non-ASCII characters into '?'.
		/// </summary>
		public void PostLine(String nmeaLine) {
			var line = VesselName + nmeaLine + "\r\n";
			var lineBytes = System.Text.Encoding.ASCII.GetBytes(line);
			_RequestQueue.Post(lineBytes);
		} //method
	} //class
}
