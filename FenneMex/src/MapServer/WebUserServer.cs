/*
 * Runs a WebSocket server for web users on a raw TcpListener, serving each accepted connection
 * concurrently. For each connection it does the HTTP upgrade by hand, wraps the stream with
 * WebSocketProtocol, and pairs a read loop with a write loop fed by that connection's BufferBlock.
 * Incoming text messages are parsed as FromWebUser and handled under one shared lock, which also
 * guards the connection list. Outgoing ToWebUser messages are serialized once and posted to the
 * sender's queue or to the queue of every connection whose user is in the same project. A separate
 * task forwards the VesselServer's broadcast queue the same way. VM, VesselServer and
 * WebUsersDirectory must be set before Start.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using FenneMex.MapServer.Messages;

namespace FenneMex.MapServer
{
    /// <summary>
    /// Serves the web users over WebSocket: each connection gets a WebUser, each text message is a
    /// FromWebUser JSON, and replies, the vessels' messages and sharing users' positions go out as
    /// ToWebUser JSON to the users logged into the project concerned.
    /// </summary>
    public class WebUserServer
    {
        public const string WEBUSERS_DIRECTORY = "WebUsers";
        /// <summary>
        /// The fixed value the WebSocket handshake appends to the client's key before hashing;
        /// AcceptUpgrade uses it to build Sec-WebSocket-Accept.
        /// </summary>
        const string WEBSOCKET_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        /// <summary>
        /// Null members are left out, so each ToWebUser carries only the fields of the reply or
        /// event it holds.
        /// </summary>
        static readonly JsonSerializerSettings JSON_SETTINGS = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public MapServerViewModel VM { get; set; }
        public VesselServer VesselServer { get; set; }

        /// <summary>
        /// Holds one folder per user id, for the users' position and console logs.
        /// </summary>
        public string WebUsersDirectory { get; set; }

        /// <summary>
        /// One per open socket: the user state, plus a queue that separates the producers, which
        /// post under _Lock, from the single WriteLoop that sends.
        /// </summary>
        class WebUserConnection
        {
            public WebUser User;
            public readonly BufferBlock<string> SendQueue = new BufferBlock<string>();
        }

        /// <summary>
        /// Guards the connections and the handling of messages, which share the projects' files.
        /// </summary>
        private readonly object _Lock = new object();
        private readonly List<WebUserConnection> _Connections = new List<WebUserConnection>();
        /// <summary>
        /// Raised with Interlocked, so the first connection gets 1; its id names the user and the
        /// log prefix, as in "C1".
        /// </summary>
        private int _LastConnectionId;

        /// <summary>
        /// Accepts web users on the port and passes the vessels' messages on, until cancelled.
        /// </summary>
        public async Task Start(int portNumber, CancellationToken cancellationToken = default(CancellationToken))
        {
            Directory.CreateDirectory(WebUsersDirectory);
            var listener = new TcpListener(IPAddress.Any, portNumber);
            listener.Start();
            VM.Log("Web user server", $"Listening on port {portNumber}");
            // Started without awaiting so vessel messages flow while the accept loop below runs;
            // it ends on the same token.
            var task_broadcast = BroadcastVesselMessages(cancellationToken);
            // Stopping the listener is how cancellation reaches the pending AcceptTcpClientAsync,
            // which then throws; the filtered catch swallows only that case, so other accept
            // failures leave Start as exceptions.
            using (cancellationToken.Register(listener.Stop))
            {
                try
                {
                    while (true)
                    {
                        var client = await listener.AcceptTcpClientAsync();
                        var connectionId = (uint)Interlocked.Increment(ref _LastConnectionId);
                        // Not awaited, so clients are served side by side; ServeClient catches its
                        // own errors and does its own cleanup.
                        ServeClient(client, connectionId, cancellationToken);
                    }
                }
                catch (Exception) when (cancellationToken.IsCancellationRequested)
                {
                }
            }
            VM.Log("Web user server", "Stopped");
        }

        /// <summary>
        /// Vessel positions, headings, status and log lines reach the users of the vessel's project.
        /// </summary>
        private async Task BroadcastVesselMessages(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    var msg = await VesselServer.VesselsBroadcastQueue.ReceiveAsync(cancellationToken);
                    // The vessel name comes from whichever of the three payloads is set, checked
                    // in this order; a message with none, or for a vessel missing from VM.Vessels,
                    // is dropped.
                    var vesselName = msg.VesselPosition?.Name ?? msg.VesselPartHeading?.VesselName ?? msg.VesselLogLine?.Name;
                    var vessel = VM.Vessels.FirstOrDefault(v => v.Name == vesselName);
                    if (vessel != null)
                    {
                        // The lock is needed because SendToProject enumerates _Connections, which
                        // connecting and disconnecting clients change.
                        lock (_Lock)
                            SendToProject(vessel.ProjectName, msg);
                    }
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Any failure other than cancellation ends the forwarding for good; it is logged
                // and the loop is not restarted.
                VM.LogException("Web user server", "Vessel messages stopped:", ex);
            }
            catch (Exception)
            {
            }
        }

        private void SendToProject(string projectName, ToWebUser msg)
        {
            // Messages for a vessel or user without a project go nowhere.
            if (string.IsNullOrEmpty(projectName))
                return;
            // Serialized once, and the same string is posted to every matching connection; every
            // caller here holds _Lock while this enumerates _Connections.
            var json = JsonConvert.SerializeObject(msg, JSON_SETTINGS);
            // Users who have not logged in, or whose login named an unknown project, have a null
            // ActiveProject and receive nothing.
            foreach (var c in _Connections.Where(c => c.User.ActiveProject?.Name == projectName))
                c.SendQueue.Post(json);
        }

        private static void Send(WebUserConnection connection, ToWebUser msg)
        {
            connection.SendQueue.Post(JsonConvert.SerializeObject(msg, JSON_SETTINGS));
        }

        /// <summary>
        /// Answers the HTTP upgrade request, then reads the user's messages and writes the queued
        /// replies until either side closes.
        /// </summary>
        private async Task ServeClient(TcpClient client, uint connectionId, CancellationToken cancellationToken)
        {
            var name = $"C{connectionId} {client.Client.RemoteEndPoint}";
            var connection = new WebUserConnection
            {
                User = new WebUser(connectionId.ToString(CultureInfo.InvariantCulture), connectionId, WebUsersDirectory) { RemoteEndPoint = client.Client.RemoteEndPoint },
            };
            // Cancelled either by server shutdown or in finally when this connection ends, which
            // also stops its WriteLoop.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                var stream = client.GetStream();
                // A request without a key has already been answered with 400; returning here skips
                // both the connected and disconnected log lines, while finally still closes the
                // client.
                if (!await AcceptUpgrade(stream))
                    return;
                VM.Log("Web user server", $"{name} connected");
                // The stream is taken as the server side, with no subprotocol and a 30-second
                // keep-alive interval.
                using (var socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30)))
                {
                    // Added only after the upgrade, so broadcasts never target a socket that is
                    // still handshaking.
                    lock (_Lock)
                        _Connections.Add(connection);
                    var task_write = WriteLoop(socket, connection.SendQueue, cts.Token);
                    // Each read takes at most 16384 bytes; a longer message arrives over several
                    // reads and is gathered in message until EndOfMessage.
                    var buffer = new byte[16384];
                    var message = new MemoryStream();
                    while (true)
                    {
                        var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Answering a close ends the read loop; finally then cancels the
                            // writer and removes the connection.
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
                            break;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage)
                            continue;
                        // GetBuffer avoids a copy, but its array can be longer than the data, so
                        // only Length bytes are decoded.
                        var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                        // Resets for the next message while keeping the stream's capacity.
                        message.SetLength(0);
                        // Binary messages are read in full and then discarded.
                        if (result.MessageType != WebSocketMessageType.Text)
                            continue;
                        // Messages from all users run one at a time against the shared projects; a
                        // message that fails to parse or to run is logged and the connection stays
                        // open.
                        lock (_Lock)
                        {
                            try
                            {
                                OnMessage(connection, JsonConvert.DeserializeObject<FromWebUser>(text));
                            }
                            catch (Exception ex)
                            {
                                VM.Log("Web user server", $"{name}: {Utils.InnermostMessage(ex)}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                VM.Log("Web user server", $"{name}: {Utils.InnermostMessage(ex)}");
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cancelling first stops WriteLoop before the user is disposed and the client
                // closed.
                cts.Cancel();
                lock (_Lock)
                    _Connections.Remove(connection);
                connection.User.Dispose();
                client.Close();
            }
            VM.Log("Web user server", $"{name} disconnected");
        }

        private static async Task WriteLoop(WebSocket socket, BufferBlock<string> queue, CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    // One writer per socket keeps sends from overlapping, since a WebSocket takes
                    // one send at a time.
                    var json = await queue.ReceiveAsync(cancellationToken);
                    await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, cancellationToken);
                }
            }
            catch (Exception)
            {
                // The connection is closing; its read loop ends it.
            }
        }

        /// <summary>
        /// Reads the HTTP request up to its empty line and answers a WebSocket upgrade with 101;
        /// anything else gets 400 and false.
        /// </summary>
        private static async Task<bool> AcceptUpgrade(NetworkStream stream)
        {
            var request = new StringBuilder();
            var one = new byte[1];
            // Reads one byte at a time so that nothing after the blank line is taken from the
            // stream; those bytes belong to the WebSocket frames.
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                // Gives up past 16384 characters or when the peer closes, returning false without
                // any response.
                if (request.Length > 16384 || await stream.ReadAsync(one, 0, 1) <= 0)
                    return false;
                // Each byte becomes one char, which is enough for ASCII header lines.
                request.Append((char)one[0]);
            }
            // The header name is matched without regard to case; the value is everything after the
            // first colon, trimmed.
            var key = request.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)
                .Where(line => line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                .Select(line => line.Substring(line.IndexOf(':') + 1).Trim()).FirstOrDefault();
            string response;
            if (key == null)
            {
                response = "HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n";
            }
            else
            {
                string accept;
                using (var sha1 = SHA1.Create())
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + WEBSOCKET_GUID)));
                response = $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n";
            }
            var bytes = Encoding.ASCII.GetBytes(response);
            await stream.WriteAsync(bytes, 0, bytes.Length);
            // False after the 400 reply tells ServeClient to stop.
            return key != null;
        }

        /// <summary>
        /// Runs each request the message carries. Rocks and geotags changed by one user reach every
        /// user of the project; a list or an upload is answered to its sender alone.
        /// </summary>
        private void OnMessage(WebUserConnection connection, FromWebUser msg)
        {
            var user = connection.User;
            // A login can share a message with other requests and runs first, so those requests
            // see its project and id.
            if (msg.Login != null)
            {
                var login = msg.Login;
                // An unknown project name leaves ActiveProject null; the user stays connected and
                // gets project messages only after a later login succeeds.
                user.ActiveProject = VM.Projects.FirstOrDefault(p => p.Name == login.ProjectName);
                if (!string.IsNullOrWhiteSpace(login.UserId))
                {
                    user.Id = login.UserId;
                    // Path.GetFileName keeps only the last segment of the id, so an id such as
                    // "../x" gives the folder "x" inside WebUsersDirectory.
                    user.MyWorkDirectory = Path.Combine(WebUsersDirectory, Path.GetFileName(login.UserId));
                    Directory.CreateDirectory(user.MyWorkDirectory);
                }
                // A missing name becomes empty and a missing sharing flag false, so each login
                // resets both.
                user.Name = login.UserName ?? string.Empty;
                user.IsSharing = login.IsSharing ?? false;
                VM.Log("Web user server", $"C{user.ConnectionId} {user.Id} ({user.Name}) login to {login.ProjectName}: {(user.ActiveProject != null ? "OK" : "unknown project")}");
                Send(connection, new ToWebUser { Login = new LoginResponse { IsOk = user.ActiveProject != null, ProjectName = login.ProjectName } });
            }
            // Read after the login so the rest of this message uses the project just chosen.
            var project = user.ActiveProject;
            if (msg.Position != null)
            {
                user.ProcessPosition(msg.Position);
                // Only sharing users' positions go out, to the whole project, keyed by user id and
                // tagged with the user's name; the sender receives its own position too.
                if (user.IsSharing && project != null)
                {
                    msg.Position.Name = user.Name;
                    SendToProject(project.Name, new ToWebUser { WebUserPosition = new Dictionary<string, Position> { { user.Id, msg.Position } } });
                }
            }
            if (msg.AddRock != null)
            {
                var rock = user.ProcessAddRock(msg.AddRock);
                if (rock != null)
                    SendToProject(project.Name, new ToWebUser { AddRock = rock });
            }
            if (msg.DeleteRock != null)
            {
                var rock = user.ProcessDeleteRock(msg.DeleteRock);
                if (rock != null)
                    SendToProject(project.Name, new ToWebUser { DeleteRock = rock });
            }
            // The flag is nullable; only true asks for the list.
            if (msg.ListAllRocks == true)
            {
                var rocks = user.ProcessListAllRocks();
                if (rocks != null)
                    Send(connection, new ToWebUser { ListAllRocks = rocks });
            }
            if (msg.ConsoleLog != null)
                user.ConsoleLog(msg.ConsoleLog);
            // The geotag and upload requests below need a project and are skipped without one.
            if (project == null)
                return;
            if (msg.AddGeotag.HasValue)
                SendToProject(project.Name, new ToWebUser { AddGeotag = project.GeotagIndex.AddGeotag(msg.AddGeotag.Value) });
            if (msg.DeleteGeotag != null)
            {
                var deleted = project.GeotagIndex.Delete(msg.DeleteGeotag);
                if (deleted != null)
                    SendToProject(project.Name, new ToWebUser { DeleteGeotag = deleted });
            }
            if (msg.ChangeGeotag.HasValue)
            {
                var changed = project.GeotagIndex.ChangeGeotag(msg.ChangeGeotag.Value);
                if (changed != null)
                    SendToProject(project.Name, new ToWebUser { ChangeGeotag = changed });
            }
            if (msg.UploadImageToGeotag.HasValue)
            {
                var added = project.GeotagIndex.AddImageToGeotag(msg.UploadImageToGeotag.Value);
                if (added != null)
                    SendToProject(project.Name, new ToWebUser { UploadImageToGeotag = added });
            }
            // The upload reply goes back to the sender alone and holds either the path and length
            // or the error message.
            if (msg.UploadFile != null)
                Send(connection, new ToWebUser { UploadFile = UploadFile(project, msg.UploadFile) });
        }

        /// <summary>
        /// Writes the part at its offset into the file Path/Name under the project's source
        /// directory. Data holds the file's path and its length so far; Message tells why it failed.
        /// </summary>
        private static GenericResponse<string[]> UploadFile(MapProject project, FileDataPartial file)
        {
            try
            {
                // Both paths are made full, so '..' segments in Path or Name are resolved before
                // the prefix check.
                var directory = Path.GetFullPath(project.SourceDirectory);
                var relativePath = Path.Combine(file.Path ?? string.Empty, file.Name);
                var filepath = Path.GetFullPath(Path.Combine(directory, relativePath));
                // The trailing separator keeps a sibling directory whose name merely starts with
                // the project's, such as "Proj2" beside "Proj", from passing.
                if (!filepath.StartsWith(directory + Path.DirectorySeparatorChar))
                    throw new UnauthorizedAccessException($"{relativePath} is outside the project");
                // Missing Data writes zero bytes, which still creates the file and reports its
                // length.
                var data = Convert.FromBase64String(file.Data ?? string.Empty);
                Directory.CreateDirectory(Path.GetDirectoryName(filepath));
                // OpenOrCreate keeps the bytes already written, so parts can arrive in any order;
                // reading and deleting by others stay allowed while it is open.
                using (var stream = U.FileUtils.NewFileStream(filepath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read | FileShare.Delete))
                {
                    // An offset past the end extends the file; for example, offset 1000 with 500
                    // bytes on a new file gives a length of 1500.
                    stream.Position = (long)file.Offset;
                    stream.Write(data, 0, data.Length);
                    // The reported length is the whole file's length, not where this part ends.
                    return new GenericResponse<string[]> { Data = new[] { relativePath.Replace('\\', '/'), stream.Length.ToString(CultureInfo.InvariantCulture) } };
                }
            }
            catch (Exception ex)
            {
                // Any failure, including bad Base64 or a path outside the project, comes back as
                // Message with Data left null.
                return new GenericResponse<string[]> { Message = ex.Message };
            }
        }
    }
}
