/*
 * Validates a budget money snapshot and its currency context, then copies them into an immutable
 * summary record whose revision is a content hash. Build checks every numeric value for finiteness
 * and rejects null collections, reporting the failing output field path in the exception. It first
 * builds the summary with an empty Revision, serializes it with the camelCase options, and hashes
 * the UTF-8 JSON with SHA-256. It then returns a copy with that digest as Revision, so equal
 * contents yield equal revisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.Helpers;

/// <summary>
/// Revision is the lowercase hex digest produced by Build. ProjectSquareMeters is null when the
/// context area is zero.
/// </summary>
public sealed record McpBudgetSummary(
    string Revision,
    string CurrencyCode,
    McpBudgetSummaryTotals Totals,
    McpBudgetSummaryBreakdown Breakdown,
    McpBudgetSummaryTax Tax,
    IReadOnlyList<McpBudgetSummaryFactor> FactorsBeforeTax,
    IReadOnlyList<McpBudgetSummaryFactor> FactorsAfterTax,
    McpBudgetSummaryConversion Conversion,
    double? ProjectSquareMeters);

/// <summary>
/// Builds the immutable active-revision read model consumed by budget MCP
/// tools. No document, editor, or mutation dependency remains after Build.
/// </summary>
public static class McpBudgetSummaryReader
{
    // One canonical serializer configuration defines the published revision
    // digest; its immutable contents are deterministic by construction.
    private static readonly JsonSerializerOptions HashJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static McpBudgetSummary Build(
        BudgetMoneySnapshot money,
        string currencyCode,
        McpBudgetSummaryContext context)
    {
        ArgumentNullException.ThrowIfNull(money);
        ArgumentNullException.ThrowIfNull(context);
        if (string.IsNullOrWhiteSpace(currencyCode)) throw new McpBudgetSummaryReadException("currencyCode");

        // Each Finite call rejects NaN or infinity and names the camelCase output path, so a
        // failure points at the exact published field.
        var totals = new McpBudgetSummaryTotals(
            Finite(money.CostoDirecto, "totals.directCost"),
            Finite(money.GgPct, "totals.overheadPercent"),
            Finite(money.Gg, "totals.overheadAmount"),
            Finite(money.UtPct, "totals.profitPercent"),
            Finite(money.Ut, "totals.profitAmount"),
            Finite(money.BaseImponible, "totals.subtotalBeforeTax"),
            Finite(money.Total, "totals.total"));
        var breakdown = new McpBudgetSummaryBreakdown(
            Finite(money.Material, "breakdown.material"),
            Finite(money.ManoObra, "breakdown.labor"),
            Finite(money.Equipos, "breakdown.equipment"),
            Finite(money.Subcontratos, "breakdown.subcontract"),
            Finite(money.SinDesglose, "breakdown.unclassified"));
        // Null entries are rejected before the categories are copied into a read-only array, so
        // the copy never holds nulls.
        if (money.IvaCategorias is null || money.IvaCategorias.Any(category => category is null))
            throw new McpBudgetSummaryReadException("tax.includedCategories");
        var tax = new McpBudgetSummaryTax(
            Finite(money.IvaPct, "tax.percent"),
            Finite(money.Iva, "tax.amount"),
            money.IvaExenciones,
            Array.AsReadOnly(money.IvaCategorias.ToArray()),
            !money.IvaBasePlana);
        IReadOnlyList<McpBudgetSummaryFactor> before = CopyFactors(money.FactoresPre, "factorsBeforeTax");
        IReadOnlyList<McpBudgetSummaryFactor> after = CopyFactors(money.FactoresPost, "factorsAfterTax");

        // Finiteness is checked before sign, so NaN fails here rather than slipping past the `< 0`
        // comparisons, which are false for NaN. Zero passes both checks.
        double factor = Finite(context.AlternativeCurrencyFactor, "conversion.baseCurrencyUnitsPerUnit");
        double squareMeters = Finite(context.ProjectSquareMeters, "projectSquareMeters");
        if (factor < 0) throw new McpBudgetSummaryReadException("conversion.baseCurrencyUnitsPerUnit");
        if (squareMeters < 0) throw new McpBudgetSummaryReadException("projectSquareMeters");
        string? altCode = string.IsNullOrWhiteSpace(context.AlternativeCurrencyCode)
            ? null
            : context.AlternativeCurrencyCode.Trim();
        // Conversion counts as available only with a non-blank code and a positive factor. For
        // example, code present with factor 0 gives false, and the published factor becomes null.
        bool pricingAvailable = altCode is not null && factor > 0;
        // Requesting alternative-currency display without usable pricing is an error rather than a
        // silent fallback.
        if (context.ShowInAlternativeCurrency && !pricingAvailable)
            throw new McpBudgetSummaryReadException("conversion.selectedForPerSquareMeter");
        var conversion = new McpBudgetSummaryConversion(
            altCode, pricingAvailable ? factor : null, pricingAvailable, context.ShowInAlternativeCurrency);
        // Revision starts empty so the digest covers only the content, never a previous digest.
        var unrevised = new McpBudgetSummary(
            "",
            currencyCode.Trim(),
            totals,
            breakdown,
            tax,
            before,
            after,
            conversion,
            squareMeters > 0 ? squareMeters : null);
        // Produces 64 lowercase hex characters from the 32-byte SHA-256 hash.
        string digest = Convert.ToHexString(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(unrevised, HashJson))).ToLowerInvariant();
        return unrevised with { Revision = digest };
    }

    private static IReadOnlyList<McpBudgetSummaryFactor> CopyFactors(
        IReadOnlyList<HtmlFactorLine>? factors, string field)
    {
        if (factors is null) throw new McpBudgetSummaryReadException(field);
        // Copies into a fresh array so later changes to the source list cannot reach the summary.
        var copied = new McpBudgetSummaryFactor[factors.Count];
        for (int i = 0; i < factors.Count; i++)
        {
            HtmlFactorLine? factor = factors[i];
            // The path includes the index, e.g. "factorsAfterTax[2]" for the third entry.
            if (factor is null || factor.Nombre is null) throw new McpBudgetSummaryReadException($"{field}[{i}]");
            // The factor's position in the source list is stored as its index, preserving order in
            // the output.
            copied[i] = new McpBudgetSummaryFactor(
                i,
                factor.Nombre,
                Finite(factor.Pct, $"{field}[{i}].percent"),
                Finite(factor.Monto, $"{field}[{i}].amount"));
        }
        return Array.AsReadOnly(copied);
    }

    private static double Finite(double value, string field)
    {
        if (!double.IsFinite(value)) throw new McpBudgetSummaryReadException(field);
        return value;
    }
}
