using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Plantillas de presupuesto: la incluida en el complemento y la lectura de una plantilla con
/// sus capítulos recodificados.
/// </summary>
public sealed class TemplateService
{
    private readonly ExportService _exportService;
    public TemplateService(ExportService exportService) => _exportService = exportService;

    /// <summary>Los capítulos y partidas de la plantilla incluida (sin precios ni cantidades).</summary>
    private static readonly (string Capitulo, (string Partida, string Unidad)[] Partidas)[] Incluida =
    [
        ("Obras preliminares", [("Instalación de faenas", "gl"), ("Trazado y niveles", "m2")]),
        ("Obra gruesa", [("Excavaciones", "m3"), ("Hormigones", "m3"), ("Enfierraduras", "kg")]),
        ("Terminaciones", [("Revestimientos", "m2"), ("Pinturas", "m2")]),
        ("Instalaciones", [("Agua potable y alcantarillado", "gl"), ("Electricidad", "gl")]),
    ];

    /// <summary>Escribe la plantilla incluida en un archivo temporal y devuelve su ruta.</summary>
    public string? ExtractBuiltInTemplate()
    {
        var chapters = Incluida.Select((c, n) =>
        {
            var ch = new BudgetChapter { Code = $"{n + 1:00}", Name = c.Capitulo, IsRoot = true };
            foreach (var (p, u) in c.Partidas) ch.Items.Add(new BudgetItem { CustomName = p, TypeName = p, Unit = u });
            return ch;
        }).ToList();
        var ruta = Path.Combine(Path.GetTempPath(), "Bribenia_PlantillaIncluida.xlsx");
        _exportService.ExportToExcel(chapters, "Plantilla", ruta);
        return File.Exists(ruta) ? ruta : null;
    }

    /// <summary>Lee la plantilla (sin cantidades) y recodifica capítulos y partidas por posición.</summary>
    public List<BudgetChapter> ImportAndReorganize(string path)
    {
        var chapters = _exportService.ImportTemplate(path, true);
        void Recodificar(IList<BudgetChapter> lista, string prefijo)
        {
            for (int i = 0; i < lista.Count; i++)
            {
                var c = lista[i];
                c.Code = prefijo.Length == 0 ? $"{i + 1:00}" : $"{prefijo}.{i + 1:00}";
                for (int j = 0; j < c.Items.Count; j++) c.Items[j].Code = $"{c.Code}.{j + 1:00}";
                Recodificar(c.SubChapters, c.Code);
            }
        }
        Recodificar(chapters, "");
        return chapters;
    }
}
