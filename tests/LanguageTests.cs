using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace GarleBex.Tests;

public class LanguageTests
{
    // Every literal given to L.T / L.F in src/*.cs (regular or verbatim string) has a non-empty en and es text
    // that L.T returns, and the audit finds no placeholder mismatch or empty text.
    [Fact]
    public void EveryLiteralKeyHasEnglishAndSpanishAndTheAuditIsClean()
    {
        var lit = new Regex(@"\bL\.[TF]\(\s*(?:@""((?:[^""]|"""")*)""|""((?:[^""\\]|\\.)*)"")");
        var keys = Directory.GetFiles(Path.Combine(Host.Repo, "src"), "*.cs").SelectMany(f => lit.Matches(File.ReadAllText(f)).Cast<Match>())
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value.Replace("\"\"", "\"") : Regex.Unescape(m.Groups[2].Value)).Distinct().ToList();
        using var s = typeof(L).Assembly.GetManifestResourceStream("lang.json")!;
        var cat = JsonSerializer.Deserialize<Dictionary<string, string[]>>(s)!;
        Assert.True(keys.Count > 250, $"{keys.Count} keys found");
        try
        {
            foreach (var (code, i) in new[] { ("en", 0), ("es", 1) })
            {
                L.Set(code);
                Assert.Empty(keys.Where(k => !cat.TryGetValue(k, out var v) || v.Length < 2 || v[i].Length == 0 || L.T(k) != v[i]).Select(k => code + ": " + k));
                var (n, bad, empty) = L.Audit(code);
                Assert.Equal((cat.Count, 0, 0), (n, bad, empty));
            }
        }
        finally { L.Set("ru"); }
    }
}
