using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace POV;

/// <summary>Every entry is `encoder codec`, built by <see cref="Key"/>.</summary>
/// <remarks>
/// Remembers, per machine fingerprint, which encoder/codec pairs failed and which one last worked.
///
/// There are two tiers:
///  - <see cref="Failed"/> pairs are known broken.
///  - A pair that failed in one run only is <see cref="Suspect"/>; failing again in a different
///    run moves it to Failed.
/// </remarks>
public sealed class EncoderHistory
{
    public string Fingerprint { get; set; } = "";
    public List<string> Failed { get; set; } = new();
    public Dictionary<string, string> Suspect { get; set; } = new();
    public List<string> NoGpuFor { get; set; } = new();
    public string? Winner { get; set; }
    public int Relief { get; set; }

    public DateTime? ReliefAt { get; set; }

    public DateTime? RealtimeFrozeAt { get; set; }

    /// <summary>
    /// A fresh id each process, so repeated failures within one run never confirm a pair; only a
    /// failure seen in another run does.
    /// </summary>
    public static readonly string ThisRun = Guid.NewGuid().ToString("N");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static string Key(string name, string codec) => name + " " + codec;

    public bool IsFailed(string name, string codec) => Failed.Contains(Key(name, codec));

    /// <summary>A pair already failed is left alone; a suspect recorded by a DIFFERENT run is
    /// confirmed as failed, otherwise the pair becomes a suspect of this run.</summary>
    public void RecordFailure(string name, string codec, string run)
    {
        string key = Key(name, codec);
        if (Failed.Contains(key)) return;
        // A suspect from this same run is only re-recorded, never promoted to Failed.
        if (Suspect.TryGetValue(key, out var whoSaid) && whoSaid != run)
        {
            Suspect.Remove(key);
            Failed.Add(key);
        }
        else Suspect[key] = run;
        // Any failure, even one that only makes the pair a suspect, stops it being the remembered
        // winner.
        if (Winner == key) Winner = null;
    }

    /// <summary>A pair that worked now is known good; whatever it was before, it no longer is.</summary>
    public void RecordSuccess(string name, string codec)
    {
        string key = Key(name, codec);
        // This clears suspicion only; a pair already in Failed stays there, and RememberedWinner
        // keeps hiding it.
        Suspect.Remove(key);
        Winner = key;
    }

    /// <summary>The recorded last-good pair, or null when there is none or it has since been
    /// marked failed.</summary>
    [JsonIgnore]
    public (string Name, string Codec)? RememberedWinner
    {
        get
        {
            var parts = Winner?.Split(' ');
            // Key joins with one space, so a name or codec containing a space splits into more
            // than two parts and reads as no winner.
            if (parts == null || parts.Length != 2 || Failed.Contains(Winner!)) return null;
            return (parts[0], parts[1]);
        }
    }

    /// <summary>Loads the history for this fingerprint; a missing or unreadable file, or one
    /// recorded under another fingerprint, starts over empty.</summary>
    public static EncoderHistory Load(string path, string fingerprint)
    {
        try
        {
            if (File.Exists(path) &&
                JsonSerializer.Deserialize<EncoderHistory>(File.ReadAllText(path)) is { } h)
            {
                // The file may hold explicit nulls for these lists; callers then still get empty
                // lists.
                h.Failed ??= new(); h.Suspect ??= new(); h.NoGpuFor ??= new();
                if (h.Fingerprint == fingerprint) return h;
                // A history from another machine fingerprint is dropped whole rather than merged.
                return new() { Fingerprint = fingerprint };
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        return new() { Fingerprint = fingerprint };
    }

    public void Save(string path)
    {
        // Write to a temp file and move it over, so a reader never sees a half-written file.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            // Failures to write are swallowed; the history then just isn't kept for the next run.
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
