using System.Windows;

namespace POV;

// Keeping the part of a clip between the trim handles: as a new clip beside it, or in its place.
public partial class ClipViewer
{
    /// <summary>Saves trimIn..trimOut. A new clip is named "(trim)" beside the original; a
    /// replacement is written beside it first and takes its place only once the original is in
    /// the Recycle Bin, so a failed save never loses the clip.</summary>
    async Task SaveTrimAsync(bool replace)
    {
        if (ffmpeg is null || duration <= 0 || !TrimSaveButton.IsEnabled) return;
        var clip = entry;
        var (from, to) = (trimIn, trimOut);
        var dir = Path.GetDirectoryName(clip.FilePath)!;
        var ext = Path.GetExtension(clip.FilePath);
        var output = replace
            ? Path.Combine(dir, "." + Path.GetFileNameWithoutExtension(clip.FilePath) + ".pov-trim" + ext)
            : UniquePath(Path.Combine(dir, ReplayRecorder.SafeName(clip.Title + " (trim)") + ext));

        TrimSaveButton.IsEnabled = TrimReplaceButton.IsEnabled = false;
        TrimStatus.Text = Loc.T("viewer.trim.saving");
        try
        {
            var error = await ClipTrim.SaveAsync(ffmpeg, clip.FilePath, output, from, to);
            if (error != null)
            {
                TrimStatus.Text = Loc.T("viewer.trim.couldn.t.save") + " " + error;
                return;
            }
            if (!replace)
            {
                SavedClips.Mine.Add(output);
                TrimStatus.Text = Loc.F("viewer.trim.saved.as.0", Path.GetFileName(output));
                return;
            }

            // The player holds the file open; it has to let go before the original can move.
            await Player.CloseAsync();
            if (!SafeDelete.RecycleOrSkip(clip.FilePath))
            {
                // No Recycle Bin on this drive: the original stays and the trim is kept as a new clip.
                var kept = UniquePath(Path.Combine(dir, ReplayRecorder.SafeName(clip.Title + " (trim)") + ext));
                FileRetry.Move(output, kept);
                SavedClips.Mine.Add(kept);
                TrimStatus.Text = Loc.F("viewer.trim.saved.as.0", Path.GetFileName(kept));
                if (clip == entry) Load();
                return;
            }
            FileRetry.Move(output, clip.FilePath);
            Thumbnails.Invalidate(clip.FilePath);
            // The viewer opens the shorter clip; Load sets the trim to the whole of it.
            if (clip == entry) Load();
            TrimStatus.Text = Loc.T("viewer.trim.replaced");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(output); } catch (IOException) { }
            TrimStatus.Text = Loc.T("viewer.trim.couldn.t.save") + " " + ex.Message;
        }
        finally
        {
            TrimSaveButton.IsEnabled = TrimReplaceButton.IsEnabled = true;
        }
    }
}
