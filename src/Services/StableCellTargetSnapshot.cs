/*
 * Records every identifying field of one BudgetItem at capture time. Matches later confirms that
 * the same instance still carries identical values. Null strings and null collections are stored
 * as empty values, so a null and an empty value compare as equal. Collections are copied to
 * arrays, so later changes to the item's lists do not alter the snapshot.
 */
using System;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Copia inmutable de todos los campos que identifican a un resultado. La
/// identidad por RowKey se repite dentro de cada agrupación; la identidad
/// estable de la fila viaja en los campos no nulos de esta instantánea.
/// </summary>
public sealed class StableCellTargetSnapshot
{
    private readonly BudgetItem _target;
    private readonly string _formula;
    private readonly double _quantity;
    private readonly double _baseQuantity;
    private readonly string _modelKey;
    private readonly string _scheduleUid;
    private readonly string _rowKey;
    private readonly string _columnName;
    private readonly long? _scheduleId;
    private readonly int _rowIndex;
    private readonly int _columnIndex;
    private readonly int? _columnFieldId;
    private readonly string[] _elementUids;
    private readonly string[] _rowValues;
    private readonly long[] _elementIds;

    /// <summary>
    /// The private constructor runs only through Capture, which has already rejected a null item.
    /// </summary>
    private StableCellTargetSnapshot(BudgetItem item)
    {
        _target = item;
        _formula = item.QuantityFormula ?? "";
        _quantity = item.Quantity;
        _baseQuantity = item.LinkedBaseQuantity;
        _modelKey = item.SourceModelKey ?? "";
        _scheduleUid = item.SourceScheduleUniqueId ?? "";
        _scheduleId = item.SourceScheduleIdValue;
        _rowKey = item.SourceRowKey ?? "";
        _rowIndex = item.SourceRowIndex;
        _columnName = item.SourceColumnName ?? "";
        _columnIndex = item.SourceColumnIndex;
        _columnFieldId = item.SourceColumnFieldId;
        _elementUids = item.LinkedElementUniqueIds?.ToArray() ?? Array.Empty<string>();
        _elementIds = item.LinkedElementIds?.ToArray() ?? Array.Empty<long>();
        _rowValues = item.SourceRowValues?.ToArray() ?? Array.Empty<string>();
    }

    public static StableCellTargetSnapshot Capture(BudgetItem item)
        => new(item ?? throw new ArgumentNullException(nameof(item)));

    public bool Matches(BudgetItem item)
    {
        // The reference check runs first, so a different instance, including null, fails before
        // any field is read. Doubles are compared with Equals, so a NaN quantity still matches
        // NaN, which == would not. The sequences are order-sensitive, and strings in them are
        // compared ordinally.
        return ReferenceEquals(_target, item) &&
            _formula == (item.QuantityFormula ?? "") &&
            _quantity.Equals(item.Quantity) &&
            _baseQuantity.Equals(item.LinkedBaseQuantity) &&
            _modelKey == (item.SourceModelKey ?? "") &&
            _scheduleUid == (item.SourceScheduleUniqueId ?? "") &&
            _scheduleId == item.SourceScheduleIdValue &&
            _rowKey == (item.SourceRowKey ?? "") &&
            _rowIndex == item.SourceRowIndex &&
            _columnName == (item.SourceColumnName ?? "") &&
            _columnIndex == item.SourceColumnIndex &&
            _columnFieldId == item.SourceColumnFieldId &&
            _elementUids.SequenceEqual(
                item.LinkedElementUniqueIds ?? System.Linq.Enumerable.Empty<string>(),
                StringComparer.Ordinal) &&
            _elementIds.SequenceEqual(
                item.LinkedElementIds ?? System.Linq.Enumerable.Empty<long>()) &&
            _rowValues.SequenceEqual(
                item.SourceRowValues ?? Array.Empty<string>(),
                StringComparer.Ordinal);
    }
}
