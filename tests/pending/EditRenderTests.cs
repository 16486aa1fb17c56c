using System.Diagnostics;
using Xunit;

namespace POV.Tests;

// A real render with the ffmpeg on the PATH (CI installs Debian's).
public class EditRenderTests
{
    static string Ffmpeg()
    {
        var found = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(d => Path.Combine(d, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg"))
            .FirstOrDefault(File.Exists);
        Assert.True(found != null, "ffmpeg isn't on the PATH");
        return found!;
    }

    static async Task<string> TestClipAsync(string ffmpeg, string folder)
    {
        var clip = Path.Combine(folder, "source.mp4");
        var psi = new ProcessStartInfo(ffmpeg) { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=30:duration=4",
                     "-f", "lavfi", "-i", "sine=frequency=440:duration=4", "-c:v", "libx264", "-preset", "ultrafast",
                     "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", "-y", clip })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        await p.WaitForExitAsync();
        Assert.Equal(0, p.ExitCode);
        return clip;
    }

    [Fact]
    public async Task A_trimmed_cropped_two_clip_edit_renders_at_its_length_and_shape()
    {
        var ffmpeg = Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("pov-render-").FullName;
        try
        {
            var clip = await TestClipAsync(ffmpeg, folder);
            var project = new EditProject
            {
                Aspect = 1, Fill = "crop",
                Segments =
                {
                    new EditSegment { Path = clip, In = 0.5, Out = 1.5, Duration = 4, CropPosition = 0 },
                    new EditSegment { Path = clip, In = 2, Out = 3.5, Duration = 4 },
                },
            };
            var output = Path.Combine(folder, "edit.mp4");
            var result = await EditRender.ExportAsync(ffmpeg, project, output, (_, _) => { }, CancellationToken.None);
            Assert.True(result.Ok, result.Message);

            var info = await EditRender.ProbeAsync(ffmpeg, output);
            Assert.NotNull(info);
            Assert.Equal((240, 240), (info!.Width, info.Height));
            Assert.Equal(2.5, project.OutputDuration(), 3);
            Assert.InRange(info.Duration, 2.4, 2.6);
            Assert.Equal(new FileInfo(output).Length, result.Bytes);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task A_clip_that_cant_be_read_fails_the_export_without_a_file()
    {
        var ffmpeg = Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("pov-render-").FullName;
        try
        {
            var broken = Path.Combine(folder, "broken.mp4");
            File.WriteAllText(broken, "not a video");
            var project = new EditProject { Segments = { new EditSegment { Path = broken, In = 0, Out = 2, Duration = 2 } } };
            var output = Path.Combine(folder, "edit.mp4");
            var result = await EditRender.ExportAsync(ffmpeg, project, output, (_, _) => { }, CancellationToken.None);
            Assert.False(result.Ok);
            Assert.False(File.Exists(output));
        }
        finally { Directory.Delete(folder, true); }
    }
}
