using System;
using System.Collections.Generic;

namespace FenneMex.U
{
    /// <summary>
    /// A file's name, length and last write time taken once when constructed. Two infos are equal
    /// when path, length and write time are, so a changed file compares unequal to its old info.
    /// </summary>
    public class FileInfo : IEquatable<FileInfo>
    {
        public string FullPath { get; }
        public string Name { get; }
        public long Length { get; }
        public DateTime LastWriteTime { get; }

        public FileInfo(string path)
        {
            var info = new System.IO.FileInfo(path);
            FullPath = info.FullName;
            Name = info.Name;
            Length = info.Length;
            LastWriteTime = info.LastWriteTime;
        }

        public bool Equals(FileInfo other)
        {
            if (ReferenceEquals(other, null)) return false;
            return FullPath == other.FullPath && Length == other.Length && LastWriteTime == other.LastWriteTime;
        }

        public override bool Equals(object obj) => Equals(obj as FileInfo);

        public override int GetHashCode() => FullPath.GetHashCode() ^ LastWriteTime.GetHashCode();

        public static bool operator ==(FileInfo a, FileInfo b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

        public static bool operator !=(FileInfo a, FileInfo b) => !(a == b);

        /// <summary>
        /// Same files in the same order; two null lists are equal, a null and an empty list are not.
        /// </summary>
        public static bool IsEqualTo(List<FileInfo> a, List<FileInfo> b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        public static bool IsEqualTo(List<(FileInfo, FileInfo)> a, List<(FileInfo, FileInfo)> b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Item1 != b[i].Item1 || a[i].Item2 != b[i].Item2) return false;
            }
            return true;
        }
    }
}
