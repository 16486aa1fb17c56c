/*
 * Holds every user preference as one object kept as indented JSON in settings.json under the
 * roaming application-data folder. Load reads the file, runs Normalize to clamp numbers and
 * replace unknown choice strings with defaults, then writes the result back so that properties the
 * file lacked now appear in it. A file that can't be parsed yields normalised defaults, and the
 * file is left as it was. Properties marked JsonIgnore derive values the rest of the app reads.
 * The Key strings let a caller compare two snapshots, such as one from Clone, and see whether the
 * recorder, storage, camera or voice setup changed.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace POV;

public sealed class Settings
{
    // How many apps this can record at once — the game plus the rest.
    public const int MaxPickedApps = 5;

    // Set when Load finds no saved file.
    [JsonIgnore]
    private bool freshInstall;
    /// <summary>
    /// Normalize keeps only "game" or "monitor" and resets anything else to "game".
    /// </summary>
    public string CaptureMode { get; set; } = "game";
    public bool RecordOnlyGames { get; set; }
    public string RecordWindow { get; set; } = "";
    public string RecordWindowName { get; set; } = "";
    /// <summary>
    /// The apps after RecordWindow. Normalize empties this list when RecordWindow is empty. It
    /// drops blank entries and any entry equal to RecordWindow, and keeps the first of each
    /// case-insensitive duplicate. It then keeps at most MaxPickedApps - 1, that is 4, so
    /// PickedApps never exceeds 5.
    /// </summary>
    public List<PickedApp> MoreRecordWindows { get; set; } = [];

    // The apps it records. The legacy single RecordWindow is the head, so
    // settings from before this reach as one app.
    [JsonIgnore]
    public List<string> PickedApps => RecordWindow.Length == 0
        ? []
        : [RecordWindow, .. MoreRecordWindows.Select(a => a.Exe)];
    /// <summary>
    /// Normalize raises negative values to 0.
    /// </summary>
    public int MonitorIndex { get; set; }
    // pc | card | auto — where the picture comes from.
    public string CaptureSource { get; set; } = "pc";
    /// <summary>
    /// RecordsCard and AutoSwitch both need this to be non-empty, so "card" with no device still
    /// records the PC.
    /// </summary>
    public string CaptureDevice { get; set; } = "";
    public string CaptureDeviceMode { get; set; } = "";
    public string CaptureAudioDeviceId { get; set; } = "";
    public string ConsoleGame { get; set; } = "";
    /// <summary>
    /// Normalize drops blank names and case-insensitive duplicates, then keeps the first 12.
    /// </summary>
    public List<string> ConsoleGames { get; set; } = [];

    public bool PhoneRemote { get; set; }
    public bool XboxImport { get; set; }
    public bool Ps5Import { get; set; }
    /// <summary>
    /// Normalize accepts only auto, on or off.
    /// </summary>
    public string CaptureHdr { get; set; } = "auto";
    [JsonIgnore]
    public bool RecordsCard => CaptureSource == "card" && CaptureDevice.Length > 0;
    [JsonIgnore]
    public bool AutoSwitch => CaptureSource == "auto" && CaptureDevice.Length > 0;
    [JsonIgnore]
    public bool UsesCard => RecordsCard || AutoSwitch;
    // auto, low, standard, high, or custom.
    public string QualityPreset { get; set; }
    public string Resolution { get; set; } = "1080p";
    // bitrate | quality — an average rate, or a quality level that lets the
    // bitrate run where the video asks for it.
    public string RateControl { get; set; } = "bitrate";
    // The NVENC quality dial (CQ) — lower is sharper.
    public int ConstantQuality { get; set; } = 23;
    // The ceiling when the rate varies.
    public int MaxBitrateMbps { get; set; }
    // How hard the encoder works on each frame.
    public int EncoderSpeed { get; set; } = 4;
    /// <summary>
    /// Normalize clamps this to 10–240.
    /// </summary>
    public int Fps { get; set; } = 60;
    /// <summary>
    /// Normalize clamps this to 1–200. ConstantQuality is clamped to 15–35, MaxBitrateMbps to 0–300
    /// and EncoderSpeed to 1–5.
    /// </summary>
    public int BitrateMbps { get; set; } = 30;
    public string Codec { get; set; } = "h264";
    public string Encoder { get; set; } = "auto";
    /// <summary>
    /// When true, EffectiveBitrateMbps is 60% of BitrateMbps, rounded, with a floor of 2. For
    /// example, 30 gives 18, and 1 gives 0.6, which rounds to 1 and is raised to 2.
    /// </summary>
    public bool PerformanceMode { get; set; }
    // The rate actually asked of FFmpeg — PerformanceMode lowers it.
    [JsonIgnore]
    public int EffectiveBitrateMbps => PerformanceMode
        ? Math.Max(2, (int)Math.Round(BitrateMbps * 0.6))
        : BitrateMbps;
    /// <summary>
    /// Normalize clamps this to 5–1200. KeepSeconds may still be longer because of
    /// ExtraClipHotkeys.
    /// </summary>
    public int BufferSeconds { get; set; } = 30;
    public bool ShowCursor { get; set; }
    /// <summary>
    /// Normalize reads this only when ReplayStorage is missing or unknown: true gives "ram" and
    /// false gives "disk". A fresh install gets "auto" from Load instead.
    /// </summary>
    public bool InMemoryBuffer { get; set; }
    // Where the replay buffer lives — auto, ram or disk.
    public string ReplayStorage { get; set; }
    public string ReplayDrive { get; set; } = "";
    /// <summary>
    /// Normalize drops blank names and case-insensitive duplicates.
    /// </summary>
    public List<string> ScreenCaptureGames { get; set; } = [];
    public bool CaptionsConsented { get; set; }
    // base, small or turbo.
    public string CaptionsModel { get; set; } = "base";
    /// <summary>
    /// Normalize trims and lower-cases this, and turns blank into "auto".
    /// </summary>
    public string CaptionsLanguage { get; set; } = "auto";
    public bool CaptionsTranslate { get; set; }
    public bool CaptionsUseGpu { get; set; }
    /// <summary>
    /// Normalize accepts only "mic" or "mic+voice".
    /// </summary>
    public string CaptionsVoices { get; set; } = "mic";
    public bool CaptionsCensor { get; set; }
    // The in-app preview — the app's own renderer (pov) or the OS's
    // (windows) — and how it decodes.
    public string Player { get; set; } = "pov";
    /// <summary>
    /// Normalize accepts auto, gpu or cpu.
    /// </summary>
    public string PlayerDecode { get; set; } = "auto";
    public bool QuietMode { get; set; }
    public bool ShowRecorderDetails { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    public bool CopyScreenshots { get; set; }
    public bool AutoLowerQuality { get; set; } = true;
    public bool FreshAfterSave { get; set; }
    public bool FreshAfterAutoClips { get; set; }
    // manual | session | off
    public string RecordingMode { get; set; } = "manual";
    public bool ScreenshotsEnabled { get; set; } = true;
    /// <summary>
    /// Normalize drops null rows and rows with a blank Kind, rebuilds an empty list from
    /// AudioTracks.Defaults, and clamps each row's Volume to 0–2.
    /// </summary>
    public List<AudioRow> AudioRows { get; set; } = [];
    /// <summary>
    /// Only 128, 160, 192, 256 or 320 survive Normalize. Any other value, such as 200, becomes 192.
    /// </summary>
    public int AudioBitrateKbps { get; set; } = 192;
    public bool MixerNoteShown { get; set; }
    public bool CaptureSystemAudio { get; set; } = true;
    public string AudioMode { get; set; } = "system";
    public bool CaptureMicrophone { get; set; }
    public string MicrophoneDeviceId { get; set; } = "";
    public bool MicNoiseSuppression { get; set; }
    public bool MicNoiseGate { get; set; }
    /// <summary>
    /// Normalize clamps this to −80–0 dB. MicGainDb is clamped to −20–20.
    /// </summary>
    public int MicNoiseGateDb { get; set; } = -50;
    public int MicGainDb { get; set; }
    public bool MicAutoLevel { get; set; }
    public bool MonoMicrophone { get; set; }
    public bool PushToTalk { get; set; }
    public string PushToTalkKey { get; set; } = "V";
    public bool SeparateAudioTracks { get; set; }
    /// <summary>
    /// Normalize turns a null hotkey string into empty, not back into its default.
    /// </summary>
    public string Hotkey { get; set; } = "Alt+F10";
    public string ScreenshotHotkey { get; set; } = "Alt+F12";
    public string SessionHotkey { get; set; } = "Alt+F9";
    public string SessionPauseHotkey { get; set; } = "";
    public string SwitchGameHotkey { get; set; } = "";
    public string BookmarkHotkey { get; set; } = "Alt+F8";
    public string ToggleRecordingHotkey { get; set; } = "";
    /// <summary>
    /// Normalize drops null entries, turns a null Keys into empty and clamps Seconds to 5–1200.
    /// KeepSeconds takes the longest: with BufferSeconds 30 and hotkeys of 60 and 15 seconds, it is
    /// 60.
    /// </summary>
    public List<ClipHotkey> ExtraClipHotkeys { get; set; } = [];

    // How much the buffer has to hold — the longest of the clip hotkeys.
    [JsonIgnore]
    public int KeepSeconds => ExtraClipHotkeys.Count == 0
        ? BufferSeconds
        : Math.Max(BufferSeconds, ExtraClipHotkeys.Max(h => h.Seconds));
    /// <summary>
    /// A blank value is replaced with DefaultClipsFolder during Normalize.
    /// </summary>
    public string ClipsFolder { get; set; } = DefaultClipsFolder;
    public bool PlaySounds { get; set; } = true;
    /// <summary>
    /// Normalize clamps this to 0–100.
    /// </summary>
    public int SoundVolume { get; set; } = 50;
    public bool AutoClipSounds { get; set; }
    public bool DiscordRichPresence { get; set; }
    public bool ShowSharesOnProfile { get; set; }
    public bool AnonymousUsageCount { get; set; }
    public string ClipSoundPath { get; set; } = "";
    public bool WatermarkEnabled { get; set; }
    public string Language { get; set; } = "";
    /// <summary>
    /// Nullable so that Normalize can tell "missing" from false. A missing value becomes true for
    /// an existing file and false for a fresh install.
    /// </summary>
    public bool? FirstRunDone { get; set; }
    public bool HotkeysPassThrough { get; set; }
    public bool CloudFreeLocalCopies { get; set; }
    /// <summary>
    /// An unset value (default DateTime) becomes the current local time at Normalize, which runs on
    /// every Load.
    /// </summary>
    public DateTime NewSince { get; set; }
    public string ShareTags { get; set; } = "";
    public List<string> ShareVerticalFor { get; set; } = [];
    /// <summary>
    /// Normalize clamps this to 0–1. ShareFill keeps only crop or blur.
    /// </summary>
    public double ShareCropPosition { get; set; } = 0.5;
    public string ShareFill { get; set; } = "crop";
    /// <summary>
    /// Only 0, 10, 50 or 500 survive Normalize. Anything else becomes 10.
    /// </summary>
    public int DiscordMb { get; set; } = 10;
    public List<string> ShareLastTargets { get; set; } = [];
    /// <summary>
    /// Normalize clamps this to 0–365.
    /// </summary>
    public int KeepSharedDays { get; set; } = 14;
    public bool ShareApiPosting { get; set; }
    public bool CameraEnabled { get; set; }
    public string CameraDevice { get; set; } = "";
    public string CameraMode { get; set; } = "";
    /// <summary>
    /// Normalize resets any rotation other than 0, 90, 180 or 270 to 0.
    /// </summary>
    public int CameraRotation { get; set; }
    public bool CameraMirror { get; set; }
    public string CameraLayout { get; set; } = "corner";
    public string CameraShape { get; set; } = "square";
    /// <summary>
    /// CameraX and CameraY are clamped to 0–1, CameraSize to 0.1–0.5, CameraSplit to 0.15–0.6 and
    /// CameraDelayMs to ±500.
    /// </summary>
    public double CameraX { get; set; }
    public double CameraY { get; set; }
    public double CameraSize { get; set; } = 0.25;
    public double CameraSplit { get; set; } = 0.35;
    public bool CameraBurnIn { get; set; }
    public int CameraDelayMs { get; set; }
    /// <summary>
    /// Normalize accepts tl, tr, center, bl or br, and falls back to br.
    /// </summary>
    public string WatermarkPosition { get; set; } = "br";
    public string WatermarkFile { get; set; } = "";
    public bool ShowOverlay { get; set; }
    public bool ShowStatsOverlay { get; set; }
    public string StatsOverlayCorner { get; set; } = "top-right";
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    /// <summary>
    /// Normalize raises negative values to 0.
    /// </summary>
    public int StorageLimitGb { get; set; }
    // Remove the oldest clip automatically once the folder goes over the
    // limit.
    public bool AutoDeleteOldest { get; set; }
    public bool OldClipsFoldersMerged { get; set; }
    public List<string> ExtraLibraryFolders { get; set; } = [];
    public string FfmpegPath { get; set; } = "";
    public bool AutoClipEnabled { get; set; }
    /// <summary>
    /// Normalize clamps this to 5–120.
    /// </summary>
    public int AutoClipSeconds { get; set; } = 20;
    public bool AutoClipCs2 { get; set; }
    public bool AutoClipDota2 { get; set; }
    public bool AutoClipLeague { get; set; }
    public bool AutoClipMinecraft { get; set; }
    public bool AutoClipDeaths { get; set; }
    // off | picked | all
    public string GunshotMode { get; set; } = "off";
    /// <summary>
    /// Normalize turns null into an empty list. GunshotSensitivity keeps only low, medium or high.
    /// </summary>
    public List<string> GunshotGames { get; set; } = [];
    public string GunshotSensitivity { get; set; } = "medium";
    public bool VoiceClipping { get; set; }
    public bool LiveEnabled { get; set; }
    /// <summary>
    /// Normalize keeps only twitch, youtube or kick. When LivePlatforms has entries, its first
    /// entry overwrites this value.
    /// </summary>
    public string LivePlatform { get; set; } = "twitch";
    // Streams to more than one platform at once. Empty means the single
    // platform above — settings from before the list existed.
    public List<string> LivePlatforms { get; set; } = [];
    public string LiveChannel { get; set; } = "";
    // A platform's target name is private to it, so each keeps its own —
    // switching platform must not take the other one's.
    public Dictionary<string, string> LiveChannels { get; set; } = new();

    /// <summary>
    /// Falls back to the single LivePlatform, so this list always holds at least one platform.
    /// </summary>
    [JsonIgnore]
    public List<string> LiveTargets => LivePlatforms.Count > 0 ? LivePlatforms : [LivePlatform];

    /// <summary>
    /// Returns the non-empty per-platform entry first. Otherwise it returns the legacy LiveChannel,
    /// but only for the platform it belonged to. For example, with LivePlatform "twitch",
    /// LiveChannel "a" and no map entries, twitch gives "a" and youtube gives "".
    /// </summary>
    public string ChannelFor(string platform)
    {
        if (LiveChannels.TryGetValue(platform, out var channel) && channel.Length > 0)
            return channel;
        return platform == LivePlatform ? LiveChannel : "";
    }

    /// <summary>
    /// Stores a platform's channel name. With no name, a channel address stands in with its last
    /// part ("https://twitch.tv/name" gives "name"). An empty result also clears the legacy
    /// LiveChannel for that platform, so ChannelFor doesn't bring the old one back.
    /// </summary>
    public void SetChannel(string platform, string name, string? url = null)
    {
        // Uri.TryCreate returns false for a null or relative url, so the name stays empty in that
        // case.
        name = name.Trim();
        if (name.Length == 0 && Uri.TryCreate(url, UriKind.Absolute, out var address))
            name = address.AbsolutePath.Trim('/').Split('/').Last().TrimStart('@');
        LiveChannels[platform] = name;
        // ChannelFor falls back to LiveChannel only for LivePlatform, so only that platform needs
        // the legacy value cleared.
        if (name.Length == 0 && platform == LivePlatform) LiveChannel = "";
    }

    public string LiveQuality { get; set; } = "720p30";
    /// <summary>
    /// Normalize raises values below −1 to −1.
    /// </summary>
    public int LiveMonitor { get; set; } = -1;
    public bool LiveGameAudio { get; set; } = true;
    public bool LiveVoiceChat { get; set; }
    public bool LiveMicrophone { get; set; }
    public string LiveHotkey { get; set; } = "";
    public bool LiveConfirmed { get; set; }
    public List<string> GameExecutables { get; set; } = [];
    public List<string> IgnoredExecutables { get; set; } = [];
    /// <summary>
    /// Null after a load that parsed or found no file. Otherwise it holds the exception message
    /// from a file that couldn't be read or parsed.
    /// </summary>
    public static string LoadError { get; private set; }

    // Loads the settings, writing out any fields newer than the file.
    public static Settings Load()
    {
        // Cleared first, so a stale message from an earlier call doesn't outlive a successful
        // load.
        LoadError = null;
        if (File.Exists(FilePath))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), JsonOptions);
                if (loaded != null)
                {
                    // Normalizing before the write-back means the saved file holds cleaned values
                    // and gains every property the serializer now writes.
                    loaded.Normalize();
                    try
                    {
                        loaded.Save();
                    }
                    catch (Exception)
                    {
                        // The loaded values still apply for this session when the write-back fails.
                    }
                    return loaded;
                }
            }
            catch (Exception ex)
            {
                LoadError = ex.Message;
                // These defaults are not saved. freshInstall stays false, so FirstRunDone becomes
                // true and AudioRows are built as for an existing install.
                var fallback = new Settings();
                fallback.Normalize();
                return fallback; // never touch the original file when it can't be read
            }
        }
        // Reached when no file exists, and also when the file parses to a null object (JSON null).
        // In that case Save writes fresh defaults over it.
        var fresh = new Settings
        {
            ReplayStorage = "auto",
            QualityPreset = "auto",
            freshInstall = true,
        };
        // freshInstall is already true here, so Normalize builds the audio rows as for a new
        // install and leaves FirstRunDone false.
        fresh.Normalize();
        // Unlike the write-back above, this Save is not wrapped, so a failed write propagates out
        // of Load.
        fresh.Save();
        return fresh;
    }

    public void Save()
    {
        // CreateDirectory does nothing when the folder already exists, so every Save can call it.
        Directory.CreateDirectory(AppDataDir);
        SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    // Everything the recorder looks at when deciding whether it has to restart.
    [JsonIgnore]
    public string RecorderKey => string.Join('|',
        CaptureMode, RecordOnlyGames, MonitorIndex,
        QualityPreset, Resolution, Fps, BitrateMbps, Codec, Encoder, RateControl, ConstantQuality, MaxBitrateMbps, EncoderSpeed, PerformanceMode,
        KeepSeconds, ShowCursor, RecordingMode,
        CaptureSystemAudio, AudioMode, CaptureMicrophone, AudioTracks.Key(AudioRows, SeparateAudioTracks, AudioBitrateKbps),
        MicrophoneDeviceId, MicNoiseSuppression, MicNoiseGate, MicNoiseGateDb, MicGainDb, MicAutoLevel, MonoMicrophone, PushToTalk, SeparateAudioTracks,
        FfmpegPath, CaptureSource, CaptureDevice, CaptureDeviceMode, CaptureAudioDeviceId, CaptureHdr);

    // The replay storage's whole say.
    [JsonIgnore]
    public string StorageKey => string.Join('|', ReplayStorage, ReplayDrive);

    // Everything the camera overlay is built from.
    [JsonIgnore]
    public string CameraKey => string.Join('|',
        CameraEnabled, CameraDevice, CameraMode, CameraRotation, CameraMirror);

    /// <summary>
    /// Like the other Key strings, this joins values with '|', with booleans as True or False. Two
    /// snapshots whose keys match agree on every field listed.
    /// </summary>
    [JsonIgnore]
    public string VoiceKey => string.Join('|', VoiceClipping, CaptureMicrophone, MicrophoneDeviceId);

    /// <summary>
    /// Deep copy by a JSON round trip. JsonIgnore'd values are recomputed, and the private
    /// freshInstall is not carried over, so a clone reads as an existing install.
    /// </summary>
    public Settings Clone() => JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(this, JsonOptions), JsonOptions);

    /// <summary>
    /// Public, so it can be run on an edited copy before it is compared or saved. It never throws
    /// on null lists, strings or dictionaries read from the file.
    /// </summary>
    public void Normalize()
    {
        // A fresh instance supplies initializer values for resets. Its QualityPreset and
        // ReplayStorage are null, which is why those two are derived rather than copied from it.
        var defaults = new Settings();
        BufferSeconds = Math.Clamp(BufferSeconds, 5, 1200);
        if (ReplayStorage is not ("auto" or "ram" or "disk"))
            ReplayStorage = InMemoryBuffer ? "ram" : "disk";
        AudioRows = (AudioRows ?? []).Where(r => r != null && !string.IsNullOrWhiteSpace(r.Kind)).ToList();
        if (AudioRows.Count == 0)
        {
            // The split layout from AudioMode counts only for existing files; a fresh install
            // always gets the default rows.
            AudioRows = AudioTracks.Defaults(
                !freshInstall && AudioMode == "split",
                SeparateAudioTracks,
                CaptureSystemAudio);
            // The mixer note counts as already shown unless an existing file used the split mode.
            MixerNoteShown = freshInstall || AudioMode != "split";
        }
        foreach (var row in AudioRows)
        {
            row.Volume = Math.Clamp(row.Volume, 0, 2);
            row.Label ??= "";
            row.Target ??= "";
        }
        if (AudioBitrateKbps is not (128 or 160 or 192 or 256 or 320))
            AudioBitrateKbps = 192;
        CameraDevice ??= "";
        CameraMode ??= "";
        if (CameraRotation is not (0 or 90 or 180 or 270))
            CameraRotation = 0;
        CameraLayout = CameraLayout is "corner" or "vertical" ? CameraLayout : "corner";
        CameraShape = CameraShape is "square" or "round" ? CameraShape : "square";
        CameraX = Math.Clamp(CameraX, 0, 1);
        CameraY = Math.Clamp(CameraY, 0, 1);
        CameraSize = Math.Clamp(CameraSize, 0.1, 0.5);
        CameraSplit = Math.Clamp(CameraSplit, 0.15, 0.6);
        CameraDelayMs = Math.Clamp(CameraDelayMs, -500, 500);
        ShareTags ??= "";
        ShareVerticalFor ??= [];
        ShareLastTargets ??= [];
        ShareCropPosition = Math.Clamp(ShareCropPosition, 0, 1);
        ShareFill = ShareFill is "crop" or "blur" ? ShareFill : "crop";
        DiscordMb = DiscordMb is 0 or 10 or 50 or 500 ? DiscordMb : 10;
        KeepSharedDays = Math.Clamp(KeepSharedDays, 0, 365);
        if (NewSince == default) NewSince = DateTime.Now;
        FirstRunDone ??= !freshInstall;
        Language ??= "";
        // Preset is derived from the raw Resolution, Fps and BitrateMbps before they are clamped
        // below.
        QualityPreset = QualityPreset is "auto" or "low" or "standard" or "high" or "custom"
            ? QualityPreset : QualityPicker.PresetFor(Resolution, Fps, BitrateMbps);
        Fps = Math.Clamp(Fps, 10, 240);
        RateControl = RateControl is "bitrate" or "quality" ? RateControl : "bitrate";
        Player = Player is "pov" or "windows" ? Player : "pov";
        CaptionsModel = CaptionsModel is "base" or "small" or "turbo" ? CaptionsModel : "base";
        CaptionsVoices = CaptionsVoices is "mic" or "mic+voice" ? CaptionsVoices : "mic";
        CaptionsLanguage = string.IsNullOrWhiteSpace(CaptionsLanguage) ? "auto" : CaptionsLanguage.Trim().ToLowerInvariant();
        PlayerDecode = PlayerDecode is "auto" or "gpu" or "cpu" ? PlayerDecode : "auto";
        ConstantQuality = Math.Clamp(ConstantQuality, 15, 35);
        MaxBitrateMbps = Math.Clamp(MaxBitrateMbps, 0, 300);
        EncoderSpeed = Math.Clamp(EncoderSpeed, 1, 5);
        BitrateMbps = Math.Clamp(BitrateMbps, 1, 200);
        MonitorIndex = Math.Max(0, MonitorIndex);
        MicNoiseGateDb = Math.Clamp(MicNoiseGateDb, -80, 0);
        MicGainDb = Math.Clamp(MicGainDb, -20, 20);
        SoundVolume = Math.Clamp(SoundVolume, 0, 100);
        AutoClipSeconds = Math.Clamp(AutoClipSeconds, 5, 120);
        if (Encoder == "x264") Encoder = "cpu"; // the value it had before it was named cpu
        CaptureMode = CaptureMode is "game" or "monitor" ? CaptureMode : defaults.CaptureMode;
        CaptureSource = CaptureSource is "pc" or "card" or "auto" ? CaptureSource : defaults.CaptureSource;
        CaptureHdr = CaptureHdr is "auto" or "on" or "off" ? CaptureHdr : defaults.CaptureHdr;
        CaptureDevice ??= "";
        CaptureDeviceMode ??= "";
        CaptureAudioDeviceId ??= "";
        ConsoleGame = (ConsoleGame ?? "").Trim();
        // Keeps the first 12 distinct names in file order.
        ConsoleGames = (ConsoleGames ?? [])
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToList();
        GunshotMode = GunshotMode is "off" or "picked" or "all" ? GunshotMode : defaults.GunshotMode;
        GunshotGames ??= [];
        GunshotSensitivity = GunshotSensitivity is "low" or "medium" or "high"
            ? GunshotSensitivity : defaults.GunshotSensitivity;
        WatermarkPosition = WatermarkPosition is "tl" or "tr" or "center" or "bl" or "br"
            ? WatermarkPosition : defaults.WatermarkPosition;
        Resolution = Resolution is "native" or "2160p" or "1440p" or "1080p" or "720p" or "480p" or "360p"
            ? Resolution : defaults.Resolution;
        RecordingMode = RecordingMode is "manual" or "session" or "off"
            ? RecordingMode : defaults.RecordingMode;
        StorageLimitGb = Math.Max(0, StorageLimitGb);
        Hotkey ??= "";
        ScreenshotHotkey ??= "";
        SessionHotkey ??= "";
        SessionPauseHotkey ??= "";
        SwitchGameHotkey ??= "";
        BookmarkHotkey ??= "";
        ToggleRecordingHotkey ??= "";
        ExtraClipHotkeys = (ExtraClipHotkeys ?? [])
            .Where(h => h != null)
            .ToList();
        ScreenCaptureGames = (ScreenCaptureGames ?? [])
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var h in ExtraClipHotkeys)
        {
            h.Keys ??= "";
            h.Seconds = Math.Clamp(h.Seconds, 5, 1200);
        }
        Codec = Codec is "h264" or "hevc" or "av1" ? Codec : defaults.Codec;
        AudioMode = AudioMode is "split" or "system" ? AudioMode : defaults.AudioMode;
        Encoder = Encoder is "auto" or "nvenc" or "amf" or "qsv" or "cpu" ? Encoder : defaults.Encoder;
        if (string.IsNullOrWhiteSpace(ClipsFolder))
            ClipsFolder = DefaultClipsFolder; // empty was possible by hand-editing settings.json before Browse checked it
        if (string.IsNullOrWhiteSpace(PushToTalkKey))
            PushToTalkKey = defaults.PushToTalkKey;
        LivePlatform = LivePlatform is "twitch" or "youtube" or "kick" ? LivePlatform : defaults.LivePlatform;
        LiveQuality = LiveQuality is "720p30" or "720p60" or "1080p60" ? LiveQuality : defaults.LiveQuality;
        LiveMonitor = Math.Max(-1, LiveMonitor);
        LiveChannel = (LiveChannel ?? "").Trim();
        // Normalize keeps only the three known platforms and removes exact duplicates in order.
        LivePlatforms = (LivePlatforms ?? [])
            .Where(p => p is "twitch" or "youtube" or "kick")
            .Distinct()
            .ToList();
        // Keeps the legacy single-platform field in step with the list's head.
        if (LivePlatforms.Count > 0)
            LivePlatform = LivePlatforms[0];
        // Normalize drops unknown platform keys and trims each value, turning null into empty.
        LiveChannels = (LiveChannels ?? new Dictionary<string, string>())
            .Where(kv => kv.Key is "twitch" or "youtube" or "kick")
            .ToDictionary(kv => kv.Key, kv => (kv.Value ?? "").Trim());
        // Moves a legacy channel into the map: LivePlatform "twitch" with LiveChannel "a" and no
        // twitch key gives LiveChannels["twitch"] = "a". An existing key wins.
        if (LiveChannel.Length > 0 && !LiveChannels.ContainsKey(LivePlatform))
            LiveChannels[LivePlatform] = LiveChannel;
        LiveHotkey ??= "";
        GameExecutables ??= [];
        ExtraLibraryFolders ??= [];
        IgnoredExecutables ??= [];
        RecordWindow = (RecordWindow ?? "").Trim();
        // A display name without a window is cleared.
        RecordWindowName = RecordWindow.Length == 0 ? "" : (RecordWindowName ?? "").Trim();
        // A missing name falls back to the file name without extension: "C:\Games\foo.exe" gives
        // "foo".
        if (RecordWindow.Length > 0 && RecordWindowName.Length == 0)
            RecordWindowName = Path.GetFileNameWithoutExtension(RecordWindow);
        MoreRecordWindows = RecordWindow.Length == 0
            ? []
            : (MoreRecordWindows ?? [])
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Exe) && !a.Exe.Equals(RecordWindow, StringComparison.OrdinalIgnoreCase))
                .GroupBy(a => a.Exe, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .Take(MaxPickedApps - 1)
                .ToList();
    }

    /// <summary>
    /// Normalize leaves only "native" to reach the default arm, and (0, 0) there means no scaling.
    /// </summary>
    public (int Width, int Height) TargetSize => Resolution switch
    {
        "2160p" => (3840, 2160),
        "1440p" => (2560, 1440),
        "1080p" => (1920, 1080),
        "720p" => (1280, 720),
        "480p" => (854, 480),
        "360p" => (640, 360),
        _ => (0, 0), // native — keep the source resolution
    };

    /// <summary>
    /// The Windows drive's root plus POV, for example C:\POV. C:\ is used when GetPathRoot returns
    /// null.
    /// </summary>
    public static string DefaultClipsFolder { get; } =
        Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\", "POV");

    /// <summary>
    /// The user's Videos folder plus POV.
    /// </summary>
    public static string FallbackClipsFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "POV");

    /// <summary>
    /// The roaming application-data folder plus POV. Save creates this folder before each write.
    /// </summary>
    public static string AppDataDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "POV");

    /// <summary>
    /// Static initializers run in textual order, so AppDataDir is already set here. Placing this
    /// line above it would pass null to Path.Combine, which throws.
    /// </summary>
    public static string FilePath { get; } = Path.Combine(AppDataDir, "settings.json");

    /// <summary>
    /// Shared by Load, Save and Clone. Apart from indentation these are the default options, so
    /// JSON names match the property names exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
