/*
 * Refuses export targets that would destroy an editable budget: the open document itself, or an
 * existing workbook that holds editable or unknown internal sheets. Each refusal is a
 * WorkbookExportTargetException whose Reason is "CurrentDocument", "EditableWorkbook" or
 * "UnreadableTarget", with a localized message or a Spanish fallback.
 */
using System.IO;

namespace Bribenia.Services;

/// <summary>Comprueba destinos destructivos de exportación antes de escribir.</summary>
public static class WorkbookExportTargetGuard
{
    /// <summary>
    /// Compared ignoring case against every sheet name in the target, not only against names from
    /// the manifest.
    /// </summary>
    private static readonly HashSet<string> EditableSheets = new(StringComparer.OrdinalIgnoreCase)
    {
        "_BudgetMeta","_ItemLinks","_ElementProgress","_Baseline","_BaselineAPU","_Accounts","_Planning","_ResourceCodes",
        "_Notes","_WorkCalendar","_PaymentStates","_PaymentLines","_ProgressHistory","_Diary","_Materiales","_ItemIdentity",
        "_ItemIds","_ItemFormulas","_Models","_LinksCompartidos","_ProgressStatements","_CoverAssets","_PlanningConstraints",
        "_PlanningClassification","_ChapterIds"
    };

    public static void AssertCanExport(string targetPath, string? currentFilePath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        // Both paths are made absolute and compared ignoring case, so a relative "informe.xlsx"
        // matches the same file given as a full path.
        string target = Path.GetFullPath(targetPath);
        if (!string.IsNullOrWhiteSpace(currentFilePath) &&
            string.Equals(target, Path.GetFullPath(currentFilePath), StringComparison.OrdinalIgnoreCase))
            throw new WorkbookExportTargetException("CurrentDocument", Message("L_BudgetExport_TargetCurrent",
                "No se puede exportar un reporte sobre el presupuesto abierto. Elige otro nombre. Para conservar el documento editable, usa Guardar presupuesto."));
        // A target that does not exist passes, because AssertSupported returns no sheets for it.
        // Catch order matters: both exception types handled first derive from IOException, and
        // without those earlier clauses a refusal or an unknown-sheet report would become
        // "UnreadableTarget".
        try
        {
            // A target that holds any editable internal sheet is refused. A file with only
            // _BribeniaExport or _ElementProgressHistory among the internal sheets can still be
            // overwritten.
            foreach (string sheet in WorkbookCompatibilityGuard.AssertSupported(target))
            {
                if (EditableSheets.Contains(sheet))
                    throw ProtectedBudget();
            }
        }
        catch (WorkbookExportTargetException) { throw; }
        catch (UnsupportedWorkbookDataException)
        {
            // A manifest that names sheets this build does not support also counts as an editable
            // budget.
            throw ProtectedBudget();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new WorkbookExportTargetException("UnreadableTarget", Message("L_BudgetExport_TargetUnreadable",
                "No se pudo comprobar el archivo de destino. Puede estar abierto, dañado o sin permisos. No se ha reemplazado. Cierra el archivo o elige otro nombre."), ex);
        }
    }

    private static WorkbookExportTargetException ProtectedBudget()
        => new("EditableWorkbook", Message("L_BudgetExport_TargetEditable",
            "El archivo de destino contiene un presupuesto editable de Bribenia. Exporta el reporte con otro nombre para conservar sus datos."));

    private static string Message(string key, string fallback)
    {
        string text = Helpers.L10n.Get(key);
        // A blank lookup result, or the key returned unchanged, falls back to the built-in text.
        return string.IsNullOrWhiteSpace(text) || text == key ? fallback : text;
    }
}

/// <summary>Excepción para destinos de exportación que el usuario debe elegir.</summary>
public sealed class WorkbookExportTargetException : IOException
{
    public string Reason { get; }
    internal WorkbookExportTargetException(string reason, string message, Exception? inner = null)
        : base(message, inner) => Reason = reason;
}
