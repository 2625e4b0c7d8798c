namespace Bribenia.Controls;

/// <summary>Muestra fechada de la serie de avance de un campo o suma.</summary>
public sealed class AvancePlotSample
{
    public System.DateTime Date { get; set; }
    /// <summary>
    /// Null marks a date with no value.
    /// </summary>
    public double? Value { get; set; }
    public string ToolTip { get; set; } = "";
}
