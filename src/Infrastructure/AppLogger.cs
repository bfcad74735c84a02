using System.Diagnostics;
using System.IO;
using System.Text;

namespace QuickPen.App.Infrastructure;

/// <summary>
/// The program's log: timestamped lines appended to quickpen.log under the QuickPen folder in the
/// user's local application data, beside the preferences. Writes are serialized and best-effort.
/// </summary>
public static class AppLogger
{
    private static readonly object SyncRoot = new();
    private static readonly StringBuilder Pending = new();

    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuickPen",
        "quickpen.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? exception) =>
        Write("ERROR", exception is null ? message : $"{message}{Environment.NewLine}{exception}");

    /// <summary>
    /// Writes whatever is buffered; called before the process may end.
    /// </summary>
    public static void Flush()
    {
        lock (SyncRoot)
        {
            if (Pending.Length == 0)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                File.AppendAllText(LogFilePath, Pending.ToString());
                Pending.Clear();
            }
            catch (IOException)
            {
                // Kept in the buffer for the next flush.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    public static void OpenLogFile()
    {
        Flush();
        if (!File.Exists(LogFilePath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
            File.WriteAllText(LogFilePath, string.Empty);
        }

        Process.Start(new ProcessStartInfo(LogFilePath) { UseShellExecute = true });
    }

    private static void Write(string level, string message)
    {
        lock (SyncRoot)
        {
            Pending.Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz"))
                .Append(" [").Append(level).Append("] ")
                .AppendLine(message);
        }

        Flush();
    }
}
