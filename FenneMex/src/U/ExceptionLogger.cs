using System;

namespace FenneMex.U
{
    public static class ExceptionLogger
    {
        /// <summary>
        /// Logs the message with the exception's message, then one line per inner exception.
        /// </summary>
        public static void Log(Action<string, string> log, string prefix, string message, Exception exception)
        {
            log(prefix, $"{message} {exception?.Message}".Trim());
            for (var inner = exception?.InnerException; inner != null; inner = inner.InnerException)
            {
                log(prefix, $"  because: {inner.Message}");
            }
        }
    }
}
