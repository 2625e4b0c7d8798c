using System;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Escribe en la línea presupuestaria los campos de procedencia de un enlace IA.</summary>
public static class EscritorDeEnlaceIa
{
    /// <summary>Escribe y devuelve la clave interior a la que se refiere la fórmula, o
    ///  <see langword="null"/> si la fórmula no lleva ninguna.</summary>
    public static string? Escribir(BudgetItem item, EnlaceIaPreparado preparado, ProposedLink link)
    {
        // The cell is read here, and the old quantity is kept so the history entry can record the
        // change from before to after.
        McpCellSelection cell = preparado.Selection;
        double antes = item.Quantity;

        // Antes de asignar el sello se limpia la identidad residual del enlace anterior.
        item.ClearResidualLinkIdentity();
        item.SourceLinkSeal = preparado.Sello.Serializar();

        // The formula is cleared first, so a formula from an earlier link never survives when the
        // link below gives none.
        item.QuantityFormula = "";
        item.LinkedBaseQuantity = cell.Value;
        // This is only provisional: the computed quantity set further down always replaces it.
        item.Quantity = cell.Value;
        item.SourceScheduleIdValue = preparado.ScheduleId;
        item.SourceScheduleName = cell.ScheduleName;
        item.SourceScheduleUniqueId = cell.ScheduleUniqueId;
        item.SourceModelKey = cell.ModelKey;
        item.SourceColumnName = cell.ColumnName;
        item.SourceColumnFieldId = cell.FieldId;
        item.SourceRowIndex = cell.RowIndex;
        item.SourceRowValues = preparado.RowValues.ToArray();
        item.SourceRowKey = cell.RowKey;
        item.SourceRowHash = preparado.RowHash;
        item.SourceColumnIndex = preparado.ColumnIndex;
                // Copies are taken so that later changes to the prepared lists do not reach the
                // item.
                item.LinkedElementIds = preparado.ElementIds.ToList();
        item.LinkedElementUniqueIds = preparado.UniqueIds.ToList();
        // Enlace «de cantidad»: el desglose por elemento se guarda sin cantidad; la cantidad
        // es la de la hoja.
        item.LinkedElementBreakdown = preparado.UniqueIds
            .Select((uid, i) => new LinkedElementDetail
            {
                UniqueId = uid,
                ElementId = preparado.ElementIds[i],
                Quantity = 0,
                RowKeyHint = cell.RowKey,
            })
            .ToList();

        // Materiales y tipo de muro capturados al seleccionar.
        item.SourceMaterialIds = preparado.MaterialIds.ToList();
        item.SourceWallTypeHash = preparado.WallTypeHash;

        item.IdentityResolved = true;
        item.SyncStatus = SyncStatus.Synced;
        item.IsLinkBroken = false;

        string? claveInterior = null;
        string? token = preparado.StableToken;
        if (token != null)
        {
            // The token is prefixed only when the link formula does not start with "=". For
            // example, token "K1" with formula "*1.05" gives "=K1*1.05", and a null formula gives
            // "=K1".
            bool anteponerToken = !(link.QuantityFormula ?? "").TrimStart().StartsWith("=");
            if (anteponerToken)
            {
                // La base aceptada se guarda bajo la clave de la celda tomada y la fórmula
                // se refiere a ella, con el resto de la fórmula del enlace detrás.
                item.AcceptedRefValues[token] = cell.Value;
                item.QuantityFormula = "=" + token + link.QuantityFormula;
                claveInterior = token;
            }
            else
            {
                // A formula that already starts with "=" is stored as given, with no reference to
                // the token.
                item.QuantityFormula = link.QuantityFormula;
            }
        }
        else if (!string.IsNullOrWhiteSpace(link.QuantityFormula))
        {
            item.QuantityFormula = link.QuantityFormula;
        }

        // The final quantity comes from the prepared computation, not from the raw cell value.
        item.Quantity = preparado.ComputedQuantity;

        // El enlace IA queda registrado como evento en el historial de cantidades.
        item.QuantityHistory.Add(new QuantityChange
        {
            Timestamp = DateTime.Now,
            OldValue = antes,
            NewValue = item.Quantity,
            Source = "AiLink",
            EventType = ItemEventType.Linked,
            Description = $"Enlace IA a '{cell.ScheduleName}' fila '{cell.RowKey}' col '{cell.ColumnName}'",
        });

        // Costs are refreshed last, so they reflect the final quantity and formula.
        item.RefreshCosts();
        return claveInterior;
    }
}
