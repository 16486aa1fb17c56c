using System.Reflection;
using Xunit;

namespace POV.Tests;

/// <summary>
/// POV.exe --selftest through SelfCheck.Main: listing, and a name it doesn't know. Waits for every
/// SelfCheck file to be in the build (they need the other issues' types).
/// </summary>
public class SelfCheckMainTests
{
    static string Report(params string[] args)
    {
        var file = Path.Combine(Path.GetTempPath(), "pov-selftest-" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            var code = SelfCheck.Main([.. args, "--out", file]);
            return code + "\n" + File.ReadAllText(file);
        }
        finally { File.Delete(file); }
    }

    [Theory]
    [InlineData("--selftest", "list")]
    [InlineData("--selftest")]           // no word after it, or an option: the list
    public void Listing_names_every_scenario_and_exits_0(params string[] args)
    {
        var report = Report(args);
        Assert.StartsWith("0\nScenarios: ", report.ReplaceLineEndings("\n"));
        // Every scenario method of the SelfCheck files, Task XxxAsync(Run), has its line.
        var scenarios = typeof(SelfCheck).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
            .Where(IsScenario)
            .ToList();
        Assert.True(scenarios.Count >= 31);
        var listed = report.ReplaceLineEndings("\n").Split('\n').Count(l => l.StartsWith("  ") && l.Contains(": "));
        Assert.Equal(scenarios.Count, listed);
        Assert.Contains("  crashchild: ", report);
    }

    // A method whose signature names a WPF type can't be read without WPF; no scenario does.
    static bool IsScenario(MethodInfo m)
    {
        try { return m.ReturnType == typeof(Task) && m.GetParameters() is [{ } p] && p.ParameterType == typeof(SelfCheck.Run); }
        catch (FileNotFoundException) { return false; }
    }

    [Fact]
    public void An_unknown_scenario_fails_with_exit_1()
    {
        var report = Report("--selftest", "no-such-thing").ReplaceLineEndings("\n");
        Assert.StartsWith("1\n", report);
        Assert.Contains("FAIL no-such-thing: no such scenario", report);
        Assert.Contains("1 of 1 scenario(s) FAILED", report);
    }
}
