using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarleBex;

/// <summary>
/// Interface language. Keys are the Russian texts themselves; lang.json (embedded) holds for each
/// key its English and Spanish text. A key with no entry is shown as it is.
/// </summary>
public static class L
{
    public static readonly (string Code, string Label)[] Languages = [("ru", "Русский"), ("en", "English"), ("es", "Español")];
    public static string Code { get; private set; } = "ru";

    private static Dictionary<string, string[]>? _cat;
    private static Dictionary<string, string[]> Cat => _cat ??= Load();
    private static Dictionary<string, string[]> Load()
    {
        using var s = typeof(L).Assembly.GetManifestResourceStream("lang.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(s) ?? [];
    }
    // Position of a language's text in a catalogue entry; Russian is the key itself.
    private static int Index(string code) => code == "en" ? 0 : code == "es" ? 1 : -1;

    /// <summary>"auto" gives the system's UI language when it is one of ours, English otherwise.</summary>
    public static string Resolve(string code)
    {
        if (code != "auto") return code;
        var ui = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Languages.Any(l => l.Code == ui) ? ui : "en";
    }

    public static void Set(string code)
    {
        code = Resolve(code);
        Code = Languages.Any(l => l.Code == code) ? code : "ru";
    }

    public static string T(string key)
    {
        int i = Index(Code);
        return i >= 0 && Cat.TryGetValue(key, out var v) && v.Length > i && v[i].Length > 0 ? v[i] : key;
    }

    public static string F(string key, params object?[] args) => string.Format(T(key), args);

    private static readonly Regex Ph = new(@"\{(\d+)[^{}]*\}");
    private static string Holders(string s) => string.Join(",", Ph.Matches(s).Cast<Match>().Select(m => m.Groups[1].Value).Distinct().OrderBy(x => x));

    /// <summary>Entries of a language, entries whose {n} placeholders differ from the key's, and empty texts.</summary>
    public static (int Entries, int BadPlaceholders, int Empty) Audit(string code)
    {
        int i = Index(code), n = 0, bad = 0, empty = 0;
        if (i < 0) return (0, 0, 0);
        foreach (var kv in Cat)
        {
            var t = kv.Value.Length > i ? kv.Value[i] : "";
            n++;
            if (t.Length == 0) empty++;
            else if (Holders(t) != Holders(kv.Key)) bad++;
        }
        return (n, bad, empty);
    }
}
