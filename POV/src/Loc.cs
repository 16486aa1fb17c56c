using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows.Markup;

namespace POV;

/// <summary>
/// String translations, read from embedded JSON resources.
///
/// English is the fallback, so a missing translation entry degrades to English rather
/// than to a raw key.
/// </summary>
public static class Loc
{
    public static event Action? Changed;

    public const string English = "en";

    /// <summary>Puts the ON/OFF labels into a resource dictionary for templates that
    /// reference them.</summary>
    public static void ApplyTo(System.Windows.ResourceDictionary resources)
    {
        resources["Loc.On"] = T("ui.on");
        resources["Loc.Off"] = T("ui.off");
    }

    public static string Language { get; private set; } = English;

    /// <summary>
    /// This must stay above current, because static fields initialize in textual order. A missing
    /// English resource leaves an empty table, so T falls back to raw keys.
    /// </summary>
    static Dictionary<string, string> english = Load(English) ?? new();
    static Dictionary<string, string> current = english;
    static bool Mirror;

    /// <summary>
    /// <paramref name="language"/> is a tag from <see cref="Languages"/>, a .NET culture
    /// name used to fall back to a related language ("de-AT", "fr"), or "qps" for the
    /// pseudolocalization build every <c>T()</c> result runs through so hard-coded
    /// English stands out ("qps-mirror" also lays out right to left).
    /// </summary>
    public static void Use(string language)
    {
        // Pseudo mode transforms the English table. Mirror forces right to left whatever the
        // language.
        Pseudo = language is "qps" or "qps-mirror";
        Mirror = language == "qps-mirror";
        if (Pseudo)
            language = English;
        // A blank language follows the operating system's UI culture.
        var resolved = Resolve(string.IsNullOrWhiteSpace(language) ? CultureInfo.CurrentUICulture.Name : language, Languages);
        // When resolved is English, the cached table is reused. If a table fails to load, English
        // is used instead.
        current = resolved == English ? english : Load(resolved) ?? english;
        // The check is a reference comparison, so a fallback to the English table reports "en"
        // rather than the requested tag.
        Language = current == english ? English : resolved;
        // This is raised after all state is updated, so handlers read the new language.
        Changed?.Invoke();
    }

    /// <summary>
    /// Only the primary subtag is tested, so "ar-EG" also lays out right to left.
    /// </summary>
    public static bool RightToLeft => Mirror || Language.Split('-')[0] is "ar" or "he" or "fa" or "ur";

    /// <summary>Specific enough for per-language number/date formatting (zh must become
    /// zh-CN before ".ToString(CultureInfo.CurrentCulture)" does anything useful).</summary>
    public static string CultureName => Language switch
    {
        "zh-Hans" => "zh-CN",
        "zh-Hant" => "zh-TW",
        "pt-BR" => "pt-BR",
        "ar" => "ar-SA",
        "ja" => "ja-JP",
        "ko" => "ko-KR",
        _ => Language,
    };

    /// <summary>
    /// Picks a bundled language for the requested one. Walks up the culture's parent
    /// chain first (de-AT finds de, en-GB finds en), then falls back on a bundled
    /// regional variant of the same language (pt finds pt-BR), except for traditional
    /// Chinese.
    /// </summary>
    public static string Resolve(string cultureName, IReadOnlyCollection<string> available)
    {
        // Matching ignores case. Exact returns the bundled spelling, because that spelling names
        // the resource.
        bool Has(string code) => available.Contains(code, StringComparer.OrdinalIgnoreCase);
        string Exact(string code) => available.First(b => b.Equals(code, StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrWhiteSpace(cultureName))
            return English;
        try
        {
            // The walk stops at the invariant culture, whose Name is empty. For example, "de-AT"
            // tries "de-AT" and then "de".
            for (var c = CultureInfo.GetCultureInfo(cultureName); !string.IsNullOrEmpty(c.Name); c = c.Parent)
            {
                if (Has(c.Name))
                    return Exact(c.Name);
            }

            var asked = CultureInfo.GetCultureInfo(cultureName);
            var language = asked.TwoLetterISOLanguageName;
            // Traditional Chinese requests never borrow a regional sibling such as "zh-CN". They
            // fall back to English instead.
            if (!asked.Name.Contains("Hant", StringComparison.OrdinalIgnoreCase) && asked.Name is not ("zh-TW" or "zh-HK" or "zh-MO"))
            {
                // Only "language-region" tags with a two-letter region qualify. "pt-BR" qualifies,
                // "zh-Hans" does not. The first match in list order wins.
                if (available.FirstOrDefault(a =>
                    a.Split('-') is [var l, var r]
                    && r.Length == 2
                    && l.Equals(language, StringComparison.OrdinalIgnoreCase)) is { } sibling)
                    return sibling;
            }
        }
        // An unknown culture name falls back to English.
        catch (CultureNotFoundException) { }
        return English;
    }

    /// <summary>
    /// Lookup chain: selected language, English, then the key itself. The key doubles as
    /// readable fallback text during development.
    /// </summary>
    public static string T(string key)
    {
        var s = (current.TryGetValue(key, out var t) ? t : english.TryGetValue(key, out var e) ? e : key);
        // Pseudo text is applied after the fallback, so even raw keys come out bracketed.
        return !Pseudo ? s : PseudoText(s);
    }

    public static bool Pseudo { get; private set; }

    /// <summary>
    /// ASCII vowels and a few consonants become accented look-alikes, the text is padded
    /// by about a third so fixed-width layouts show whether they can hold longer
    /// translations, and the whole string is bracketed so truncation is visible too.
    /// Placeholders like {0} are left alone or formatting would break.
    /// </summary>
    public static string PseudoText(string text)
    {
        var p = new System.Text.StringBuilder("[");
        int depth = 0;
        foreach (var c in text)
        {
            // Depth tracks braces, so text inside a placeholder like {0:N2} keeps its letters. The
            // two lookup strings must stay the same length and aligned.
            if (c == '{') depth++;
            if (c == '}') depth = Math.Max(0, depth - 1);
            int i = depth == 0 ? "aceinoruyAEIOU".IndexOf(c) : -1;
            p.Append(i >= 0 ? "àçéîñöřüýÀÉÎÖÜ"[i] : c);
        }
        // For example, "Next" has length 4, giving ceil(1.2) = 2 tildes: "[Néxt ~~]". An empty
        // string still gets one tilde: "[ ~]".
        int extra = (int)Math.Ceiling(text.Length * 0.3);
        return p.Append(' ').Append(new string('~', Math.Max(1, extra))).Append(']').ToString();
    }

    /// <summary>
    /// <c>T</c> run through <c>string.Format</c> with the current UI culture, for
    /// strings that take a number or a name (rating counts, "Language: {0}").
    /// </summary>
    public static string F(string key, params object?[] args)
    {
        var format = T(key);
        try
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            // A mis-typed translation must not take the row down with it.
            return format;
        }
    }

    public static string N(string key, long count)
    {
        // Each table is read with its own language's plural rules. English may need "one" where
        // the current language chose "few".
        string form = PluralForm(Language, count), englishForm = PluralForm(English, count);
        // This tries key.form, then key.other, in the current table and then in English. For
        // example, in Russian a count of 21 tries "clips.one".
        var format = Lookup(current, key, form) ?? Lookup(english, key, englishForm);
        if (format is null)
            return key;
        try
        {
            // The count is the only argument, so it fills {0}.
            return string.Format(CultureInfo.CurrentCulture, format, count);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    static string? Lookup(Dictionary<string, string> table, string key, string form) =>
        table.TryGetValue(key + "." + form, out var found) || table.TryGetValue(key + ".other", out found) ? found : null;

    /// <summary>
    /// CLDR plural category for an integer count.
    /// </summary>
    public static string PluralForm(string language, long n)
    {
        long a = Math.Abs(n);
        // Examples under the Russian and Polish rules: 21 gives mod10 1 and mod100 21; 12 has
        // mod100 12 and falls to "many"; 22 is "few".
        int mod100 = (int)(a % 100), mod10 = (int)(a % 10);
        // French treats 0 and 1 as "one". Portuguese tags other than "pt" and "pt-BR" use the
        // default rule. In Arabic, 100 has mod100 0 and so is "other".
        return language.Split('-')[0].ToLowerInvariant() switch
        {
            // CJK, Korean, Vietnamese, Thai, Indonesian: the only form is "other".
            "zh" or "ja" or "ko" or "vi" or "th" or "id" => "other",
            "fr" when a <= 1 => "one",
            "fr" => "other",
            "pt" when language.Equals("pt-BR", StringComparison.OrdinalIgnoreCase) || language == "pt"
                => a <= 1 ? "one" : "other",
            "ru" or "uk" when mod10 == 1 && mod100 != 11 => "one",
            "ru" or "uk" when mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14 => "few",
            "ru" or "uk" => "many",
            "pl" when a == 1 => "one",
            "pl" when mod10 is >= 2 and <= 4 && mod100 is < 12 or > 14 => "few",
            "pl" => "many",
            "ar" => a == 0 ? "zero" : a == 1 ? "one" : a == 2 ? "two" : mod100 is >= 3 and <= 10 ? "few" : mod100 is >= 11 and <= 99 ? "many" : "other",
            _ => a == 1 ? "one" : "other",
        };
    }

    /// <summary>
    /// This is computed once, when the type initializes.
    /// </summary>
    public static IReadOnlyList<string> Languages { get; } = FindLanguages();

    /// <summary>The embedded translation table for a language, or null if none is
    /// bundled.</summary>
    public static Dictionary<string, string>? Load(string language)
    {
        // The tag is used verbatim in the resource name, so its case must match the file name.
        using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"POV.Lang.{language}.json");
        return stream is null ? null : Parse(stream);
    }

    /// <summary>
    /// Translation tables may carry comments; they are skipped.
    /// </summary>
    public static Dictionary<string, string> Parse(Stream json) =>
        new(JsonSerializer.Deserialize<Dictionary<string, string>>(json,
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip }) ?? new(), StringComparer.Ordinal);

    static List<string> FindLanguages()
    {
        var languages = typeof(Loc).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("POV.Lang.", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n["POV.Lang.".Length..^".json".Length])
            .OrderBy(n => n == English ? "" : n, StringComparer.Ordinal)
            .ToList();
        // English is always listed, even without a resource, because every lookup falls back to
        // it.
        if (!languages.Contains(English))
            languages.Insert(0, English);
        return languages;
    }
}

/// <summary>
/// Markup extension that looks up a translated string when the markup is loaded:
/// <code>
/// &lt;Window xmlns:local="clr-namespace:POV"&gt;
///   &lt;Button Content="{local:T button.next}"/&gt;
/// &lt;/Window&gt;
/// </code>
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>
    /// This lets the positional form {local:T button.next} set Key.
    /// </summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public TExtension() { }
    public TExtension(string key) => Key = key;

    /// <summary>
    /// This resolves once, at load. A later Use does not update strings that were already provided.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Key);
}

/// <summary>RightToLeft-aware layout helpers for code-built panels.</summary>
public static class LocUi
{
    public static System.Windows.FlowDirection Direction => Loc.RightToLeft ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;

    static bool hooked;

    /// <summary>
    /// Registers class handlers so every window gets the current language and flow
    /// direction when it loads, while images, clip players and directional icon glyphs
    /// keep their orientation.
    /// </summary>
    public static void Hook()
    {
        // Registering the class handlers a second time would run every handler twice per element.
        if (hooked)
            return;
        hooked = true;
        // Direction is set on Loaded, so windows that are already loaded keep the old direction
        // after Use.
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Window), System.Windows.FrameworkElement.LoadedEvent,
            (System.Windows.RoutedEventHandler)((s, _) => Apply((System.Windows.Window)s)));
        // Images are never mirrored.
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.Image), System.Windows.FrameworkElement.LoadedEvent,
            (System.Windows.RoutedEventHandler)((s, _) =>
            {
                if (Loc.RightToLeft)
                    ((System.Windows.Controls.Image)s).FlowDirection = System.Windows.FlowDirection.LeftToRight;
            }));
        // Neither is the clip player.
        System.Windows.EventManager.RegisterClassHandler(typeof(POV.Playback.ClipPlayer), System.Windows.FrameworkElement.LoadedEvent,
            (System.Windows.RoutedEventHandler)((s, _) =>
            {
                if (Loc.RightToLeft)
                    ((System.Windows.FrameworkElement)s).FlowDirection = System.Windows.FlowDirection.LeftToRight;
            }));
        // Only the icon font's direction-bearing glyphs (chevrons, arrows, carets),
        // detected by font family rather than a hardcoded list of each glyph's meaning.
        System.Windows.EventManager.RegisterClassHandler(typeof(System.Windows.Controls.TextBlock), System.Windows.FrameworkElement.LoadedEvent,
            (System.Windows.RoutedEventHandler)((s, _) => MirrorGlyph((System.Windows.Controls.TextBlock)s)));
    }

    /// <summary>Icon-font glyphs whose meaning is directional (Segoe MDL2 Assets code
    /// points): back, next, arrow, caret. Anything else in the icon font is left
    /// alone.</summary>
    static readonly Dictionary<string, string> mirrored = new()
    {
        ["\uE72B"] = "\uE72A", ["\uE72A"] = "\uE72B",
        ["\uE76B"] = "\uE76C", ["\uE76C"] = "\uE76B",
        ["\uE00E"] = "\uE00F", ["\uE00F"] = "\uE00E",
        ["\uE0A6"] = "\uE0AB", ["\uE0AB"] = "\uE0A6",
    };

    /// <summary>
    /// The weak table records swapped blocks without keeping them alive. A block that loads again
    /// is then not swapped back.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Controls.TextBlock, object> swapped = new();

    static void MirrorGlyph(System.Windows.Controls.TextBlock block)
    {
        // Only text of a single character can be a glyph.
        if (!Loc.RightToLeft || block.Text.Length != 1 || swapped.TryGetValue(block, out _))
            return;
        if (!mirrored.TryGetValue(block.Text, out var mirror))
            return;
        // The font family name must mention Icons or MDL2. The same code point in a text font is
        // left alone.
        if (!block.FontFamily.Source.Contains("Icons", StringComparison.OrdinalIgnoreCase)
            && !block.FontFamily.Source.Contains("MDL2", StringComparison.OrdinalIgnoreCase))
            return;
        swapped.Add(block, true);
        block.Text = mirror;
    }

    public static void Apply(System.Windows.FrameworkElement root)
    {
        // CultureName gives a specific culture, which WPF uses for number and date formatting in
        // this tree.
        root.Language = System.Windows.Markup.XmlLanguage.GetLanguage(Loc.CultureName);
        root.FlowDirection = Direction;
    }

    /// <summary>
    /// Forces an element to lay out left to right regardless of the language.
    /// </summary>
    public static T KeepLeftToRight<T>(T element) where T : System.Windows.FrameworkElement
    {
        element.FlowDirection = System.Windows.FlowDirection.LeftToRight;
        return element;
    }
}
