/*
 * Parses tab-separated schedule text, with optional double-quoted cells, into rows of strings
 * whose first record must equal the expected headers exactly. Every later non-empty record must
 * have exactly as many cells as there are headers, and malformed input throws FormatException.
 * CrearVista then turns each kept row into a BudgetItem through the supplied parser and hands the
 * raw rows to VistaDeTabla.Desde.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Lectura inequívoca de la exportación TXT de planificación proporcionada por el usuario.
/// Si faltan columnas declaradas o un registro no conserva el ancho exacto, la captura debe rechazarse.
/// </summary>
internal sealed class ExportacionDeTabla
{
    public IReadOnlyList<IReadOnlyList<string>> Filas { get; }

    private ExportacionDeTabla(List<IReadOnlyList<string>> filas) => Filas = filas.AsReadOnly();

    internal CreacionDeVista CrearVista(
        ClaveDeTabla tabla,
        DefinicionViva definicion,
        Func<IReadOnlyList<string>, BudgetItem> parsear)
    {
        var brutas = new List<FilaCruda>();
        // Any exception from the parser rejects the whole capture as ParseoAusente, and rows
        // parsed before the failure are discarded.
        try
        {
            foreach (var fila in Filas) brutas.Add(new FilaCruda(fila, parsear(fila)));
        }
        catch { return new CreacionDeVista.Rechazada(MotivoDeCapturaInvalida.ParseoAusente); }
        return VistaDeTabla.Desde(tabla, definicion, brutas);
    }

    internal static ExportacionDeTabla? Leer(string? texto, IReadOnlyList<string> encabezados)
    {
        ArgumentNullException.ThrowIfNull(texto);
        ArgumentNullException.ThrowIfNull(encabezados);
        if (encabezados.Count == 0 || encabezados.Any(h => h is null))
            throw new FormatException("Missing expected schedule columns.");
        List<IReadOnlyList<string>> filas = [];
        List<string> registro = [];
        StringBuilder celda = new();
        bool enComillas = false, comillaCerrada = false, registroIniciado = false, tieneEncabezado = false;
        void TerminarCelda()
        {
            registro.Add(celda.ToString()); celda.Clear(); comillaCerrada = false;
        }
        void TerminarRegistro()
        {
            // The first finished record is taken as the header and must match the expected names
            // in order, compared ordinally.
            if (!tieneEncabezado)
            {
                if (!registro.SequenceEqual(encabezados, StringComparer.Ordinal))
                    throw new FormatException("Schedule export columns differ from the captured field order.");
                tieneEncabezado = true;
            }
            else if (registroIniciado)
            {
                // With three headers, the line "a\tb" ends with two cells and throws here.
                if (registro.Count != encabezados.Count)
                    throw new FormatException("Schedule export contains an incomplete or oversized row.");
                // Rows whose cells are all blank or whitespace pass the width check but are not
                // kept.
                if (!registro.All(string.IsNullOrWhiteSpace)) filas.Add(Array.AsReadOnly(registro.ToArray()));
            }
            // Resetting the flag means a bare line break after the header adds no row and skips
            // the width check.
            registro.Clear(); registroIniciado = false;
        }
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];
            if (enComillas)
            {
                if (c == '"')
                {
                    // Inside quotes, a doubled quote is an escaped quote, so "a""b" yields a"b.
                    if (i + 1 < texto.Length && texto[i + 1] == '"') { celda.Append('"'); i++; }
                    else { enComillas = false; comillaCerrada = true; }
                }
                else celda.Append(c);
            }
            else if (comillaCerrada && c is not ('\t' or '\r' or '\n'))
                throw new FormatException("Unexpected text after a quoted schedule cell.");
            else if (c == '"')
            {
                // A quote can only open a cell at its start, so x"y is rejected.
                if (celda.Length != 0) throw new FormatException("Unexpected quote inside an unquoted schedule cell.");
                enComillas = true; registroIniciado = true;
            }
            else if (c == '\t') { TerminarCelda(); registroIniciado = true; }
            else if (c is '\r' or '\n')
            {
                TerminarCelda(); TerminarRegistro();
                // CRLF counts as one break, so it does not produce an empty record.
                if (c == '\r' && i + 1 < texto.Length && texto[i + 1] == '\n') i++;
            }
            else { celda.Append(c); registroIniciado = true; }
        }
        if (enComillas) throw new FormatException("Unterminated quoted schedule cell.");
        // A final record without a trailing line break is still finished and checked.
        if (registroIniciado) { TerminarCelda(); TerminarRegistro(); }
        // Empty text reaches this point with no header and throws.
        if (!tieneEncabezado) throw new FormatException("Schedule export has no header record.");
        return new ExportacionDeTabla(filas);
    }
}
