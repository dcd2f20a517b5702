/*
 * Scans a project source directory and records which map input files it holds: DXF drawings with
 * optional .txt companions, DTM surfaces (loose or inside .rar/.zip archives), task CGP files, a
 * colour file, a delete-area zip, history data and the most recently modified GeoTIFF folder.
 * ScanDirectory builds the ProjectExporter in one pass over the files and then separate passes
 * over the History_* and dated subdirectories. The result is used in two ways: IsEqualTo compares
 * two scans to see whether the set of sources changed, and IsDateTimeOlderThanSources checks
 * whether any source file was written after a given time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Common;
using FenneMex.U;
using static FenneMex.MapServer.MapProject;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using FileInfo = FenneMex.U.FileInfo;

namespace FenneMex.MapServer
{
	public class ProjectExporter
	{
		public MapServerViewModel VM { get; set; }

		public string SourceDirectory { get; private set; }

		/// <summary>
		/// Each DXF is paired with the same-named .txt file from its folder; the second item is
		/// null when no such file exists.
		/// </summary>
		public List<(FileInfo dxf, FileInfo meta)> DxfFiles { get; private set; }
		public List<FileInfo> DtmFiles { get; private set; }
		public List<FileInfo> CgpFiles { get; private set; }
		public FileInfo ColFile { get; private set; }
		public List<FileInfo> ZipLastFile { get; private set; }
		/// <summary>
		/// Filled only on a partial-update scan; ZipLastFile is filled only on a full scan, so one
		/// of the two stays null.
		/// </summary>
		public List<PartialUpdateScan> PartialZipLastIndex { get; private set; }
		public FileInfo TaskShowFile { get; set; }
		public FileInfo TaskWorkarea { get; set; }
		public FileInfo HistoryFile { get; private set; }
		public FileInfo TasksFile { get; private set; }
		public FileInfo DeleteAreaFile { get; private set; }
		public List<Rect> DeleteAreaFileListLoaded { get; internal set; }

		public class GeoTiffDirectoryInfo : IEquatable<GeoTiffDirectoryInfo>
		{

			public string Directory;
			public string Name;
			public DateTime Timestamp;
			public DateTime ModifiedTimestamp;
			public List<string> Files;
			/// <summary>
			/// Accepts a folder only if its name starts with a yyyyMMdd date and it directly holds
			/// at least one .tif. For "20210330_banana" this gives y=2021, m=3, d=30. Returns null
			/// when either check fails; a date that parses but is out of range, such as month 13,
			/// throws from the DateTime constructor instead.
			/// </summary>
			static public GeoTiffDirectoryInfo GetInfo(string dirpath)
			{
				string basename = Path.GetFileName(dirpath);

				if (basename.Length < 8) return null;

				int y, m, d;

				if (!InvariantCultureUtils.TryParseInt(basename.Substring(0, 4), out y)
					|| !InvariantCultureUtils.TryParseInt(basename.Substring(4, 2), out m)
					|| !InvariantCultureUtils.TryParseInt(basename.Substring(6, 2), out d))
				{
					return null;
				}

				List<string> tifs = System.IO.Directory.EnumerateFiles(dirpath, "*.tif").ToList();
				if (tifs.Count == 0) return null;

				DirectoryInfo di = new DirectoryInfo(dirpath);
				return new GeoTiffDirectoryInfo()
				{
					Directory = dirpath,
					Name = basename,
					Timestamp = new DateTime(y, m, d),
					ModifiedTimestamp = di.LastWriteTime,
					Files = tifs
				};
			}

			public override bool Equals(object obj)
			{
				return this.Equals(obj as GeoTiffDirectoryInfo);
			}

			public bool Equals(GeoTiffDirectoryInfo other)
			{
				if (other == null) return false;
				if ((Object)this == (Object)other) return true;
				if (GetType() != other.GetType()) return false;

				// Equality and the hash use only Directory and ModifiedTimestamp, so Name,
				// Timestamp and Files do not affect comparisons.
				return other.Directory == Directory && other.ModifiedTimestamp == ModifiedTimestamp;
			}

			public override int GetHashCode()
			{
				return Directory.GetHashCode() ^ ModifiedTimestamp.GetHashCode();
			}
		}

		public GeoTiffDirectoryInfo GeoTiffDirectory { get; private set; }

		internal static bool IsOlderThan(DateTime dateTime, FileInfo fi)
		{
			if (fi == null) return false;

			// True when the file was written after dateTime, meaning the item at dateTime is older
			// than this source; a missing file never counts.
			return dateTime < fi.LastWriteTime;
		}

		internal static bool IsOlderThan(DateTime dateTime, List<FileInfo> fis)
		{
			if (fis == null || fis.Count == 0) return false;

			return fis.FirstOrDefault(fi => dateTime < fi.LastWriteTime) != null;
		}

		internal static bool IsOlderThan(DateTime dateTime, List<(FileInfo, FileInfo)> fis)
		{
			// A DXF entry counts as newer if either the drawing or its .txt companion was written
			// after dateTime.
			return fis.Count(fi => dateTime < fi.Item1.LastWriteTime || (fi.Item2 != null && dateTime < fi.Item2.LastWriteTime)) > 0;
		}

		internal static bool IsOlderThan(DateTime dateTime, GeoTiffDirectoryInfo gdi)
		{
			if (gdi == null) return false;

			return dateTime < gdi.ModifiedTimestamp;
		}

		public static bool IsDtmFilenameOk(string dtmFilenameLowercase)
		{
			// Expects an already-lowercased name, because Contains here is case-sensitive.
			return !dtmFilenameLowercase.Contains("geoid") && !dtmFilenameLowercase.Contains("design");
		}

		public static bool IsCompressedArchive(string extLowercase)
		{
			return extLowercase == ".rar" || extLowercase == ".zip";
		}

		public static ProjectExporter ScanDirectory(MapServerViewModel viewModel, Action<string, string> Log, string sourceDirectory, bool isPartialUpdate, Dictionary<string, MapProject.ZipInfo> zipCache)
		{
			var result = new ProjectExporter()
			{
				VM = viewModel,
				SourceDirectory = sourceDirectory,
				DxfFiles = new List<(FileInfo, FileInfo)>(),
				DtmFiles = new List<FileInfo>(),
				CgpFiles = new List<FileInfo>(),
				GeoTiffDirectory = null
			};

			// The order of the else-if branches matters: task_show, task_workarea, the history
			// file and the tasks file are matched before the generic .cgp branch, so they never
			// end up in CgpFiles, and del_*.zip is matched before the archive branch, so it is
			// never searched for DTMs.
			foreach (string fp in Directory.EnumerateFiles(sourceDirectory))
			{
				string dn = Path.GetFileName(fp);
				string fn = dn.ToLowerInvariant();

				string ext = Path.GetExtension(dn).ToLowerInvariant();
				if (ext == ".dxf")
				{
					string path = Path.ChangeExtension(fp, ".txt");
					FileInfo f2 = null;
					if (File.Exists(path))
					{
						f2 = new FileInfo(path);
					}
					result.DxfFiles.Add((new FileInfo(fp), f2));
				}
				else if (ext == ".dtm")
				{
					// skipping geoid files like "GEOID12B_CONUS_Geodetic.dtm"
					// skipping design files like "GEOID12B_CONUS_design.dtm",
					//           containing computes for every 10 minutes,  which is very big dtm file to parse
					if (IsDtmFilenameOk(fn)) result.DtmFiles.Add(new FileInfo(fp));
				}
				else if (fn == "task_show.cgp")
				{
					result.TaskShowFile = new FileInfo(fp);
				}
				else if (fn == "task_workarea.cgp")
				{
					result.TaskWorkarea = new FileInfo(fp);
				}
				else if (string.Equals(fn, FILENAME_HISTORY, StringComparison.CurrentCultureIgnoreCase))
				{
					result.HistoryFile = new FileInfo(fp);
				}
				else if (string.Equals(fn, FILENAME_TASKS, StringComparison.CurrentCultureIgnoreCase))
				{
					result.TasksFile = new FileInfo(fp);
				}
				else if (ext == ".cgp")
				{
					if (fn.StartsWith("task_", StringComparison.OrdinalIgnoreCase))
						result.CgpFiles.Add(new FileInfo(fp));
				}
				else if (fn == "task_default.col")
				{
					result.ColFile = new FileInfo(fp);
				}
				else if (ext == ".zip" && fn.StartsWith("del_"))
				{
					result.DeleteAreaFile = new FileInfo(fp);
				}
				else if (ProjectExporter.IsCompressedArchive(ext))
				{
					// The archive itself is added to DtmFiles, once, as soon as one usable .dtm
					// entry is found; the break stops further scanning.
					using (IArchive a = SharpCompress.Archives.ArchiveFactory.Open(fp))
					{
						foreach (IArchiveEntry ae in a.Entries)
						{
							if (!ae.IsDirectory)
							{
								string dtmFilenameInLowercase = Path.GetFileName(ae.Key).ToLower();
								if (Path.GetExtension(dtmFilenameInLowercase) == ".dtm" && ProjectExporter.IsDtmFilenameOk(dtmFilenameInLowercase))
								{
									result.DtmFiles.Add(new FileInfo(fp));
									break;
								}
							}
						}
					}
				}
			}

			// sort values by filename
			result.DxfFiles.Sort((x, y) => x.Item1.Name.CompareTo(y.Item1.Name));
			// With a history file present, DTM files are dropped completely.
			if (result.HistoryFile == null) result.DtmFiles.Sort((x, y) => (x.Name.CompareTo(y.Name)));
			else result.DtmFiles.Clear();
			
			// keep only CGP files listed in the tasks file, then sort by filename
			if (result.CgpFiles.Count > 0 && result.TasksFile != null)
			{
				var taskLines = ReadAllNonEmptyLines(result.TasksFile.FullPath);
				// Iterates backwards so RemoveAt does not shift entries that have not yet been
				// visited.
				for (int i = result.CgpFiles.Count - 1; i >= 0; --i)
				{
					string fn = Path.GetFileName(result.CgpFiles[i].Name);
					// A CGP file is kept if any tasks line names it with or without its extension;
					// for example "task_a.cgp" matches a line "task_a.cgp" or "task_a".
					int n = taskLines.Count(fn2 =>
						string.Equals(fn2, fn, StringComparison.CurrentCultureIgnoreCase)
						||
						string.Equals(Path.GetFileNameWithoutExtension(fn2), Path.GetFileNameWithoutExtension(fn), StringComparison.CurrentCultureIgnoreCase)
					);
					if (n <= 0) result.CgpFiles.RemoveAt(i);
				}
			}
			result.CgpFiles.Sort((x, y) => x.Name.CompareTo(y.Name));

			List<string> historyDirectories = null;
			List<WorkVesselConfiguration> historyVesselList = null;
			var historyDirectoriesAll = Directory.EnumerateDirectories(sourceDirectory, "History_*").ToList();
			historyDirectoriesAll.Sort();

			if (result.HistoryFile == null)
			{
				historyDirectories = historyDirectoriesAll;
			}
			else
			{
				historyVesselList = WorkVesselConfiguration.LoadHistoryFile(result.HistoryFile.FullPath);
				historyDirectories = new List<string>();
				foreach (var dirpath in historyDirectoriesAll)
				{
					// Substring(8) removes the "History_" prefix, leaving the vessel name that is
					// looked up in the history file.
					string basename = Path.GetFileName(dirpath).Substring(8);
					if (WorkVesselConfiguration.ContainsVessel(historyVesselList, basename)) historyDirectories.Add(dirpath);
				}
			}


			// Partial updates collect a scan for every history directory. Full updates keep only
			// the newest usable zip from each directory.
			if (isPartialUpdate)
			{
				var pusList = new List<PartialUpdateScan>();
				// scan all History_* -directories and add their partial update scans to result.PartialZipLastIndex

				foreach (var historyDirectory in historyDirectories)
				{
					string historyBaseName = Path.GetFileName(historyDirectory).Substring(8);
					try
					{
						// A directory that throws is logged and skipped, so one bad history folder
						// does not abort the whole scan.
						var pus = PartialUpdateScan.Scan(historyBaseName, historyDirectory, historyVesselList, zipCache, Log);
						if (pus != null)
						{
							pusList.Add(pus);
						}
					}
					catch (Exception ex)
					{
						Log.Invoke(nameof(ScanDirectory), FormattableString.Invariant($"Failed to scan {historyDirectory} because:{ex.Message}"));
					}
				}
				result.PartialZipLastIndex = pusList;
			}
			else
			{
				var zipFileCandidates = new List<FileInfo>();

				// scan all History_* -directories,  find last "ZIP\*.ZIP file" and add it to result.ZipLastFile
				foreach (var historyDirectory in historyDirectories)
				{
					// The candidate list is reused and cleared for each directory, so candidates
					// from different vessels are never mixed.
					zipFileCandidates.Clear();
					var zipDirectory = Path.Combine(historyDirectory, "ZIP");
					if (Directory.Exists(zipDirectory))
					{
						zipFileCandidates.AddRange(Directory.EnumerateFiles(zipDirectory, "*.zip").Select(fp => new FileInfo(fp)));
						// sort values by filename, biggest first
						zipFileCandidates.Sort((x, y) => -FileName.CompareTimestamps(x.Name, y.Name));

						// select first file that has valid zip file contents
						FileInfo zipFile = zipCache.GetFirstOkZip(zipFileCandidates, Log);

						// ZipLastFile is created lazily and stays null if no history directory
						// produced a valid zip.
						if (zipFile != null)
						{
							if (result.ZipLastFile == null) result.ZipLastFile = new List<FileInfo>();
							result.ZipLastFile.Add(zipFile);
						}
					}
				}
			}

			// find latest GEOTIFF
			// Must start with full date: for example: "20210330_banana"
			foreach (var dirpath in Directory.EnumerateDirectories(sourceDirectory))
			{
				try
				{
					var gInfo = GeoTiffDirectoryInfo.GetInfo(dirpath);
					if (gInfo == null) continue;

					// Picks the folder with the latest LastWriteTime, not the latest date in its
					// name. On a tie, the folder enumerated first is kept.
					if (result.GeoTiffDirectory == null || result.GeoTiffDirectory.ModifiedTimestamp < gInfo.ModifiedTimestamp)
					{
						result.GeoTiffDirectory = gInfo;
					}
				}
				catch (Exception ex)
				{
					// Errors such as an out-of-range date in a folder name are written to the
					// console and that folder is skipped.
					Console.WriteLine(FormattableString.Invariant($"{nameof(ProjectExporter)}: {ex.Message}"));
				}
			}

			return result;
		}

		/// <summary>
		/// Collections, ZipLastFile included, go through FileInfo.IsEqualTo, single files through
		/// the != operator and GeoTiffDirectory through its Equals.
		/// </summary>
		public bool IsEqualTo(ProjectExporter projectExporter)
		{
			// dates are not checked - ie. changed date on the non-version files are ignored

			if (!FenneMex.U.FileInfo.IsEqualTo(DxfFiles, projectExporter.DxfFiles)) return false;
			if (!FenneMex.U.FileInfo.IsEqualTo(DtmFiles, projectExporter.DtmFiles)) return false;
			if (!FenneMex.U.FileInfo.IsEqualTo(CgpFiles, projectExporter.CgpFiles)) return false;
			// Single files are compared with the != operator rather than FileInfo.IsEqualTo.
			if (ColFile != projectExporter.ColFile) return false;
			if (!FenneMex.U.FileInfo.IsEqualTo(ZipLastFile, projectExporter.ZipLastFile)) return false;

			// HistoryFile, TasksFile, TaskShowFile, DeleteAreaFile and PartialZipLastIndex are not
			// part of this comparison, so changes to them alone leave two scans equal.
			if (TaskWorkarea != projectExporter.TaskWorkarea) return false;
			if (!Equals(GeoTiffDirectory, projectExporter.GeoTiffDirectory)) return false;

			return true;
		}

		/// <summary>
		/// Check is MapProject file is older than any of the files read from a directory.
		/// This doesn't check if project contains missing items that original source data has.
		/// </summary>
		/// <param name="dateTime"></param>
		/// <returns></returns>
		public bool IsDateTimeOlderThanSources(DateTime dateTime)
		{
			// Returns true as soon as any compared source was written after dateTime. The same
			// members as IsEqualTo are checked, so history, tasks and delete-area files do not
			// affect the result.
			if (IsOlderThan(dateTime, DxfFiles)) return true;
			if (IsOlderThan(dateTime, DtmFiles)) return true;
			if (IsOlderThan(dateTime, CgpFiles)) return true;
			if (IsOlderThan(dateTime, ColFile)) return true;
			if (IsOlderThan(dateTime, ZipLastFile)) return true;

			if (IsOlderThan(dateTime, TaskWorkarea)) return true;
			if (IsOlderThan(dateTime, GeoTiffDirectory)) return true;

			return false;
		}

		static List<string> ReadAllNonEmptyLines(string filepath)
		{
			// Lines that are empty or only whitespace are dropped; the remaining lines are not
			// trimmed, so surrounding spaces take part in the tasks-file match.
			return File.ReadLines(filepath).Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
		}

	}
}
