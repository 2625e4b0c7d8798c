namespace Bribenia.Models;

/// <summary>La ficha técnica de una partida: su tabla tal como está en el modelo, el despiece por
/// un campo y las imágenes de las vistas.</summary>
public sealed class TechnicalSheet
{
    public string ItemCode { get; set; } = "";
    public string ItemName { get; set; } = "";
    /// <summary>Sin precio, la ficha es la copia para el proveedor.</summary>
    public bool IncludePrice { get; set; } = true;
    public List<TechnicalSheetImage> Images { get; set; } = new();
    public List<string> ScheduleHeaders { get; set; } = new();
    public List<List<string>> ScheduleRows { get; set; } = new();
    /// <summary>El campo por el que se agrupó el despiece (título de su sección).</summary>
    public string DespieceParameter { get; set; } = "";
    public List<TechnicalSheetBreakdownGroup> Despiece { get; set; } = new();
}

public enum TechnicalSheetImageKind { Auto3D, SelectedView }

public sealed class TechnicalSheetImage
{
    public TechnicalSheetImageKind Kind { get; set; }
    public string Title { get; set; } = "";
    public string Path { get; set; } = "";
}

/// <summary>Un grupo del despiece: su valor, su color en las vistas, cuántos elementos y, con
/// suma, el total en su unidad y las filas por longitud.</summary>
public sealed class TechnicalSheetBreakdownGroup
{
    public string Label { get; set; } = "";
    public int Count { get; set; }
    public bool HasSum { get; set; }
    public byte ColorR { get; set; }
    public byte ColorG { get; set; }
    public byte ColorB { get; set; }
    public string Unit { get; set; } = "";
    public double TotalValue { get; set; }
    public List<TechnicalSheetBreakdownRow> Rows { get; set; } = new();
}

/// <summary>Piezas de una misma longitud (en metros).</summary>
public sealed class TechnicalSheetBreakdownRow
{
    public double Length { get; set; }
    public int Count { get; set; }
    public double Subtotal => Length * Count;
}
