using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace Bribenia.Services;

/// <summary>Lector del UniqueId de cada fila de una tabla (ver <see cref="ScheduleIdentityReader"/>).</summary>
public interface IScheduleIdentityReader
{
    ScheduleBody? ReadBody(ViewSchedule schedule, Document doc, bool conCeldasDeFilasDeDatos = false);
    void InvalidateCache();
}

/// <summary>
/// Cuerpo leído de una tabla: las filas tal como se ven, la columna del identificador, el nombre y
/// el id de campo de cada columna visible (-1 en la del identificador), si se leyeron todas las
/// celdas, y cuántos elementos quedaron sin marcar o celdas sin leer.
/// </summary>
public sealed record ScheduleBody(
    List<string[]> Rows,
    int IdColumnIndex,
    List<string> ColumnNames,
    bool CeldasDeFilasDeDatos,
    int NoSeDejaronMarcar = 0,
    List<int>? ColumnFieldIds = null,
    int CeldasNoLeidas = 0);

/// <summary>Lo que una lectura de identidad encontró o dejó en el modelo.</summary>
public sealed class IdentityResidueReport
{
    public bool RollbackNoLimpio { get; set; }
    public bool ParametroQuedoEnElModelo { get; set; }
    public int ParametrosPurgados { get; set; }
    public int ComentariosSospechosos { get; set; }
    public int ComentariosRepuestos { get; set; }
    /// <summary>Hasta cinco ElementId de los comentarios sospechosos.</summary>
    public List<long> Muestra { get; } = new();
}

/// <summary>Por qué no se sella el parámetro temporal de una tabla.</summary>
public enum MotivoSinSello
{
    Ninguno,
    SoloLectura,
    DocumentoDeFamilia,
    LecturaApagada,
    SinCategorias,
    ConflictoDeNombre,
}

/// <summary>Las tres vías de un «Comentarios» igual al UniqueId de su elemento.</summary>
public enum ClaseDeResiduo
{
    /// <summary>No es el UniqueId del elemento: no es cosa nuestra.</summary>
    Ajeno,
    /// <summary>Es el UniqueId, pero ya estaba (o no hay foto): no se toca.</summary>
    SospechosoNoTocar,
    /// <summary>Pasó a ser el UniqueId durante nuestra lectura: se repone.</summary>
    NuestroConfirmado,
}

/// <summary>La categoría de un elemento del censo y si admite parámetros vinculados.</summary>
public readonly record struct CategoriaSellable(long CategoriaId, bool AdmiteParametros);

/// <summary>Criterios del sellado con el parámetro compartido temporal.</summary>
public static class IdentityStampPolicy
{
    public const string NombreDelParametro = "QTK_UID_tmp";
    public const string NombreDelArchivo = "Bribenia_UID_tmp.sharedparams.txt";

    /// <summary>El GUID fijo del parámetro: el ancla con la que se lo encuentra y se lo quita.</summary>
    public static readonly Guid GuidParametro = new("6f0b1d52-3c1e-4b8e-9a57-2d4c8e61f0a3");

    /// <summary>
    /// La ruta que hay que reponer al terminar. Vacía cuando el ajuste ya apuntaba a nuestro
    /// archivo: ese no se adopta como si fuera del usuario.
    /// </summary>
    public static string ArchivoAResguardar(string archivoDelUsuario)
    {
        var ruta = archivoDelUsuario ?? "";
        return string.Equals(Path.GetFileName(ruta.Trim()), NombreDelArchivo, StringComparison.OrdinalIgnoreCase)
            ? "" : ruta;
    }

    /// <summary>La cabecera de un archivo de parámetros compartidos, sin grupos ni parámetros.</summary>
    public static string CabeceraDelArchivoDeParametros()
        => "# This is a Revit shared parameter file.\n" +
           "# Do not edit manually.\n" +
           "*META\tVERSION\tMINVERSION\n" +
           "META\t2\t1\n" +
           "*GROUP\tID\tNAME\n" +
           "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\n";

    public static bool EsParametroTemporalNuestro(string? nombre)
        => string.Equals(nombre?.Trim(), NombreDelParametro, StringComparison.OrdinalIgnoreCase);

    public static bool DebePurgar(bool hayBindingNuestro) => hayBindingNuestro;

    /// <summary>El primer impedimento, en este orden; Ninguno si se puede sellar.</summary>
    public static MotivoSinSello PuedeSellar(bool soloLectura, bool esFamilia, bool apagado,
        int categoriasSellables, bool conflictoDeNombre)
        => soloLectura ? MotivoSinSello.SoloLectura
            : esFamilia ? MotivoSinSello.DocumentoDeFamilia
            : apagado ? MotivoSinSello.LecturaApagada
            : categoriasSellables == 0 ? MotivoSinSello.SinCategorias
            : conflictoDeNombre ? MotivoSinSello.ConflictoDeNombre
            : MotivoSinSello.Ninguno;

    /// <param name="previo">El valor de la foto antes de la lectura; null durante el censo.</param>
    public static ClaseDeResiduo ClasificarComentario(string? comentario, string? uniqueId, string? previo)
    {
        if (string.IsNullOrEmpty(uniqueId) || !string.Equals(comentario?.Trim(), uniqueId, StringComparison.Ordinal))
            return ClaseDeResiduo.Ajeno;
        return previo is not null && !string.Equals(previo, comentario, StringComparison.Ordinal)
            ? ClaseDeResiduo.NuestroConfirmado
            : ClaseDeResiduo.SospechosoNoTocar;
    }

    /// <summary>Las categorías (sin repetir, en orden de aparición) que admiten el vínculo.</summary>
    public static List<long> CategoriasParaBind(IEnumerable<CategoriaSellable?> porElemento)
        => porElemento.Where(c => c is { AdmiteParametros: true }).Select(c => c!.Value.CategoriaId).Distinct().ToList();
}

/// <summary>Cuándo un cuerpo guardado sirve otra vez.</summary>
public static class IdentityBodyCachePolicy
{
    /// <summary>La tabla sigue teniendo los mismos elementos (un conteo fallido, -1, nunca vale).</summary>
    public static bool SigueValido(int elementosAntes, int elementosAhora)
        => elementosAhora >= 0 && elementosAntes == elementosAhora;

    /// <summary>Una lectura con todas las celdas sirve para cualquier pedido; una corta, solo para otra corta.</summary>
    public static bool SirveParaEstePedido(bool guardadoConCeldas, bool pedidoConCeldas)
        => guardadoConCeldas || !pedidoConCeldas;
}

public static class ScheduleIdentityMap
{
    private static readonly Regex UniqueId = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}-[0-9a-fA-F]{8}$",
        RegexOptions.CultureInvariant);

    /// <summary>Forma de UniqueId: un GUID y, tras un guion, ocho dígitos hexadecimales.</summary>
    public static bool IsUniqueIdLike(string? texto) => texto is not null && UniqueId.IsMatch(texto);
}
