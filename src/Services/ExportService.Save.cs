using NPOI.XSSF.UserModel;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services.Publicacion;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace Bribenia.Services;

public partial class ExportService
{
    /// <summary>
    /// Guarda el .qtk ESCRIBIENDO PRIMERO A UN ARCHIVO TEMPORAL Y RECIÉN AL TERMINAR REEMPLAZA AL ORIGINAL.
    ///
    /// El guardado va a `~qtk_<nombre>` (en la misma carpeta); si termina bien, recién ahí
    /// se intercambia por el original de forma ATÓMICA. Si se corta a la mitad, el original queda
    /// INTACTO y la copia parcial se borra.
    ///
    /// Si el set de materiales llega vacío, se leen las entradas de `_Materiales` del propio archivo y se
    /// conservan cuando el árbol tiene materiales tildados o todas las entradas leídas están destildadas.
    /// </summary>
    public void SaveToFile(IEnumerable<BudgetChapter> chapters, string filePath,
        BudgetFileMetadata meta,
        IEnumerable<AccountingAccount>? accounts = null,
        IEnumerable<PlanningEntry>? planningEntries = null,
        WorkCalendar? workCalendar = null,
        bool show5D = false,
        IEnumerable<PaymentState>? paymentStates = null,
        IEnumerable<BudgetBaseline>? baselines = null,
        IEnumerable<ProgressSnapshot>? progressHistory = null,
        IEnumerable<DiaryEntry>? diaryEntries = null,
        IEnumerable<LinkedModelEntry>? linkedModels = null,
        IReadOnlyList<IReadOnlyList<string>>? linkedModelsRaw = null,
        IEnumerable<LinkCompartido>? linksCompartidos = null,
        IReadOnlyList<IReadOnlyList<string>>? linksCompartidosRaw = null,
        IList<MaterialSetSheet.Entrada>? materialSet = null,
        IEnumerable<LinkedModelEntry>? linkedModelsRetirados = null)
    {
        string dir = System.IO.Path.GetDirectoryName(filePath) ?? "";
        // The temporary copy sits in the same folder as the target, so the final swap is a rename
        // within that folder. For example, "C:\obras\casa.qtk" becomes "C:\obras\~qtk_casa.qtk".
        string temp = System.IO.Path.Combine(dir, "~qtk_" + System.IO.Path.GetFileName(filePath));
        try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { }

        // Set vacío: se intenta rescatar el que ya está en el archivo.
        if (materialSet == null || materialSet.Count == 0)
        {
            // The chapters are materialized once because they are read here and again by
            // SaveToFileRaw.
            var chapList = chapters as IList<BudgetChapter> ?? chapters?.ToList();
            if (chapList != null)
            {
                // Reassigned so SaveToFileRaw receives the same list that was checked here.
                chapters = chapList;
                bool tildado = MaterialSetTilde.ClavesTildadas(chapList).Count > 0;
                // ArchivoTraeHojaDeMateriales answers true when in doubt, so an unreadable file
                // still leads to an attempted read.
                if (tildado || ArchivoTraeHojaDeMateriales(filePath))
                {
                    var leido = ReadMateriales(filePath);
                    // This is true only if at least one entry was read and every entry is out of
                    // the set. With no ticked tree, one ticked entry in the file prevents the
                    // rescue.
                    bool sinTildar = leido.Count > 0
                        && leido.All(e => e != null && !e.EnElSet);
                    // If nothing was read, the empty or null set passes through unchanged.
                    if (leido.Count > 0 && (tildado || sinTildar))
                    {
                        Logger.LogWarning(
                            $"[Materiales] El set venía vacío pero el archivo no lo está " +
                            $"({(tildado ? "el árbol tiene materiales tildados" : "sus entradas están destildadas y valen conservarse")}): " +
                            $"se rescataron {leido.Count} entradas de '{filePath}' para no borrarle " +
                            "las fotos ni las alternativas al constructor.");
                        materialSet = leido;
                    }
                }
            }
        }

        try
        {
            // Only the temporary copy is written, so filePath stays untouched until AtomicReplace.
            SaveToFileRaw(chapters, temp, meta, accounts, planningEntries, workCalendar, show5D,
                paymentStates, baselines, progressHistory, diaryEntries, linkedModels, linkedModelsRaw,
                linksCompartidos, linksCompartidosRaw, materialSet, linkedModelsRetirados);

            // Escritura COMPLETA y válida → reemplazar el original de forma atómica.
            AtomicReplace(temp, filePath);
        }
        catch
        {
            // Falló a la mitad: el original queda intacto; se borra el temporal.
            try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { }
            // The original exception is rethrown after the temporary copy is cleaned up.
            throw;
        }
    }

    /// <summary>
    /// ¿El .qtk TRAE la hoja de materiales?
    /// Devuelve false si el archivo no existe; ante la duda (sin workbook.xml o error de lectura) devuelve true.
    /// </summary>
    private static bool ArchivoTraeHojaDeMateriales(string? filePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath)) return false;

            // ReadWrite sharing lets this check open a file that another handle holds for writing.
            using var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            using var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Read);

            var libro = zip.GetEntry("xl/workbook.xml");
            // A package without workbook.xml counts as having the sheet.
            if (libro == null) return true;

            using var sr = new System.IO.StreamReader(libro.Open());
            // This is a plain ordinal substring match, so any occurrence of the name counts.
            return sr.ReadToEnd().Contains("_Materiales", StringComparison.Ordinal);
        }
        catch { return true; }
    }

    /// <summary>
    /// Reemplaza `targetPath` con `tempPath` de forma atómica.
    /// - Si el destino NO existe: simple Move.
    /// - Si existe: File.Replace. Plan B: mover el destino a un .bak,
    ///   mover el temp al destino; y si falla, restaurar el .bak.
    /// </summary>
    public static void AtomicReplace(string tempPath, string targetPath)
    {
        if (!System.IO.File.Exists(targetPath))
        {
            // File.Replace needs an existing destination, so a first save is a plain move.
            System.IO.File.Move(tempPath, targetPath);
            return;
        }

        try
        {
            string bak = targetPath + ".qtkbak";

            // Se borra un .qtkbak previo que haya quedado abandonado.
            try { if (System.IO.File.Exists(bak)) System.IO.File.Delete(bak); } catch { }

            // Plan A: File.Replace atómico (mueve target→bak, mueve temp→target).
            System.IO.File.Replace(tempPath, targetPath, bak, ignoreMetadataErrors: true);

            // El .bak se borra después de un éxito (mantiene el directorio limpio).
            try { if (System.IO.File.Exists(bak)) System.IO.File.Delete(bak); } catch { }
        }
        catch
        {
            // Plan B: File.Replace no siempre puede; movemos el destino a bak y el temp al destino.
            string bak = targetPath + ".qtkbak";
            // If File.Replace already moved the original to the .qtkbak, it is kept there as is.
            if (System.IO.File.Exists(targetPath))
            {
                try { if (System.IO.File.Exists(bak)) System.IO.File.Delete(bak); } catch { }
                // If this move throws, the original stays in place and SaveToFile deletes the
                // temporary copy.
                System.IO.File.Move(targetPath, bak);
            }
            try
            {
                System.IO.File.Move(tempPath, targetPath);
                // A .qtkbak that cannot be deleted is cleared at the start of the next replace.
                try { System.IO.File.Delete(bak); } catch { } // éxito total: borrar el bak.
            }
            catch
            {
                // If the restore also fails, the previous contents remain only in the .qtkbak
                // file.
                try { System.IO.File.Move(bak, targetPath); } catch { } // restaurar el viejo si falla el nuevo.
                throw;
            }
        }
    }
}
