namespace Bribenia.Models;

/// <summary>Una partida de la sonda: de dónde salieron sus elementos, cuántos sin malla, sus
/// triángulos, su categoría con más triángulos y lo recuperado en el reintento fino.</summary>
public sealed record GeometryProbeRow(
    string ItemPath, string ItemName, string Source, int Elementos, int SinMalla, int Triangles,
    string CategoriaPrincipal, int RecuperadosFino, int TrianglesFino);

/// <summary>El reintento a nivel fino de los elementos que dieron 0 triángulos.</summary>
public sealed record GeometryProbeRetry(
    string Detail, int Candidatos, int Intentados, int Recuperados, int Triangles, long Ms,
    IReadOnlyDictionary<string, int> TrianglesPorCategoria,
    IReadOnlyDictionary<string, int> RecuperadosPorCategoria,
    IReadOnlyDictionary<string, int> CandidatosPorCategoria,
    bool Truncado, bool Cancelado);

/// <summary>La pasada de la sonda a un nivel de detalle.</summary>
public sealed record GeometryProbeResult(
    string Detail, int Partidas, int Elementos, int Triangles, int Vinculos, int TrianglesVinculos,
    long Ms, long MemoriaMb, long PicoMb,
    IReadOnlyDictionary<string, int> TrianglesPorCategoria,
    IReadOnlyDictionary<string, int> SinMallaPorCategoria,
    IReadOnlyList<GeometryProbeRow> Rows, bool Cancelada, GeometryProbeRetry? Reintento);
