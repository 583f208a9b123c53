/*
 * Appends timestamped, level-tagged lines to log/log.txt under Application.streamingAssetsPath.
 * Log formats the line, then under a shared lock creates the folder if needed and opens, writes
 * and closes the file on each call. LogInfo, LogWarning and LogError only fix the level. Write
 * failures are reported through Debug.LogError instead of being thrown.
 */
using System;
using System.IO;
using UnityEngine;

public class CustomLogger
{
    /// <summary>
    /// Resolved once, when the class is first used.
    /// </summary>
    private static readonly string LogFilePath = Path.Combine(Application.streamingAssetsPath, "log", "log.txt");
    /// <summary>
    /// Serialises writes from different threads so their lines do not interleave.
    /// </summary>
    private static readonly object LockObj = new object();

    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }

    public static void Log(string message, LogLevel level = LogLevel.Info)
    {
        // Produces lines of the form [yyyy-MM-dd HH:mm:ss] [Warning]: message, using local time.
        string timestampedMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}]: {message}{Environment.NewLine}";

        lock (LockObj)
        {
            try
            {
                // 确保目录存在
                string directoryPath = Path.GetDirectoryName(LogFilePath);
                // Runs on every call, inside the try, so a failure to create the folder is reported
                // like a failed write.
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // The true argument opens the file in append mode, so lines from earlier runs are
                // kept.
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.Write(timestampedMessage);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[CustomLogger] Failed to write log: {ex.Message}");
            }
        }
    }

    public static void LogInfo(string message)
    {
        Log(message, LogLevel.Info);
    }

    public static void LogWarning(string message)
    {
        Log(message, LogLevel.Warning);
    }

    public static void LogError(string message)
    {
        Log(message, LogLevel.Error);
    }
}
