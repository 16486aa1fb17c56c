using System.Windows;

namespace POV;

public sealed partial class EditorView
{
    // ---------------------------------------------------------------------
    // Edits and history
    // ---------------------------------------------------------------------

    /// <summary>
    /// Call after every edit to the project. Rebuilds what needs rebuilding
    /// and schedules a draft save so an edit is never lost to a crash.
    /// </summary>
    void Changed(bool timeline = true, bool still = true, bool stage = true)
    {
        // Restarting the timer on each edit keeps pushing the commit back, so a burst of edits
        // becomes one undo point.
        project.Reanchor();
        commitTimer.Stop();
        commitTimer.Start();
        if (timeline) LayoutTimeline();
        if (stage)
        {
            LayoutStage();
            UpdateOverlay();
        }
        if (still) ScheduleStill();
        UpdateTime();
    }

    /// <summary>
    /// Records the current project as a new undo point. Called after a pause
    /// in editing so a whole drag counts as one step.
    /// </summary>
    void Commit()
    {
        var snapshot = project.Snapshot();
        // If nothing changed since the current entry, no point is added.
        if (historyIndex >= 0 && history[historyIndex] == snapshot) return;

        // A new edit discards everything that could have been redone.
        history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
        history.Add(snapshot);
        // At most 200 entries are kept. The oldest is dropped and the index moves to the new last
        // entry.
        if (history.Count > 200) history.RemoveAt(0);
        historyIndex = history.Count - 1;
        UpdateHistoryButtons();

        // For a clip, getting back to the baseline removes the draft so nothing is offered on
        // reopen.
        if (clip != null && snapshot == initialSnapshot)
            project.DeleteDraft();
        else if (project.Segments.Count > 0)
            project.SaveDraft();
        if (savedText.Text != Loc.T("editor.restored.your.last.edit")) savedText.Text = Loc.T("editor.draft.saved");
    }

    void Undo()
    {
        // A pending edit is committed first, so undo steps back from it and does not skip over it.
        if (commitTimer.IsEnabled)
        {
            commitTimer.Stop();
            Commit();
        }
        if (historyIndex <= 0) return;
        Restore(history[--historyIndex]);
    }

    void Redo()
    {
        if (commitTimer.IsEnabled)
        {
            commitTimer.Stop();
            Commit();
        }
        if (historyIndex >= history.Count - 1) return;
        Restore(history[++historyIndex]);
    }

    void Restore(string snapshot)
    {
        var restored = EditProject.FromSnapshot(snapshot);
        if (restored is null) return;
        project = restored;
        if (titleBox.Visibility == Visibility.Visible) titleBox.Text = project.Title;
        UpdateHistoryButtons();
        if (project.Segments.Count > 0) project.SaveDraft();
        // Fire and forget. The restored snapshot may name sources that have not been probed, and
        // Reload runs after they are.
        _ = RestoreAsync();
    }

    async Task RestoreAsync()
    {
        await ProbeSourcesAsync();
        Reload();
    }

    void UpdateHistoryButtons()
    {
        undoButton.IsEnabled = historyIndex > 0;
        redoButton.IsEnabled = historyIndex < history.Count - 1;
        undoButton.Opacity = undoButton.IsEnabled ? 1 : 0.4;
        redoButton.Opacity = redoButton.IsEnabled ? 1 : 0.4;
    }
}
