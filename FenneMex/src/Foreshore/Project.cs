/*
 * Holds a grid of fixed-size square depth tiles, stored one file per tile, and converts between
 * that grid and DTM documents. Load reads every full-sized .sbf file in the seabed directory into
 * Tiles. The indexer reads and writes single pixels through TilesMatrix, a padded 2-D lookup that
 * CreateTilesMatrix rebuilds whenever a tile may fall outside it. SaveAsDtm resamples known pixels
 * into DTM areas by inverse-distance weighting. ApplyPatch goes the other way, upsampling a DTM by
 * bilinear interpolation and merging the result into the tile files, while Flush, Clip and Clear
 * write or delete tile files.
 */
using FenneMex.DtmEx;
using FenneMex.U;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using Point = System.Drawing.Point;
using FileInfo = System.IO.FileInfo;
using Size = System.Drawing.Size;

namespace FenneMex.Foreshore
{
	public class Project
	{
		private const string MY_LOG_PREFIX = "ForeshoreProject";
		private readonly Action<string, string> _Log;

		public const int METERS_TO_PIXELS = 10;       // Is int, because of arithmetic with export dtms grid=0.1m with foreshore pixel size 0.01m.
		public const double PIXELS_TO_METERS = 0.1;
		/// <summary>
		/// Tile.Offset values are multiples of this constant, and dividing an offset by it gives
		/// the tile's index in TilesMatrix; the indexer setter creates new tiles with offsets of
		/// index times this value.
		/// </summary>
		public const int INDEX_TO_TILE_OFFSET = 25;

		public readonly string Directory;
		public readonly ProjectSettings Settings;
		public readonly List<Tile> Tiles;

		/// <summary>
		/// Indexed [row, column] by tile index minus TilesMatrixOrigin, and null cells have no
		/// tile. It is rebuilt wholesale after any change that can put a tile outside it.
		/// </summary>
		public Tile[,] TilesMatrix
		{
			get;
			private set;
		}
		public Point TilesMatrixOrigin
		{
			get;
			private set;
		}

		/// <summary>
		/// Floor division like PositiveDivRem, with plus added to the quotient so the caller gets a
		/// matrix index in one step: for a = -1, b = 250, plus = 10, DivRem gives (0, -1), which is
		/// corrected to (-1 + 10, 249) = (9, 249).
		/// </summary>
		private static (int Div, int Rem) PositiveDivRemAdd(int a, int b, int plus)
		{
			int rem;
			int div = Math.DivRem(a, b, out rem);
			if(rem < 0)
			{
				return (div - 1 + plus, rem + b);
			}
			else
			{
				return (div + plus, rem);
			}
		}
		private static (int Div,int Rem) PositiveDivRem(int a, int b)
		{
			// Returns rem in [0 ... b), for both positive and negative  a.
			int rem;
			int div = Math.DivRem(a, b, out rem);
			if(rem < 0)
			{
				return (div - 1, rem + b);
			}
			else
			{
				return (div, rem);
			}
		}
		/// <summary>
		/// Floor division for positive b: for negative a the numerator is biased so that truncation
		/// toward zero rounds down, e.g. PositiveDiv(-1, 25) = -25 / 25 = -1 and PositiveDiv(-25,
		/// 25) = -49 / 25 = -1, where plain -1 / 25 would give 0.
		/// </summary>
		private static int PositiveDiv(int a, int b)
		{
			if(a < 0)
			{
				return (a - b + 1) / b;
			}
			else
			{
				return a / b;
			}
		}
		/// <summary>
		/// Returns the matrix and the tile index stored at element [0, 0], so a tile at index (tx,
		/// ty) lands at [ty - Origin.Y, tx - Origin.X]. The tiles are enumerated twice, once for
		/// bounds and once for placement. With no tiles the bounds are (0, 0), giving a 20x20
		/// matrix with origin (-10, -10). Tiles with the same index overwrite each other in the
		/// matrix, while all of them stay in the caller's list.
		/// </summary>
		public static (Point Origin, Tile[,] TilesMatrix) CreateTilesMatrix(IEnumerable<Tile> tiles)
		{
			// Determine bounding box in tile offsets (N.B.: not in meters).
			Point minTP, maxTP;
			Tile firstTile = tiles.FirstOrDefault();
			if(firstTile==null)
			{ 
				minTP = new Point(0, 0);
				maxTP = new Point(0, 0);
			}
			else
			{
				int tx = PositiveDiv(firstTile.Offset.X, INDEX_TO_TILE_OFFSET);
				int ty = PositiveDiv(firstTile.Offset.Y, INDEX_TO_TILE_OFFSET);
				minTP = new Point(tx, ty);
				maxTP = new Point(tx, ty);
			}
			foreach(Tile tile in tiles)
			{
				int tx = PositiveDiv(tile.Offset.X, INDEX_TO_TILE_OFFSET);
				int ty = PositiveDiv(tile.Offset.Y, INDEX_TO_TILE_OFFSET);
				if(tx>maxTP.X)
				{
					maxTP.X = tx;
				}
				if(ty>maxTP.Y)
				{
					maxTP.Y = ty;
				}
				if(tx<minTP.X)
				{
					minTP.X = tx;
				}
				if(ty<minTP.Y)
				{
					minTP.Y = ty;
				}
			}
			// Adding 2* border padding, to avoid cases where the new border grows by an amount larger than 1, resulting in resize-recreate-copy-dispose-loop.
			int rows = (maxTP.Y - minTP.Y) / METERS_TO_PIXELS + METERS_TO_PIXELS;
			// Each side gets a margin of one tenth of the span plus 10 indices: for tile indices 0
			// to 4 in X the margin is 4 / 10 + 10 = 10, so origin.X = -10, width = 4 + 20 = 24,
			// and index 4 maps to column 14.
			int cols = (maxTP.X - minTP.X) / METERS_TO_PIXELS + METERS_TO_PIXELS;
			Point origin = new Point(minTP.X - cols, minTP.Y - rows);
			int height = (maxTP.Y - minTP.Y) + 2 * rows;
			int width = (maxTP.X - minTP.X) + 2 * cols;
			// Create tiles matrix.
			Tile[,] matrix = new Tile[height, width];
			foreach(Tile tile in tiles)
			{
				// Array index in vertical direction goes from south to north.
				int iy = PositiveDiv(tile.Offset.Y, INDEX_TO_TILE_OFFSET) - origin.Y;
				int ix = PositiveDiv(tile.Offset.X, INDEX_TO_TILE_OFFSET) - origin.X;
				matrix[iy, ix] = tile;
			}
			return (origin, matrix);
		}
		/// <summary>
		/// Private, so within this class only Load and ApplyPatch create projects, and both pass an
		/// empty list, which makes the first matrix the empty 20x20 one.
		/// </summary>
		private Project(Action<string,string> log, string directory, ProjectSettings settings, List<Tile> tiles)
		{
			_Log = log;
			Directory = directory;
			Settings = settings;
			Tiles = tiles;
			(TilesMatrixOrigin, TilesMatrix) = CreateTilesMatrix(tiles);
		}
		private void Log(string message)
		{
			// Does nothing when no log callback was given.
			_Log?.Invoke(MY_LOG_PREFIX, message);
		}

		/// <summary>
		/// Bounding box of the tile offsets alone, in offset units. Each tile adds a zero-sized
		/// rectangle at its offset, so the result does not reach the far edges of the outermost
		/// tiles. It is empty when there are no tiles.
		/// </summary>
		public Rectangle GetOffsetBounds()
		{
			List<Tile> tiles = Tiles;
			if(tiles==null || tiles.Count==0)
			{
				return Rectangle.Empty;
			}
			Rectangle ret = new Rectangle(tiles[0].Offset, new Size(0, 0));
			foreach(Tile tile in tiles) 
			{ 
				ret = Rectangle.Union(ret, new Rectangle(tile.Offset, Size.Empty));
			}
			return ret;
		}
		/// <summary>
		/// Builds the file name from a sign letter and absolute value per axis, so offset (-25, 50)
		/// becomes m25xp50.sbf; Flush, ApplyPatch, Clip and Clear locate tile files through it.
		/// </summary>
		public static string GetTileFilePath(string seabedDirectory, Point tileOffset)
		{
			char prefixX = tileOffset.X >= 0 ? 'p' : 'm';
			char prefixY = tileOffset.Y >= 0 ? 'p' : 'm';
			return Path.Combine(seabedDirectory, FormattableString.Invariant($"{prefixX}{Math.Abs(tileOffset.X)}x{prefixY}{Math.Abs(tileOffset.Y)}.sbf"));
		}
		/// <summary>
		/// The tiles are added to project.Tiles after construction, so TilesMatrix is built again
		/// once they are all read.
		/// </summary>
		public static Project Load(Action<string,string> log, string dirpath)
		{
			ProjectSettings settings = ProjectSettings.LoadFromDirectory(dirpath);
			Project project = new Project(log, dirpath, settings, new List<Tile>());
			// Every file in the seabed directory is listed, and only names ending in .sbf are read
			// below.
			List<string> filepaths = System.IO.Directory.EnumerateFiles(settings.SeabedPath, "*.*").ToList();
			// One buffer holds a whole tile file at five bytes per pixel and is refilled for each
			// file.
			byte[] buffer = new byte[Tile.WIDTH * Tile.WIDTH * 5];
			foreach(string filepath in filepaths)
			{
				if (filepath.EndsWith(".sbf", StringComparison.InvariantCultureIgnoreCase))
				{
					Point offset = Tile.FilenameToOffset(filepath);
					FileInfo info = new FileInfo(filepath);
					// The sharing flags let other processes keep reading, writing or deleting the
					// file while it is open here.
					using (FileStream stream = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
					{
						if(stream.Read(buffer,0,buffer.Length)!=buffer.Length)
						{ 
							continue;   // To be on the safe side, assume that reading has succeeded if all bytes were transferred.
						}
					}
					project.Tiles.Add(new Tile(info.LastWriteTimeUtc, buffer, offset));
				}
			}
			(project.TilesMatrixOrigin, project.TilesMatrix) = CreateTilesMatrix(project.Tiles);
			return project;
		}
		/// <summary>
		/// Resamples every known pixel into the DTM grid in two passes. First, each pixel adds
		/// depth times weight, and the weight itself, to the DTM node it falls on. Then every node
		/// with data gets the weighted mean. Areas are created in memory as pixels reach them and
		/// are added to dtm only in the second pass.
		/// </summary>
		public void SaveAsDtm(Document dtm)
		{
			DocumentSettings settings = dtm.Settings;
			// Used only as the lower bound for the distance in the weights below.
			double dtmGrid = settings.Grid * 0.001;
			// The area hit by the previous pixel, kept so that runs of pixels in one area skip the
			// dictionary lookup.
			AreaBuffer activeArea = null;
			System.Windows.Point origin = Settings.Origin;
			Dictionary<Point, AreaBuffer> loadMapByPositionGrid = new Dictionary<Point, AreaBuffer>();
			for(int iTile=0;iTile<Tiles.Count; iTile++)
			{
				Tile tile = Tiles[iTile];
				for(int y=0; y<Tile.WIDTH; y++)
				{
					// Transform row to y coordinate and area y grid.
					double yForeshore = origin.Y + tile.Offset.Y + y * PIXELS_TO_METERS;
					(int yDtmGrid, int yDtmRow, double yDtmRemainder) = settings.CoordinateToGridAndIndex(yForeshore);
					for (int x=0; x<Tile.WIDTH; x++)
					{
						// Get foreshore depth and process only if it is known.
						short depthShort = tile[y, x];
						if(depthShort==Tile.UNKNOWN_DEPTH)
						{
							continue;
						}
						double depth = depthShort * Tile.DEPTH_TO_METERS;
						// Transform column to x coordinate and area x grid.
						double xForeshore = origin.X + tile.Offset.X + x * PIXELS_TO_METERS;
						(int xDtmGrid, int xDtmColumn, double xDtmRemainder) = settings.CoordinateToGridAndIndex(xForeshore);
						// Load DTM area if not yet cached.
						if(activeArea==null || activeArea.LocationGrid.X!=xDtmGrid || activeArea.LocationGrid.Y!= yDtmGrid)
						{
							Point newLocationGrid = new Point(xDtmGrid, yDtmGrid);
							if(!loadMapByPositionGrid.TryGetValue(newLocationGrid, out activeArea))
							{
								activeArea = new AreaBuffer(newLocationGrid, dtm.Settings.AreaSize);
								loadMapByPositionGrid.Add(newLocationGrid, activeArea);
							}
						}
						// Process depth at DTM index.
						int indexOf = activeArea.IndexOfYX(yDtmRow, xDtmColumn);
						// Depth holds NaN until the first pixel reaches a node, so the first
						// contribution replaces it instead of being added to NaN.
						double previousDepth = activeArea.Depth[indexOf];
						double distance = Math.Sqrt(yDtmRemainder * yDtmRemainder + xDtmRemainder * xDtmRemainder);
						// Inverse-distance weight from pixel to node: remainders 0.03 and 0.04
						// give distance 0.05 and, when dtmGrid is smaller, weight 20. Distances
						// below dtmGrid are raised to it, so a pixel exactly on a node gets 1 /
						// dtmGrid instead of dividing by zero.
						double weightChunk = 1.0 / Math.Max(dtmGrid, distance);
						if (double.IsNaN(previousDepth))
						{
							activeArea.Depth[indexOf] = weightChunk * depth;
						}
						else
						{
							activeArea.Depth[indexOf] += weightChunk * depth;
						}
						activeArea.Weight[indexOf] += weightChunk;
						// An area takes the newest timestamp of the tiles that fed it.
						if(tile.LastWriteTimeUnix>activeArea.TimestampUnix)
						{
							activeArea.TimestampUnix = tile.LastWriteTimeUnix;
						}
					}
				}
			}
			// Sort Areas ascending by Timestamp.
			List<AreaBuffer> sortedList = new List<AreaBuffer>();
			// Areas whose timestamp is still 0 are left out of the output.
			foreach(AreaBuffer areaBuffer in loadMapByPositionGrid.Values)
			{
				if(areaBuffer.TimestampUnix!=0)
				{
					sortedList.Add(areaBuffer);
				}
			}
			// Areas are therefore added to the document oldest first.
			sortedList.Sort((a, b) => a.TimestampUnix.CompareTo(b.TimestampUnix));
			// Save loaded areas with interpolated depths.
			for(int iArea=0; iArea<sortedList.Count; iArea++)
			{
				AreaBuffer area = sortedList[iArea];
				// Min and max start as NaN. The NaN checks below replace them with the first known mean.
				double aMin = double.NaN;
				double aMax = double.NaN;
				for (int index = 0; index < area.Depth.Length; index++)
				{
					double was = area.Depth[index];
					if (!double.IsNaN(was))
					{
						// Turns the weighted sum into the weighted mean in place; Depth and Weight
						// are updated together, so a node with a sum also has a weight.
						double value = was / area.Weight[index];
						area.Depth[index] = value;
						if(double.IsNaN(aMin) || aMin>value)
						{
							aMin = value;
						}
						if(double.IsNaN(aMax) || value>aMax)
						{
							aMax = value;
						}
					}
				}
				// The area is created with the range found above, which is NaN when no node had
				// data; such an area is still added and filled.
				Area dtmArea = dtm.AddEmptyArea(area.LocationGrid, DateTimeOffset.FromUnixTimeSeconds(area.TimestampUnix), aMin, aMax);
				if(double.IsNaN(aMin) || double.IsNaN(aMax))
				{
					Log(FormattableString.Invariant($"SaveAsDtm: Area {iArea} at {dtmArea.LocalBounds} is all empty."));
				}
				// Writes the whole node array, NaN nodes included, to the LAVd section.
				dtmArea.SetContent<double>(SectionName.LAVd, area.Depth, 0, area.Depth.Length);
			}
		}
		/// <summary>
		/// Foreshore pixel position of a DTM node given by grid indices: index times grid gives
		/// meters, times METERS_TO_PIXELS gives pixels, then half a DTM cell is added and the
		/// project origin in pixels subtracted. For grid 0.5, index 4 and origin 0: 4 * 10 * 0.5 +
		/// 2.5 = 22.5.
		/// </summary>
		private static System.Windows.Point ForeshorePixelOf(Point locationGrid, double grid, System.Windows.Point fsOrigin)
		{
			double PixelOf(int coordinate, double origin)
			{
				return coordinate * METERS_TO_PIXELS * grid + 5.0 * grid - METERS_TO_PIXELS * origin;
			}
			return new System.Windows.Point(PixelOf(locationGrid.X, fsOrigin.X), PixelOf(locationGrid.Y, fsOrigin.Y));
		}
		/// <summary>
		/// Writes a DTM patch into the tile files of a foreshore project without loading its
		/// existing tiles. Each DTM cell is upsampled by bilinear interpolation into a square of
		/// foreshore pixels through the indexer, which creates tiles as needed. Each touched tile
		/// file is then updated in place, and the number of tiles touched is returned. File errors
		/// go to fileWriteErrorHandler and the loop continues; with no handler they are ignored.
		/// </summary>
		public static int ApplyPatch(Action<string,string> log, string foreshoreDirectory, Document patch, Action<string, Exception> fileWriteErrorHandler)
		{
			double dtmGrid = patch.Settings.Grid;
			// Foreshore pixels per DTM cell along one axis: a 0.5 m grid gives 5, so each cell
			// becomes 5 x 5 pixels sampled dStep = 0.2 apart.
			double magnification = dtmGrid / PIXELS_TO_METERS;
			int iMagnification = (int)Math.Round(magnification);
			double dStep = 1.0 / iMagnification;
			// Non-integer ratios, such as 0.25 m giving 2.5, are rejected, because each cell must
			// map onto a whole square of pixels.
			if (Math.Abs(magnification- iMagnification)>0.001)
			{
				throw new ApplicationException($"Foreshore.Project.ApplyPatch: Expected DTM grid {dtmGrid}m to be an integer multiple of Foreshore grid {PIXELS_TO_METERS}m, but got a factor of {magnification}");
			}
			ProjectSettings projectSettings = ProjectSettings.LoadFromDirectory(foreshoreDirectory);
			Project project = new Project(log, foreshoreDirectory, projectSettings, new List<Tile>());
			// One MatrixBuffer is reused for every area, and each Load overwrites all of it.
			MatrixBuffer matrix = new MatrixBuffer(patch);
			int blockSize = patch.Settings.AreaSize;
			// With an odd count, pixels are sampled at their centres and the square starts at the
			// rounded-up pixel position. With an even count, samples start at the cell corner and
			// the position is rounded to nearest.
			bool equidistant = iMagnification % 2 != 0;
			long timestampMax = 0;
			foreach(Area area in patch.Areas)
			{
				matrix.Load(area);
				for(int iRow=0; iRow<blockSize; iRow++)
				{
					for(int iCol=0; iCol<blockSize; iCol++)
					{
						// Create bilinear interpolator.
						Bilinear bilinear = new Bilinear(matrix.Depth, iCol, iRow);
						// Calculate offset in Foreshore pixels.
						System.Windows.Point offsetFS0 = ForeshorePixelOf(new Point(area.Record.PositionXgrid + iCol, area.Record.PositionYgrid + iRow), dtmGrid, projectSettings.Origin);
						Point offsetFS = equidistant ? new Point((int)Math.Ceiling(offsetFS0.X), (int)Math.Ceiling(offsetFS0.Y)) : new Point((int)Math.Round(offsetFS0.X), (int)Math.Round(offsetFS0.Y));
						// Loop through pixels of that area.
						for(int pRow=0; pRow<iMagnification; pRow++)
						{
							// For 5 pixels dy runs 0.1, 0.3, 0.5, 0.7, 0.9; for 4 pixels it runs
							// 0, 0.25, 0.5, 0.75.
							double dy = equidistant ? (pRow + 0.5) * dStep : pRow * dStep;  // N.B.: This assumes no skew=0
							int oy = offsetFS.Y + pRow;
							for(int pCol=0; pCol<iMagnification; pCol++)
							{
								double dx = equidistant ? (pCol + 0.5) * dStep : pCol * dStep;
								double depth = bilinear.Interpolate(dx, dy);
								// A NaN corner makes the interpolation NaN, since NaN times a zero
								// weight stays NaN, and this is stored as UNKNOWN_DEPTH.
								short depthShort = double.IsNaN(depth) ? Tile.UNKNOWN_DEPTH : (short)Math.Round(depth * Tile.METERS_TO_DEPTH);
								int ox = offsetFS.X + pCol;
								// The indexer setter creates any missing tile and rebuilds
								// TilesMatrix when the pixel falls outside it.
								project[oy, ox] = depthShort;
							}
						}
					}
				}
				// The newest area timestamp is given to every touched tile below.
				if(area.TimestampUnix>timestampMax)
				{
					timestampMax = area.TimestampUnix;
				}
			}
			// Save.
			byte[] buffer = new byte[Tile.WIDTH * Tile.WIDTH * 5];
			foreach(Tile tile in project.Tiles)
			{
				tile.LastWriteTimeUnix = timestampMax;
				string tileFilePath = GetTileFilePath(projectSettings.SeabedPath, tile.Offset);
				try
				{
					bool bChanged = false;
					using (FileStream stream = File.Open(tileFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete))
					{
						// A full-length file is read first so that bytes this loop does not set
						// are kept, then rewound so that the write replaces it from the start.
						if (stream.Length >= buffer.Length)
						{
							stream.Read(buffer, 0, buffer.Length);
							stream.Seek(0, SeekOrigin.Begin);
						}
						else
						{
							bChanged = true;
							// The index also advances inside the body, so each iteration fills one
							// whole five-byte pixel with a fixed pattern.
							for(int i=0; i<buffer.Length; i++)
							{
								buffer[i++] = 255;
								buffer[i++] = 127;
								buffer[i++] = 0;
								buffer[i++] = 0;
								buffer[i] = 0;
							}
						}
						short[] depths = tile.Depth;
						for(int i=0; i<depths.Length; i++)
						{
							short depth = depths[i];
							// Only known depths overwrite a pixel's first two bytes,
							// little-endian, so unknown pixels keep what the file already had.
							if(depth!=Tile.UNKNOWN_DEPTH)
							{ 
								int di = i * 5;
								buffer[di] = (byte)depth;       // LSB byte of z
								buffer[di + 1] = (byte)(depth >> 8);    // MSB byte of z
								bChanged = true;
							}
						}
						// An existing full-length file is rewritten only when at least one pixel
						// changed; a new or short file is always written.
						if(bChanged)
						{ 
							stream.Write(buffer, 0, buffer.Length);
						}
					}
				}
				catch(Exception e)
				{
					if(fileWriteErrorHandler!=null)
					{ 
						fileWriteErrorHandler.Invoke(tileFilePath, e);
					}
				}
			}
			// Counts every tile the patch created, including any whose file failed.
			return project.Tiles.Count;
		}
		/// <summary>
		/// Depth at a pixel position, where y is the row from south to north and x the column. The
		/// tile index is the floor of the position divided by Tile.WIDTH, and the remainder is the
		/// pixel within that tile. Reading outside the matrix, or in a cell without a tile, returns
		/// UNKNOWN_DEPTH and creates nothing.
		/// </summary>
		public short this[int y, int x]
		{
			get
			{
				// Get bounds check in rows and if out of bounds:
				(int rowDiv, int rowRem) = PositiveDivRemAdd(y, Tile.WIDTH, -TilesMatrixOrigin.Y);
				if(rowDiv<0 || rowDiv>=TilesMatrix.GetLength(0))
				{
					return Tile.UNKNOWN_DEPTH;
				}
				// Get bounds check in columns and if out of bounds:
				(int colDiv, int colRem) = PositiveDivRemAdd(x, Tile.WIDTH, -TilesMatrixOrigin.X);
				if(colDiv < 0 || colDiv >= TilesMatrix.GetLength(1))
				{
					return Tile.UNKNOWN_DEPTH;
				}
				// Get Tile and lookup Depth value.
				Tile tile = TilesMatrix[rowDiv, colDiv];
				if(tile==null)
				{
					return Tile.UNKNOWN_DEPTH;
				}
				return tile[rowRem, colRem];
			}
			set
			{
				(int rowDiv, int rowRem) = PositiveDivRem(y, Tile.WIDTH);
				// The setter does the same floor division in two steps.
				int row = rowDiv - TilesMatrixOrigin.Y;
				(int colDiv, int colRem) = PositiveDivRem(x, Tile.WIDTH);
				int col = colDiv - TilesMatrixOrigin.X;
				// Outside the matrix, a new tile is made at the pixel's tile index and the matrix
				// is rebuilt around all tiles with fresh padding. The value then goes straight
				// into the new tile, so no second lookup is needed.
				if(row<0 || row>=TilesMatrix.GetLength(0) || col<0 || col>=TilesMatrix.GetLength(1))
				{
					// Enlarge existing and lazily recreated matrix.
					Tile newTile = new Tile(DateTime.UtcNow, new Point(colDiv * Project.INDEX_TO_TILE_OFFSET, rowDiv * Project.INDEX_TO_TILE_OFFSET));
					Tiles.Add(newTile);
					(TilesMatrixOrigin, TilesMatrix) = CreateTilesMatrix(Tiles);
					newTile[rowRem, colRem] = value;
				}
				else
				{
					// No bounds overflow: Use index in existing matrix.
					// Create matrix element and Tile, if not yet existing.
					Tile singleTile = TilesMatrix[row, col];
					// A cell inside the matrix without a tile gets one, added to both the matrix
					// and Tiles, so the two stay consistent without a rebuild.
					if (singleTile==null)
					{
						singleTile = new Tile(DateTime.UtcNow, new Point(colDiv * Project.INDEX_TO_TILE_OFFSET, rowDiv * Project.INDEX_TO_TILE_OFFSET));
						TilesMatrix[row, col] = singleTile;
						Tiles.Add(singleTile);
					}
					singleTile[rowRem, colRem] = value;
				}
			}
		}
		/// <summary>
		/// Writes every dirty tile to its file, creating files as needed.
		/// </summary>
		public void Flush()
		{
			// Stays null when no tile is dirty, so nothing is allocated.
			byte[] buffer = null;
			for (int iTile = 0; iTile < Tiles.Count; iTile++)
			{
				Tile tile = Tiles[iTile];
				if (tile.IsDirty)
				{
					if (buffer == null)
					{
						// Create buffer for Tiles containing 250x250 pixels.
						buffer = new byte[Tile.WIDTH * Tile.WIDTH * 5];
					}
					using (FileStream stream = File.Open(GetTileFilePath(Settings.SeabedPath, tile.Offset), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete))
					{
						// If the file is shorter than a full tile, bytes 3 to 5 of each pixel are
						// zeros, not those of an earlier tile.
						if (stream.Length >= buffer.Length)
						{
							// Initialize bytes of each pixel with the current file values to preseve settings of unchanged bytes.
							stream.Read(buffer, 0, buffer.Length);
							stream.Seek(0, SeekOrigin.Begin);
						}
						else
						{
							Array.Clear(buffer, 0, buffer.Length);
						}
						// Overwrite first two bytes of each pixel
						short[] depths = tile.Depth;
						// Unlike ApplyPatch, every depth is written, UNKNOWN_DEPTH included.
						for (int i = 0; i < depths.Length; i++)
						{
							short depth = depths[i];
							int di = i * 5;
							buffer[di] = (byte)depth;			// LSB byte of z,
							buffer[di + 1] = (byte)(depth >> 8);    // MSB byte of z,
						}
						stream.Write(buffer, 0, buffer.Length);
					}
				}
			}
		}
		/// <summary>
		/// Writes the project to a new write-only DTM file. Flush runs in finally, so the areas
		/// already added are written even if resampling throws, before the document is disposed.
		/// </summary>
		public void SaveAsDtm(string dtmFilepath, DocumentSettings settings)
		{
			using(Document doc = new Document(dtmFilepath, DocumentMode.WRITEONLY, settings, null))
			{
				try
				{
					SaveAsDtm(doc);
				}
				finally
				{
					doc.Flush();
				}
			}
		}
		/// <summary>
		/// Keeps only tiles whose rectangle from Tile.GetTileRectangle, for Settings.Origin and the
		/// tile offset, intersects rect; every other tile's file is deleted and the tile dropped.
		/// </summary>
		public void Clip(Rect rect)
		{
			List<int> keepTiles = new List<int>();
			for(int i=0; i<Tiles.Count; i++)
			{
				Tile tile = Tiles[i];
				Rect tileRect = Tile.GetTileRectangle(Settings.Origin, tile.Offset);
				if (rect.IntersectsWith(tileRect))
				{
					keepTiles.Add(i);
				}
				else
				{ 
					File.Delete(GetTileFilePath(Settings.SeabedPath, tile.Offset));
					Tiles[i] = null;
				}
			}
			// Compacts the list in place and keeps the order. keepTiles is ascending and
			// keepTiles[i] >= i, so each move reads a slot not yet overwritten. With five tiles
			// and kept indices 0, 2, 3, slots 1 and 2 take tiles 2 and 3, and the loop below trims
			// the list to three.
			for(int i=0; i<keepTiles.Count; i++)
			{
				Tiles[i] = Tiles[keepTiles[i]];
			}
			while(Tiles.Count > keepTiles.Count)
			{
				Tiles.RemoveAt(Tiles.Count - 1);
			}
			(TilesMatrixOrigin, TilesMatrix) = CreateTilesMatrix(Tiles);
		}
		/// <summary>
		/// TilesMatrix is rebuilt here, so it no longer holds the removed tiles.
		/// </summary>
		public void Clear()
		{
			// File.Delete does not throw for a file that does not exist, so tiles without a file
			// do not stop the loop.
			foreach(Tile tile in Tiles)
			{
				File.Delete(GetTileFilePath(Settings.SeabedPath, tile.Offset));
			}
			Tiles.Clear();
			(TilesMatrixOrigin, TilesMatrix) = CreateTilesMatrix(Tiles);
		}

		/// <summary>
		/// Accumulates one DTM area during SaveAsDtm. Depth holds the weighted depth sum per node,
		/// NaN until a pixel arrives, and Weight holds the matching weight sum; SaveAsDtm later
		/// divides one by the other in place.
		/// </summary>
		internal class AreaBuffer
		{
			public readonly Point LocationGrid;
			public readonly int Width;
			public readonly double[] Depth;
			public readonly double[] Weight;
			public long TimestampUnix;
			public AreaBuffer(Point locationGrid, int width)
			{
				LocationGrid = locationGrid;
				Width = width;
				Depth = new double[width * width];
				Weight = new double[width * width];
				TimestampUnix = 0;
				for (int i = 0; i < Depth.Length; i++)
				{
					Depth[i] = Document.Double_NaN;
					Weight[i] = 0.0;
				}
			}
			/// <summary>
			/// Row-major index with row y and column x, both in [0, Width): for width 4, (2, 1)
			/// gives 9. Out-of-range values throw instead of landing in another row.
			/// </summary>
			public int IndexOfYX(int y, int x)
			{
				if(0 > y || y >= Width)
				{
					throw new ArgumentOutOfRangeException(nameof(y), y, FormattableString.Invariant($"AreaBuffer.Get: Expected range [0 ... {Width})"));
				}
				if(0 > x || x >= Width)
				{
					throw new ArgumentOutOfRangeException(nameof(x), x, FormattableString.Invariant($"AreaBuffer.Get: Expected range [0 ... {Width})"));
				}
				return y * Width + x;
			}
		}
		/// <summary>
		/// Holds one DTM area's depths plus an extra row and column taken from its north, east and
		/// north-east neighbours, so Bilinear can read the +1 corners of every cell, including the
		/// last row and column. Edges without a neighbour are NaN.
		/// </summary>
		internal class MatrixBuffer
		{
			private readonly double[] _ReadBuffer;
			public readonly Document Doc;
			public readonly int Width;
			public readonly double[,] Depth;
			public MatrixBuffer(Document doc)
			{
				_ReadBuffer = new double[doc.Settings.AreaSurfaceSize];
				Doc = doc;
				Width = doc.Settings.AreaSize;
				Depth = new double[Width + 1, Width + 1];
			}
			public void Load(Area area)
			{
				Point location = area.PositionGrid;
				area.GetContent(SectionName.LAVd, _ReadBuffer, 0, _ReadBuffer.Length);
				for(int iRow=0; iRow<Width; iRow++)
				{
					for(int iCol=0; iCol<Width; iCol++)
					{
						Depth[iRow, iCol] = _ReadBuffer[iRow * Width + iCol];
					}
				}
				// Neighbours are found by position in grid units one area width away, and the
				// north area's row 0 becomes the extra row.
				if (Doc.AreasByPositionGrid.TryGetValue(new Point(location.X, location.Y + Width), out Area northArea))
				{
					for(int i=0; i<Width; i++)
					{
						Depth[Width, i] = northArea.GetContentXY<double>(SectionName.LAVd, i, 0);
					}
				}
				else
				{
					for(int i=0; i<Width; i++)
					{
						Depth[Width, i] = Document.Double_NaN;
					}
				}
				if(Doc.AreasByPositionGrid.TryGetValue(new Point(location.X + Width, location.Y),out Area eastArea))
				{ 
					for (int i = 0; i < Width; i++)
					{
						Depth[i, Width] = eastArea.GetContentXY<double>(SectionName.LAVd, 0, i);
					}
				}
				else
				{
					for (int i = 0; i < Width; i++)
					{
						Depth[i, Width] = Document.Double_NaN;
					}
				}
				// The extra corner comes from the north-east area's first node.
				if(Doc.AreasByPositionGrid.TryGetValue(new Point(location.X + Width,location.Y + Width),out Area northEastArea))
				{
					Depth[Width, Width] = northEastArea.GetContentXY<double>(SectionName.LAVd, 0, 0);
				}
				else
				{
					Depth[Width, Width] = Document.Double_NaN;
				}

			}
		}

		/// <summary>
		/// Holds the four corners of one DTM cell: Z10 is one column east, Z01 one row north, and
		/// Z11 both.
		/// </summary>
		internal readonly struct Bilinear
		{
			public readonly double Z00;
			public readonly double Z01;
			public readonly double Z10;
			public readonly double Z11;
			public Bilinear(double[,] mtx, int ix, int iy)
			{
				Z00 = mtx[iy, ix];
				Z10 = mtx[iy, ix + 1];
				Z01 = mtx[iy + 1, ix];
				Z11 = mtx[iy + 1, ix + 1];
			}
			public double Interpolate(double x, double y)
			{
				// We are assuming that
				// a) z[row,column] is a grid that includes the coordinates x,y=(0,0),(1,0),(0,1),(1,1), i.e. bilinear interpolation in the unit sqaure, and
				// b) x is column from west to east, i.e. a is a column index in matrix z, and
				// b) y is row from south to north, i.e. b is a a row index in matrix z.
				double ix = 1 - x;
				double iy = 1 - y;
				// At (0.5, 0.5) each corner weighs 0.25, giving the mean of the four; at (0, 0)
				// the result is Z00 alone.
				return Z00 * ix * iy + Z10 * x * iy + Z01 * ix * y + Z11 * x * y;
			}
		}
	}
}
