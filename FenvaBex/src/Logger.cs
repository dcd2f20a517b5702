/*
 * Forwards log messages, each tagged with one of the fixed category strings, to whatever handler
 * is assigned to ActualLog. While ActualLog is null, Log drops messages silently.
 */
using System;

namespace FenvaBex
{
    public static class Logger
    {
        public const string LOG_USER = "User";
        public const string LOG_SYSTEM = "System";
        public const string LOG_SHUTDOWN = "Shutdown";
        public const string LOG_REFRESH_LIST = "Refresh list";
        public const string LOG_SYNC = "Sync";
        public const string LOG_FROM_SERVER = "From Server";
        public const string LOG_TO_SERVER = "To Server";
        public const string LOG_USER_INPUT = "UserInput";
        public const string LOG_FROM_SERVER_LOOP = "From Server Loop";
        public const string LOG_TO_SERVER_LOOP = "To Server Loop";
        public const string LOG_SNAPSHOT = "Snapshot";
        public const string LOG_EXTRA = "Extra";

        public static void Log(string source, string message) => ActualLog?.Invoke(source, message);

        /// <summary>
        /// Read at every Log call, so reassigning it redirects all later messages.
        /// </summary>
        public static Action<string, string> ActualLog;
    }
}
