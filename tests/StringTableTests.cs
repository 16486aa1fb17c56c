using System.Globalization;
using System.Text.RegularExpressions;
using Xunit;

namespace POV.Tests;

/// <summary>
/// The app's English table (POV/Lang/en.json, embedded as POV.Lang.en.json) against the keys
/// the app's code looks up. Loc loads the table once from the embedded resource, so these go
/// through the real embedding; a missing key comes back from Loc.T as the key itself.
/// </summary>
public class StringTableTests
{
    static readonly string Src = Path.Combine(Root.Dir, "POV", "src");

    /// <summary>Every Loc.T/F/N call whose key is a literal: the method, the key, and where the
    /// call's text goes on after the key (for F's arguments).</summary>
    static List<(string Method, string Key, string Text, int After)> Calls() =>
        Directory.EnumerateFiles(Src, "*.cs", SearchOption.AllDirectories).SelectMany(file =>
        {
            var text = File.ReadAllText(file);
            return Regex.Matches(text, @"\bLoc\.([TFN])\(\s*""([^""\\]+)""(?=\s*[,)])")
                .Select(m => (m.Groups[1].Value, m.Groups[2].Value, text, m.Index + m.Length));
        }).ToList();

    [Fact]
    public void Every_key_the_app_looks_up_has_an_English_string()
    {
        var calls = Calls();
        Assert.True(calls.Count > 1000, $"only {calls.Count} lookups found under {Src}");
        // Loc.N reads key.one / key.other, so a plural key is there when a count of 2 finds a form.
        var missing = calls.Where(c => c.Method == "N" ? Loc.N(c.Key, 2) == c.Key : Loc.T(c.Key) == c.Key)
            .Select(c => c.Key).Distinct().ToList();
        Assert.Empty(missing);
    }

    [Fact]
    public void Keys_built_from_English_names_have_English_strings()
    {
        // Settings' groups and sections (both copies of the list) and the albums page's smart
        // collections, slugged the way SettingsView.Slug and AlbumsPage do it.
        static string Slug(string name, int take = int.MaxValue) =>
            string.Join(".", Regex.Matches(name.ToLowerInvariant(), "[a-z0-9]+").Select(m => m.Value).Take(take));
        var keys = new List<string>();
        foreach (var file in new[] { "SettingsView.Sections.cs", "SettingsView.About.cs" })
            foreach (Match group in Regex.Matches(File.ReadAllText(Path.Combine(Src, file)), @"\(""([^""]+)"", new\[\] \{([^}]*)\}\)"))
            {
                keys.Add("settings.group." + Slug(group.Groups[1].Value));
                keys.AddRange(Regex.Matches(group.Groups[2].Value, @"""([^""]+)""").Select(m => "settings.section." + Slug(m.Groups[1].Value)));
            }
        keys.AddRange(Regex.Matches(File.ReadAllText(Path.Combine(Src, "CollectionPages.cs")), @"\(""\\u[0-9A-F]{4}"", ""([^""]+)""\)")
            .Select(m => "pages." + Slug(m.Groups[1].Value, 6)));
        Assert.True(keys.Count > 30, $"only {keys.Count} built keys found");
        Assert.Empty(keys.Where(k => Loc.T(k) == k).Distinct());
    }

    [Fact]
    public void Every_formatted_string_takes_the_arguments_its_call_passes()
    {
        // Loc.F swallows a FormatException and shows the raw string, so a placeholder past the
        // call's arguments, or a stray brace, would only show up on screen.
        var bad = Calls().Where(c => c.Method == "F")
            .Where(c => !Fits(Loc.T(c.Key), ArgCount(c.Text, c.After)))
            .Select(c => c.Key).Distinct().ToList();
        Assert.Empty(bad);
    }

    /// <summary>Formats with n numbers, and every argument appears in the English text.</summary>
    static bool Fits(string format, int n)
    {
        try
        {
            string.Format(CultureInfo.InvariantCulture, format, Enumerable.Repeat((object)1.5, n).ToArray());
        }
        catch (FormatException)
        {
            return false;
        }
        return Enumerable.Range(0, n).All(i => Regex.IsMatch(format, @"(?<!\{)\{" + i + "[,:}]"));
    }

    /// <summary>Counts the arguments after the key: commas at the call's own depth, outside
    /// strings and characters. A lone <c>new object[] { ... }</c> is the params array itself,
    /// so its items are the arguments.</summary>
    static int ArgCount(string text, int i)
    {
        int start = i, depth = 0, commas = 0;
        for (; ; i++)
        {
            var c = text[i];
            if (c is '"' or '\'')
                while (text[++i] != c)
                    if (text[i] == '\\') i++;
            if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0) break;
            else if (c == ',' && depth == 0) commas++;
        }
        var array = Regex.Match(text[start..i], @"^\s*,\s*new object\[\]\s*\{(.*)\}\s*$", RegexOptions.Singleline);
        return array.Success ? array.Groups[1].Value.Split(',').Length : commas;
    }
}
