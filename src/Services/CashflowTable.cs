/*
 * Plain data holders with no logic: a table made of a list of dates, chapter rows, several double
 * arrays and scalar totals, plus a separate record comparing a current and a simulated peak.
 * Nothing here sizes the arrays or keeps them the same length as Months, so whoever fills them
 * must do that.
 */
using System.Collections.Generic;

namespace Bribenia.Services;

public sealed class CashflowChapterRow
{
    public string Name = "";
    /// <summary>
    /// Arrays start empty rather than null, so reading Length or iterating is valid before any
    /// filling.
    /// </summary>
    public double[] PorMes = System.Array.Empty<double>();
    public double SinProgramar;
    public double Total;
}

public sealed class CashflowTable
{
    /// <summary>
    /// A new instance is built on every access, so one caller changing the result never affects
    /// another.
    /// </summary>
    public static CashflowTable Empty => new CashflowTable();

    public List<System.DateTime> Months = new();
    public List<CashflowChapterRow> Chapters = new();
    public double[] CostoDirecto = System.Array.Empty<double>();
    public double[] GG = System.Array.Empty<double>();
    public double[] Utilidad = System.Array.Empty<double>();
    public double[] FactoresPreIva = System.Array.Empty<double>();
    public double[] Neto = System.Array.Empty<double>();
    public double[] Iva = System.Array.Empty<double>();
    public double[] FactoresPostIva = System.Array.Empty<double>();
    public double[] Total = System.Array.Empty<double>();
    public double[] DevAnticipo = System.Array.Empty<double>();
    public double[] Retencion = System.Array.Empty<double>();
    public double[] TotalFacturar = System.Array.Empty<double>();
    public double[] PctParcial = System.Array.Empty<double>();
    public double[] PctAcum = System.Array.Empty<double>();

    public bool TieneSinProgramar;
    public List<string> CodigosSinProgramar = new();
    public double IvaPct;
    public double Anticipo;
    public double TotalGeneral;
    public bool CapMesesExcedido;
}

public sealed class CashflowDelta
{
    /// <summary>
    /// These nullable fields stay null until assigned, which lets readers tell an absent value from
    /// zero.
    /// </summary>
    public double? DeltaGGEstimado;
    public int DeltaDiasHabiles;
    public double? GGDiario;
    public System.DateTime PeakActualMes;
    public double PeakActualMonto;
    public System.DateTime PeakSimuladoMes;
    public double PeakSimuladoMonto;
    public bool PeakCambia;
}
