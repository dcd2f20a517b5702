using System.IO;

namespace FenneMex.U
{
    public static class FileUtils
    {
        public static FileStream NewFileStream(string path, FileMode mode, FileAccess access, FileShare share)
            => new FileStream(path, mode, access, share);

        public static FileStream NewFileStream(string path, FileMode mode, FileAccess access, FileShare share, int bufferSize, FileOptions options)
            => new FileStream(path, mode, access, share, bufferSize, options);

        /// <summary>
        /// Writes the text unless the file already holds exactly that, so its write time stays when
        /// nothing changed. Returns whether the file was written.
        /// </summary>
        public static bool WriteAllTextIfChanged(string path, string text)
        {
            if (File.Exists(path) && File.ReadAllText(path) == text) return false;
            File.WriteAllText(path, text);
            return true;
        }
    }
}
