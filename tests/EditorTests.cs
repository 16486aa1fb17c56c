using Xunit;

namespace POV.Tests;

// The editor's document: drafts, undo snapshots, and where segments land in the output.
public class EditorTests
{
    static EditProject TwoClips(string path) => new()
    {
        Segments =
        {
            new EditSegment { Path = path, In = 0, Out = 4, Duration = 10 },
            new EditSegment { Path = path, In = 6, Out = 10, Duration = 10 },
        },
    };

    [Fact]
    public void A_draft_is_saved_and_loaded_back_and_deleted()
    {
        var clip = Path.Combine(Path.GetTempPath(), $"pov-draft-{Guid.NewGuid():N}.mp4");
        File.WriteAllText(clip, "x");
        try
        {
            var project = TwoClips(clip);
            project.Clip = clip;
            project.Title = "ace";
            project.Words[clip] = [new EditWord { Start = 1, End = 1.4, Text = "go" }];
            project.Overlays.Add(new EditOverlay { Kind = "text", Text = "hi", Start = 1, End = 2 });
            project.SaveDraft();

            Assert.Contains(clip, EditProject.PathsInDrafts());
            var back = EditProject.LoadClipDraft(clip);
            Assert.NotNull(back);
            Assert.Equal(project.Snapshot(), back!.Snapshot());
            // Lookups by path stay case-insensitive after the round trip.
            Assert.True(back.Words.ContainsKey(clip.ToUpperInvariant()));

            project.DeleteDraft();
            Assert.Null(EditProject.LoadClipDraft(clip));
            Assert.DoesNotContain(clip, EditProject.PathsInDrafts());
        }
        finally { File.Delete(clip); }
    }

    [Fact]
    public void Undo_restores_the_project_from_its_snapshot()
    {
        var project = TwoClips("a.mp4");
        project.Segments[0].Speeds.Add(new EditSpeed { From = 1, To = 2, Speed = 0.5 });
        project.Music = new EditMusic { Path = "song.mp3", Offset = 3 };
        var before = project.Snapshot();

        project.Segments[0].Out = 2;
        project.Segments.RemoveAt(1);
        project.Music = null;
        project.TrackVolumes["Game"] = 0.3;

        var undone = EditProject.FromSnapshot(before)!;
        Assert.Equal(before, undone.Snapshot());
        Assert.Equal(2, undone.Segments.Count);
        Assert.Equal(4, undone.Segments[0].Out);
        Assert.Equal(0.5, undone.Segments[0].Speeds[0].Speed);
        Assert.Equal("song.mp3", undone.Music!.Path);
        Assert.Equal(1, undone.TrackVolume("game"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    public void A_snapshot_that_isnt_one_gives_nothing(string text) => Assert.Null(EditProject.FromSnapshot(text));

    [Fact]
    public void Segments_follow_on_at_their_played_length()
    {
        var project = TwoClips("a.mp4");
        // 1..3 s of the first clip at half speed: 1 + 4 + 1 = 6 s played.
        project.Segments[0].Speeds.Add(new EditSpeed { From = 1, To = 3, Speed = 0.5 });
        Assert.Equal(0, project.SegmentStart(0));
        Assert.Equal(6, project.SegmentStart(1), 6);
        Assert.Equal(10, project.OutputDuration(), 6);
        // 2 s into the output is 1.5 s into the first clip; 7 s is 1 s into the second (source 7).
        Assert.Equal((0, 1.5), project.Locate(2));
        Assert.Equal((1, 7.0), project.Locate(7));
    }

    [Theory]
    [InlineData("cut", 0.5, 8)]
    [InlineData("black", 0.5, 8)]
    [InlineData("crossfade", 0.5, 7.5)]
    [InlineData("slide", 3, 6)]           // an overlap is at most half the shorter clip
    public void An_overlapping_transition_shortens_the_edit(string transition, double seconds, double total)
    {
        var project = TwoClips("a.mp4");
        project.Segments[1].Transition = transition;
        project.Segments[1].TransitionSeconds = seconds;
        Assert.Equal(total, project.OutputDuration(), 6);
        Assert.Equal(total - 4, project.SegmentStart(1), 6);
    }

    [Fact]
    public void An_anchored_overlay_moves_with_its_clip_when_an_earlier_clip_is_trimmed()
    {
        var project = TwoClips("a.mp4");
        // 5..6 s of the output is 7..8 s of the second clip.
        var overlay = new EditOverlay { Start = 5, End = 6 };
        project.Overlays.Add(overlay);
        project.Anchor(overlay);

        project.Segments[0].Out = 3;   // the first clip loses a second
        project.Reanchor();
        Assert.Equal((4.0, 5.0), (overlay.Start, overlay.End));

        // An overlay never anchored keeps its times.
        var loose = new EditOverlay { Start = 1, End = 2 };
        project.Overlays.Add(loose);
        project.Segments[0].Out = 2;
        project.Reanchor();
        Assert.Equal((1.0, 2.0), (loose.Start, loose.End));
    }

    [Fact]
    public void Music_on_its_own_track_stays_out_until_raised()
    {
        var project = new EditProject();
        Assert.Equal(0, project.TrackVolume("Music"));
        Assert.Equal(1, project.TrackVolume("Other sounds"));
        project.TrackVolumes["music"] = 0.8;
        Assert.Equal(0.8, project.TrackVolume("Music"));
    }
}
