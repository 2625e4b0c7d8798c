/*
 * Checks the localization layer. The Spanish and English text tables embedded in the assembly must
 * agree in keys and placeholders. Switching L10n.Current must notify subscribers and change what
 * Get returns.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Bribenia.Helpers;
using Xunit;

namespace Bribenia.Tests;

/// <summary>
/// L10n.Current is static state, so tests that change it join this collection, which xUnit never
/// runs alongside other tests.
/// </summary>
[CollectionDefinition("L10n", DisableParallelization = true)]
public class L10nCollection { }

public class HelpersTests
{
    // Both tables hold the same keys, and each text takes the same {n} arguments in both.
    [Fact]
    public void TextTablesMatchKeysAndPlaceholders()
    {
        Dictionary<string, string> Table(string lang)
        {
            using var s = typeof(L10n).Assembly.GetManifestResourceStream($"Bribenia.L10n.{lang}.json")!;
            return JsonSerializer.Deserialize<Dictionary<string, string>>(s)!;
        }
        var es = Table("es");
        var en = Table("en");
        Assert.Equal(es.Keys.Order(), en.Keys.Order());
        // Reduces a text to its sorted, distinct placeholder indexes, ignoring format parts and
        // repeats: "{1} de {0:N2} {1}" gives "0,1".
        string Holes(string t) => string.Join(",", Regex.Matches(t, @"\{(\d+)[^}]*\}").Select(m => m.Groups[1].Value).Distinct().Order());
        Assert.All(es, kv => Assert.True(Holes(kv.Value) == Holes(en[kv.Key]), kv.Key));
        Assert.All(es.Keys, k => Assert.False(string.IsNullOrWhiteSpace(es[k]) || string.IsNullOrWhiteSpace(en[k]), k));
    }
}

[Collection("L10n")]
public class L10nLanguageSwitchTests
{
    // Switching the language raises LanguageChanged once and Get follows it.
    [Fact]
    public void SwitchingLanguageNotifiesAndChangesTexts()
    {
        int raised = 0;
        void Count() => raised++;
        L10n.LanguageChanged += Count;
        try
        {
            L10n.Current = "en";
            // Setting the value it already holds must not raise the event a second time.
            L10n.Current = "en";
            Assert.Equal(1, raised);
            Assert.Equal("Confirm", L10n.Get("L_Msg_Confirmar"));
        }
        finally
        {
            // Spanish is restored before unsubscribing so later tests see the default language,
            // which the check after the block confirms.
            L10n.Current = "es";
            L10n.LanguageChanged -= Count;
        }
        Assert.Equal("Confirmar", L10n.Get("L_Msg_Confirmar"));
    }
}
