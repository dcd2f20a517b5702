/*
 * TaskFile reads outlines from INI-style files as lists of points with a bounding rectangle, and
 * writes them out as closed GeoJSON LineStrings or as SVG paths. The other types are Json.NET
 * opt-in message classes. FromWebUser carries requests from a web user and ToWebUser carries what
 * is sent back. Each message member is a reference or nullable type, so a message can carry any
 * subset of fields. Position is the base for VesselPosition, and FileData is the base for
 * FileDataPartial.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using static FenneMex.MapServer.GeotagIndexFile;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using FenneMex;
using FenneMex.Dxf;
using FenneMex.Json;
using POINT_NULLABLE = System.Nullable<System.Windows.Point>;

namespace FenneMex.MapServer {
	public class TaskFile {
		public String Name { get; set; }
		public List<Point> Points { get; set; }
		public Rect Bounds { get; set; }

		static readonly Char[] COMMAS = new Char[] { ',' };

		/// <summary>
		/// Reads the keys Point(1), Point(2) and so on from every section in order. In each value,
		/// field pointColumn is x and the next field is y. With "a,b,10.5,20.25" and pointColumn 2,
		/// x is 10.5 and y is 20.25. A malformed number throws a FormatException.
		/// </summary>
		public static TaskFile LoadFromFile(String filepath, Int32 pointColumn) {
			var sections = U.WindowsIniFile.LoadFile(filepath);
			// Bounds starts as Rect.Empty and becomes a zero-size rectangle at the first point (Mono's
			// Rect.Union with Rect.Empty gives NaN).
			var res = new TaskFile() { Name = Path.GetFileNameWithoutExtension(filepath), Points = new List<Point>(), Bounds = Rect.Empty };
			foreach (var sec in sections.Values) {
				// Stops at the first missing index, so Point(1), Point(2), Point(4) reads two
				// points.
				for (Int32 pi = 1; ; pi++) {
					String point = FormattableString.Invariant($"Point({pi})");
					if (!sec.TryGetValue(point, out var val)) break;

					// Limiting the split to pointColumn+3 parts keeps any trailing fields together
					// in the last part, so extra commas after y do no harm.
					var vals = val.Split(COMMAS, pointColumn + 3);
					Double x = Double.Parse(vals[pointColumn], CultureInfo.InvariantCulture);
					Double y = Double.Parse(vals[pointColumn + 1], CultureInfo.InvariantCulture);
					var p = new Point(x, y);
					res.Points.Add(p);
					res.Bounds = res.Bounds.IsEmpty ? new Rect(p, p) : Rect.Union(res.Bounds, p);
				} //for points
			} //for sections
			return res;
		} //method

		public static TaskFile LoadFromFile(String filepath) => LoadFromFile(filepath, 0);

		/// <summary>
		/// GeoJSON.Net's Position takes latitude first, so the converter's Y becomes latitude and
		/// its X becomes longitude. Returns null for a task with no points.
		/// </summary>
		GeoJSON.Net.Feature.Feature ToGeoJsonFeature(Func<Point, Point> coordinateConverter) {
			var points = Points.Select(xy => new { xy, new_xy = coordinateConverter(xy) }).Select(a => new GeoJSON.Net.Geometry.Position(a.new_xy.Y, a.new_xy.X)).ToList();
			if (points.Count == 0) return null;
			// Repeats the first point to close the ring, so three points give four positions.
			if (points.Count > 0) points.Add(points[0]);
			var props = new Dictionary<String, Object> {
				{ "filename", Name }
			};
			return new GeoJSON.Net.Feature.Feature(new GeoJSON.Net.Geometry.LineString(points), props);
		} //method

		public String ToGeoJson(Func<Point, Point> coordinateConverter) {
			// The null feature from an empty task is filtered out, which leaves an empty
			// FeatureCollection.
			var featC = new GeoJSON.Net.Feature.FeatureCollection(new List<GeoJSON.Net.Feature.Feature> { ToGeoJsonFeature(coordinateConverter) }.Where(f => f != null).ToList());
			var res = JsonConvert.SerializeObject(featC, Formatting.Indented);
			return res;
		} //method

		public void ToGeoJson(String filepath, Func<Point, Point> coordinateConverter) {
			var res = ToGeoJson(coordinateConverter);
			// Overwrites any existing file.
			File.WriteAllText(filepath, res);
		}

		public static String ToGeoJson(List<TaskFile> taskfiles, Func<Point, Point> coordinateConverter) {
			// Tasks with no points contribute no feature.
			var features = taskfiles.Select(tf => new { tf, f = tf.ToGeoJsonFeature(coordinateConverter) }).Where(a => a.f != null).Select(a => a.f).ToList();
			var featC = new GeoJSON.Net.Feature.FeatureCollection(features);
			var res = JsonConvert.SerializeObject(featC, Formatting.Indented);
			return res;
		} //method

		/// <summary>
		/// Draws each task as an unfilled 0.2-wide path with its name as a label. Returns before
		/// creating a group when the list is empty.
		/// </summary>
		internal static void TasksToSvg(FenneMex.SvgWriter.ChildElement svg, IList<TaskFile> tasks, Boolean backgroundBlack) {
			if (tasks.Count == 0) return;

			var gr = svg.CreateGroup();
			gr.CreateStyle().AddTextClass("task", 6.0);

			foreach (var task in tasks) {
				var p = gr.CreatePath();
				p.SetStrokeWidth(0.2);
				p.AddAttribute("fill", "none");
				p.SetStrokeIfPossible(netDxf.AciColor.Default, backgroundBlack);

				var minXY = task.Points[0];
				foreach (var xy in task.Points) {
					p.AddLinePoint(xy);

					// The anchor moves only when both coordinates are strictly smaller, so for
					// (2,2),(1,3),(3,1) the label stays at (2,2).
					if (xy.Y < minXY.Y && xy.X < minXY.X) minXY = xy;
				}
				// Repeats the first point to close the outline.
				p.AddLinePoint(task.Points[0]);

				gr.CreateText(minXY, task.Name).SetClass("task");
			}
		} //method
	} //class TaskFile
}

namespace FenneMex.MapServer.Messages {
	[JsonObject(MemberSerialization.OptIn)]
	public class VesselLogLine {
		[JsonProperty]
		public String Name { get; set; }
		[JsonProperty]
		public String Line { get; set; }
	} //class

	[JsonObject(MemberSerialization.OptIn)]
	public class VesselPosition : Position {
		[JsonProperty]
		public Double? SpeedKnots { get; set; }
		[JsonProperty]
		public Double? TrackDeg { get; set; }
		[JsonProperty]
		public UInt64? StatusTimeNetUtc { get; set; }
		[JsonProperty]
		public String Status { get; set; }
		[JsonProperty]
		public Double? PositionKm { get; set; }
	} //class

	[JsonObject(MemberSerialization.OptIn)]
	public class FileDataPartial : FileData {
		[JsonProperty]
		public String Path { get; set; }
		[JsonProperty]
		public UInt64 Offset { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class FromWebUser {
		[JsonProperty]
		public LoginRequest Login { get; set; }
		[JsonProperty]
		public Position Position { get; set; }
		[JsonProperty]
		public Position AddRock { get; set; }
		[JsonProperty]
		public Position DeleteRock { get; set; }
		[JsonProperty]
		public Boolean? ListAllRocks { get; set; }
		[JsonProperty]
		public String ConsoleLog { get; set; }
		[JsonProperty]
		[JsonConverter(typeof(SystemWindowsPointNullableJsonHandler))]
		public POINT_NULLABLE AddGeotag { get; set; }
		[JsonProperty]
		public String DeleteGeotag { get; set; }
		[JsonProperty]
		public KeyValuePair<String, Geotag>? ChangeGeotag { get; set; }
		[JsonProperty]
		public KeyValuePair<String, FileData>? UploadImageToGeotag { get; set; }
		[JsonProperty]
		public FileDataPartial UploadFile { get; set; }
	} //class

	[JsonObject(MemberSerialization.OptIn)]
	public class FileData {
		[JsonProperty]
		public String Name { get; set; }
		[JsonProperty]
		public String Data { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class GenericResponse<T> {
		[JsonProperty]
		public T Data { get; set; }
		[JsonProperty]
		public String Message { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class LoginRequest {
		[JsonProperty]
		public String ProjectName { get; set; }
		[JsonProperty]
		public String ProjectDirectory { get; set; }
		[JsonProperty]
		public String UserId { get; set; }
		[JsonProperty]
		public String UserName { get; set; }
		[JsonProperty]
		public Boolean? IsSharing { get; set; }
	} //class

	[JsonObject(MemberSerialization.OptIn)]
	public class LoginResponse {
		[JsonProperty]
		public Boolean IsOk { get; set; }
		[JsonProperty]
		public String ProjectName { get; set; }
	} //class

	[JsonObject(MemberSerialization.OptIn)]
	public class ToWebUser {
		[JsonProperty]
		public LoginResponse Login { get; set; }
		[JsonProperty]
		public Position VesselPosition { get; set; }
		[JsonProperty]
		public Dictionary<String, Position> WebUserPosition { get; set; }
		[JsonProperty]
		public VesselPartHeading VesselPartHeading { get; set; }
		[JsonProperty]
		public VesselLogLine VesselLogLine { get; set; }
		[JsonProperty]
		public Position Position { get; set; }
		[JsonProperty]
		public Position AddRock { get; set; }
		[JsonProperty]
		public Position DeleteRock { get; set; }
		[JsonProperty]
		public List<Position> ListAllRocks { get; set; }
		[JsonProperty]
		public KeyValuePair<String, GeotagComplete>? AddGeotag { get; set; }
		[JsonProperty]
		public String DeleteGeotag { get; set; }
		[JsonProperty]
		public KeyValuePair<String, Geotag>? ChangeGeotag { get; set; }
		[JsonProperty]
		public KeyValuePair<String, String>? UploadImageToGeotag { get; set; }
		[JsonProperty]
		public GenericResponse<String[]> UploadFile { get; set; }

	} //class

	[JsonObject(MemberSerialization.OptIn)]
	public class VesselPartHeading {
		[JsonProperty]
		public String Name { get; set; }
		[JsonProperty]
		public String VesselName { get; set; }
		/// <summary>
		/// With Populate, a Heading that is missing from the JSON is set to the type default of 0,
		/// since no DefaultValue attribute is given.
		/// </summary>
		[JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
		public Double Heading { get; set; }
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class Position {
		[JsonProperty]
		public UInt64 TimestampNetUtc { get; set; }
		[JsonProperty]
		public String Name { get; set; }
		/// <summary>
		/// The location is serialized through the same nullable Point converter that FromWebUser
		/// uses.
		/// </summary>
		[JsonProperty]
		[JsonConverter(typeof(SystemWindowsPointNullableJsonHandler))]
		public POINT_NULLABLE Location { get; set; }
		[JsonProperty]
		public Double? Heading { get; set; }
		[JsonProperty]
		public Double? Z { get; set; }
	} //class
}
