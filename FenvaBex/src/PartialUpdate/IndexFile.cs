/*
 * Persists the per-file progress of a partial update in a tab-separated file, one line per entry.
 * It also counts how many listings in a row saw a remote file keep the same size.
 * UpdateListByRemote adds entries for newly listed files and updates known ones.
 * ReadIndexFileIfPresent only overlays saved values onto entries already in the list, so it
 * matters only after the list has been filled. StoreListIfChanged writes the list back whenever
 * its text differs from the last write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FenvaBex.PartialUpdate
{
    public static class IndexFile
    {
        public const String FILENAME = "index.tsv";
        /// <summary>
        /// The steady count stops here: a size seen unchanged across three more listings reaches 3
        /// and stays.
        /// </summary>
        public const int MAX_STEADY_COUNT = 3;
        private static readonly char[] Tabs = {Tab};

        private const char Tab = '\t';

        public static void ReadIndexFileIfPresent(string filepath, List<IndexFileEntry> partialUpdateFiles)
        {
            if (!File.Exists(filepath))
                return;

            var lines = File.ReadAllLines(filepath);
            foreach (var line in lines)
            {
                var columns = line.Split(Tabs);
                // Lines with fewer than five columns, such as blank ones, are ignored; columns
                // beyond the fifth are ignored too.
                if (columns.Length <= 4) continue;
                var filename = columns[0];
                var entry = partialUpdateFiles.FirstOrDefault(x => x.Filename == filename);
                if (entry == null) continue;
                // Accepts the "True"/"False" text that StoreListIfChanged writes. A malformed
                // value throws out of the method, leaving earlier lines already applied.
                entry.IsProcessed = bool.Parse(columns[1]);
                entry.IsFailed = bool.Parse(columns[2]);
                entry.IsSkipped = bool.Parse(columns[3]);
                // The saved count is taken as-is, without applying MAX_STEADY_COUNT.
                entry.RemoteSteadyCount = int.Parse(columns[4], CultureInfo.InvariantCulture);
            }
        }

        public static void UpdateListByRemote(List<IndexFileEntry> partialUpdateFiles, List<FenneMex.Internet.Ftp.FileInfo> partialUpdateRemoteFiles)
        {
            foreach (var rfi in partialUpdateRemoteFiles)
            {
                // With duplicate names in the list, only the first match is updated.
                var entry = partialUpdateFiles.FirstOrDefault(x => x.Filename == rfi.Name);
                if (entry == null)
                {
                    var item = new IndexFileEntry {RemoteFileInfo = rfi, LocalFileLength = 0, IsProcessed = false, IsFailed = false, IsSkipped = false, RemoteSteadyCount = 0};
                    partialUpdateFiles.Add(item);
                    continue;
                }

                // For sizes 100, 100, 100, 100, 100 over five listings, the count goes 0, 1, 2, 3,
                // 3; a later size of 120 resets it to 0.
                if (entry.RemoteFileInfo.Length == rfi.Length)
                    entry.RemoteSteadyCount = Math.Min(MAX_STEADY_COUNT, entry.RemoteSteadyCount + 1);
                else
                    entry.RemoteSteadyCount = 0;

                entry.RemoteFileInfo = rfi;
            }
        }

        public static void StoreListIfChanged(StringBuilder sb, ref String previousContent, string filepath, List<IndexFileEntry> partialUpdateFiles)
        {
            // The caller owns the buffer, which is reused and cleared on each call.
            sb.Clear();
            foreach (var e in partialUpdateFiles)
            {
                sb.Append(e.Filename);
                sb.Append(Tab);
                // Booleans are written as "True"/"False", which bool.Parse reads back on load.
                sb.Append(e.IsProcessed);
                sb.Append(Tab);
                sb.Append(e.IsFailed);
                sb.Append(Tab);
                sb.Append(e.IsSkipped);
                sb.Append(Tab);
                sb.Append(e.RemoteSteadyCount);
                sb.AppendLine();
            }

            var content = sb.ToString();
            // A null previousContent forces a write. The stored text changes only after a
            // successful write, so a failed write is retried on the next call.
            if (previousContent != null && previousContent == content)
                return;

            File.WriteAllText(filepath, content);
            previousContent = content;
        }
    }
}
