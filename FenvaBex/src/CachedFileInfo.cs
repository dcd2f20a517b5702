/*
 * Remembers a file's size and modification time in a small marker file. The marker's text holds
 * the length, and the marker's own last-write time holds the timestamp. Create prefers an existing
 * marker. Failing that, it falls back to the local file with the remote file's name and writes a
 * marker from it. Otherwise it returns an entry whose time is DateTime.MinValue.
 */
using System;
using System.Globalization;
using FenneMex;
using RemoteFileInfo = FenneMex.Internet.Ftp.FileInfo;

namespace FenvaBex
{
    public class CachedFileInfo
    {
        public String Filename;
        public DateTime LastWriteTime;
        public Int64 Length;

        /// <summary>
        /// MinValue is the "nothing known" value set by Create, so any real timestamp makes the
        /// entry valid.
        /// </summary>
        public bool IsValid => LastWriteTime != DateTime.MinValue;

        /// <summary>
        /// Write failures are only logged, so next time Create will find no marker and fall back to
        /// the original file.
        /// </summary>
        public void Store(String localDirectory)
        {
            var fullPath = System.IO.Path.Combine(localDirectory, Filename);
            try
            {
                System.IO.File.WriteAllText(fullPath, Length.ToString(CultureInfo.InvariantCulture));
                // The timestamp must be set after writing, because writing the text resets the
                // last-write time to now.
                System.IO.File.SetLastWriteTime(fullPath, LastWriteTime);
            }
            catch (Exception exc)
            {
                Logger.Log(Logger.LOG_SYNC, $"Cannot write file: '{fullPath}' because: {Utils.InnermostMessage(exc)}");
            }
        }

        public void Store(String localDirectory, RemoteFileInfo remoteFileInfo)
        {
            Length = remoteFileInfo.Length;
            LastWriteTime = remoteFileInfo.LastWriteTime;
            Store(localDirectory);
        }

        public void Store(String localDirectory, System.IO.FileInfo localFileInfo)
        {
            Length = localFileInfo.Length;
            LastWriteTime = localFileInfo.LastWriteTime;
            Store(localDirectory);
        }

        public static CachedFileInfo Create(String localDirectory, String cacheFilename, RemoteFileInfo remoteFileInfo)
        {
            var info = new CachedFileInfo {Filename = cacheFilename, LastWriteTime = DateTime.MinValue, Length = 0};

            var fullPath = System.IO.Path.Combine(localDirectory, cacheFilename);
            if (System.IO.File.Exists(fullPath))
            {
                try
                {
                    var fileInfo = new System.IO.FileInfo(fullPath);
                    var content = System.IO.File.ReadAllText(fullPath);
                    // Content that is not a plain number throws into the catch and is logged, and
                    // the code then falls back to the original file.
                    info.Length = Int64.Parse(content, CultureInfo.InvariantCulture);
                    info.LastWriteTime = fileInfo.LastWriteTime;
                    return info;
                }
                catch (Exception exc)
                {
                    Logger.Log(Logger.LOG_SYNC, $"Cannot fetch info from '{fullPath}' because: {Utils.InnermostMessage(exc)}");
                }
            }

            // remoteFileInfo is read only on this fallback path, after no readable marker was
            // found.
            var originalFileFullpath = System.IO.Path.Combine(localDirectory, remoteFileInfo.Name);
            if (System.IO.File.Exists(originalFileFullpath))
            {
                var fileInfo = new System.IO.FileInfo(originalFileFullpath);
                info.Length = fileInfo.Length;
                info.LastWriteTime = fileInfo.LastWriteTime;
                info.Store(localDirectory);
                return info;
            }

            // With no marker and no original file, Length stays 0, IsValid is false and nothing is
            // written.
            return info;
        }
    }
}
