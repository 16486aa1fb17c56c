using System.Collections.Concurrent;

namespace POV;

/// <summary>
/// Desktop Audio track planning.
/// </summary>
public static class AudioTracks
{
    /// <summary>
    /// Counts the mix track too, so rows and the shared track get at most seven tracks.
    /// </summary>
    public const int MaxTracks = 8;

    /// <summary>Processes whose audio is music.</summary>
    public static readonly HashSet<string> MusicApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "Spotify.exe", "AppleMusic.exe", "iTunes.exe", "TIDAL.exe", "Deezer.exe", "Amazon Music.exe", "YouTube Music.exe",
        "foobar2000.exe", "MusicBee.exe", "AIMP.exe", "winamp.exe", "vlc.exe",
    };

    /// <summary>Voice chat applications.</summary>
    public static readonly HashSet<string> VoiceApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "Discord.exe", "DiscordPTB.exe", "DiscordCanary.exe",
    };

    /// <summary>Virtual mixers, POV itself and audio helpers - the Other bucket excludes them.</summary>
    public static readonly HashSet<string> MixerApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "SteelSeriesSonar.exe", "SteelSeriesGG.exe", "voicemeeter.exe", "voicemeeterpro.exe", "voicemeeter8.exe",
        "voicemeeter8x64.exe", "NVIDIA Broadcast.exe", "WaveLink.exe", "MIXLINE.exe", "GoXLR App.exe",
        "POV.exe", "ffmpeg.exe", "ffmpeg-live.exe", "audiodg.exe",
    };

    /// <summary>
    /// Plans the rows into tracks. Track 0 is the mix of every in-mix row. Without separate
    /// tracks that is all; with them, each own-track row gets its own track up to the cap,
    /// and the remaining in-mix rows merge into a shared track, for which a slot is reserved
    /// when it will be needed.
    /// </summary>
    public static List<TrackSpec> Plan(IReadOnlyList<AudioRow> rows, bool separateTracks)
    {
        // Track 0 always exists, even when no row is in the mix and its id list is empty.
        var tracks = new List<TrackSpec> { new(0, "Mix", [.. rows.Where(r => r.InMix).Select(r => r.Id)]) };
        if (!separateTracks) return tracks;

        var sharedIds = new List<string>();
        // A slot is held for Shared when some in-mix row has no own track, or when more than seven
        // own-track rows would overflow the cap.
        bool reserve = rows.Any(r => !r.OwnTrack && r.InMix) || rows.Count(r => r.OwnTrack) > MaxTracks - 1;
        foreach (var r in rows)
        {
            // With a reserve, own tracks stop at index 6 so Shared lands at 7. For example, nine
            // own-track rows give six own tracks plus Shared. Own-track rows past the cap join
            // Shared only if they are in the mix.
            bool underCap = tracks.Count < MaxTracks - (reserve ? 1 : 0);
            if (r.OwnTrack && underCap) tracks.Add(new(tracks.Count, r.Title, [r.Id]));
            else if (r.InMix) sharedIds.Add(r.Id);
        }
        // Shared takes the next index, so track numbers stay contiguous, and it is left out when
        // empty.
        if (sharedIds.Count > 0) tracks.Add(new(tracks.Count, "Shared", sharedIds));
        return tracks;
    }

    /// <summary>The default rows: game, voice, mic, other and music. System audio rows start
    /// muted unless system audio capture is on; Other also starts muted for users who split
    /// before. Music always has its own track and stays off the mix.</summary>
    public static List<AudioRow> Defaults(bool existingSplitUser, bool separateTracks, bool captureSystemAudio) => new()
    {
        new() { Id = "game", Kind = "game", OwnTrack = separateTracks, Muted = !captureSystemAudio },
        new() { Id = "voice", Kind = "voice", OwnTrack = separateTracks, Muted = !captureSystemAudio },
        new() { Id = "mic", Kind = "mic", OwnTrack = separateTracks },
        new() { Id = "other", Kind = "other", OwnTrack = separateTracks,
            Muted = existingSplitUser || !captureSystemAudio },
        new() { Id = "music", Kind = "music", OwnTrack = true, InMix = false, Muted = !captureSystemAudio },
    };

    /// <summary>Identifies the track layout of the rows; muted is not part of it.</summary>
    public static string Key(IReadOnlyList<AudioRow> rows, bool separateTracks, int kbps)
        => string.Join(";", rows.Select(r => $"{r.Id}:{r.Kind}:{r.Target}:{r.OwnTrack}:{r.InMix}")) + $"|{separateTracks}|{kbps}";
}
