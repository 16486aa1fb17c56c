using System.IO;
namespace POV;

/// <summary>
/// File moves that wait out another program holding the file for a moment: a virus scanner, the
/// search indexer, a cloud client or a player that is just letting go. A missing source, or a
/// target that exists when replacing isn't allowed, fails at once; only a file in use is retried.
/// </summary>
public static class FileRetry
{
    // Ten tries a quarter second apart: about 2.5 s, enough for a scanner to let go.
    const int Tries = 10;
    static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(250);

    public static void Move(string from, string to, bool overwrite = false)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(from, to, overwrite);
                return;
            }
            catch (Exception ex) when (attempt < Tries && InUse(ex, from, to, overwrite))
            {
                Thread.Sleep(Pause);
            }
        }
    }

    public static async Task MoveAsync(string from, string to, bool overwrite = false, CancellationToken cancel = default)
    {
        for (var attempt = 1; ; attempt++)
        {
            cancel.ThrowIfCancellationRequested();
            try
            {
                // A move to another drive copies the whole file, so it runs off the caller's thread.
                await Task.Run(() => File.Move(from, to, overwrite), cancel);
                return;
            }
            catch (Exception ex) when (attempt < Tries && InUse(ex, from, to, overwrite))
            {
                await Task.Delay(Pause, cancel);
            }
        }
    }

    /// <summary>Whether the failure can pass by itself: the source is there, the target may be
    /// replaced or is free, and the error is a sharing or access one.</summary>
    static bool InUse(Exception ex, string from, string to, bool overwrite) =>
        ex is IOException or UnauthorizedAccessException
        && ex is not (FileNotFoundException or DirectoryNotFoundException or PathTooLongException)
        && File.Exists(from)
        && (overwrite || !File.Exists(to));
}
