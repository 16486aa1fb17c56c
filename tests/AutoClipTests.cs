using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Xunit;

namespace POV.Tests;

// Clips saved without a key press: game events (AutoClipper), spoken phrases (VoiceClipper) and the
// models those features download (ModelFiles).
public class AutoClipTests
{
    // A player's report as CS2's game state integration posts it: the provider is the one playing.
    private static string Cs2(string player, int kills, int deaths, int mvps) =>
        $$"""{"provider":{"name":"Counter-Strike 2","steamid":"7656"},"player":{"steamid":"{{player}}","match_stats":{"kills":{{kills}},"deaths":{{deaths}},"mvps":{{mvps}} } } }""";

    [Theory]
    // The first report only sets the count; the next kill is a clip.
    [InlineData(false, new[] { "7656:0:0:0", "7656:1:0:0" }, "Kill")]
    // A kill that brings the round's MVP is one clip, the MVP.
    [InlineData(false, new[] { "7656:0:0:0", "7656:1:0:1" }, "MVP")]
    // Deaths are clipped only when asked for.
    [InlineData(true, new[] { "7656:0:0:0", "7656:0:1:0" }, "Death")]
    [InlineData(false, new[] { "7656:0:0:0", "7656:0:1:0" }, null)]
    // A spectated player's kills are not ours, and coming back starts the count again.
    [InlineData(false, new[] { "7656:0:0:0", "9999:3:0:0", "7656:1:1:0" }, null)]
    // A new match starts from lower counts.
    [InlineData(false, new[] { "7656:5:2:1", "7656:0:0:0" }, null)]
    public async Task A_posted_game_event_becomes_a_clip_request(bool deaths, string[] reports, string? expected)
    {
        var library = Directory.CreateTempSubdirectory("pov-steam-").FullName;
        var csgo = Path.Combine(library, "steamapps", "common", "Counter-Strike Global Offensive", "game", "csgo");
        Directory.CreateDirectory(csgo);
        AutoClipper.SteamLibraries = () => [library];
        var settings = new Settings { AutoClipEnabled = true, AutoClipCs2 = true, AutoClipDota2 = true, AutoClipDeaths = deaths };
        var asked = new List<string>();
        var config = Path.Combine(csgo, "cfg", "gamestate_integration_pov.cfg");
        using (var clipper = new AutoClipper(() => settings, _ => { }, tag => { lock (asked) asked.Add(tag); return Task.CompletedTask; }))
        {
            clipper.Start();
            // The game reads where to post from the config; Dota 2 isn't installed, so gets none.
            var uri = Regex.Match(File.ReadAllText(config), "\"uri\"\\s+\"([^\"]+)\"").Groups[1].Value;
            Assert.StartsWith("http://127.0.0.1:", uri);
            Assert.False(Directory.Exists(Path.Combine(library, "steamapps", "common", "dota 2 beta")));
            using var http = new HttpClient();
            foreach (var report in reports)
            {
                var f = report.Split(':');
                using var answer = await http.PostAsync(uri, new StringContent(Cs2(f[0], int.Parse(f[1]), int.Parse(f[2]), int.Parse(f[3]))));
                Assert.True(answer.IsSuccessStatusCode);
            }
        }
        Assert.Equal(expected is null ? [] : [expected], asked);
        // The uninstall takes the config out again.
        AutoClipper.RemoveGsiConfigs();
        Assert.False(File.Exists(config));
        Directory.Delete(library, true);
    }

    // A libvosk that says what the test tells it to: each utterance ends with the result given.
    private const string FakeVoskSource = """
        #include <string.h>
        static char said[4096]; static int ready; static int handle;
        void fake_vosk_say(const char *json) { strncpy(said, json, sizeof said - 1); ready = 1; }
        void vosk_set_log_level(int level) { }
        void *vosk_model_new(const char *path) { return &handle; }
        void vosk_model_free(void *model) { }
        void *vosk_recognizer_new_grm(void *model, float rate, const char *grammar) { return &handle; }
        void vosk_recognizer_set_words(void *recognizer, int words) { }
        int vosk_recognizer_accept_waveform_s(void *recognizer, const short *data, int length) { int r = ready; ready = 0; return r; }
        const char *vosk_recognizer_result(void *recognizer) { return said; }
        void vosk_recognizer_free(void *recognizer) { }
        """;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Say([MarshalAs(UnmanagedType.LPUTF8Str)] string json);

    // Built once with the system's C compiler and handed to the Vosk stand-in in place of libvosk.
    private static readonly Lazy<Say> FakeVosk = new(() =>
    {
        var dir = Directory.CreateTempSubdirectory("pov-vosk-").FullName;
        File.WriteAllText(Path.Combine(dir, "fake.c"), FakeVoskSource);
        var lib = Path.Combine(dir, "libfakevosk.so");
        using (var cc = Process.Start(new ProcessStartInfo("cc", ["-shared", "-fPIC", "-o", lib, Path.Combine(dir, "fake.c")]))!)
        {
            cc.WaitForExit();
            Assert.True(cc.ExitCode == 0, "cc could not build the fake libvosk");
        }
        var handle = NativeLibrary.Load(lib);
        NativeLibrary.SetDllImportResolver(typeof(Vosk.Model).Assembly, (name, _, _) => name == "libvosk" ? handle : IntPtr.Zero);
        return Marshal.GetDelegateForFunctionPointer<Say>(NativeLibrary.GetExport(handle, "fake_vosk_say"));
    });

    [Theory]
    [InlineData(new[] { """{"text":"clip that","result":[{"word":"clip","conf":0.9},{"word":"that","conf":0.8}]}""" }, true, 1)]
    // Other speech comes out as "[unk]", or as more than the phrase.
    [InlineData(new[] { """{"text":"[unk]"}""" }, true, 0)]
    [InlineData(new[] { """{"text":"clip that later"}""" }, true, 0)]
    [InlineData(new[] { """{"text":""}""" }, true, 0)]
    // A phrase matched out of near-silence is not speech.
    [InlineData(new[] { """{"text":"save that"}""" }, false, 0)]
    // Said twice within three seconds, it saves once.
    [InlineData(new[] { """{"text":"clip it"}""", """{"text":"clip it"}""" }, true, 1)]
    public void VoiceClipper_saves_on_its_phrases_alone(string[] results, bool loud, int saves)
    {
        var say = FakeVosk.Value;
        var heard = 0;
        using var clipper = new VoiceClipper(() => heard++, _ => { });
        // Start would open the microphone; the recognizer it makes is set up the same way here.
        var model = new Vosk.Model("model");
        Field("model").SetValue(clipper, model);
        Field("recognizer").SetValue(clipper, Method("NewRecognizer").Invoke(clipper, [model]));
        var accept = Method("Accept");
        // 0.2 s blocks at 16 kHz: one to be heard, then one that ends the utterance.
        var block = Enumerable.Repeat((short)(loud ? 16000 : 3), 3200).ToArray();
        foreach (var result in results)
        {
            accept.Invoke(clipper, [block, block.Length]);
            say(result);
            accept.Invoke(clipper, [block, block.Length]);
        }
        Assert.Equal(saves, heard);
    }

    private static FieldInfo Field(string name) => typeof(VoiceClipper).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!;
    private static MethodInfo Method(string name) => typeof(VoiceClipper).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!;

    // Data/gunshot-peak.onnx stands in for YAMNet: input [1, 15600] float, output [1, 521] float,
    // where class 421 ("Gunshot, gunfire") scores the peak of the window's absolute value and every
    // other class 0 (Abs, ReduceMax over axis 1, times a one-hot constant). It was made once with
    // Debian's python3-onnx (onnx.helper.make_graph, opset 13).
    [Fact]
    public async Task GunshotClipper_saves_one_clip_for_a_loud_fight_and_none_for_quiet()
    {
        // The add-on as it lies installed; its native files only need to exist, as the tests'
        // own onnxruntime package brings the library.
        var folder = Addons.Folder(Addons.Gunshot);
        foreach (var file in Addons.Gunshot.Files)
        {
            var path = Path.Combine(folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (file.EndsWith(".onnx")) File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "gunshot-peak.onnx"), path, true);
            else File.WriteAllBytes(path, []);
        }
        // KeepSeconds 36: the fight is saved 2 s after its first shot (see OnShot).
        var settings = new Settings { AutoClipEnabled = true, GunshotMode = "all", BufferSeconds = 36 };
        var log = new List<string>();
        var saves = new List<(int, int)>();
        var saved = new TaskCompletionSource();
        using var clipper = new GunshotClipper(() => settings, line => { lock (log) log.Add(line); },
            (length, dropEnd) => { lock (saves) saves.Add((length, dropEnd)); saved.TrySetResult(); return Task.CompletedTask; });
        var game = CaptureTarget.ForGame(new GameInfo(1, "game.exe", "Game", 0), 0);
        // 0.1 s blocks of 48 kHz stereo, fed four times faster than the recorder does.
        void Feed(float level, int blocks)
        {
            var block = new float[9600];
            for (int i = 0; i < block.Length; i++) block[i] = level * MathF.Sin(i / 2 * 2 * MathF.PI * 440 / 48000);
            for (int b = 0; b < blocks; b++)
            {
                clipper.Feed(game, block, block.Length);
                Thread.Sleep(25);
            }
        }
        Feed(0.01f, 20);
        await Task.Delay(500);
        Assert.Contains("gunshot detection: listening to Game", log);
        Assert.Empty(saves);
        Feed(0.8f, 10);
        Feed(0, 10);
        await saved.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Task.Delay(1000);
        Assert.Contains("gunshot detection: fight started", log);
        Assert.Single(saves);
    }

    [Theory]
    // As the settings' accuracy choices name them.
    [InlineData("base", "60 MB")]
    [InlineData("small", "190 MB")]
    [InlineData("turbo", "574 MB")]
    public void Model_sizes_read_as_the_settings_name_them(string choice, string size) =>
        Assert.Equal(size, ModelFiles.Captions(choice).SizeText);

    [Fact]
    public async Task A_damaged_model_download_is_refused_and_the_next_place_tried()
    {
        var dir = Directory.CreateTempSubdirectory("pov-models-").FullName;
        ModelFiles.Folder = Path.Combine(dir, "models");
        var good = Path.Combine(dir, "good.bin");
        var damaged = Path.Combine(dir, "damaged.bin");
        File.WriteAllBytes(good, [1, 2, 3, 4, 5, 6, 7, 8]);
        File.WriteAllBytes(damaged, [1, 2, 3, 4, 5, 6, 7, 9]);
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(good))).ToLowerInvariant();
        var onlyDamaged = new ModelFile("test", "test.bin", 8, sha, [new Uri(damaged).AbsoluteUri]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => ModelFiles.EnsureAsync(onlyDamaged, null, default));
        Assert.False(ModelFiles.Installed(onlyDamaged));
        Assert.Empty(Directory.GetFiles(ModelFiles.Folder));

        var both = onlyDamaged with { Urls = [new Uri(damaged).AbsoluteUri, new Uri(good).AbsoluteUri] };
        var path = await ModelFiles.EnsureAsync(both, null, default);
        Assert.Equal(File.ReadAllBytes(good), File.ReadAllBytes(path));
        Directory.Delete(dir, true);
    }
}
