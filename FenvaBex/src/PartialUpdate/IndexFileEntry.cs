/*
 * Holds one remote file's partial-update state: the latest listing data, the progress flags and
 * the steady-size counter that IndexFile saves and restores.
 */
using System;
using static FenneMex.Internet.Ftp;

namespace FenvaBex.PartialUpdate
{
    public class IndexFileEntry
    {
        public FileInfo RemoteFileInfo;

        public long LocalFileLength;
        public string TargetFileName;

        public bool IsProcessed;
        public bool IsFailed;
        public bool IsSkipped;
        public String Message;

        public int RemoteSteadyCount;

        /// <summary>
        /// Requires RemoteFileInfo to be set; IndexFile matches entries by this name.
        /// </summary>
        public String Filename => RemoteFileInfo.Name;
    }
}
