using System;
using System.IO;

namespace GenLib.Utils
{
    /// <summary>
    /// Appends timestamped, levelled lines to the application's log file.
    /// </summary>
    public static class Logger
    {
        private static readonly object s_lock = new object();

        /// <summary>
        /// Path of the log file. Program sets it; the default is in the working folder.
        /// </summary>
        public static string LogFile { get; set; } = "WeighbridgeModule.log";

        /// <summary>
        /// Logs an information message.
        /// </summary>
        public static void Info(string source, string message)
        {
            Write("INFO", source, message);
        }

        /// <summary>
        /// Logs a warning.
        /// </summary>
        public static void Warn(string source, string message)
        {
            Write("WARN", source, message);
        }

        /// <summary>
        /// Logs an error.
        /// </summary>
        public static void Error(string source, string message)
        {
            Write("ERROR", source, message);
        }

        /// <summary>
        /// Logs a debugging message.
        /// </summary>
        public static void Debug(string source, string message)
        {
            Write("DEBUG", source, message);
        }

        private static void Write(string level, string source, string message)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}{4}", DateTime.Now, level, source, message, Environment.NewLine);
            lock (s_lock)
            {
                try
                {
                    File.AppendAllText(LogFile, line);
                }
                catch (IOException)
                {
                    // Logging never stops the program.
                }
            }
        }
    }
}
