/*
 * Tracks one web client's state and turns its messages into file records. The setters for
 * endpoint, project, location, heading and last message raise change notifications through the
 * base class. Position reports are appended as NMEA lines to a per-day file in the client's work
 * directory, and console messages go to a per-day log there. Adding, deleting and listing rocks
 * needs an active project: these convert GPS locations to the project's local frame and read or
 * rewrite the project's rock file, treating rocks within 0.1 local units as the same rock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;

using FenneMex.MapServer.Messages;

namespace FenneMex.MapServer
{
	/// <summary>
	/// Settings and access rights of a web client.
	/// </summary>
	public class WebUser : PropertyChangedNotifier, IDisposable
	{
		public string Name { get; set; } = string.Empty;
		public string Id { get; internal set; }
		public uint ConnectionId { get; internal set; }
		public string MyWorkDirectory { get; set; }

		private EndPoint _RemoteEndPoint;
		public EndPoint RemoteEndPoint
		{
			get
			{
				return this._RemoteEndPoint;
			}
			set
			{
				this.SetPropertyAndNotifyIfNeeded(ref this._RemoteEndPoint, value);
			}
		}

		private MapProject _ActiveProject;
		public MapProject ActiveProject
		{
			get
			{
				return this._ActiveProject;
			}
			set
			{
				this.SetPropertyAndNotifyIfNeeded(ref this._ActiveProject, value);
			}
		}

		private Point _Location;
		public Point Location
		{
			get
			{
				return this._Location;
			}
			set
			{
				this.SetPropertyAndNotifyIfNeeded(ref this._Location, value);
			}
		}

		private double? _Heading;
		public double? Heading
		{
			get
			{
				return this._Heading;
			}
			set
			{
				this.SetPropertyAndNotifyIfNeeded(ref this._Heading, value);
			}
		}

		private string _LastMessage;
		public string LastMessage
		{
			get
			{
				return this._LastMessage;
			}
			set
			{
				this.SetPropertyAndNotifyIfNeeded(ref this._LastMessage, value);
			}
		}

		public bool IsSharing { get; set; }

		private DateTime _LastPositionDateTime = DateTime.MaxValue;
		private StreamWriter _LastPositionLogfile;
		/// <summary>
		/// Radius in local coordinates for matching rocks. Add skips on a distance of 0.1 or less,
		/// and delete keeps only rocks farther than 0.1, so a rock exactly 0.1 away blocks an add
		/// and is deleted.
		/// </summary>
		private const double EPSILON_DISTANCE = 0.1;

		public WebUser(string id, uint connectionId, string webuserDirectory)
		{
			this.Id = id;
			ConnectionId = connectionId;
			this.MyWorkDirectory = webuserDirectory;
		}

		public void ProcessPosition(Position pos)
		{
			// The file name takes its date from the server's local clock, while each line is
			// prefixed with the message's own timestamp.
			DateTime now = DateTime.Now;
			int year = now.Year;
			int month = now.Month;
			int day = now.Day;
			if (pos.Location.HasValue)
			{
				this.Location = pos.Location.Value;
			}
			if (pos.Heading.HasValue)
			{
				this.Heading = pos.Heading;
			}
			string line = null;
			// A report with a location is written as a GGA line even if it also carries a heading,
			// and that line uses the location just stored. A heading-only report becomes an HDT
			// line. A report with neither changes no property and writes nothing.
			if (pos.Location.HasValue)
			{
				// TimestampNetUtc is cast to ticks, so it is read as .NET ticks in UTC.
				line = NMEA.GGA.LineOf(new DateTime((long)pos.TimestampNetUtc, DateTimeKind.Utc), this.Location);
			}
			else if (pos.Heading.HasValue)
			{
				line = NMEA.HDT.LineOf(pos.Heading.Value);
			}
			if (line != null)
			{
				File.AppendAllText(Path.Combine(this.MyWorkDirectory, FormattableString.Invariant($"{year:D4}{month:D2}{day:D2}.txt")),
					FormattableString.Invariant($"{pos.TimestampNetUtc}:") + line + "\r\n");
			}
			this._LastPositionDateTime = now;
		}

		/// <summary>
		/// Plain Euclidean distance, e.g. (0,0) to (0.06,0.08) gives 0.1, which counts as a match.
		/// </summary>
		private static double Distance(Point p1, Point p2)
		{
			double dx = p2.X - p1.X;
			double dy = p2.Y - p1.Y;
			return Math.Sqrt(dx * dx + dy * dy);
		}

		/// <summary>
		/// Returns the position with its depth rounded once a new rock line is appended. Returns
		/// null when there is no project, no location, or a rock already lies within
		/// EPSILON_DISTANCE. A missing rock file is created by the append.
		/// </summary>
		public Position ProcessAddRock(Position rockPosition)
		{
			// Check if in a project 
			if (this.ActiveProject == null || !rockPosition.Location.HasValue)
			{
                return null;
            }
			var fileName = this.ActiveProject.FilepathRocks;
			// Transform GPS to local.
			Point local = this.ActiveProject.CoordinateTransform.GpsToLocal(rockPosition.Location.Value);
            if (File.Exists(fileName))
			{
				var list = RockFile.Read(fileName);
				foreach (var rock in list)
				{
					if (Distance(rock.Location, local) <= EPSILON_DISTANCE)
					{
						return null; // Already exists. No update needed.
					}
				}
			}
			// Round rock depth to 1cm.
			double z = RockFile.RoundDepthDownCentimeter(rockPosition.Z.Value);
			rockPosition.Z = z;
			// Write message.
			var line = RockFile.CreateLine(local, z, rockPosition.TimestampNetUtc, this.Id);
			File.AppendAllText(fileName, line + "\r\n");
			return rockPosition;
		}

		public Position ProcessDeleteRock(Position rockPosition)
		{
			// Check if in a project 
			if (this.ActiveProject == null || !rockPosition.Location.HasValue)
			{
				return null;
			}
			var fileName = this.ActiveProject.FilepathRocks;
			// Transform GPS to local.
			Point local = this.ActiveProject.CoordinateTransform.GpsToLocal(rockPosition.Location.Value);
			// With no rock file there is nothing to remove, yet the position is still returned as
			// if deleted.
			if (!File.Exists(fileName))
			{
				return rockPosition;
			}
			// Delete rocks near the deletion position.
			var list = RockFile.Read(fileName);
			var newList = new List<RockFile>();
			foreach (var rock in list)
			{
				double dist = Distance(rock.Location, local);
				if (dist > EPSILON_DISTANCE) // Not too nearby.
				{
					newList.Add(rock);
				}
			}
			// An unchanged count means no rock was in range, so null reports that nothing was
			// deleted and the file stays untouched.
			if (newList.Count == list.Count)
			{
				return null;
			}
			// Write remaining rocks to file.
			var sb = new System.Text.StringBuilder();
			foreach (var rock in newList)
			{
				sb.AppendLine(rock.ToLine());
			}
			// The whole file is rewritten with only the kept rocks, one line each.
			File.WriteAllText(fileName, sb.ToString());
			return rockPosition;
		}

		/// <summary>
		/// Returns the current positions or null for error.
		/// </summary>
		public List<Position> ProcessListAllRocks()
		{
			if (this.ActiveProject == null)
			{
				return null;
			}
			var fileName = this.ActiveProject.FilepathRocks;
			// An empty list means the project has no rocks yet, while null means there is no
			// active project.
			if (!File.Exists(fileName))
			{
				return new List<Position>();
			}
			var result = RockFile.Read(fileName).ToMessagesPositions(this.ActiveProject.CoordinateTransform.LocalToGps);
			return result.ToList();
		}

		public void ConsoleLog(string message)
		{
			var now = DateTime.Now;
			int year = now.Year;
			int month = now.Month;
			int day = now.Day;
			var filename = Path.Combine(this.MyWorkDirectory, FormattableString.Invariant($"{year:D4}{month:D2}{day:D2}-log.txt"));
			// Each entry carries the time to the millisecond and the connection id after a C, e.g.
			// "09:05:03.007 C12 hello".
			var s = FormattableString.Invariant($"{now.Hour:D2}:{now.Minute:D2}:{now.Second:D2}.{now.Millisecond:D3} C{this.ConnectionId} {message}\r\n");
			File.AppendAllText(filename, s);
			this.LastMessage = message;
		}

		public void Dispose()
		{
			// The null check skips disposal when no log writer is set.
			this._LastPositionLogfile?.Dispose();
		}
	}
}
