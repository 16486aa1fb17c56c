/*
 * Checks that the main program's Loc and the setup program's copy, reached through the setup
 * extern alias, agree on language choice and plural forms, and that every key the setup window
 * looks up has an entry. Root finds the repository by climbing from the test binary's folder, so
 * the key scan can read POVSetup's sources.
 */
extern alias setup;
using Xunit;
using SetupLoc = setup::POV.Loc;

namespace POV.Tests;

public class LocTests
{
    static readonly string[] Shipped = ["en", "de", "pt-BR", "zh-Hans", "zh-Hant"];

    [Theory]
    [InlineData("de-AT", "de")]          // parent chain
    [InlineData("pt-PT", "pt-BR")]       // a sibling region of the same language
    [InlineData("zh-HK", "zh-Hant")]     // Traditional Chinese reaches Hant through its parents
    [InlineData("zh-SG", "zh-Hans")]
    [InlineData("fr-FR", "en")]          // nothing of the language: English
    [InlineData("", "en")]
    [InlineData("xx-not-a-culture", "en")]
    public void Both_programs_pick_the_same_language(string culture, string expected)
    {
        Assert.Equal(expected, Loc.Resolve(culture, Shipped));
        Assert.Equal(expected, SetupLoc.Resolve(culture, Shipped));
    }

    /// <summary>
    /// Matching ignores case, and the result is the entry from the shipped list, not the caller's
    /// spelling.
    /// </summary>
    [Fact]
    public void A_match_keeps_the_shipped_spelling() =>
        Assert.Equal("pt-BR", Loc.Resolve("PT-br", Shipped));

    [Fact]
    public void Traditional_Chinese_never_lands_on_a_simplified_sibling() =>
        Assert.Equal("en", Loc.Resolve("zh-TW", ["en", "zh-CN"]));

    [Theory]
    [InlineData("en", 1, "one")]
    [InlineData("en", 0, "other")]
    [InlineData("fr", 0, "one")]
    [InlineData("ru", 21, "one")]
    [InlineData("ru", 22, "few")]
    [InlineData("ru", 12, "many")]
    [InlineData("pl", 1, "one")]
    [InlineData("pl", 21, "many")]
    [InlineData("ar", 2, "two")]
    [InlineData("ar", 100, "other")]
    [InlineData("ja", 1, "other")]
    [InlineData("pt-PT", 0, "other")]
    [InlineData("pt-BR", 0, "one")]
    public void Plural_forms_follow_the_language(string language, long n, string form)
    {
        Assert.Equal(form, Loc.PluralForm(language, n));
        Assert.Equal(form, SetupLoc.PluralForm(language, n));
    }

    [Fact]
    public void Setup_table_has_every_key_its_window_looks_up()
    {
        var src = Path.Combine(Root.Dir, "POVSetup", "src");
        // The regex takes the first string literal passed to Loc.T or Loc.F, so keys built at run
        // time go unseen; ui.on and ui.off are added by name.
        var keys = Directory.EnumerateFiles(src, "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(f), "Loc\\.[TF]\\(\"([^\"]+)\"")
                .Select(m => m.Groups[1].Value))
            .Concat(["ui.on", "ui.off"]).Distinct().ToList();
        // A scan matching nothing would let the next check pass with no keys tested.
        Assert.NotEmpty(keys);
        // A key counts as present only when T returns something other than the key itself.
        Assert.All(keys, k => Assert.NotEqual(k, SetupLoc.T(k)));
    }
}

static class Root
{
    // The repository root: the folder above tests/ that holds both programs.
    public static string Dir { get; } = Find();

    static string Find()
    {
        // Climbs parents until a folder holds both POV and POVSetup; passing the top without a
        // match reaches the throw.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "POV")) && Directory.Exists(Path.Combine(d.FullName, "POVSetup")))
                return d.FullName;
        throw new DirectoryNotFoundException("repository root");
    }
}
