using System.Windows;
using System.Windows.Shapes;

namespace POV;

public sealed partial class EditorView
{
    // ---------------------------------------------------------------------
    // Playback of the output video
    // ---------------------------------------------------------------------

    void TogglePlay()
    {
        if (playing)
            Pause();
        else
            Play();
    }

    void Play()
    {
        if (project.Segments.Count == 0 || clip?.IsImage == true) return;
        // Within 0.03 s of the end, play restarts from the beginning.
        if (position >= Total - 0.03) SeekOutput(0);
        playing = true;
        playIcon.Text = "\uE769";
        still.Visibility = Visibility.Collapsed;
        stillCancel?.Cancel();
        ApplyPlaybackState();
        // While a file is still opening, OnMediaOpened starts playback because playing is already
        // true.
        if (!opening) player.Play();
        StartMusic();
        tick.Start();
        UpdateOverlay();
    }

    void Pause()
    {
        if (!playing) return;
        playing = false;
        playIcon.Text = "\uE768";
        player.Pause();
        musicPlayer.Pause();
        HideCamera();
        tick.Stop();
        SyncPositionFromPlayer();
        UpdateTime();
        LayoutPlayhead();
        UpdateOverlay();
        ScheduleStill();
    }

    void SeekOutput(double t)
    {
        if (project.Segments.Count == 0) return;
        position = Math.Clamp(t, 0, Total);
        var (index, srcTime) = project.Locate(position);
        LoadSegment(index, srcTime);
        if (playing) StartMusic();
        UpdateTime();
        LayoutPlayhead();
        UpdateOverlay();
        if (!playing) ScheduleStill();
    }

    /// <summary>
    /// Points the player at a segment's source and seeks to <paramref name="sourceTime"/>.
    /// Reopening is skipped when the segment's file is already loaded, since jumping
    /// around inside one file stays instant that way.
    /// </summary>
    async void LoadSegment(int index, double sourceTime)
    {
        var seg = project.Segments[index];
        loadedSegment = index;
        standbyFor = null;
        // Paths are compared case-insensitively. Within the same file only a seek is needed.
        if (string.Equals(loadedPath, seg.Path, StringComparison.OrdinalIgnoreCase) && !opening)
        {
            player.Position = TimeSpan.FromSeconds(sourceTime);
            ApplyPlaybackState();
            LayoutStage();
            return;
        }
        loadedPath = seg.Path;
        pendingSource = sourceTime;
        opening = true;
        LayoutStage();
        var source = await PlaybackCopy.GetAsync(ffmpeg!, seg.Path);
        // Another segment may have been asked for while this one was being
        // prepared; opening it would land the player on the wrong thing.
        if (!string.Equals(loadedPath, seg.Path, StringComparison.OrdinalIgnoreCase)) return;
        player.Source = new Uri(source);
        // Open paused but with the picture decoded, so scrubbing finds a real
        // frame. Play()/Pause() is the reliable drain.
        player.Play();
        player.Pause();
    }

    void OnMediaOpened()
    {
        opening = false;
        // A seek requested while opening is applied now that the media is open.
        if (pendingSource is { } at) player.Position = TimeSpan.FromSeconds(at);
        pendingSource = null;
        stageMessage.Visibility = Visibility.Collapsed;
        ApplyPlaybackState();
        if (playing) player.Play();
        else
        {
            // Open paused. Some backends show nothing for the first frame until
            // something has actually decoded one.
            player.Play();
            player.Pause();
        }
    }

    /// <summary>
    /// Applies speed, muting and volume for the piece under the playhead.
    /// </summary>
    void ApplyPlaybackState()
    {
        if (loadedSegment < 0 || loadedSegment >= project.Segments.Count) return;
        var seg = project.Segments[loadedSegment];
        double src = player.Position.TotalSeconds;
        // The 0.01 s slack lets a position a hair before a piece's start still match that piece.
        var piece = seg.Pieces().FirstOrDefault(p => src >= p.Start - 0.01 && src < p.End);
        double rate = piece.Speed > 0 ? piece.Speed : 1;
        // Examples: a 4× piece at preview 2 gives 8, clamped to 4. A 0.25× piece at 0.5 gives
        // 0.125, raised to 0.25.
        player.SpeedRatio = Math.Clamp(rate * previewRate, 0.25, 4);
        player.IsMuted = piece.Silenced;
        if (!player.UsingFallback && player.AudioTracks.Count > 0)
        {
            // Each audio track gets its own gain.
            player.SetTrackGains(EditRender.TrackGains(player.AudioTracks, project, seg.Volume, seg));
            player.Volume = 1;
        }
        else
        {
            // A single volume uses the loudest of the three mix levels. Segment 1, game 0.8 and
            // mic 1.2 give a level of 1.2, so the volume is 0.6.
            var level = seg.Volume * Math.Max(project.GameVolume,
                Math.Max(project.MicVolume, project.VoiceVolume));
            player.Volume = Math.Clamp(0.5 * level, 0, 1);
        }
    }

    void OnTick()
    {
        if (!playing || opening || loadedSegment < 0 || loadedSegment >= project.Segments.Count) return;
        var seg = project.Segments[loadedSegment];
        double src = player.Position.TotalSeconds;
        bool last = loadedSegment == project.Segments.Count - 1;
        // For the last segment the end is its Out. For any other segment it is the source time
        // where the next segment begins in the output.
        double end = last ? seg.Out : seg.SourceAt(
            project.SegmentStart(loadedSegment + 1) - project.SegmentStart(loadedSegment));

        if (src >= end - 0.015)
        {
            AdvanceSegment();
            return;
        }

        // Open the next copy shortly before this one ends.
        if (!last && (end - src) / Math.Max(0.25, player.SpeedRatio) < 1.5)
            PrepareStandby(loadedSegment + 1);

        KeepMusicInStep();
        KeepCameraInStep();

        // If the player is more than 0.2 s before the segment's In, it jumps forward to In.
        if (src < seg.In - 0.2)
        {
            player.Position = TimeSpan.FromSeconds(seg.In);
            return;
        }
        position = project.SegmentStart(loadedSegment) + seg.OutputAt(src);
        ApplyPlaybackState();
        UpdateTime();
        LayoutPlayhead();
        UpdateOverlay();
        KeepPlayheadVisible();
    }

    void AdvanceSegment()
    {
        if (loadedSegment < project.Segments.Count - 1)
        {
            var next = loadedSegment + 1;
            position = project.SegmentStart(next);
            // If the preloaded copy takes over, there is nothing left to open.
            if (SwapToStandby(next)) return;
            LoadSegment(next, project.Segments[next].In);
            if (!opening) player.Play();
        }
        else if (loopBox.IsChecked == true)
        {
            SeekOutput(0);
            if (!opening) player.Play();
        }
        else
        {
            position = Total;
            Pause();
        }
    }
}
