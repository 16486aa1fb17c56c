namespace POV;

/// <summary>
/// Streaming mixers (GoXLR, Wave Link, Sonar) split the PC's sound into channels, each its own
/// Windows device, and offer their whole mix as a microphone. Two set-ups then go wrong without a
/// word: recording "everything I hear" from one channel hears only that channel, and a mix chosen
/// as the microphone records the game twice. Known by the device names the mixers give them.
/// </summary>
public static class MixerDevices
{
    // Brand, the words in its channel outputs' names, in its whole-mix inputs' names, and in its
    // plain microphone input's name.
    static readonly (string Brand, string Device, string[] Channels, string[] Mixes, string[] Mics)[] Known =
    [
        ("GoXLR", "GoXLR", ["System", "Game", "Music", "Chat", "Sample"], ["Broadcast Stream Mix", "Stream Mix"], ["Chat Mic"]),
        ("Elgato Wave Link", "Elgato Virtual Audio", ["System", "Game", "Music", "Browser", "Voice Chat", "SFX"], ["Stream Mix", "Monitor Mix"], ["MicrophoneFX", "Wave:"]),
        ("SteelSeries Sonar", "SteelSeries Sonar", ["Gaming", "Chat", "Media", "Aux"], ["Stream"], ["Microphone"]),
    ];

    /// <summary>
    /// In whole-PC mode ("everything I hear"), the default output when it is one mixer channel:
    /// its name and the mixer's brand. Null in split mode or on an ordinary output.
    /// </summary>
    public static (string Device, string Brand)? SystemModeOnPart(string audioMode,
        IEnumerable<(string Id, string Name, bool Default)> outputs)
    {
        if (audioMode == "split") return null;
        foreach (var output in outputs.Where(o => o.Default))
            if (Mixer(output.Name) is { } m && Has(output.Name, m.Channels))
                return (output.Name, m.Brand);
        return null;
    }

    /// <summary>
    /// The chosen microphone when it is a mixer's whole mix: its name, the brand, and the same
    /// mixer's plain microphone to use instead (null when there is none among the inputs).
    /// </summary>
    public static (string Device, string Brand, string? FixId, string? FixName)? MicIsWholeMix(string? micId,
        IEnumerable<(string Id, string Name)> microphones)
    {
        var all = microphones.ToList();
        if (micId == null || all.FirstOrDefault(d => d.Id == micId) is not { Name: not null } chosen) return null;
        if (Mixer(chosen.Name) is not { } m || !Has(chosen.Name, m.Mixes)) return null;
        var fix = all.FirstOrDefault(d => d.Id != micId && Has(d.Name, m.Mics) && !Has(d.Name, m.Mixes));
        return (chosen.Name, m.Brand, fix.Id, fix.Name);
    }

    static (string Brand, string Device, string[] Channels, string[] Mixes, string[] Mics)? Mixer(string name) =>
        Known.Where(k => name.Contains(k.Device, StringComparison.OrdinalIgnoreCase))
            .Select(k => ((string, string, string[], string[], string[])?)k).FirstOrDefault();

    static bool Has(string name, string[] words) => words.Any(w => name.Contains(w, StringComparison.OrdinalIgnoreCase));
}
