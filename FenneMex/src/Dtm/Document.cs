/*
 * Reads a gridded depth model made of named binary sections, keeps it as square areas of cells,
 * edits it (crop, split into connected groups, merge, rescale) and writes it back or exports it as
 * CSV, SVG or PNG. Load reads the magic string and every section, takes grid size, area width and
 * element names from the settings container, and builds one Area per area section paired by
 * position with the special-info list. Store rebuilds all sections from the current areas, has
 * UpdateAreaInfos set each area's offset and depth range, and then writes magic, settings, areas
 * and special info in that order. The exports either flatten all points into a matrix indexed from
 * the grid bounds or map them straight to bitmap pixels, and colour them through ColorTable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows;
using SharpCompress.Archives;
using FenneMex.DtmEx;
using FenneMex.SvgWriter;
using FenneMex.U;

using static System.FormattableString;

namespace FenneMex.Dtm
{
	/// <summary>
	/// Class representing the overall structure of a DTM file, <br />
	/// including the grid size, settings, areas, and metadata.
	/// </summary>
	public class Document
	{
		#region Constants

		/// <summary>
		/// Four-character section names as they appear in the file; SectionNamesOf turns such a
		/// name into a SectionName by reading its four ASCII bytes as a UInt32.
		/// </summary>
		internal const string SECTIONNAME_rtta = "rtta";
		internal const string SECTIONNAME_wrlb = "wrlb";
		internal const string SECTIONNAME_lclb = "lclb";

		internal const string SECTIONNAME_sdib = "sdib";

		internal const string SECTIONNAME_zisc = "zisc";
		internal const string SECTIONNAME_zisa = "zisa";

		internal const string SECTIONNAME_MUNi = "MUNi";
		internal const string SECTIONNAME_LAVd = "LAVd";
		internal const string SECTIONNAME_VDSd = "VDSd";
		internal const string SECTIONNAME_NIMd = "NIMd";
		internal const string SECTIONNAME_XAMd = "XAMd";

		internal const string SECTIONNAME_AREA = "aera"; // sic
		internal const string SECTIONNAME_SPECIALINFO = "d3ni";

		#endregion Constants

		#region Constructors

		/// <summary>
		/// Leaves every list null, so Load and the editing operations that use it must set
		/// Sections, Areas, Grid, AreaWidth and settings themselves.
		/// </summary>
		public Document() { }

		/// <summary>
		/// Starts an empty document whose areas are to carry NUM, VAL and SDV, with no sections and
		/// no areas.
		/// </summary>
		public Document(double gridSize, int areaWidth)
		{
			FileMagic = "PDS2000 DTM";
			Sections = new List<Section>();
			Areas = new List<Area>();
			this.Grid = gridSize;
			this.AreaWidth = areaWidth;
			this._Settings = new DocumentSettings(areaWidth, gridSize, new[] { SectionName.MUNi, SectionName.LAVd, SectionName.VDSd });
		}

		#endregion Constructors

		#region Private fields

		DocumentSettings _Settings;
		#endregion Private fields

		#region Public properties

		/// <summary>
		/// Read with a limit of 100 as a zero-terminated ASCII string by Load, and written back
		/// first by Store.
		/// </summary>
		public string FileMagic { get; private set; }

		/// <summary>
		/// Each area covers AreaWidth by AreaWidth cells, and its origin Xgrid, Ygrid is counted in
		/// cells, not world units.
		/// </summary>
		public List<Area> Areas { get; private set; }

		/// <summary>
		/// Cell size in world units; the world rectangles are grid indices multiplied by it.
		/// </summary>
		public double Grid { get; private set; }

		public int AreaWidth { get; private set; }

		#endregion Public properties

		#region Loading and writing file

		/// <summary>
		/// Open a DTM file from the stream. <br />
		/// As the stream might be a pipeline in <see cref="ZipArchive"/> as from <see cref="ZipArchiveEntry"/>, <br />
		/// the stream might not be randomly readable (and writable).
		/// </summary>
		/// <param name="stream">Data input source</param>
		/// <returns>Loaded DTM</returns>
		public static Document Load(Stream stream)
		{
			// Works in two passes: the first collects all sections and remembers the settings
			// container and the last special-info list, and the second builds areas once grid and
			// area width are known.
			var result = new Document();
			List<AreaInfo> areaInfos = null;
			Section rtta = null;
			using (var reader = new DtmReader(stream, DtmReader.Options.NONE))
			{
				result.FileMagic = reader.ReadStringAsciiZ(100);
				result.Sections = new List<Section>();

				// Reading stops at the end of the stream or as soon as ReadSection returns null.
				while (reader.Position < reader.Length)
				{
					var section = reader.ReadSection(DtmReader.ReadOptions.NORMAL);

					if (section == null)
						break;

					result.Sections.Add(section);

					switch (section.Header.Name)
					{
						case SECTIONNAME_rtta:
							{
								rtta = section;
								break;
							}
						case SECTIONNAME_SPECIALINFO:
							{
								if (section.SpecialInfos != null)
									areaInfos = section.SpecialInfos;
								break;
							}
					}
				}
			}

			result.Areas = new List<Area>();
			// Grid is the first float of zisc and area width the first integer of zisa, both
			// children of the settings container.
			result.Grid = rtta.ChildByName(SECTIONNAME_zisc).Floats[0];
			result.AreaWidth = rtta.ChildByName(SECTIONNAME_zisa).Int32s[0];
			result._Settings = new DocumentSettings(result.AreaWidth, result.Grid, SectionNamesOf(rtta));
			// Area n pairs with element n of areaInfos, n being the running area count; for
			// example, three area sections followed by one special-info section take its entries
			// 0, 1 and 2, because the first pass already holds that list.
			foreach (var section in result.Sections)
			{
				switch (section.Header.Name)
				{
					case SECTIONNAME_AREA:
						// With no special-info list at all, each area is built with a null info.
						result.Areas.Add(new Area(section, areaInfos?[result.Areas.Count], result.AreaWidth, result.Grid));
						break;
					case SECTIONNAME_SPECIALINFO:
						if (section.SpecialInfos != null)
							areaInfos = section.SpecialInfos;
						break;
				}
			}

			return result;
		}

		/// <summary>
		/// BitConverter reads the four bytes in the machine's byte order; a name shorter than four
		/// characters gives too few bytes and ToUInt32 throws.
		/// </summary>
		static UInt32 UInt32OfString4(string s4) => BitConverter.ToUInt32(Encoding.ASCII.GetBytes(s4), 0);

		/// <summary>
		/// Keeps the stored order of the names listed in sdib.
		/// </summary>
		static SectionName[] SectionNamesOf(Section rtta) => rtta.ChildByName(SECTIONNAME_sdib).SectionNames.Select(s => (SectionName)UInt32OfString4(s)).ToArray();

		/// <summary>
		/// Open a DTM file from the specified path. See <see cref="Load(Stream)"/>
		/// </summary>
		/// <param name="filepath">Path to DTM file</param>
		/// <returns>Loaded DTM</returns>
		public static Document Load(string filepath)
		{
			// Opened read-only while others may still read, write or delete the file.
			using (var fs = File.Open(
					filepath,
					FileMode.Open,
					FileAccess.Read,
					FileShare.Read | FileShare.Write | FileShare.Delete))
			{
				return Load(fs);
			}
		}

		public static Document Load(ZipArchiveEntry entry)
		{
			using (var inputStream = entry.Open())
			{
				// Load compares Position with Length, which an entry stream need not support, so
				// the wrapper is given the entry's declared length.
				var stream = new StreamWithReadPosition(inputStream, entry.Length);
				return Load(stream);
			}
		}

		public static Document Load(IArchiveEntry entry)
		{
			using (var inputStream = entry.OpenEntryStream())
			{
				// Same wrapping as for ZipArchiveEntry, with the length taken from the entry's
				// Size.
				var stream = new StreamWithReadPosition(inputStream, entry.Size);
				return Load(stream);
			}
		}

		/// <summary>
		/// Find a DTM file and open it
		/// </summary>
		/// <param name="filepath">If this path ends with '.zip', open the first DTM file in it. <br />
		///     Otherwise, open it as a DTM file</param>
		public static Document AutoLoad(string filepath)
		{
			// Both extension checks ignore case; only the first entry ending in .dtm is read,
			// fully, before the archive is disposed.
			if (filepath.EndsWith(".zip", true, CultureInfo.CurrentCulture))
			{
				using (var za = ZipFile.OpenRead(filepath))
				{
					foreach (var entry in za.Entries)
					{
						if (entry.Name.EndsWith(".dtm", true, CultureInfo.CurrentCulture))
						{
							return Load(entry);
						}
					}
				}
				// Reached when no entry matches, including when the archive is empty.
				throw new ApplicationException(Invariant($"Cannot find any DTM files in {filepath} "));
			}
			else
			{
				return Load(filepath);
			}
		}

		#region Write file

		/// <summary>
		/// Write this DTM to a file
		/// </summary>
		/// <param name="filepath">Path to the file to be created</param>
		public void Store(string filepath)
		{
			// FileMode.Create truncates an existing file or creates a new one.
			using (var fileStream = File.Open(
					filepath,
					FileMode.Create,
					FileAccess.Write,
					FileShare.Read | FileShare.Write | FileShare.Delete))
			using (var writer = new DtmWriter(fileStream))
			{
				writer.WriteAsciiZ(FileMagic);

				// I don't like this code very much, but it doesn't happen very often.
				// The offsets follow the elements written, which after a Merge can be fewer than the
				// settings list.
				var sections = SectionsFromAreas();
				// sections[0] is the settings container that SectionsFromAreas builds, so the
				// settings passed on list exactly the element names about to be written.
				UpdateAreaInfos(Areas, new DocumentSettings(AreaWidth, Grid, SectionNamesOf(sections[0])));

				// Written in the order SectionsFromAreas built them: settings container, one
				// container per area, then the two special-info sections.
				foreach (var section in sections)
				{
					writer.WriteSection(section);
				}
			}
		}

		#endregion Write file

		#endregion Loading and writing file

		#region Rectangles

		/// <summary>
		/// Get a shape enclosing all this DTM's grid indices
		/// </summary>
		public Rectangle GetIndexBounds()
		{
			// An empty document gives Rectangle.Empty; the union starts from the first area so the
			// empty origin rectangle is never included.
			if (Areas.Count == 0)
				return Rectangle.Empty;

			// For example, areas at (0,0) and (100,0) with width 100 give (0,0,200,100).
			var rc = DrawingRectangleOfArea(Areas[0]);
			foreach (var area in Areas)
			{
				rc = Rectangle.Union(rc, DrawingRectangleOfArea(area));
			}

			return rc;
		}

		/// <summary>
		/// Get a rectangle enclosing all this DTM's areas
		/// </summary>
		/// <returns>Bounding rectangle</returns>
		public System.Windows.Rect GetBounds()
		{
			var rc = GetIndexBounds();
			// With Grid 0.5, index bounds (0,0,200,100) become the world rectangle (0,0,100,50).
			return new System.Windows.Rect(rc.X * Grid, rc.Y * Grid, rc.Width * Grid, rc.Height * Grid);
		}

		Rectangle DrawingRectangleOfArea(Area a)
		{
			// In grid indices, unlike RectOfArea which gives world units.
			return new Rectangle(a.Xgrid, a.Ygrid, AreaWidth, AreaWidth);
		}

		/// <summary>
		/// World-unit rectangle of one area: origin and side length are both index values times
		/// Grid.
		/// </summary>
		public Rect RectOfArea(Area a)
		{
			var g = this.Grid;
			var l = this.AreaWidth * g;
			return new Rect(a.Xgrid * g, a.Ygrid * g, l, l);
		}

		#endregion Rectangles

		#region Depth Matrix

		/// <summary>
		/// Lazily yields every point area by area, in the order of Areas.
		/// </summary>
		public IEnumerable<Point> AllPoints
		{
			get
			{
				foreach (var area in Areas)
				{
					foreach (var point in area.Points)
					{
						yield return point;
					}
				}
			}
		}

		/// <summary>
		/// Rows follow Y and columns X, both offset by the index bounds; cells no point fills stay
		/// NaN.
		/// </summary>
		public float[,] ExportDepthMatrix()
		{
			var index_rc = GetIndexBounds();
			var matrix = new float[index_rc.Height, index_rc.Width];
			for (int y = 0; y < index_rc.Height; y++)
			{
				for (int x = 0; x < index_rc.Width; x++)
				{
					matrix[y, x] = float.NaN;
				}
			}
			foreach (var point in AllPoints)
			{
				// With bounds Left 100 and Top 200, a point at IX 105, IY 203 lands in
				// matrix[3,5]; when points share a cell, the one from the later area wins.
				int matrix_x = point.IX - index_rc.Left;
				int matrix_y = point.IY - index_rc.Top;
				matrix[matrix_y, matrix_x] = (float)point.Z;
			}

			return matrix;
		}
		#endregion Depth Matrix

		#region DTM editing operations

		public Document Crop(Rect crop)
		{
			// Origin is truncated and size rounded up; with Grid 0.5, a crop at (10,10) of 3 by 3
			// gives indices (20,20,6,6).
			var index_rect = new Rectangle(
				(int)(crop.Left / Grid),
				(int)(crop.Top / Grid),
				(int)Math.Ceiling(crop.Width / Grid),
				(int)Math.Ceiling(crop.Height / Grid));

			// Keeps whole areas that touch the crop rather than clipping points, and shares this
			// document's Sections, settings and Area objects, so editing an area in one shows in
			// the other.
			var cropped = new Document();
			cropped.FileMagic = FileMagic;
			cropped.Sections = this.Sections;
			cropped.Areas = new List<Area>();
			cropped.Grid = this.Grid;
			cropped.AreaWidth = this.AreaWidth;
			cropped._Settings = this._Settings;
			foreach (var a in Areas)
			{
				var ar = DrawingRectangleOfArea(a);
				var intersection = Rectangle.Intersect(index_rect, ar);
				// Rectangle.Intersect of areas that only share an edge is empty, so such areas are
				// left out.
				if (!intersection.IsEmpty)
					cropped.Areas.Add(a);
			}
			return cropped;
		}
		/// <summary>
		/// Find adjacent areas, grouped
		/// </summary>
		public List<Document> GetDisconnectedAreas()
		{
			// A document without areas comes back alone in the list; otherwise each group of
			// touching areas becomes a new document with empty Sections.
			var result = new List<Document>();

			var area0 = Areas.FirstOrDefault();
			if (area0 == null)
			{
				result.Add(this);
				return result;
			}

			var areaDictionary = new Dictionary<System.Drawing.Point, AreaScan>();
			foreach (var area in this.Areas)
			{
				// Keys are area-block coordinates, so with width 100 an area at Xgrid 300 gets key
				// X 3; integer division truncates toward zero.
				var grid_x = area.Xgrid / AreaWidth;
				var grid_y = area.Ygrid / AreaWidth;
				var key = new System.Drawing.Point(grid_x, grid_y);
				// Areas whose VAL is all NaN never enter the dictionary and so appear in no
				// returned group; two areas with the same key keep only the later.
				if (!Section.IsAllNaN(area.VAL))
				{
					areaDictionary[key] = new AreaScan { Area = area, HasBeenScanned = false };
				}
			}

			// Setting HasBeenScanned while enumerating is allowed because AreaScan is a class and
			// the dictionary itself is not changed.
			foreach (var kvp in areaDictionary)
			{
				var areaScan = kvp.Value;
				if (!areaScan.HasBeenScanned)
				{
					areaScan.HasBeenScanned = true;
					var current = new Document();
					current.FileMagic = FileMagic;
					current.Sections = new List<Section>();
					current.Areas = new List<Area> { areaScan.Area };
					current.Grid = this.Grid;
					current.AreaWidth = this.AreaWidth;
					current._Settings = this._Settings;
					new AreaScanner { Destination = current.Areas, Areas = areaDictionary }.ScanAndAdd(kvp.Key);
					result.Add(current);
				}
			}

			return result;
		}
		/// <summary>
		/// Breadth-first flood fill over the eight neighbours of each block, marking blocks as
		/// scanned so each joins only one group.
		/// </summary>
		class AreaScanner
		{
			public List<Area> Destination;
			public Dictionary<System.Drawing.Point, AreaScan> Areas;

			/// <summary>
			/// The start block must already be marked and added by the caller; only its neighbours
			/// and theirs are added here.
			/// </summary>
			public void ScanAndAdd(System.Drawing.Point p)
			{
				var fringe1 = new List<System.Drawing.Point>();
				var fringe2 = new List<System.Drawing.Point>();
				fringe1.Add(p);
				// Stops when a wave finds no unscanned neighbour.
				do
				{
					fringe2.Clear();
					foreach (var ip in fringe1)
					{
						for (int dx = -1; dx <= 1; dx++)
						{
							for (int dy = -1; dy <= 1; dy++)
							{
								if (dy == 0 && dx == 0)
									continue; // skip the centre
								AreaScan a = null;
								var pi = new System.Drawing.Point(ip.X + dx, ip.Y + dy);
								if (Areas.TryGetValue(pi, out a) && !a.HasBeenScanned)
								{
									a.HasBeenScanned = true;
									Destination.Add(a.Area);
									fringe2.Add(pi);
								}
							}
						}
					}
					// swap fringes; fringe1 becomes next wavefront; fringe2 becomes new clean list.
					var swap = fringe2;
					fringe2 = fringe1;
					fringe1 = swap;
				} while (fringe1.Count > 0);
			}
		}
		class AreaScan
		{
			public Area Area;
			public bool HasBeenScanned;
		}
		/// <summary>
		/// Returns the value to store for a cell from its existing depth and the incoming one; the
		/// existing depth may be NaN.
		/// </summary>
		public delegate double MergeDepthPoint(double depthOriginal, double depthNew);

		/// <summary>
		/// The default merger keeps the incoming value wherever the other document has one.
		/// </summary>
		public void Merge(Document doc2Original)
		{
			Merge(doc2Original, new MergeDepthPoint(
				// By default, the new data overrides the existing data.
				(double o, double n) => n));
		}

		public void Merge(Document doc2Original, MergeDepthPoint merger)
		{
			// The other document is first brought to this grid; Rescale returns it unchanged when
			// grid and width already match.
			var doc2 = doc2Original.Rescale(Grid, AreaWidth);
			// Keyed by area origin in cells, so only areas with identical origins are merged cell
			// by cell.
			var layout = new Dictionary<System.Drawing.Point, Area>();
			foreach (var a1 in Areas)
			{
				layout[new System.Drawing.Point(a1.Xgrid, a1.Ygrid)] = a1;
			}

			var v = AreaWidth * AreaWidth;
			var countNewAreas = 0;
			var countMergedAreas = 0;
			var countDifferingPoints = 0;
			foreach (var a2 in doc2.Areas)
			{
				var p = new System.Drawing.Point(a2.Xgrid, a2.Ygrid);
				if (layout.TryGetValue(p, out var a1))
				{
					bool addnum = a1.NUM != null && a2.NUM != null;
					bool addsdv = a1.SDV != null && a2.SDV != null;
					// Only cells with an incoming non-NaN value change; NUM and SDV are copied
					// from the incoming area only when both areas have them.
					for (int i = 0; i < v; i++)
					{
						var d2 = a2.VAL[i];
						if (!double.IsNaN(d2))
						{
							var d1 = a1.VAL[i];
							// For example, existing -3 and incoming -4 under the default merger
							// store -4 and count as a differing point.
							var merged = merger(d1, d2);
							if (!double.IsNaN(d1) && d1 != merged)
								countDifferingPoints++;
							a1.VAL[i] = merged;
							if (addnum)
								a1.NUM[i] = a2.NUM[i];
							if (addsdv)
								a1.SDV[i] = a2.SDV[i];
						}
					}
					countMergedAreas++;
				}
				else
				{
					// Should a2 really be added into the document doc1?
					// When a2 is created synthetically, it should live by itself.
					// When a2 is opened from a stream, it promises to live for the duration of doc1.
					// However, there is no garantee doc1 will be discarded earlier,
					// so a2 might be left dangling for a longer than necessary duration.
					// It is probably creating too much pain to supersede this.Areas with a MergedAreas class.
					layout[p] = a2;
					// The incoming Area object itself is added, so both documents now share it.
					this.Areas.Add(a2);
					countNewAreas++;
				}
			}
		}
		#endregion DTM editing operations

		#region Rendering

		/// <summary>
		/// Created on first read with the default table when none has been set.
		/// </summary>
		public ColorTable ColorTable
		{
			get
			{
				if (_ColorTable == null)
					_ColorTable = Dtm.ColorTable.CreateDefault();
				return _ColorTable;
			}
			set
			{
				this._ColorTable = value;
			}
		}

		private ColorTable _ColorTable { get; set; }

		static readonly char[] DOTS = new[] { '.' };
		/// <summary>
		/// Flags may be combined; FLIP_Y is used by the bitmap export and EFFECT_3D by the SVG
		/// export.
		/// </summary>
		[Flags]
		public enum ExportOption { NONE = 0, FLIP_Y = 0x1, EFFECT_3D = 0x2 }

		/// <summary>
		/// Relative difference test; when both values are zero it divides 0 by 0, giving NaN, and
		/// returns false.
		/// </summary>
		static bool AreApproximatelyEqual(double x1, double x2, double eps = 1e-6) =>
			Math.Abs(x1 - x2) / (Math.Abs(x1) + Math.Abs(x2)) < eps;

		/// <summary>
		/// Coarser grids merge old areas into blocks and finer grids split each old area into ratio
		/// by ratio new areas; both grids must be integer multiples of each other or it throws.
		/// </summary>
		public Document Rescale(double newGrid, int newAreaWidth)
		{
			// Do not use Grid==newGrid
			if (Math.Abs(newGrid - this.Grid) < 1e-6 * this.Grid && newAreaWidth == this.AreaWidth)
				return this;

			var result = new Document();
			result.FileMagic = FileMagic;
			result.Sections = new List<Section>();
			result.Areas = new List<Area>();
			result.Grid = newGrid;
			result.AreaWidth = this.AreaWidth;
			// Rescaled areas hold NUM, VAL and SDV, as a new document's areas do.
			result._Settings = new DocumentSettings(result.AreaWidth, newGrid, new[] { SectionName.MUNi, SectionName.LAVd, SectionName.VDSd });

			// Perform the rescale operation
			var old_areaWidth = AreaWidth;

			// For example, Grid 0.5 and newGrid 1.0 give a ratio of 2.
			if (newGrid > Grid)
			{
				var new_grid_ratio = (int)Math.Round(newGrid / Grid);
				if (!AreApproximatelyEqual(newGrid, Grid * new_grid_ratio))
				{
					throw new ApplicationException(Invariant($"DTM new grid value {newGrid} is not a multiple of old grid {Grid}."));
				}

				var new_areas = new Dictionary<System.Drawing.Point, Area>();
				foreach (var old_area in this.Areas)
				{
					var grid_y1 = (old_area.Ygrid / old_areaWidth);
					var grid_x1 = (old_area.Xgrid / old_areaWidth);
					// Old areas that fall into the same coarse block share one key, so several old
					// areas feed a single new area.
					// Areas below zero fall into the block below them.
					var new_key = new System.Drawing.Point(old_areaWidth * (int)Math.Floor((double)grid_x1 / new_grid_ratio), old_areaWidth * (int)Math.Floor((double)grid_y1 / new_grid_ratio));
					var new_y0_minus_old_y0 = old_area.Ygrid - new_key.Y * new_grid_ratio;
					var new_x0_minus_old_x0 = old_area.Xgrid - new_key.X * new_grid_ratio;
					Area new_area;
					if (!new_areas.TryGetValue(new_key, out new_area))
					{
						// New areas keep this document's area width, as the keys above and the
						// refining below do.
						new_area = new Area(new_key, old_area.Info.TimestampUnix, old_areaWidth, newGrid);
						// The new area takes the timestamp of the first old area that falls into
						// its block.
						new_areas.Add(new_key, new_area);
					}
					var old_point = 0;

					bool assignSDV = new_area.SDV != null && old_area.SDV != null;
					bool assignNUM = new_area.NUM != null && old_area.NUM != null;

					for (int r = 0; r < old_areaWidth; r++)
					{
						var r_halved = (new_y0_minus_old_y0 + r) / new_grid_ratio;
						for (int c = 0; c < old_areaWidth; c++)
						{
							var v = old_area.VAL[old_point];
							if (!double.IsNaN(v))
							{
								// Continuing the example, old column 0 lands in new column (100 +
								// 0) / 2 = 50.
								var c_halved = (new_x0_minus_old_x0 + c) / new_grid_ratio;

								var new_index = r_halved * old_areaWidth + c_halved;

								var new_v = new_area.VAL[new_index];
								if (double.IsNaN(new_v))
								{
									new_area.VAL[new_index] = v;
									if (assignSDV)
										new_area.SDV[new_index] = old_area.SDV[old_point];
									if (assignNUM)
										new_area.NUM[new_index] = old_area.NUM[old_point];
								}
								else
								{
									// When several old cells meet in one new cell, VAL keeps the
									// larger value.
									new_area.VAL[new_index] = Math.Max(v, new_v);

									int new_num_old = 0, new_num_add = 1;
									if (assignNUM)
									{
										new_num_old = new_area.NUM[new_index];
										new_num_add = old_area.NUM[old_point];
									}
									if (assignSDV)
										new_area.SDV[new_index] = (new_num_old * new_area.SDV[new_index] + new_num_add * old_area.SDV[old_point]) / Math.Max(1, new_num_old + new_num_add);
									if (assignNUM)
										new_area.NUM[new_index] += old_area.NUM[old_point];
								}
							}
							old_point++;
						}
					}
				}
				foreach (var kvp in new_areas)
				{
					result.Areas.Add(kvp.Value);
				}
			}
			else
			{
				// Splitting: each old area gives ratio by ratio new areas of the same width, each
				// offset by whole widths times the sub-block index.
				var new_grid_ratio = (int)Math.Round(Grid / newGrid);
				if (!AreApproximatelyEqual(Grid, newGrid * new_grid_ratio))
				{
					throw new ApplicationException(Invariant($"DTM old grid value {Grid} is not a multiple of new grid {newGrid}."));
				}

				var new_areas = new Dictionary<System.Drawing.Point, Area>();

				Area new_area = null;
				foreach (var a in this.Areas)
				{
					for (int add_y = 0; add_y < new_grid_ratio; add_y++)
					{
						int dY_old = old_areaWidth * add_y;
						for (int add_x = 0; add_x < new_grid_ratio; add_x++)
						{
							var n = 0;
							int dX_old = old_areaWidth * add_x;
							for (int r = 0; r < old_areaWidth; r++)
							{
								int ry = (dY_old + r) / new_grid_ratio;
								for (int c = 0; c < old_areaWidth; c++)
								{
									// With ratio 2 and width 100, sub-block add_x 1 has dX_old
									// 100, so new column 0 samples old column 50.
									int cx = (dX_old + c) / new_grid_ratio;
									int i_old = ry * old_areaWidth + cx;
									var v = a.VAL[ry * old_areaWidth + cx];
									if (!double.IsNaN(v))
									{
										// A new area is only created once a sampled value is
										// non-NaN, so sub-blocks that are all NaN are dropped.
										if (new_area == null)
										{
											new_area = new Area(new System.Drawing.Point(a.Xgrid * new_grid_ratio + dX_old, a.Ygrid * new_grid_ratio + dY_old),
												a.Info.TimestampUnix, old_areaWidth, newGrid);
										}
										new_area.VAL[n] = v;
										if (a.SDV != null)
											new_area.SDV[n] = a.SDV[i_old];
										if (a.NUM != null)
											new_area.NUM[n] = a.NUM[i_old];
									}
									n++;
								}
							}
							if (new_area != null)
							{
								result.Areas.Add(new_area);
								new_area = null;
							}
						}
					}
				}

				foreach (var kvp in new_areas)
				{
					result.Areas.Add(kvp.Value);
				}
			}
			return result;
		}

		/// <summary>
		/// One CSV row per non-NaN cell at the cell centre; the MIN and MAX columns depend on the
		/// first area, so an empty document throws when reading Areas[0].
		/// </summary>
		public void ExportCsv(string filepath)
		{
			using (var writer = new StreamWriter(filepath))
			{
				var hasMIN = this.Areas[0].MIN != null;
				var hasMAX = this.Areas[0].MAX != null;
				var line = new StringBuilder();
				// X: East
				// Y: North
				// Head: VAL
				// Number of points: NUM
				// Exceptional depth: SDV
				// Minimum depth: MIN
				// Maximum depth: MAX
				writer.Write("X,Y,VAL,NUM,SDV");
				if (hasMIN)
					writer.Write(",MIN");
				if (hasMAX)
					writer.Write(",MAX");
				writer.WriteLine();

				foreach (var a in this.Areas)
				{
					bool hasSDV = a.SDV != null;
					bool hasNUM = a.NUM != null;
					for (int i = 0; i < a.VAL.Count; i++)
					{
						var val = a.VAL[i];
						if (!double.IsNaN(val))
						{
							// Cells are stored row by row; with width 100, index 205 is row 2,
							// column 5.
							int row = i / AreaWidth;
							int col = i - row * AreaWidth;

							// With Grid 0.5, origin 100 and column 3, x is 103 × 0.5 + 0.25 =
							// 51.75.
							var x = (a.Info.Xgrid + col) * Grid + 0.5 * Grid;
							var y = (a.Info.Ygrid + row) * Grid + 0.5 * Grid;

							var num = hasNUM ? a.NUM[i] : 0;
							line.Clear();
							line.Append(Invariant($"{x:F2},{y:F2},{val:F2},{num}.00,"));
							// SDV is written only for cells built from more than one point;
							// otherwise the column stays empty.
							if (num > 1)
							{
								if (hasSDV)
									line.Append(Invariant($"{a.SDV[i]:F2}"));
							}

							if (hasMIN)
								line.Append(Invariant($",{a.MIN[i]:F2}"));
							if (hasMAX)
								line.Append(Invariant($",{a.MAX[i]:F2}"));

							writer.WriteLine(line.ToString());
						}
					}
				}
			}
		}

		/// <summary>
		/// Truncates toward zero and then clamps to 0..255, so 300.7 gives 255 and -0.5 gives 0.
		/// </summary>
		static int ClipColorComponent(double x)
		{
			var ix = (int)x;
			if (ix < 0)
				return 0;
			if (ix > 255)
				return 255;
			return ix;
		}


		/// <summary>
		/// Paints one pixel per matrix cell into a bitmap, places it over the world bounds, then
		/// adds depth labels on a regular lattice.
		/// </summary>
		public void ExportSvg(FenneMex.SvgWriter.ChildElement svg, ExportOption options)
		{
			var rect = GetBounds();

			var mainStyle = svg.CreateStyle();
			mainStyle.AddTextClass("digitsBig", size: 6);
			mainStyle.AddTextClass("digitsSmall", size: 4);

			var image = svg.CreateGroup();
			var matrix = ExportDepthMatrix();

			int rows = matrix.GetLength(0);
			int cols = matrix.GetLength(1);
			// Label spacing in cells for about 10 world units; Grid 0.5 gives every 20 cells.
			var density = (int)Math.Round(10 / Grid);

			bool DEFINITION_drawIso = false;

			bool plain = (options & ExportOption.EFFECT_3D) == 0;
			using (var bitmap = new System.Drawing.Bitmap(cols, rows))
			{
				for (int r = 0; r < rows; r++)
				{
					for (int c = 0; c < cols; c++)
					{
						float depth1 = matrix[r, c];
						if (!float.IsNaN(depth1))
						{
							var colour = ColorTable.ColorOfZ(depth1);
							if (plain)
							{
								bitmap.SetPixel(c, r, colour);
							}
							else
							{
								float depth12 = matrix[r, Math.Max(0, c - 1)];
								// The first column and cells whose left neighbour is NaN have no
								// step to shade by and keep the plain colour.
								if (c == 0 || float.IsNaN(depth12))
								{
									bitmap.SetPixel(c, r, colour);
								}
								else
								{
									// Shading scales the colour by 1 + 6 times the depth step from
									// the left neighbour; a step of 0.1 gives a factor of 1.6
									// before clipping.
									var delta_depth = ((depth1 - depth12) * 6f) + 1.0;
									var colourIso = System.Drawing.Color.FromArgb(
										ClipColorComponent(delta_depth * colour.R),
										ClipColorComponent(delta_depth * colour.G),
										ClipColorComponent(delta_depth * colour.B));
									bitmap.SetPixel(c, r, colourIso);
								}
							}
						}
					}
				}
				if (DEFINITION_drawIso)
				{
					for (int r = density; (r + density) <= rows; r += density)
					{
						for (int c = density; (c + density) <= cols; c += density)
						{
							if (!float.IsNaN(matrix[r, c]))
							{
								bitmap.SetPixel(c, r, System.Drawing.Color.Black);
								bitmap.SetPixel(c + 1, r + 1, System.Drawing.Color.Black);
								bitmap.SetPixel(c, r + 1, System.Drawing.Color.Black);
								bitmap.SetPixel(c + 1, r, System.Drawing.Color.Black);
							}
						}
					}
				}

				image.CreateImage(rect, bitmap, System.Drawing.Imaging.ImageFormat.Png);
			}

			var digitsBig = image.CreateGroup();
			digitsBig.SetClass("digitsBig");
			var digitsSmall = image.CreateGroup();
			digitsSmall.SetClass("digitsSmall");

			for (int r = density; (r + density) <= rows; r += density)
			{
				for (int c = density; (c + density) <= cols; c += density)
				{
					float depth = matrix[r, c];
					if (!float.IsNaN(depth))
					{
						// Depth is negated and kept in tenths; -12.34 gives 123, written as a big
						// "12" and a small "3".
						var md = (int)(-10 * depth);
						var t1 = (md / 10).ToString(CultureInfo.InvariantCulture);
						var t2 = (md % 10).ToString(CultureInfo.InvariantCulture);

						var y = r * Grid + rect.Top;
						var x = c * Grid + rect.Left;

						digitsBig.CreateText(new System.Windows.Point(x - 1.2 * (t1.Length), y - 2.4), t1);
						// A tenth digit of 0 is not drawn.
						if (t2 != "0")
							digitsSmall.CreateText(new System.Windows.Point(x + 1.2, y - 2.8), t2);
					}
				}
			}
		}

		/// <summary>
		/// The writer is always set to flip Y here, whatever options says.
		/// </summary>
		public void ExportSvg(Stream outputStream, ExportOption options)
		{
			using (var svgWriter = new SvgWriter.Writer(outputStream, SvgWriter.Writer.Options.NONE))
			{
				svgWriter.FlipY = true;
				ExportSvg(svgWriter, options);
			}
		}

		public void ExportSvg(string filepath, ExportOption options)
		{
			using (var outputStream = new FileStream(filepath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				ExportSvg(outputStream, options);
			}
		}

		/// <summary>
		/// Returns the bitmap with the reduction ratio used, so the caller can map pixels back to
		/// cells.
		/// </summary>
		public (System.Drawing.Bitmap, int) ExportDrawingBitmap(ExportOption options)
		{
			var rc = GetIndexBounds();
			var rc1 = rc;
			var ratio = 1;
			System.Drawing.Bitmap bitmap = null;
			ArgumentException argumentException = null;
			// First shrinks until both sides are at most 10000; 25000 by 8000 gives ratio 3 and
			// 8333 by 2666.
			while (rc1.Height > 10000 || rc1.Width > 10000)
			{
				ratio++;
				rc1.Width = rc.Width / ratio;
				rc1.Height = rc.Height / ratio;
			}
			// If the bitmap still cannot be created, the ratio keeps growing while both sides stay
			// above 10, and the last failure is thrown when none fits.
			while (rc1.Height > 10 && rc1.Width > 10)
			{
				try
				{
					bitmap = new System.Drawing.Bitmap(rc1.Width, rc1.Height);
				}
				catch (ArgumentException e)
				{
					argumentException = e;
					ratio++;
					rc1.Width = rc.Width / ratio;
					rc1.Height = rc.Height / ratio;
					continue;
				}
				break;
			}
			if (bitmap == null)
				throw argumentException ?? new ArgumentException(Invariant($"DTM bounds {rc.Width} x {rc.Height} are too small for a bitmap."));
			var BOX_HEIGHT = rc1.Height;
			var BOX_WIDTH = rc1.Width;
			bool invert = (options & ExportOption.FLIP_Y) != 0;
			try
			{
				foreach (var p in AllPoints)
				{
					// Only Width and Height of rc1 were reduced, so it still holds the index
					// origin; several points in one pixel leave the last one's colour.
					int x = (p.IX - rc1.Left) / ratio;
					int y = (p.IY - rc1.Top) / ratio;
					if (x >= 0 && x < BOX_WIDTH && y >= 0 && y < BOX_HEIGHT)
					{
						var color = ColorTable.ColorOfZ(p.Z);
						// FLIP_Y turns rows over so that larger Y indices are drawn nearer the
						// top.
						bitmap.SetPixel(x, invert ? rc1.Height - y - 1 : y, color);
					}
				}
			}
			catch (Exception)
			{
				// A bitmap painted only in part is disposed before the exception goes on.
				bitmap.Dispose();
				throw;
			}

			return (bitmap, ratio);
		}

		public void ExportPng(Stream outputStream)
		{
			// Always flips Y and disposes the bitmap once it is saved.
			using (var bitmap = ExportDrawingBitmap(ExportOption.FLIP_Y).Item1)
			{
				bitmap.Save(outputStream, System.Drawing.Imaging.ImageFormat.Png);
			}
		}

		public void ExportPng(string filepath)
		{
			using (var outputStream = new FileStream(filepath, FileMode.Create, FileAccess.Write, FileShare.None))
			{
				ExportPng(outputStream);
			}
		}

		/// <summary>
		/// Writes the sections held in Sections, not the current areas; documents made by editing
		/// have empty Sections, except crops which share the original's.
		/// </summary>
		public void ToTextWriter(TextWriter tw)
		{
			tw.WriteLine(FileMagic);
			foreach (var section in Sections)
			{
				section.ToTextWriter(0, tw);
			}
		}

		/// <summary>
		/// Holds the sections as read by Load; Store does not use it and builds fresh sections from
		/// Areas.
		/// </summary>
		private List<Section> Sections { get; set; }

		#endregion Rendering

		#region Export

		/// <summary>
		/// Lists an element only when every area has it; with three areas of which two carry SDV,
		/// VDSd is left out for all.
		/// </summary>
		private static void AddNameIfNeeded(ref bool flag, List<string> section_names, string name, int count, int areaCount)
		{
			if (count == areaCount)
			{
				flag = true;
				section_names.Add(name);
			}
		}

		/// <summary>
		/// A null list and an empty one both count as absent.
		/// </summary>
		private static void IncrementIfNotEmpty<T>(List<T> v, ref int count)
		{
			if (v != null && v.Count > 0)
				count++;
		}

		/// <summary>
		/// Builds the sections Store writes: settings container, one container per area, then a
		/// special-info section and a closing one holding its header length.
		/// </summary>
		List<Section> SectionsFromAreas()
		{
			var sections = new List<Section>();

			// Check which members the areas have.
			// Create the settings section with name sdib
			bool doth_LAVd = false, doth_NIMd = false, doth_VDSd = false, doth_MUNi = false, doth_XAMd = false;

			List<AreaInfo> save_arinfos; Section save_siinfo;
			var settings = new List<Section>();
			settings.Add(Section.CreateFloats64(SECTIONNAME_zisc, new List<double> { Grid }));
			settings.Add(Section.CreateIntegers32(SECTIONNAME_zisa, new List<int>() { AreaWidth }));

			int count_MUNi = 0; int count_LAVd = 0; int count_VDSd = 0; int count_XAMd = 0; int count_NIMd = 0;

			foreach (var a in Areas)
			{
				IncrementIfNotEmpty(a.NUM, ref count_MUNi);
				IncrementIfNotEmpty(a.VAL, ref count_LAVd);
				IncrementIfNotEmpty(a.SDV, ref count_VDSd);
				IncrementIfNotEmpty(a.MAX, ref count_XAMd);
				IncrementIfNotEmpty(a.MIN, ref count_NIMd);
			}

			var section_names = new List<string>();
			var areaCount = Areas.Count;
			if (areaCount == 0)
			{
				// no areas...
				section_names.Add(SECTIONNAME_LAVd);
				doth_LAVd = true;
			}
			else
			{
				// Names are listed in the order MUNi, LAVd, VDSd, XAMd, NIMd, and LAVd is always
				// listed, even with no areas.
				AddNameIfNeeded(ref doth_MUNi, section_names, SECTIONNAME_MUNi, count_MUNi, areaCount);
				doth_LAVd = true;
				section_names.Add(SECTIONNAME_LAVd);
				AddNameIfNeeded(ref doth_VDSd, section_names, SECTIONNAME_VDSd, count_VDSd, areaCount);
				AddNameIfNeeded(ref doth_XAMd, section_names, SECTIONNAME_XAMd, count_XAMd, areaCount);
				AddNameIfNeeded(ref doth_NIMd, section_names, SECTIONNAME_NIMd, count_NIMd, areaCount);
			}
			settings.Add(Section.CreateSectionNames(SECTIONNAME_sdib, section_names));
			sections.Add(Section.CreateContainer(SECTIONNAME_rtta, settings));

			save_arinfos = new List<AreaInfo>();
			foreach (var a in Areas)
			{
				var area_settings = new List<Section>();

				// The position container reuses the rtta name and stores Ygrid as wrlb and Xgrid
				// as lclb.
				var wrlb_lclb = Section.CreateContainer(SECTIONNAME_rtta, new List<Section>{
					Section.CreateIntegers32(SECTIONNAME_wrlb, new List<int>{a.Ygrid}),
					Section.CreateIntegers32(SECTIONNAME_lclb, new List<int>{a.Xgrid})
				});
				area_settings.Add(wrlb_lclb);
				if (doth_MUNi)
					area_settings.Add(Section.CreateIntegers32(name: SECTIONNAME_MUNi, values: a.NUM));
				if (doth_LAVd)
					area_settings.Add(Section.CreateFloats64(SECTIONNAME_LAVd, a.VAL));
				if (doth_VDSd)
					area_settings.Add(Section.CreateFloats64(SECTIONNAME_VDSd, a.SDV));
				if (doth_XAMd)
					area_settings.Add(Section.CreateFloats64(SECTIONNAME_XAMd, a.MAX));
				if (doth_NIMd)
					area_settings.Add(Section.CreateFloats64(SECTIONNAME_NIMd, a.MIN));
				sections.Add(Section.CreateContainer(SECTIONNAME_AREA, area_settings));
				// Area infos are collected in area order, matching how Load pairs the list with
				// area sections.
				save_arinfos.Add(a.Info);
			}

			save_siinfo = Section.CreateAreaInfos(SECTIONNAME_SPECIALINFO, save_arinfos);
			sections.Add(save_siinfo);
			sections.Add(Section.CreateAreaInfosLast(SECTIONNAME_SPECIALINFO, save_siinfo.Header.Length));
			return sections;
		}
		#endregion Export

		private static void UpdateAreaInfos(List<Area> areas, DocumentSettings settings)
		{
			// Fixed length of 8 × 7 plus 4 per listed element plus 8; three elements give 76.
			var header_len =
				8 * 7
				+ settings.AreaElements.Length * 4
				+ 8; //extra

			// Each area's offset is the header length plus its index times the external area size.
			var area_len = settings.AreaSizeExternal;

			for (int i_a = 0; i_a < areas.Count; i_a++)
			{
				var a = areas[i_a];

				// Both bounds start at 0, so the range always includes 0: values 2 and 5 give 0
				// and 5, and an all-NaN area gives 0 and 0.
				double z_min = 0;
				double z_max = 0;

				foreach (var v in a.VAL)
				{
					if (!double.IsNaN(v))
					{
						if (v < z_min)
							z_min = v;
						if (v > z_max)
							z_max = v;
					}
				}

				a.Info.Area = header_len + i_a * area_len;
				a.Info.ZMin = z_min;
				a.Info.ZMax = z_max;
			}
		}
	}
}
