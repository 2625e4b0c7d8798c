using System.Windows.Input;

namespace Bribenia.Helpers;

/// <summary>Lo que hace un atajo de teclado en la ventana del presupuesto.</summary>
public enum AccionAtajo
{
    Ninguna,
    Deshacer,
    Rehacer,
    DeshacerPlanificacion,
    Guardar,
    Buscar,
    AlternarRecursosInline,
    Copiar,
    Pegar,
    Duplicar
}

/// <summary>
/// Traduce tecla + modificadores a la acción del presupuesto. Dentro de un editor de texto
/// deshacer/rehacer y Enter quedan para el editor; guardar y buscar valen siempre.
/// </summary>
public static class AtajosPresupuesto
{
    public static AccionAtajo Resolver(Key tecla, ModifierKeys modificadores, bool editando)
    {
        if (modificadores == ModifierKeys.None)
            return tecla == Key.Enter && !editando ? AccionAtajo.AlternarRecursosInline : AccionAtajo.Ninguna;
        if (modificadores == (ModifierKeys.Control | ModifierKeys.Alt) && tecla == Key.Z)
            return AccionAtajo.DeshacerPlanificacion;
        bool ctrl = modificadores == ModifierKeys.Control;
        if (modificadores == (ModifierKeys.Control | ModifierKeys.Shift) && tecla == Key.Z)
            return editando ? AccionAtajo.Ninguna : AccionAtajo.Rehacer;
        if (!ctrl) return AccionAtajo.Ninguna;
        return tecla switch
        {
            Key.S => AccionAtajo.Guardar,
            Key.F => AccionAtajo.Buscar,
            Key.Z when !editando => AccionAtajo.Deshacer,
            Key.Y when !editando => AccionAtajo.Rehacer,
            Key.C => AccionAtajo.Copiar,
            Key.V => AccionAtajo.Pegar,
            Key.D => AccionAtajo.Duplicar,
            _ => AccionAtajo.Ninguna
        };
    }

    /// <summary>Texto del atajo que hace lo mismo que una acción ("" si no tiene).</summary>
    public static string Gesto(AccionAtajo accion) => accion switch
    {
        AccionAtajo.Copiar => "Ctrl+C",
        AccionAtajo.Pegar => "Ctrl+V",
        AccionAtajo.Duplicar => "Ctrl+D",
        AccionAtajo.AlternarRecursosInline => "Enter",
        _ => ""
    };
}
