using Bribenia.Helpers;
using Xunit;

namespace Bribenia.Tests;

public class HelpersTests
{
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
    public void L10nReturnsTheKeyWithoutTextAndSwitchesLanguage()
    {
        Assert.Equal("L_NoSuchKey", L10n.Get("L_NoSuchKey"));
        Assert.Equal("Confirmar", L10n.GetIn("L_Msg_Confirmar", "es"));
        Assert.Equal("Confirm", L10n.GetIn("L_Msg_Confirmar", "en"));
    }
}
