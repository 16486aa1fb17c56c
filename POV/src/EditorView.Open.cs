using System.Windows;
using System.Windows.Controls;
using POV.Playback;

namespace POV;

// Opening the editor, the players' events, and the small pieces the panels call.
public sealed partial class EditorView
{
    /// <summary>Set while a panel refills its own controls, so their change events aren't edits.</summary>
    private bool refreshing;

    /// <summary>The timeline's size on screen, for the self-check's gestures.</summary>
    internal Size TimelineSize => new(timeline.ActualWidth, timeline.ActualHeight);

    /// <summary>Loads the project and waits (a few seconds at most) until the first clip shows, so
    /// the loading cover lifts onto a picture rather than onto black.</summary>
    async Task FirstOpenAsync()
    {
        try
        {
            await InitAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            ShowMessage(ex.Message);
        }
        if (project.Segments.Count > 0 && !PictureMode)
            await Task.WhenAny(firstOpen.Task, Task.Delay(TimeSpan.FromSeconds(8)));
    }

    /// <summary>Lifts the loading cover: the editor is there to use.</summary>
    void HideLoadingCover() => loadingCover.Visibility = Visibility.Collapsed;

    /// <summary>A time as whole hundredths, for cache keys that mustn't differ by rounding noise.</summary>
    static long Hundredths(double seconds) => (long)Math.Round(seconds * 100);

    /// <summary>Both players raise this; the standby only gets ready, the player plays on.</summary>
    void OnMediaOpened(object? sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, standby)) { StandbyOpened(); return; }
        if (!ReferenceEquals(sender, player)) return;
        OnMediaOpened();
        firstOpen.TrySetResult();
    }

    void OnTick(object? sender, EventArgs e) => OnTick();

    /// <summary>The file itself ended before the tick saw the segment's end: go on to what follows.</summary>
    void OnMediaEnded(object? sender, RoutedEventArgs e)
    {
        if (!ReferenceEquals(sender, player) || !playing || opening) return;
        AdvanceSegment();
    }

    /// <summary>The player couldn't open the clip: say so on the stage instead of showing black.</summary>
    void OnMediaFailed(object? sender, PlayerFailedEventArgs e)
    {
        if (!ReferenceEquals(sender, player)) return;
        opening = false;
        pendingSource = null;
        loadedPath = null;
        if (playing) Pause();
        ShowMessage(Loc.T("editor.this.clip.can.t.be.played") + " " + e.ErrorException.Message);
        firstOpen.TrySetResult();
    }

    /// <summary>The standby couldn't open the next clip: forget it, and the next segment opens the
    /// ordinary way when it comes.</summary>
    void OnSpareFailed(object? sender, PlayerFailedEventArgs e)
    {
        if (!ReferenceEquals(sender, standby)) return;
        standbyFor = null;
        standbyReady = false;
    }

    /// <summary>The still timer's work: the preview frame of the edit where the playhead stands.</summary>
    Task RenderStillAsync() => RefreshStillAsync();

    /// <summary>An edit from a slider or a text box: drawn now, committed once the input rests.</summary>
    void CommitDebounced()
    {
        if (refreshing) return;
        Changed(true, true, true);
    }

    /// <summary>What the captions are doing (downloading, listening), shown in their panel.</summary>
    void ShowCaptionStatus(string text)
    {
        if (Dispatcher.CheckAccess()) SetCaptionStatus(text);
        else Dispatcher.BeginInvoke(() => SetCaptionStatus(text));
    }

    /// <summary>Changes the export settings and shows the tab with them.</summary>
    void Apply(Action<EditExport> change)
    {
        change(project.Export);
        Changed(false, true, true);
        BuildPanel();
    }

    /// <summary>A quick preset: a card with its name and what it makes.</summary>
    void Preset(string name, string detail, Action apply)
    {
        var card = new Button
        {
            Style = (Style)FindResource("BaseButton"),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 6),
            Padding = new Thickness(12, 8, 12, 8),
            Content = new StackPanel { Children = { Ui.Text(name, 13.5, "Text", FontWeights.SemiBold), Ui.Text(detail, 11.5, "TextMuted") } },
        };
        card.Click += (_, _) => { apply(); Focus(); };
        panel.Children.Add(card);
    }
}
