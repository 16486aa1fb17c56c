using System.IO;
namespace POV;

/// <summary>
/// Writes a file so that a crash or power cut never leaves it half written: the text goes to a
/// temporary file beside it, is flushed to the disk, and only then replaces the old file in one
/// rename. A reader sees either the old contents or the new, never a mix.
/// </summary>
public static class SafeFile
{
    public static void WriteAllText(string path, string text)
    {
        var full = Path.GetFullPath(path);
        // Same folder, so the final rename stays on one drive and is atomic.
        var temp = full + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(text);
                writer.Flush();
                // Without this the rename can reach the disk before the data does.
                stream.Flush(flushToDisk: true);
            }
            FileRetry.Move(temp, full, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
