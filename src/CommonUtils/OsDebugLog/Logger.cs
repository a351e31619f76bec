using System;
using System.IO;

namespace CommonUtils.OsDebugLog
{
    /// <summary>
    /// Writes each line with its time and level to the console until LogFilePath is set, then
    /// appends it to that file.
    /// </summary>
    public class Logger : LoggerInterface
    {
        // ========== PUBLIC STATIC PROPERTIES ========== //
        public static Logger Instance { get; } = new Logger();

        // ========== PUBLIC INSTANCE PROPERTIES ========== //
        public string LogFilePath { get; set; }

        // ========== PRIVATE INSTANCE CONSTRUCTORS ========== //
        private Logger()
        {
        }

        // ========== PUBLIC INSTANCE METHODS ========== //
        public void Log(LogLevel level, string message)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            if (string.IsNullOrEmpty(LogFilePath))
            {
                Console.WriteLine(line);
            }
            else
            {
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }

        /// <summary>
        /// Logs the exception's full text: type, message, stack trace and inner exceptions.
        /// </summary>
        public void Log(LogLevel level, Exception e)
        {
            Log(level, e.ToString());
        }
    }
}
