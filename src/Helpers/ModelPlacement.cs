using Autodesk.Revit.DB;

namespace Bribenia.Helpers;

/// <summary>
/// Un movimiento rígido en planta, como el que lleva un modelo a coordenadas compartidas: giro
/// <see cref="Angulo"/> (radianes) alrededor de Z y luego la traslación (X, Y, Z).
/// </summary>
public sealed record RigidoRevit(double Angulo, double X, double Y, double Z)
{
    public static RigidoRevit Identidad => new(0, 0, 0, 0);

    /// <summary>El movimiento de una transformada del anfitrión (su eje X da el giro).</summary>
    public static RigidoRevit De(Transform t) => new(Math.Atan2(t.BasisX.Y, t.BasisX.X), t.Origin.X, t.Origin.Y, t.Origin.Z);

    /// <summary>Aplica el movimiento a un punto.</summary>
    public (double X, double Y, double Z) Aplicar(double x, double y, double z)
    {
        double c = Math.Cos(Angulo), s = Math.Sin(Angulo);
        return (c * x - s * y + X, s * x + c * y + Y, z + Z);
    }

    /// <summary>El movimiento que deshace a este.</summary>
    public RigidoRevit Inversa()
    {
        double c = Math.Cos(-Angulo), s = Math.Sin(-Angulo);
        return new(-Angulo, -(c * X - s * Y), -(s * X + c * Y), -Z);
    }

    /// <summary>Primero <paramref name="primero"/>, después este.</summary>
    public RigidoRevit Tras(RigidoRevit primero)
    {
        var (x, y, z) = Aplicar(primero.X, primero.Y, primero.Z);
        return new(Angulo + primero.Angulo, x, y, z);
    }
}

/// <summary>Dónde cae un modelo en el marco del modelo dueño.</summary>
public static class ModelPlacement
{
    /// <summary>
    /// Con las dos transformadas a coordenadas compartidas, el modelo pasa a compartidas y de
    /// ahí al marco del dueño: inversa(dueño) ∘ modelo.
    /// </summary>
    public static RigidoRevit AlMarcoDelDuenio(RigidoRevit duenio, RigidoRevit modelo) => duenio.Inversa().Tras(modelo);
}
