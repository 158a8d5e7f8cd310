/*
 * Implements an ILoggerProvider whose loggers all pass their lines to the provider's private
 * WriteLine, so every category writes to the one path given to the constructor. CreateLogger gives
 * each category a nested FileLogger, which formats the time, level, category, message and any
 * exception into one entry.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace PrintUtility
{
    /// <summary>
    /// Writes the SignalR client's log to one file, a time-stamped line per entry. The logging
    /// builder's minimum level decides which entries reach it.
    /// </summary>
    public class FileLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// Static, so the lock is shared by every provider instance and two providers on the same
        /// path never interleave their appends.
        /// </summary>
        private static readonly object moFileLock = new object();
        private readonly string msFilePath;

        public FileLoggerProvider(string fsFilePath)
        {
            msFilePath = fsFilePath;
            // The folder is created once here, so each later AppendAllText only has to create or
            // extend the file.
            Directory.CreateDirectory(Path.GetDirectoryName(fsFilePath));
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new FileLogger(this, categoryName);
        }

        public void Dispose()
        {
        }

        private void WriteLine(string fsLine)
        {
            lock (moFileLock)
            {
                File.AppendAllText(msFilePath, fsLine + Environment.NewLine);
            }
        }

        private class FileLogger : ILogger
        {
            private readonly FileLoggerProvider moProvider;
            private readonly string msCategory;

            public FileLogger(FileLoggerProvider foProvider, string fsCategory)
            {
                moProvider = foProvider;
                msCategory = fsCategory;
            }

            IDisposable ILogger.BeginScope<TState>(TState state)
            {
                // Scopes are not kept; a caller's using block accepts the null.
                return null;
            }

            public bool IsEnabled(LogLevel logLevel)
            {
                // Only None is refused, so the level filter is left entirely to the builder.
                return logLevel != LogLevel.None;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                    return;
                try
                {
                    // When an exception is passed, its full text follows on a new line, so one
                    // entry can span several lines of the file.
                    moProvider.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + logLevel + "] " + msCategory + ": " + formatter(state, exception)
                        + (exception != null ? Environment.NewLine + exception : ""));
                }
                catch
                {
                    // A log line that cannot be written is dropped
                }
            }
        }
    }
}
