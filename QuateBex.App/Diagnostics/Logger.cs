/*
 * Appends timestamped lines to a log file under the user's local app data. Logging never throws:
 * a line that can't be written is dropped.
 */
using System;
using System.IO;

namespace QuateBex.App.Diagnostics;

public static class Logger
{
    /// <summary>The App's folder under local app data, shared by the log, the session and the install id.</summary>
    public static readonly string AppDataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuateBex");

    private static readonly string LogFilePath = Path.Combine(AppDataDirectory, "quatebex.log");
    private static readonly object WriteLock = new();

    public static void Log(string message)
    {
        try
        {
            lock (WriteLock)
            {
                Directory.CreateDirectory(AppDataDirectory);
                File.AppendAllText(LogFilePath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A log line is never worth failing the caller.
        }
    }

    public static void LogException(string context, Exception exception) => Log($"{context}: {exception}");
}
