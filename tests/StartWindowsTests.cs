using Xunit;

namespace POV.Tests;

/// <summary>
/// The windows and pages, followed from the start: what of them runs without WPF.
/// </summary>
public class StartWindowsTests
{
    /// <summary>The bug report sends the diagnostics block (BugReport.DiagnosticsText, which needs
    /// WPF for the recorder's state); the problems App recorded on the way (Problems.Add) are in it,
    /// so the report says what went wrong.</summary>
    [Fact]
    public void The_bug_reports_diagnostics_carry_the_recorded_problems()
    {
        Problems.Add("Recording stopped", "ffmpeg exited with code 1");

        var report = Diagnostics.Report(new Settings { ClipsFolder = Path.GetTempPath() }, null, "1.2.3");

        Assert.Contains("Recording stopped: ffmpeg exited with code 1", report);
    }
}
