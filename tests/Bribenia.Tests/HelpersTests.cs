using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bribenia.Helpers;
using Xunit;

namespace Bribenia.Tests;

[CollectionDefinition("L10n", DisableParallelization = true)]
public class L10nCollection { }

public class HelpersTests
{
    // B8: a typed formula becomes its value in the cell's culture; a broken one is refused.
    [Fact]
    public void NumericCellEntryEvaluatesFormulas()
    {
        var es = CultureInfo.GetCultureInfo("es-CL");
        Assert.Equal(new BudgetNumericEditResult(true, true, "8"), BudgetNumericEdit.Normalize("=2*3,5+1", typeof(double), es));
        Assert.False(BudgetNumericEdit.Normalize("=2*", typeof(double?), es).IsValid);
        Assert.False(BudgetNumericEdit.Normalize("=1/0", typeof(double), es).IsValid);
    }

    [Theory]
    [InlineData("=2*3,5+1", 8)]
    [InlineData("=1+2*3", 7)]
    [InlineData("=(1+2)*3", 9)]
    [InlineData("= -2.5 * -(1+1)", 5)]
    [InlineData("=10/4-1", 1.5)]
    public void FormulaEvaluatesWithCommaOrDotDecimalsAndPrecedence(string text, double expected)
    {
        var r = FormulaEvaluator.TryEvaluate(text);
        Assert.True(r.IsFormula && r.IsValid);
        Assert.Equal(expected, r.Result, 9);
    }

    [Theory]
    [InlineData("=2*")]
    [InlineData("=(1+2")]
    [InlineData("=1,5,2")]
    [InlineData("=1/0")]
    [InlineData("=2x")]
    public void MalformedFormulaIsRefused(string text)
    {
        var r = FormulaEvaluator.TryEvaluate(text);
        Assert.True(r.IsFormula);
        Assert.False(r.IsValid);
        Assert.False(FormulaEvaluator.TryEvaluate("2*3").IsFormula);
    }

    [Theory]
    [InlineData("1.234,56", 1234.56)]
    [InlineData("1,234.56", 1234.56)]
    [InlineData("0,5", 0.5)]
    [InlineData("12.5", 12.5)]
    [InlineData("1.500", 1500)]
    [InlineData("0.925", 0.925)]
    [InlineData("1.000.000", 1000000)]
    public void PriceInputReadsThousandsAndDecimals(string text, double expected)
    {
        Assert.True(PriceInput.TryParse(text, out var v));
        Assert.Equal(expected, v, 9);
    }

    [Theory]
    [InlineData("")]
    [InlineData("abc")]
    [InlineData("1.23.45")]
    [InlineData("1,2,3.4")]
    public void PriceInputRefusesMalformedNumbers(string text)
        => Assert.False(PriceInput.TryParse(text, out _));

    [Fact]
    public void L10nReturnsTheKeyWithoutTextAndReadsEitherLanguage()
    {
        Assert.Equal("L_NoSuchKey", L10n.Get("L_NoSuchKey"));
        Assert.Equal("Confirmar", L10n.GetIn("L_Msg_Confirmar", "es"));
        Assert.Equal("Confirm", L10n.GetIn("L_Msg_Confirmar", "en"));
        Assert.Equal("Confirmar", L10n.GetIn("L_Msg_Confirmar", "fr"));
    }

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
        string Holes(string t) => string.Join(",", Regex.Matches(t, @"\{(\d+)[^}]*\}").Select(m => m.Groups[1].Value).Distinct().Order());
        Assert.All(es, kv => Assert.True(Holes(kv.Value) == Holes(en[kv.Key]), kv.Key));
        Assert.All(es.Keys, k => Assert.False(string.IsNullOrWhiteSpace(es[k]) || string.IsNullOrWhiteSpace(en[k]), k));
    }
}

[Collection("L10n")]
public class L10nLanguageSwitchTests
{
    // S8: switching the language raises LanguageChanged once and Get follows it.
    [Fact]
    public void SwitchingLanguageNotifiesAndChangesTexts()
    {
        int raised = 0;
        void Count() => raised++;
        L10n.LanguageChanged += Count;
        try
        {
            L10n.Current = "en";
            L10n.Current = "en";
            Assert.Equal(1, raised);
            Assert.Equal("Confirm", L10n.Get("L_Msg_Confirmar"));
        }
        finally
        {
            L10n.Current = "es";
            L10n.LanguageChanged -= Count;
        }
        Assert.Equal("Confirmar", L10n.Get("L_Msg_Confirmar"));
    }
}
