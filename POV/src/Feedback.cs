using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace POV;

/// <summary>
/// What the player hears and sees when POV does something while a game has the screen: a short
/// sound per cue, and a small card in the corner that never takes focus from the game.
/// </summary>
public static class Feedback
{
    static Window? card;
    static DispatcherTimer? hide;

    /// <summary>Plays the cue's sound at the volume in settings, when sounds are on and Quiet mode is off.</summary>
    public static void Play(Cue cue, Settings settings)
    {
        if (settings.QuietMode || !settings.PlaySounds || settings.SoundVolume <= 0) return;
        float volume = settings.SoundVolume / 100f;
        try
        {
            // The saved-clip cue may be the player's own WAV file.
            WaveStream source = cue == Cue.ClipSaved && !string.IsNullOrEmpty(settings.ClipSoundPath) && File.Exists(settings.ClipSoundPath)
                ? new WaveFileReader(settings.ClipSoundPath)
                : Chime(cue);
            var output = new WaveOutEvent();
            output.Init(new VolumeSampleProvider(source.ToSampleProvider()) { Volume = volume });
            output.PlaybackStopped += (_, _) => { output.Dispose(); source.Dispose(); };
            output.Play();
        }
        catch (Exception e) when (e is NAudio.MmException or IOException or InvalidOperationException or FormatException)
        {
            // No sound device, or a file that won't play: the card still tells what happened.
        }
    }

    /// <summary>Two short notes per cue: rising for on and saved, falling for off, low for an error.</summary>
    static WaveStream Chime(Cue cue)
    {
        var (first, second) = cue switch
        {
            Cue.ClipSaved => (880.0, 1320.0),
            Cue.Screenshot => (1320.0, 1320.0),
            Cue.RecordingOn => (660.0, 990.0),
            Cue.RecordingOff => (990.0, 660.0),
            _ => (330.0, 247.0),
        };
        const int rate = 44100;
        int note = rate * 90 / 1000;
        var samples = new float[note * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            double hz = i < note ? first : second;
            int at = i % note;
            // A quick fade in and out keeps each note from clicking.
            double envelope = Math.Min(1, Math.Min(at, note - at) / (rate * 0.008));
            samples[i] = (float)(Math.Sin(2 * Math.PI * hz * i / rate) * envelope * 0.35);
        }
        var bytes = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return new RawSourceWaveStream(new MemoryStream(bytes), WaveFormat.CreateIeeeFloatWaveFormat(rate, 1));
    }

    /// <summary>
    /// The corner card: a title and an optional line under it, for four seconds. Shown when the
    /// overlay is on in settings; an error shows even with it off, since it asks for the player's eye.
    /// Quiet mode shows none.
    /// </summary>
    public static void Overlay(string title, string? text, Settings settings, bool error = false)
    {
        if (settings.QuietMode || (!settings.ShowOverlay && !error)) return;
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher == null) return;
        if (!dispatcher.CheckAccess()) { dispatcher.BeginInvoke(() => Overlay(title, text, settings, error)); return; }

        var words = new StackPanel { Margin = new Thickness(16, 12, 20, 12) };
        words.Children.Add(Ui.Text(title, 15, "Text", FontWeights.SemiBold));
        if (!string.IsNullOrEmpty(text)) words.Children.Add(Ui.Text(text, 13, "TextSecondary", wrap: true));
        var body = new DockPanel();
        var bar = new Border { Width = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 10, 0, 10) };
        bar.SetResourceReference(Border.BackgroundProperty, error ? "Warning" : "Accent");
        DockPanel.SetDock(bar, Dock.Left);
        body.Children.Add(bar);
        body.Children.Add(words);
        var frame = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Child = body, MaxWidth = 380 };
        frame.SetResourceReference(Border.BackgroundProperty, "Elevated");
        frame.SetResourceReference(Border.BorderBrushProperty, "Border");

        // One card at a time: a new one replaces the last.
        card?.Close();
        var area = SystemParameters.WorkArea;
        card = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            IsHitTestVisible = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            Content = frame,
        };
        var shown = card;
        // Left out of screen capture as soon as its handle exists, before it first shows, so the
        // card isn't recorded into clips of the game it sits on.
        shown.SourceInitialized += (_, _) => CaptureShy.HideFromCapture(new System.Windows.Interop.WindowInteropHelper(shown).Handle);
        shown.Loaded += (_, _) =>
        {
            shown.Left = area.Right - shown.ActualWidth - 24;
            shown.Top = area.Top + 24;
        };
        shown.Show();
        hide?.Stop();
        hide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        hide.Tick += (_, _) => { hide?.Stop(); shown.Close(); if (card == shown) card = null; };
        hide.Start();
    }
}
