using System;
using System.IO;

namespace FenneMex
{
    public static class Utils
    {
        /// <summary>
        /// The exception at the bottom of the InnerException chain (the first inner exception of an
        /// AggregateException is followed).
        /// </summary>
        public static Exception InnermostException(this Exception exception)
        {
            while (true)
            {
                var inner = exception is AggregateException aggregate && aggregate.InnerExceptions.Count > 0
                    ? aggregate.InnerExceptions[0] : exception.InnerException;
                if (inner == null) { return exception; }
                exception = inner;
            }
        }

        public static string InnermostMessage(this Exception exception) => InnermostException(exception).Message;

        /// <summary>
        /// Copies the file over any existing one, creating the destination directory if needed.
        /// </summary>
        public static void CopyFile(string source, string destination)
        {
            var directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(directory)) { Directory.CreateDirectory(directory); }
            File.Copy(source, destination, true);
        }
    }
}
