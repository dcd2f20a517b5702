/*
 * Wraps FtpWebRequest operations as async methods that share AsyncEx helpers for getting responses
 * and request streams and copying data with timeout, cancellation and progress callbacks.
 * Downloads go to a caller's stream or a new file, and uploads copy a local file into the request
 * stream. ExecuteAsync returns only the status of a command. ListDirectoryAsync downloads a LIST
 * reply into memory and parses each Unix-style line into a FileInfo, skipping lines it cannot
 * parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenneMex.Internet
{
    // FTP helper methods
    public static class Ftp
    {
        /// <summary>
        /// Returns the byte count reported by CopyStream; the destination stream is not disposed
        /// here, so the caller can still read it.
        /// </summary>
        public static async Task<long> DownloadAsync(FtpWebRequest request, Stream destination, Action<long> progress = null, TimeSpan timeout = default(TimeSpan), CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = await AsyncEx.GetResponseAsync(request, timeout, cancellationToken);
            using (FtpWebResponse ftpResponse = (FtpWebResponse)response)
            using (var fin = ftpResponse.GetResponseStream())
                return await AsyncEx.CopyStream(fin, destination, progress, timeout, cancellationToken);
        }

        public static async Task<long> DownloadFileAsync(FtpWebRequest request, string destinationPath, Action<long> progress = null, TimeSpan timeout = default(TimeSpan), CancellationToken cancellationToken = default(CancellationToken))
        {
            // The local file is created only after the response arrives, so a failed request
            // leaves any existing file untouched; FileMode.Create then truncates it.
            var response = await AsyncEx.GetResponseAsync(request, timeout, cancellationToken);
            using (FtpWebResponse ftpResponse = (FtpWebResponse)response)
            using (var fin = ftpResponse.GetResponseStream())
            using (var fout = new FileStream(destinationPath, FileMode.Create))
                return await AsyncEx.CopyStream(fin, fout, progress, timeout, cancellationToken);
        }

        public static async Task<long> UploadFileAsync(string sourcePath, FtpWebRequest request, Action<long> progress, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            using (var fin = File.OpenRead(sourcePath))
            using (var fout = await AsyncEx.GetRequestStreamAsync(request, timeout, cancellationToken))
                return await AsyncEx.CopyStream(fin, fout, progress, timeout, cancellationToken);
        }

        /// <summary>
        /// Unlike the other methods, no timeout or cancellation applies here; the response is
        /// disposed after its status code and text are read.
        /// </summary>
        public static async Task<Tuple<FtpStatusCode, string>> ExecuteAsync(FtpWebRequest request)
        {
            using (FtpWebResponse response = (FtpWebResponse)await request.GetResponseAsync())
                return Tuple.Create(response.StatusCode, response.StatusDescription);
        }

        #region ListDirectoryAsync

        /// <summary>
        /// Immutable record of one listing entry; IsFile is just the negation of IsDirectory, so
        /// links and other entry types count as files.
        /// </summary>
        [System.Diagnostics.DebuggerDisplay(@"Ftp.FileInfo {Name}")]
        public class FileInfo
        {
            private readonly string _Name;
            private readonly long _Length;
            private readonly DateTime _LastWriteTime;
            private readonly bool _IsDirectory;

            public FileInfo(string name, long length, DateTime lastWriteTime, bool isDirectory)
            {
                _Name = name;
                _Length = length;
                _LastWriteTime = lastWriteTime;
                _IsDirectory = isDirectory;
            }

            public string Name { get { return _Name; } }
            public long Length { get { return _Length; } }
            public DateTime LastWriteTime { get { return _LastWriteTime; } }
            public bool IsDirectory { get { return _IsDirectory; } }
            public bool IsFile { get { return !_IsDirectory; } }
        }

        // Handle the FTP LIST reponse, which is text
        // -rw-r--r--   1 owner    group    22456493 Dec 16 12:48 data.bin
        public static async Task<List<FileInfo>> ListDirectoryAsync(FtpWebRequest request, TimeSpan timeout = default(TimeSpan), CancellationToken cancellationToken = default(CancellationToken))
        {
            MemoryStream ms = new MemoryStream();
            // The whole reply is held in memory before any parsing starts.
            long size = await Ftp.DownloadAsync(request, ms, null, timeout, cancellationToken);

            // GetBuffer returns the whole internal array, which can be longer than the data, so
            // the loop below reads only size bytes.
            byte[] result = ms.GetBuffer();
            List<FileInfo> files = new List<FileInfo>();
            StringBuilder lineBuilder = new StringBuilder();
            // Groups: 1 permissions, 2 link count, 3 owner, 4 group, 5 size, 6 date in
            // month-day-year or month-day-time form, 7 the rest of the line as the name, so names
            // with spaces survive.
            Regex re = new Regex(@"^([\w-]+)\s+(\d+)\s+(\w+)\s+(\w+)\s+(\d+)\s+(\w+\s+\d+\s+\d+|\w+\s+\d+\s+\d+:\d+)\s+(.+)$");
            var enUs = System.Globalization.CultureInfo.GetCultureInfo("en-us");
            // These patterns accept one- or two-digit days and hours.
            var datetimeFormatMMdHHmm = new string[] { "MMM dd HH:mm", "MMM dd H:mm", "MMM d HH:mm", "MMM d H:mm" };
            var datetimeFormatMMddyyyy = new string[] { "MMM dd yyyy", "MMM d yyyy" };
            for (int i = 0; i < size; i++)
            {
                // Each byte becomes one char, so only ASCII names come through intact; multi-byte
                // UTF-8 names are not decoded.
                char c = (char)result[i];
                // CR and LF both end a line, so a CRLF pair yields an empty line that the
                // whitespace check drops.
                if (c == '\n' || c == '\r')
                {
                    string line = lineBuilder.ToString();
                    lineBuilder.Clear();
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        FileInfo f;
                        try
                        {
                            // A non-matching line leaves the groups empty, so the parses below
                            // throw and the catch skips the line; the link count is parsed only to
                            // validate it.
                            var m = re.Match(line);
                            var permissions = m.Groups[1].Value;
                            int.Parse(m.Groups[2].Value, enUs);
                            var length = long.Parse(m.Groups[5].Value, enUs);
                            // Collapses runs of whitespace, e.g. "Dec  6 12:48" becomes "Dec 6
                            // 12:48", so the single-space patterns match.
                            var datetimePart = Regex.Replace(m.Groups[6].Value, @"\s+", " ");
                            DateTime datetime;
                            // A colon marks the month-day-time form; otherwise the token after the
                            // day is a year.
                            if (datetimePart.IndexOf(':') >= 0)
                                datetime = DateTime.ParseExact(datetimePart, datetimeFormatMMdHHmm, enUs, System.Globalization.DateTimeStyles.None);
                            else
                                datetime = DateTime.ParseExact(datetimePart, datetimeFormatMMddyyyy, enUs, System.Globalization.DateTimeStyles.None);
                            var name = m.Groups[7].Value;
                            // Only a leading 'd' in the permission string marks a directory.
                            f = new FileInfo(name, length, datetime, permissions.StartsWith(@"d"));
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        files.Add(f);
                    }
                }
                else
                {
                    lineBuilder.Append(c);
                }
            }
            return files;
        }
        #endregion
    }
}
