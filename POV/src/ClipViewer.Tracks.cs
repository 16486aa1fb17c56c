using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace POV;

// "Adjust volume": a fader for the sound that plays, and, once the copy for sharing is made, a
// row for each track that copy carries (what Discord and X keep of it).
public partial class ClipViewer
{
    /// <summary>The volume panel, once it has been opened.</summary>
    internal TrackList? Tracks { get; private set; }

    /// <summary>Opens the volume panel under the track chooser and starts the copy for sharing.</summary>
    public void OpenTracks()
    {
        if (Tracks is null)
        {
            Tracks = new TrackList(this);
            TrackRow.Children.Add(Tracks.View);
        }
        TrackRow.Visibility = Visibility.Visible;
        _ = Tracks.RefreshAsync();
    }

    internal sealed class TrackList(ClipViewer viewer)
    {
        public StackPanel View { get; } = new() { Margin = new Thickness(0, 10, 0, 0) };

        /// <summary>Fills the panel again: the shared copy's tracks when it's made, else the
        /// track that plays and how the copy is coming along.</summary>
        public async Task RefreshAsync()
        {
            var clip = viewer.entry;
            var ffmpeg = viewer.ffmpeg;
            if (ffmpeg is null) return;
            string? shared = null, problem = null;
            if (SharePrep.IsReady(clip.FilePath, 0, SharePrep.WholeClip))
                shared = await SharePrep.Begin(ffmpeg, ShareSettings, clip.FilePath, 0, SharePrep.WholeClip);
            else
            {
                var making = SharePrep.Begin(ffmpeg, ShareSettings, clip.FilePath, 0, SharePrep.WholeClip);
                if (making.IsFaulted) problem = making.Exception?.InnerException?.Message;
            }

            var titles = (await EditRender.ProbeAsync(ffmpeg, shared ?? clip.FilePath))?.AudioTitles ?? [];
            if (clip != viewer.entry) return;   // moved on while probing
            View.Children.Clear();
            if (shared is not null)
            {
                foreach (var (title, i) in titles.Select((t, i) => (t, i))) View.Children.Add(Row(TrackName(title), i));
                return;
            }
            // Until then the one track that plays: the first, named for what it holds when it's the mix.
            if (titles.Length > 0)
            {
                var roles = EditRender.Roles(new SourceInfo(0, 0, 0, 0, titles));
                var parts = titles.Where((t, i) => roles[i] is EditRender.Role.Game or EditRender.Role.Voice or EditRender.Role.Mic or EditRender.Role.Extra && i > 0)
                    .Select(TrackName).ToList();
                var name = roles[0] == EditRender.Role.Mix && parts.Count > 1
                    ? Loc.F("viewer.tracks.0.and.1", string.Join(", ", parts.Take(parts.Count - 1)), parts[^1])
                    : TrackName(titles[0]);
                View.Children.Add(Row(name, 0));
            }
            var status = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            status.Children.Add(Ui.Text(problem is null ? Loc.T("viewer.tracks.converting.for.sharing")
                : Loc.T("viewer.tracks.couldn.t.make.the.copy") + " " + problem, 12.5, "TextMuted"));
            View.Children.Add(status);
        }

        /// <summary>A track's name and its fader, which sets that track's level in what plays.</summary>
        Grid Row(string name, int track)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            var label = Ui.Text(name, 13, "Text");
            label.VerticalAlignment = VerticalAlignment.Center;
            var fader = new Slider { Minimum = 0, Maximum = 2, Value = 1, VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(row, Loc.F("viewer.tracks.fader.for.0", name));
            AutomationProperties.SetName(fader, Loc.F("viewer.tracks.fader.for.0", name));
            fader.ValueChanged += (_, e) =>
            {
                var count = viewer.Player.AudioTracks.Count;
                if (track >= count) return;
                var gains = new float[count];
                gains[track] = (float)e.NewValue;
                viewer.Player.SetTrackGains(gains);
            };
            Grid.SetColumn(fader, 1);
            row.Children.Add(label);
            row.Children.Add(fader);
            return row;
        }
    }
}
