extern alias setup;
using System.Text;
using Xunit;
using setup::POVSetup;

namespace POV.Tests;

public class SmallRulesTests
{
    [Fact]
    public void Crc32_matches_the_zip_check_value_and_runs_across_blocks()
    {
        Assert.Equal(0xCBF43926u, Crc32.Of(Encoding.ASCII.GetBytes("123456789")));
        var data = new byte[5000];
        new Random(7).NextBytes(data);
        // 3000 + 2000 bytes count only their first 4096, the same as one 4096-byte block.
        var blocks = new ReadOnlyMemory<byte>[] { data.AsMemory(0, 3000), data.AsMemory(3000) };
        Assert.Equal(Crc32.Of(data.AsSpan(0, 4096)), Crc32.OfFirst4K(blocks));
        Assert.Equal(0u, Crc32.OfFirst4K([]));
    }

    [Fact]
    public void Installer_normalizes_a_pasted_folder_into_a_POV_folder()
    {
        var parent = Path.Combine(Path.GetTempPath(), "Apps");
        Assert.Equal(Path.Combine(parent, "POV"), Installer.Normalize("  \"" + parent + "/\"  "));
        // A folder already called POV (in any case) is kept as it is.
        Assert.Equal(Path.Combine(parent, "pov"), Installer.Normalize(Path.Combine(parent, "pov")));
        Environment.SetEnvironmentVariable("POV_TEST_ROOT", parent);
        Assert.Equal(Path.Combine(parent, "POV"), Installer.Normalize("%POV_TEST_ROOT%"));
    }
}
