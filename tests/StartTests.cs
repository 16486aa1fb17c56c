using Xunit;

namespace POV.Tests;

/// <summary>What Program.Main does before it builds the app, which runs without WPF.</summary>
public class StartTests
{
    [Theory]
    [InlineData(new[] { "--selftest" }, true)]
    [InlineData(new[] { "--SELFTEST", "list" }, true)]           // any case
    [InlineData(new[] { "--out", "x.txt", "--selftest" }, true)] // anywhere in the list
    [InlineData(new string[0], false)]
    [InlineData(new[] { "--veloapp-updated" }, false)]
    public void The_self_test_is_asked_for_by_its_flag_alone(string[] args, bool requested) =>
        Assert.Equal(requested, SelfCheck.Requested(args));

    [Fact]
    public void With_no_update_waiting_the_start_goes_on_and_writes_no_attempt()
    {
        var marker = Path.Combine(Settings.AppDataDir, "update-attempt.txt");
        if (File.Exists(marker)) File.Delete(marker);
        // Not installed by Velopack here, so there is nothing to apply: it returns, never throws.
        Updater.ApplyPendingAtStartup(["--some-arg"]);
        Assert.False(File.Exists(marker));
    }
}
