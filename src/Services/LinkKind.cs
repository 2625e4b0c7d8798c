namespace Bribenia.Services;

/// <summary>
/// Which part of a schedule a resolved link points at: a data row, a group subtotal or the whole table.
/// </summary>
public enum LinkKind
{
    DataRow,
    Subtotal,
    WholeTable
}
