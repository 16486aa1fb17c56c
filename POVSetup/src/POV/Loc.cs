using System.IO;
using System.Text.Json;

namespace POV;

/// <summary>String table for the setup window.</summary>
public static class Loc
{
    public const string English = "en";

    public static string Language { get; private set; } = English;

    public static event Action? Changed;

    /// <summary>Languages with a Lang/{code}.json, found once at startup.</summary>
    public static IReadOnlyList<string> Languages { get; } = FindLanguages();

    /// <summary>Puts the on/off labels into a resource dictionary for the XAML to use.</summary>
    public static void ApplyTo(System.Windows.ResourceDictionary resources)
    {
        resources["Loc.On"] = T("ui.on");
        resources["Loc.Off"] = T("ui.off");
    }

    /// <summary>Applies a language, falling back to built-in English for anything missing.</summary>
    public static void Use(string language)
    {
        // Pseudo modes reuse the English table and only change how T renders it, so the language
        // is forced to English here.
        Pseudo = language is "qps" or "qps-mirror";
        Mirror = language == "qps-mirror";
        if (Pseudo)
            language = English;
        // An empty or blank language means "follow the system UI culture"; the startup call passes
        // "" for exactly this.
        string lang = Resolve(string.IsNullOrWhiteSpace(language)
            ? System.Globalization.CultureInfo.CurrentUICulture.Name
            : language, Languages);
        // English reuses the embedded table instead of reloading it. A listed language whose
        // resource fails to load falls back to English.
        current = lang == English ? english : Load(lang) ?? english;
        // Language reports what was actually loaded, so a failed load reads as English rather than
        // the requested code.
        Language = ReferenceEquals(current, english) ? English : lang;
        // Subscribers re-read strings here; values already copied out, as ApplyTo does, stay stale
        // until reapplied.
        Changed?.Invoke();
    }

    /// <summary>
    /// The best available language for a culture, falling back to <see cref="English"/>.
    /// Culture parents give you the family chain for free: zh-Hans-HK reaches zh-Hans.
    /// Chinese is the one special case, because its regions are themselves languages: Taiwanese
    /// should see Traditional, not Simplified.
    /// </summary>
    public static string Resolve(string cultureName, IReadOnlyCollection<string> available)
    {
        // Matching ignores case, but Exact returns the list's own spelling so later lookups use
        // the shipped code.
        bool Has(string code) => available.Contains(code, StringComparer.OrdinalIgnoreCase);
        string Exact(string code) => available.First(e => e.Equals(code, StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrWhiteSpace(cultureName))
            return English;
        try
        {
            // The parent chain ends at the invariant culture, whose Name is empty. For example,
            // zh-Hans-HK, then zh-Hans, then zh, then stop.
            for (var culture = System.Globalization.CultureInfo.GetCultureInfo(cultureName);
                 !string.IsNullOrEmpty(culture.Name);
                 culture = culture.Parent)
            {
                if (Has(culture.Name))
                    return Exact(culture.Name);
            }

            // Nothing on the parent chain: another two-letter region of the same language will
            // do (pt-PT gets pt-BR). Traditional Chinese is left out, so it never lands on a
            // Simplified list.
            var culture2 = System.Globalization.CultureInfo.GetCultureInfo(cultureName);
            string language = culture2.TwoLetterISOLanguageName;
            bool traditional = culture2.Name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                || culture2.Name is "zh-TW" or "zh-HK" or "zh-MO";
            if (!traditional)
            {
                string? sibling = available.FirstOrDefault(a =>
                {
                    string[] parts = a.Split('-');
                    // Only code-plus-two-letter-region entries qualify, so a script code like
                    // zh-Hans is never picked as a sibling.
                    return parts is [var l, var r] && r.Length == 2 && l.Equals(language, StringComparison.OrdinalIgnoreCase);
                });
                if (sibling != null)
                    return sibling;
            }
        }
        catch (System.Globalization.CultureNotFoundException)
        {
        }

        // Also reached when the culture name is unknown to .NET and GetCultureInfo throws.
        return English;
    }

    // English is embedded in the assembly so the window always has text to show.
    private static readonly Dictionary<string, string> english = Load(English) ?? new();

    // Replaced wholesale on a language switch, never edited, so a window mid-render never
    // sees a half-built table. Untranslated keys fall back to English.
    private static Dictionary<string, string> current = english;

    public static string T(string key)
    {
        // Lookup order is active table, then English, then the key itself, so a missing key shows
        // up as its own name.
        string text = current.TryGetValue(key, out string? value) ? value
            : english.TryGetValue(key, out string? fallback) ? fallback
            : key;
        // Pseudo text is applied after the fallback, so English fallbacks and bare keys are marked
        // as well.
        return Pseudo ? PseudoText(text) : text;
    }

    /// <summary>True for right-to-left languages and for qps-mirror.</summary>
    public static bool RightToLeft => Mirror
        || Language.Split('-')[0] is "ar" or "he" or "fa" or "ur";

    /// <summary>The culture name to use for formatting in the active language.</summary>
    public static string CultureName => Language switch
    {
        // Specific cultures for the languages that are listed without a region.
        "zh-Hans" => "zh-CN",
        "zh-Hant" => "zh-TW",
        "pt-BR" => "pt-BR",
        "ar" => "ar-SA",
        "ja" => "ja-JP",
        "ko" => "ko-KR",
        _ => Language,
    };

    /// <summary>
    /// Dev-only "language": every reachable string comes back accented and padded,
    /// so an unlocalized label is visible at a glance at any scale. Select with qps.
    /// </summary>
    public static bool Pseudo { get; private set; }

    /// <summary>
    /// qps-mirror: accented, padded, and RTL, so the mirrored layout gets exercised by the
    /// same eyeball pass as the accents.
    /// </summary>
    private static bool Mirror;

    private const string Accented = "àçéîñöřüýÀÉÎÖÜ";

    private const string Plain = "aceinoruyAEIOU";

    public static string PseudoText(string text)
    {
        var b = new System.Text.StringBuilder("[");
        int braces = 0;
        foreach (char c in text)
        {
            // Format placeholders must survive untouched, or the string breaks.
            if (c == '{') braces++;
            // Clamped at zero so a stray closing brace can't switch accenting off for the rest of
            // the string.
            if (c == '}') braces = Math.Max(0, braces - 1);
            int i = braces == 0 ? Plain.IndexOf(c) : -1;
            b.Append(i >= 0 ? Accented[i] : c);
        }

        // Padding is about 30% longer than the source. "Save" (4 chars) gives ceil(1.2)=2, so
        // "[Sàvé ~~]". Empty text still gets one "~".
        int pad = (int)Math.Ceiling(text.Length * 0.30);
        b.Append(' ').Append(new string('~', Math.Max(1, pad))).Append(']');
        return b.ToString();
    }

    /// <summary>
    /// Like T, but formats the result, so the value can move within a translated sentence.
    /// </summary>
    public static string F(string key, params object[] args)
    {
        string text = T(key);
        try
        {
            // A bad or mismatched placeholder in a translation returns the raw text instead of
            // throwing into the UI.
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, text, args);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    /// <summary>
    /// Counted string, picked by the active language's plural rule. Each language's table holds
    /// only the words it needs: English has key.one and key.other, Russian has .one/.few/.many/.other.
    /// A language may lack its own form for a key, so the lookup falls back to English, then
    /// English's own form choice, then .other. A missing key returns the key, as T does.
    /// </summary>
    public static string N(string key, long count)
    {
        string form = PluralForm(Language, count);
        // English's form is recomputed because the active language's form (say "few") may not
        // exist in English.
        string? text = Lookup(current, key, form) ?? Lookup(english, key, PluralForm(English, count));
        if (text == null)
            return key;
        try
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, text, count);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    private static string? Lookup(Dictionary<string, string> table, string key, string form)
    {
        // A missing form falls back to .other inside the same table before the caller tries
        // English.
        if (!table.TryGetValue(key + "." + form, out string? text)
            && !table.TryGetValue(key + ".other", out text))
            return null;
        return text;
    }

    /// <summary>CLDR plural category for a language and count: zero, one, two, few, many or other.</summary>
    public static string PluralForm(string language, long n)
    {
        // Negative counts take the category of their absolute value.
        long a = Math.Abs(n);
        long m10 = a % 10, m100 = a % 100;
        switch (language.Split('-')[0].ToLowerInvariant())
        {
            case "zh": case "ja": case "ko": case "vi": case "th": case "id":
                return "other";
            case "fr":
                // French counts 0 and 1 as "one".
                return a <= 1 ? "one" : "other";
            case "pt":
                if (language.Equals("pt-BR", StringComparison.OrdinalIgnoreCase) || language == "pt")
                    return a <= 1 ? "one" : "other";
                // Other Portuguese variants such as pt-PT use the English rule below, so 0 is
                // "other".
                break;
            case "ru": case "uk":
                // Russian 21 is "one" and 11 is "many". For few: 22 is "few", but 12 and 5 are
                // "many".
                if (m10 == 1 && m100 != 11) return "one";
                if (m10 is >= 2 and <= 4 && m100 is < 12 or > 14) return "few";
                return "many";
            case "pl":
                // Polish "one" is exactly 1, so 21 is "many", unlike Russian.
                if (a == 1) return "one";
                if (m10 is >= 2 and <= 4 && m100 is < 12 or > 14) return "few";
                return "many";
            case "ar":
                if (a == 0) return "zero";
                if (a == 1) return "one";
                if (a == 2) return "two";
                // Arabic uses the last two digits: 103 is "few", 111 is "many", 100 is "other".
                if (m100 is >= 3 and <= 10) return "few";
                if (m100 is >= 11 and <= 99) return "many";
                return "other";
        }

        // English, and a safe fallback for anything unrecognized.
        return a == 1 ? "one" : "other";
    }

    public static Dictionary<string, string>? Load(string language)
    {
        using Stream? stream = typeof(Loc).Assembly.GetManifestResourceStream("POV.Lang." + language + ".json");
        // A language with no embedded resource yields null so callers can fall back to English.
        return stream == null ? null : Parse(stream);
    }

    public static Dictionary<string, string> Parse(Stream json)
    {
        // Comments are allowed in the translation files. A JSON null document becomes an empty
        // table.
        var table = JsonSerializer.Deserialize<Dictionary<string, string>>(json,
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip }) ?? new();

        // Keys are matched case-sensitively.
        return new(table, StringComparer.Ordinal);
    }

    /// <summary>The shipped languages: English plus every resource the build embedded.</summary>
    private static List<string> FindLanguages()
    {
        List<string> found = System.Linq.Enumerable.ToList(typeof(Loc).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("POV.Lang.", StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
            .Select(n => n[("POV.Lang.".Length)..^".json".Length])
            .OrderBy(n => n == English ? "" : n, StringComparer.Ordinal));
        // English is always listed, even without its resource, so resolving to English stays
        // possible.
        if (!found.Contains(English))
            found.Insert(0, English);
        return found;
    }
}
