using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FenneMex.Internet;
using FenvaBex;
using FenvaBex.PartialUpdate;
using Xunit;
using RemoteFileInfo = FenneMex.Internet.Ftp.FileInfo;

namespace Tests
{
    /// <summary>
    /// A real FTP server (Debian's pyftpdlib) on 127.0.0.1, an ephemeral port and a temporary root.
    /// </summary>
    public sealed class FtpServerFixture : IDisposable
    {
        public const string User = "surveyor";
        public const string Password = "secret";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "FenvaBexTests" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set once from the first start; a restart passes it back to Start so clients keep the
        /// same address.
        /// </summary>
        public readonly int Port;
        private Process _Process;

        public FtpServerFixture()
        {
            Directory.CreateDirectory(Root);
            Port = Start(0);
        }

        // Port 0 takes an ephemeral port; the port in use is returned.
        public int Start(int port)
        {
            var started = new TaskCompletionSource<int>();
            // pyftpdlib options: -i binds the address, -p the port, -w allows writing, -d sets the
            // root, -u and -P the login.
            _Process = new Process { StartInfo = new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d \"{Root}\" -u {User} -P {Password}") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true } };
            // The startup line on standard error carries the bound port and completes the task;
            // with port 0 this is how the chosen port becomes known.
            _Process.ErrorDataReceived += (s, e) =>
            {
                var m = Regex.Match(e.Data ?? "", @"starting FTP server on 127\.0\.0\.1:(\d+)");
                if (m.Success) started.TrySetResult(int.Parse(m.Groups[1].Value));
            };
            _Process.Start();
            // Both streams are drained, so a full pipe cannot stall the server.
            _Process.BeginErrorReadLine();
            _Process.BeginOutputReadLine();
            // Without a startup line within 30 seconds, the process is killed and the root deleted
            // before throwing.
            if (!started.Task.Wait(TimeSpan.FromSeconds(30))) { Dispose(); throw new Exception("pyftpdlib did not start"); }
            return started.Task.Result;
        }

        public void Stop()
        {
            // Kill only a running process; the wait makes sure it has ended before disposal or a
            // restart.
            if (!_Process.HasExited) { _Process.Kill(); }
            _Process.WaitForExit();
            _Process.Dispose();
        }

        /// <summary>
        /// Creates parent directories, writes the bytes, then sets the UTC write time the server
        /// reports in listings.
        /// </summary>
        public string Make(string relativePath, byte[] content, DateTime lastWriteUtc)
        {
            var path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            File.SetLastWriteTimeUtc(path, lastWriteUtc);
            return path;
        }

        public void Dispose()
        {
            Stop();
            Directory.Delete(Root, true);
        }
    }

    public class FenvaBexTests : IClassFixture<FtpServerFixture>, IDisposable
    {
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// UTC with whole seconds, so write times survive the round trip through the server.
        /// </summary>
        static readonly DateTime Stamp = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        readonly FtpServerFixture _Server;
        readonly string _Local = Path.Combine(Path.GetTempPath(), "FenvaBexLocal" + Guid.NewGuid().ToString("N"));
        readonly string _Sub = Guid.NewGuid().ToString("N");

        public FenvaBexTests(FtpServerFixture server)
        {
            _Server = server;
            Directory.CreateDirectory(_Local);
        }

        public void Dispose() => Directory.Delete(_Local, true);

        // Every test works below its own remote directory.
        FileExchangePoint Point(int port = 0) => new FileExchangePoint { Server = "127.0.0.1", ServerPort = port == 0 ? _Server.Port : port, Username = FtpServerFixture.User, Password = FtpServerFixture.Password, Directory = "/" + _Sub };

        /// <summary>
        /// A repeating byte pattern, different per seed, so distinct files never hold equal
        /// content.
        /// </summary>
        static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

        [Fact]
        public async Task ConnectsTracksOnLineAndReconnectsIntoTheSameWrapper()
        {
            // Connecting to a port other than the server's must fail and clear the IsOnLine set
            // just before.
            var wrong = Point(InternetTests.FreeTcpPort());
            wrong.IsOnLine = true;
            await Assert.ThrowsAnyAsync<Exception>(() => wrong.CreateFtpClient(Timeout, CancellationToken.None));
            Assert.False(wrong.IsOnLine);

            var fep = Point();
            _Server.Make(_Sub + "/a.bin", new byte[1], Stamp);
            // Passing null creates a connected client; passing a connected one returns it
            // unchanged.
            using (var client = await fep.ReconnectIfNeeded(null, Timeout, CancellationToken.None))
            {
                await fep.ListDirectoryAsync(client, null, Timeout, CancellationToken.None);
                Assert.True(fep.IsOnLine);
                Assert.Same(client, await fep.ReconnectIfNeeded(client, Timeout, CancellationToken.None));
                // AssignAsync(null) drops the inner FTP client; ReconnectIfNeeded then connects a
                // new one inside the same wrapper, so holders of the wrapper keep working.
                await client.AssignAsync(null, CancellationToken.None);
                Assert.False(client.HasFtpClient);
                Assert.Same(client, await fep.ReconnectIfNeeded(client, Timeout, CancellationToken.None));
                Assert.Single(await fep.ListDirectoryAsync(client, null, Timeout, CancellationToken.None));
                // A failing call flips the shared flag through the wrapper.
                await Assert.ThrowsAnyAsync<Exception>(() => client.DeleteFileAsync("/" + _Sub + "/missing.bin"));
                Assert.False(fep.IsOnLine);
            }
        }

        [Fact]
        public async Task ListsDownloadsWholeAndResumesAndGivesUpOnAVanishedFile()
        {
            var whole = Bytes(300000, 1);
            var resumed = Bytes(200000, 2);
            _Server.Make(_Sub + "/Inbox/whole.bin", whole, Stamp);
            _Server.Make(_Sub + "/Inbox/resumed.bin", resumed, Stamp.AddHours(1));
            _Server.Make(_Sub + "/Inbox/Sub/x", new byte[1], Stamp);
            var fep = Point();
            using (var client = await fep.CreateFtpClient(Timeout, CancellationToken.None))
            {
                // Listing order is not fixed, so names are sorted ordinally, where "Sub" comes
                // before lower-case names.
                var list = (await fep.ListDirectoryAsync(client, "Inbox", Timeout, CancellationToken.None)).OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
                Assert.Equal(new[] { "Sub", "resumed.bin", "whole.bin" }, list.Select(f => f.Name));
                Assert.Equal(new[] { true, false, false }, list.Select(f => f.IsDirectory));
                Assert.Equal(resumed.Length, list[1].Length);
                // Write times come back as local time.
                Assert.Equal(Stamp.AddHours(1).ToLocalTime(), list[1].LastWriteTime);
                Assert.Equal(Stamp.ToLocalTime(), list[2].LastWriteTime);

                long reported = 0;
                // Returns the byte count; the progress callback sees transferred bytes.
                Assert.Equal(whole.Length, await fep.DownloadFileAsync(client, _Local, "Inbox", "whole.bin", whole.Length, p => reported = p.TransferredBytes, CancellationToken.None));
                Assert.Equal(whole, File.ReadAllBytes(Path.Combine(_Local, "whole.bin")));
                Assert.True(reported > 0);

                // A half-written local copy is continued from its length, not rewritten.
                File.WriteAllBytes(Path.Combine(_Local, "resumed.bin"), resumed.Take(resumed.Length / 2).ToArray());
                Assert.Equal(resumed.Length, await fep.DownloadFileAsync(client, _Local, "Inbox", "resumed.bin", resumed.Length, null, CancellationToken.None));
                Assert.Equal(resumed, File.ReadAllBytes(Path.Combine(_Local, "resumed.bin")));

                // The server stopped mid-transfer and started again a second later: the download
                // resumes from the bytes on disk and ends complete.
                var big = Bytes(30000000, 6);
                _Server.Make(_Sub + "/Inbox/big.bin", big, Stamp);
                Task restarted = null;
                // Past 3 MB the callback stops the server once and schedules a restart on the same
                // port a second later; the 60-second token bounds the whole download.
                Assert.Equal(big.Length, await fep.DownloadFileAsync(client, _Local, "Inbox", "big.bin", big.Length, p =>
                {
                    if (restarted == null && p.TransferredBytes > 3000000)
                    {
                        _Server.Stop();
                        restarted = Task.Delay(1000).ContinueWith(t => _Server.Start(_Server.Port));
                    }
                }, new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token));
                // Waiting for the restart leaves the server running for the later checks and other
                // tests.
                await restarted;
                Assert.True(big.SequenceEqual(File.ReadAllBytes(Path.Combine(_Local, "big.bin"))));

                File.WriteAllBytes(Path.Combine(_Local, "gone.bin"), new byte[5]);
                // A file absent from the server returns -1 and removes the local partial copy.
                Assert.Equal(-1, await fep.DownloadFileAsync(client, _Local, "Inbox", "gone.bin", 10, null, CancellationToken.None));
                Assert.False(File.Exists(Path.Combine(_Local, "gone.bin")));
            }
        }

        [Fact]
        public async Task DownloadsToTemporaryReportingOnTheFileAndGivesUpOnAVanishedFile()
        {
            var content = Bytes(500000, 3);
            _Server.Make(_Sub + "/data.bin", content, Stamp);
            var fep = Point();
            List<RemoteFileInfo> list;
            using (var client = await fep.CreateFtpClient(Timeout, CancellationToken.None))
                list = await fep.ListDirectoryAsync(client, null, Timeout, CancellationToken.None);
            var file = new FileExchangeFile { RemoteFileInfo = list.Single() };
            var changed = new HashSet<string>();
            file.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            var updated = new HashSet<string>();

            // Success returns this text, leaves the status at DOWNLOADING, adds the name
            // upper-cased to updated and gives the temporary copy the remote write time.
            Assert.Equal("Data received OK!", await fep.DownloadFileToTemporary(file, _Local, updated, Timeout, CancellationToken.None));
            var tmp = file.GetLocalTemporaryFilepath(_Local);
            Assert.Equal(content, File.ReadAllBytes(tmp));
            Assert.Equal(Stamp.ToLocalTime(), File.GetLastWriteTime(tmp));
            Assert.Equal(new[] { "DATA.BIN" }, updated);
            Assert.Equal(FileStatus.DOWNLOADING, file.Status);
            Assert.True(file.SpeedMbyteSec > 0);
            Assert.Contains("StatusMessage", changed);
            Assert.Contains("SpeedMbyteSec", changed);

            File.Delete(Path.Combine(_Server.Root, _Sub, "data.bin"));
            // With the remote file gone, the call reports it, marks the file ERROR and deletes the
            // temporary copy.
            Assert.Equal("Remote file deleted", await fep.DownloadFileToTemporary(file, _Local, new HashSet<string>(), Timeout, CancellationToken.None));
            Assert.Equal(FileStatus.ERROR, file.Status);
            Assert.False(File.Exists(tmp));
        }

        [Fact]
        public async Task UploadsIntoANewDirectoryRenamesAndStampsTimes()
        {
            var local = Path.Combine(_Local, "up.bin");
            File.WriteAllBytes(local, Bytes(100000, 4));
            File.SetLastWriteTimeUtc(local, Stamp);
            var fep = Point();
            using (var client = await fep.CreateFtpClient(Timeout, CancellationToken.None))
            {
                // Uploading into Out/Day1 creates both directories, returns the byte count and
                // copies the local UTC write time to the remote file.
                Assert.Equal(100000, await fep.UploadFileAsync(client, local, "Out/Day1", FileExchangePoint.UploadExisting.OVERWRITE, null, Timeout, CancellationToken.None));
                var remote = Path.Combine(_Server.Root, _Sub, "Out", "Day1", "up.bin");
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(remote));
                Assert.Equal(Stamp, File.GetLastWriteTimeUtc(remote));

                var moved = Stamp.AddDays(1).ToLocalTime();
                // The time is given in local time; the moved file holds the same instant in UTC, a
                // day after Stamp.
                await fep.MoveFileAsync(client, "Out/Day1/up.bin", "Out/done.bin", moved, Timeout, CancellationToken.None);
                Assert.False(File.Exists(remote));
                Assert.Equal(Stamp.AddDays(1), File.GetLastWriteTimeUtc(Path.Combine(_Server.Root, _Sub, "Out", "done.bin")));

                File.Delete(local);
                // A local file that no longer exists uploads nothing and returns 0.
                Assert.Equal(0, await fep.UploadFileAsync(client, local, "Out", FileExchangePoint.UploadExisting.OVERWRITE, null, Timeout, CancellationToken.None));
            }
        }

        [Fact]
        public async Task UpdatesUtcOffsetFromTheServerClock()
        {
            var fep = Point();
            // The probe file goes into HistoryDirectory, which must exist on the server first.
            Directory.CreateDirectory(Path.Combine(_Server.Root, _Sub, fep.HistoryDirectory));
            fep.UtcOffset = TimeSpan.FromHours(1);
            using (var client = await fep.CreateFtpClient(Timeout, CancellationToken.None))
            {
                // Twice, so the second run replaces the probe file of the first.
                await fep.UpdateUtcOffset(client, CancellationToken.None);
                var offset = await fep.UpdateUtcOffset(client, CancellationToken.None);
                // Same clock, and the server keeps whole seconds.
                Assert.InRange(offset.Value.TotalSeconds, -1, 3);
                Assert.Equal(offset.Value, fep.UtcOffset);
            }
            // Local clock an hour ahead of the server's: the server's time is an hour behind local UTC.
            fep.UtcOffset = TimeSpan.FromHours(1);
            // DateTimeNowUtc is local UTC minus UtcOffset: one hour puts it 60 minutes behind,
            // within 6 seconds either way.
            Assert.InRange((fep.DateTimeNowUtc() - DateTime.UtcNow).TotalMinutes, -60.1, -59.9);
        }

        [Fact]
        public void CachedFileInfoPrefersTheCacheThenTheLocalCopy()
        {
            var remote = new RemoteFileInfo("data.bin", 1234, Stamp.ToLocalTime(), false);
            // Neither cache file nor local copy: invalid, length 0.
            var empty = CachedFileInfo.Create(_Local, "data.bin.cache", remote);
            Assert.False(empty.IsValid);
            Assert.Equal(0, empty.Length);

            var original = Path.Combine(_Local, "data.bin");
            File.WriteAllBytes(original, new byte[10]);
            File.SetLastWriteTime(original, Stamp.AddDays(-1).ToLocalTime());
            // Without a cache file, length and write time come from the local copy beside it, and
            // a cache file is created.
            var fromLocal = CachedFileInfo.Create(_Local, "data.bin.cache", remote);
            Assert.Equal(10, fromLocal.Length);
            Assert.Equal(Stamp.AddDays(-1).ToLocalTime(), fromLocal.LastWriteTime);
            Assert.True(File.Exists(Path.Combine(_Local, "data.bin.cache")));

            // Store records the remote length and time, which the next Create reads from the cache
            // in preference to the local copy.
            fromLocal.Store(_Local, remote);
            var cached = CachedFileInfo.Create(_Local, "data.bin.cache", remote);
            Assert.Equal(1234, cached.Length);
            Assert.Equal(Stamp.ToLocalTime(), cached.LastWriteTime);

            File.WriteAllText(Path.Combine(_Local, "data.bin.cache"), "not a number");
            // An unparsable cache file is passed over and the local copy's length 10 used.
            Assert.Equal(10, CachedFileInfo.Create(_Local, "data.bin.cache", remote).Length);
        }

        [Fact]
        public void IndexFileCountsSteadyPollsStoresOnChangeAndReadsBack()
        {
            RemoteFileInfo R(string name, long length) => new RemoteFileInfo(name, length, Stamp, false);
            var entries = new List<IndexFileEntry>();
            var counts = new List<int>();
            // The steady count rises by one per poll with an unchanged length, stops at 3 and
            // drops to 0 on a change: lengths 10, 10, 10, 10, 10, 11 give 0, 1, 2, 3, 3, 0.
            foreach (var length in new long[] { 10, 10, 10, 10, 10, 11 })
            {
                IndexFile.UpdateListByRemote(entries, new List<RemoteFileInfo> { R("a.s7k", length) });
                counts.Add(entries.Single().RemoteSteadyCount);
            }
            Assert.Equal(new[] { 0, 1, 2, 3, 3, 0 }, counts);
            // A new remote file is appended after the existing entry, whose count rises to 1 since
            // its length stayed 11.
            IndexFile.UpdateListByRemote(entries, new List<RemoteFileInfo> { R("a.s7k", 11), R("b.s7k", 5) });
            Assert.Equal(new[] { "a.s7k", "b.s7k" }, entries.Select(e => e.Filename));
            entries[1].IsProcessed = true;

            var path = Path.Combine(_Local, IndexFile.FILENAME);
            string previous = null;
            var sb = new StringBuilder();
            // The first store writes the file and keeps its text in previous; the StringBuilder is
            // reused as buffer.
            IndexFile.StoreListIfChanged(sb, ref previous, path, entries);
            Assert.Equal(File.ReadAllText(path), previous);
            File.Delete(path);
            // Unchanged content writes nothing, so the deleted file stays gone.
            IndexFile.StoreListIfChanged(sb, ref previous, path, entries);
            Assert.False(File.Exists(path));
            entries[0].IsFailed = true;
            // A changed flag alters the text, so the file is written again.
            IndexFile.StoreListIfChanged(sb, ref previous, path, entries);
            // A line for a file not in the list and a line with too few fields must both be
            // ignored on reading.
            File.AppendAllText(path, "unknown.s7k\tTrue\tTrue\tTrue\t3\nshort\tTrue\n");

            var read = new List<IndexFileEntry> { new IndexFileEntry { RemoteFileInfo = R("b.s7k", 5) }, new IndexFileEntry { RemoteFileInfo = R("a.s7k", 11) } };
            // Entries are matched by filename, not position: b.s7k regains IsProcessed, a.s7k
            // IsFailed and its steady count 1.
            IndexFile.ReadIndexFileIfPresent(path, read);
            Assert.Equal(2, read.Count);
            Assert.True(read[0].IsProcessed && !read[0].IsFailed && read[1].IsFailed && !read[1].IsProcessed);
            Assert.Equal(1, read[1].RemoteSteadyCount);
            // A missing index file is not an error.
            IndexFile.ReadIndexFileIfPresent(Path.Combine(_Local, "none.tsv"), read);
        }

        [Fact]
        public async Task FtpWebRequestHelpersUploadListAndDownload()
        {
            FtpWebRequest Request(string path, string method)
            {
                var request = (FtpWebRequest)WebRequest.Create($"ftp://127.0.0.1:{_Server.Port}/{_Sub}/{path}");
                request.Method = method;
                request.Credentials = new NetworkCredential(FtpServerFixture.User, FtpServerFixture.Password);
                return request;
            }
            // The directory name holds a space, which the listing URL below encodes as %20.
            _Server.Make(_Sub + "/My Dir/old.bin", new byte[3], new DateTime(2001, 2, 3, 0, 0, 0, DateTimeKind.Utc));
            var local = Path.Combine(_Local, "up.bin");
            var content = Bytes(200000, 5);
            File.WriteAllBytes(local, content);
            long progress = 0;
            Assert.Equal(content.Length, await Ftp.UploadFileAsync(local, Request("up.bin", WebRequestMethods.Ftp.UploadFile), p => progress = p, Timeout));
            Assert.Equal(content.Length, progress);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(_Server.Root, _Sub, "up.bin")));

            var list = (await Ftp.ListDirectoryAsync(Request("", WebRequestMethods.Ftp.ListDirectoryDetails), Timeout)).OrderBy(f => f.Name, StringComparer.Ordinal).ToList();
            Assert.Equal(new[] { "My Dir", "up.bin" }, list.Select(f => f.Name));
            Assert.True(list[0].IsDirectory);
            Assert.Equal(content.Length, list[1].Length);
            var t = File.GetLastWriteTimeUtc(Path.Combine(_Server.Root, _Sub, "up.bin"));
            // A LIST line gives hours and minutes for a recent file, so the listed time lacks
            // seconds and matches the UTC write time cut to the minute.
            Assert.Equal(new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0), list[1].LastWriteTime);
            var old = (await Ftp.ListDirectoryAsync(Request("My%20Dir/", WebRequestMethods.Ftp.ListDirectoryDetails), Timeout)).Single();
            // For an older file the LIST line carries only the day, so the time comes back as
            // midnight.
            Assert.Equal(new DateTime(2001, 2, 3), old.LastWriteTime);

            var back = Path.Combine(_Local, "back.bin");
            // The local file starts longer than the download; the result must equal the content
            // exactly, so it is replaced, not resumed or left with a tail.
            File.WriteAllBytes(back, new byte[300000]);
            Assert.Equal(content.Length, await Ftp.DownloadFileAsync(Request("up.bin", WebRequestMethods.Ftp.DownloadFile), back, null, Timeout));
            Assert.Equal(content, File.ReadAllBytes(back));
        }
    }
}
