using System;
using System.IO;

namespace Gartetix.GartetixX.Log
{
    public enum ErrorLogLevel
    {
        Debug,
        Warning,
        Error,
        ERROR = Error
    }

    /// <summary>
    /// Appends one line per call to its log file: time, level, source, message and the exception,
    /// if one is given.
    /// </summary>
    public class ErrorLogger
    {
        private static readonly object _writeLock = new object();
        private readonly string _logFilePath;

        /// <summary>
        /// Writes to gartetixX\GartetixX.log under the local application data folder, which
        /// FileTools.ClearOutTempFolder leaves alone.
        /// </summary>
        public static ErrorLogger StaticLogger { get; } = new ErrorLogger(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "gartetixX", "GartetixX.log"));

        public ErrorLogger(string aLogFilePath)
        {
            _logFilePath = aLogFilePath;
        }

        public void Log(ErrorLogLevel aLevel, string aSource, string aMessage, Exception aException = null)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{aLevel}\t{aSource}\t{aMessage}";
            if (aException != null)
                line += "\t" + aException.ToString().Replace(Environment.NewLine, " | ");

            // One lock for every logger, so lines written from several threads never mix.
            lock (_writeLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
                File.AppendAllText(_logFilePath, line + Environment.NewLine);
            }
        }
    }
}
