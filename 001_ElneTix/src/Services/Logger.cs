using System;
using System.IO;

namespace ElneTix.Services;

/// <summary>
/// Manages application logging and error tracking.
/// Handles log persistence and diagnostic capabilities.
/// </summary>
public static class Logger
{
        /// <summary>
        /// Directory where log files are stored.
        /// </summary>
        private static readonly string LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ElneTix");

        /// <summary>
        /// Full path to the error log file.
        /// </summary>
        private static readonly string ErrorLogPath = Path.Combine(LogDirectory, "error.log");

        /// <summary>
        /// Full path to the debug flag file.
        /// </summary>
        private static readonly string DebugFlagPath = Path.Combine(LogDirectory, "debug.flag");

    /// <summary>
    /// Logs an error with contextual information.
    /// </summary>
    /// <param name="ex">The exception that occurred.</param>
    /// <param name="context">Descriptive context about where/why the error occurred.</param>
    public static void LogError(Exception ex, string context)
    {
        // All entries go to a single error.log, whatever their level.
        if (!ShouldLog()) return;

        // The full exception, including its stack trace, is written. Warnings below record only
        // the message.
        string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ERROR {context}\n{ex}\n\n";
        WriteToLog(logEntry);
    }

    /// <summary>
    /// Logs an error with formatted context.
    /// Falls back to the raw template if formatting fails.
    /// </summary>
    /// <param name="ex">The exception that occurred.</param>
    /// <param name="messageTemplate">Template string like "Failed to {action} {item}"</param>
    /// <param name="args">Arguments to format into the template</param>
    public static void LogError(Exception ex, string messageTemplate, params object[] args)
    {
        try
        {
            // A bad template, such as a stray brace or too few arguments, throws FormatException.
            // The catch then logs the template text unformatted, so the entry is never lost.
            string message = string.Format(messageTemplate, args);
            LogError(ex, message);
        }
        catch
        {
            // If formatting fails, just log the template
            LogError(ex, messageTemplate);
        }
    }

    /// <summary>
    /// Logs a warning with contextual information.
    /// Use for non-fatal errors that should be reviewed.
    /// </summary>
    /// <param name="ex">The exception that occurred.</param>
    /// <param name="context">Descriptive context about the warning condition.</param>
    public static void LogWarning(Exception ex, string context)
    {
        if (!ShouldLog()) return;

        // ex must not be null here; dereferencing .Message would throw outside the try block in
        // WriteToLog.
        string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WARN {context}\n{ex.Message}\n\n";
        WriteToLog(logEntry);
    }

    /// <summary>
    /// Logs a warning with formatted context.
    /// Falls back to the raw template if formatting fails.
    /// </summary>
    /// <param name="ex">The exception that occurred.</param>
    /// <param name="messageTemplate">Template string like "Failed to load {file}"</param>
    /// <param name="args">Arguments to format into the template</param>
    public static void LogWarning(Exception ex, string messageTemplate, params object[] args)
    {
        try
        {
            string message = string.Format(messageTemplate, args);
            LogWarning(ex, message);
        }
        catch
        {
            // If formatting fails, just log the template
            LogWarning(ex, messageTemplate);
        }
    }

    /// <summary>
    /// Logs informational messages.
    /// Useful for tracking flow and debugging normal operations.
    /// </summary>
    /// <param name="message">The message to log.</param>
    public static void LogInfo(string message)
    {
        if (!ShouldLog()) return;

        string logEntry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] INFO {message}\n";
        WriteToLog(logEntry);
    }

    /// <summary>
    /// Determines if logging should be performed.
    /// </summary>
    private static bool ShouldLog()
    {
        // DebugFlagPath is not read here, so every entry is written no matter the level or flag.
        return true; // Always log for diagnostics
    }

    /// <summary>
    /// Writes a log entry to the file system.
    /// Creates directory structure if needed.
    /// Silently fails to avoid breaking the application due to logging issues.
    /// </summary>
    private static void WriteToLog(string message)
    {
        try
        {
            // Every write recreates the directory, so logging keeps working even if the folder is
            // deleted at runtime. The file is appended to each time and is never rotated or
            // trimmed.
            Directory.CreateDirectory(LogDirectory);
            // The file is opened and closed on each call with no lock. Writes from several threads
            // at once can therefore collide, and the losing write is dropped by the catch.
            File.AppendAllText(ErrorLogPath, message);
        }
        catch
        {
            // Silently ignore logging failures
            // Never throw from the logger - it shouldn't break the app
        }
    }
}
