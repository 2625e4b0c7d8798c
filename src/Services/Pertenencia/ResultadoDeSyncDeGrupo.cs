using System;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Resultado de la sincronización de un grupo, antes de aplicarlo al proyecto. Las tres ramas son versiones
/// tipadas del antiguo par <c>(SyncOk, ErrorDetail)</c> con la abstención expandida en sus motivos reales — un
/// mismo booleano falso mezclaba estados desiguales que el cableado de paneles y pipetas trataba como iguales —,
/// mientras <c>CustodiaYErrorSync</c> se ocupa de rescatar el reporte cuando quien pregunta no distingue los dos.
///
/// Cada rama expresa qué autoridad ganó y el cableado la ejecuta sin revisitarla: una celda marcada publica con
/// su identidad propia y desmarca si la objetivo falta; la localización por identidad publica la fila medida
/// bajo cerrojo; la herencia copia la huella y la celda del grupo de partida, con la misma autoridad que el
/// comando «Conectar a grupo».
/// </summary>
public abstract record ResultadoDeSyncDeGrupo
{
    public const string EstrategiaExacta = "group-identity";
    public const string EstrategiaAbstencion = "group-identity-abstain";
    public const string EstrategiaCeldaEstable = "stable-cell-identity";

    /// <summary>
    /// The private constructor limits derived types to the nested records, so Fila, Abstencion and
    /// Heredado are the only branches.
    /// </summary>
    private ResultadoDeSyncDeGrupo()
    {
    }

    public sealed record Fila(FilaLocalizada Localizada, BudgetItem FilaPublicada, double BaseViva, string HashFresco)
        : ResultadoDeSyncDeGrupo;

    public sealed record Abstencion(MotivoDeAbstencion Motivo) : ResultadoDeSyncDeGrupo;

    public sealed record Heredado(Delegacion Delegacion, StableCellReference Celda) : ResultadoDeSyncDeGrupo;
}

/// <summary>
/// Orquestación pura de la ruta de sincronización, sin Revit ni UI: recibe la captura como función y el
/// localizador como decisión, y continúa donde <see cref="LocalizadorDeGrupo"/> se detiene — lectura medida de
/// la cantidad embebida, sello del gemelo por valor, «La que vale» de la tabla clasificada y nada más.
///
/// El orden preserva la barandilla de origen: la multicategoría sin fórmula se abstiene antes que la
/// vinculación por UniqueId. Las ramas de herencia y de abstención no crean ni pintan vistas; solo la lectura
/// medida puede haberlas construido.
/// </summary>
public static class SyncDeGrupo
{
    /// <param name="item">Partida vinculada.</param>
    /// <param name="capturar">
    /// Crea y clasifica la vista de tabla; se invoca a lo sumo una vez y solo cuando el clasificador indica que
    /// hace falta captura.
    /// </param>
    public static ResultadoDeSyncDeGrupo Resolver(BudgetItem item, Func<CreacionDeVista> capturar)
    {
        ContextoDelVinculo contexto = ContextoDelVinculo.DesdePartida(item);
        LecturaDeSello sello = LecturaDeSello.DesdePartida(item);

        // This check comes before any capture, so an item with several contributors and no formula
        // abstains without ever building a view.
        if (contexto.EsMultiAporte && contexto.Forma == FormaDeLaCantidad.SinFormula)
            return new ResultadoDeSyncDeGrupo.Abstencion(MotivoDeAbstencion.MultiAporteSinTerminoBase);

        // Capture is requested only when the classifier asks for it; otherwise creacion stays null
        // and the locator decides without a view.
        CreacionDeVista creacion = ClasificadorDeVinculo.NecesitaCaptura(contexto, sello) ? capturar() : null;
        switch (LocalizadorDeGrupo.Decidir(contexto, sello, creacion))
        {
            case DecisionDeLocalizacion.Heredado rama:
                return new ResultadoDeSyncDeGrupo.Heredado(rama.Delegacion, rama.Celda);
            case DecisionDeLocalizacion.Abstenerse rama:
                return new ResultadoDeSyncDeGrupo.Abstencion(rama.Motivo);
            // The identity branch is used only if a view was actually created and its read id
            // matches the located row; a mismatch falls through to CapturaIncoherente.
            case DecisionDeLocalizacion.PorIdentidad rama
                when creacion is CreacionDeVista.Creada c && c.Vista.LecturaId == rama.Fila.LecturaId:
                VistaDeTabla vista = c.Vista;
                int fila = rama.Fila.Indice;
                if (!vista.FilaCompleta(fila))
                    return new ResultadoDeSyncDeGrupo.Abstencion(MotivoDeAbstencion.VistaIncompleta);
                // With no quantity field the cell stays null, and the parse below fails, so the
                // item abstains as unreadable.
                string celda = contexto.CampoDeCantidad is int campo ? vista.Celda(fila, campo) : null;
                if (!TableRefHelper.TryParseLiveCellValue(celda, out double cantidadViva))
                    return new ResultadoDeSyncDeGrupo.Abstencion(MotivoDeAbstencion.CantidadIlegible);
                BudgetItem publicada = vista.PublicarFila(fila, cantidadViva);
                string huella = vista.HashDeFila(fila);
                // A row that cannot be published or hashed is handled like an incomplete view
                // instead of returning a partial result.
                if (publicada == null || huella == null)
                    return new ResultadoDeSyncDeGrupo.Abstencion(MotivoDeAbstencion.VistaIncompleta);
                return new ResultadoDeSyncDeGrupo.Fila(rama.Fila, publicada, cantidadViva, huella);
            // Any other decision, including the identity branch without a matching capture, is
            // treated as an inconsistent capture.
            default:
                return new ResultadoDeSyncDeGrupo.Abstencion(MotivoDeAbstencion.CapturaIncoherente);
        }
    }
}
