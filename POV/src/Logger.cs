using System.Globalization;
using System.IO;

namespace POV;

/// <summary>
/// A single-file log sink. Prefixes each message with "yyyy-MM-dd HH:mm:ss.fff " and
/// tracks the file's size as a counter rather than re-checking FileInfo on every line,
/// rotating the file once it grows past the limit.
/// </summary>
public sealed class Logger
{
    const long MaxBytes = 5_000_000;

    readonly string path;
    readonly object gate = new();
    /// <summary>
    /// A value of -1 means the size is unknown, and the next Write measures the file again.
    /// </summary>
    long size = -1;

    public Logger(string path)
    {
        this.path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    public void Write(string message)
    {
        lock (gate)
        {
            try
            {
                if (size < 0)
                    size = File.Exists(path) ? new FileInfo(path).Length : 0;

                // One generation of history, overwritten on each rotation.
                if (size > MaxBytes)
                {
                    // For example, "app.log" becomes "app.old.log". Size is checked before
                    // writing, so the file can pass the limit by one line.
                    File.Move(path, Path.ChangeExtension(path, ".old.log"), overwrite: true);
                    size = 0;
                }

                // Invariant culture keeps the timestamp format fixed whatever the UI language.
                string line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {message}{Environment.NewLine}";
                File.AppendAllText(path, line);
                // This matches the file length, because AppendAllText writes UTF-8 without a byte
                // order mark.
                size += System.Text.Encoding.UTF8.GetByteCount(line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Disk full or the log file held open: the next Write retries rather
                // than this whole host dying over a log line.
                size = -1;
            }
        }
    }
}
