using Autodesk.Revit.DB;

namespace Bribenia.Helpers;

/// <summary>Las categorías de armadura, que solo dan sólidos en una vista 3D que las muestre así.</summary>
public static class ArmaduraScope
{
    // OST_Rebar, OST_PathRein, OST_AreaRein, OST_FabricReinforcement.
    private static readonly HashSet<long> Categorias = new() { -2009000, -2009002, -2009003, -2009009 };

    public static bool NecesitaCaminoPropio(long categoriaId) => Categorias.Contains(categoriaId);
}

public enum EspecieDeArmadura { Otra }

/// <summary>La vista 3D elegida para leer la armadura de un documento.</summary>
public readonly record struct EleccionDeVista(bool HayVista, ElementId Id);

/// <summary>Las vistas 3D de un documento donde se puede leer la armadura.</summary>
public sealed class VistasDeArmaduraRevit
{
    public IEnumerable<View3D> Candidatas(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(v => !v.IsTemplate);

    public static View3D? Vista(Document doc, ElementId id) => doc.GetElement(id) as View3D;
}

/// <summary>Elige una vez por documento la vista 3D de nivel de detalle más fino.</summary>
public sealed class ElectorDeVistaDeArmadura
{
    private readonly VistasDeArmaduraRevit _vistas;
    private readonly Dictionary<Document, EleccionDeVista> _elegidas = new(ReferenceEqualityComparer.Instance);

    public ElectorDeVistaDeArmadura(VistasDeArmaduraRevit vistas) => _vistas = vistas;

    public EleccionDeVista Para(Document doc)
    {
        if (_elegidas.TryGetValue(doc, out var eleccion)) return eleccion;
        var vista = _vistas.Candidatas(doc).OrderByDescending(v => v.DetailLevel).FirstOrDefault();
        return _elegidas[doc] = vista is null ? default : new EleccionDeVista(true, vista.Id);
    }
}

/// <summary>Lo medido de un elemento de armadura, cuando se pidió.</summary>
public sealed record MuestraDeArmadura(double? Volumen, int? Alambres);

/// <summary>Lleva la cuenta de la armadura leída y dosifica lo que se mide aparte.</summary>
public sealed class AcumuladorDeArmadura
{
    private const int Muestras = 50;
    private readonly Dictionary<string, (int Elementos, long Triangulos)> _porVia = new(StringComparer.Ordinal);
    private readonly List<MuestraDeArmadura> _muestras = new();
    private int _anotados;

    /// <summary>El tope de triángulos de un solo elemento (al menos 1).</summary>
    public static int CorteDeUnElemento(int tope) => Math.Max(1, tope);

    public bool PedirVolumen() => _anotados < Muestras;
    public bool PedirAlambres() => _anotados < Muestras;
    public bool PedirMuestra() => _muestras.Count < Muestras;

    public void Anotar(string via, int triangulos, EspecieDeArmadura especie, MuestraDeArmadura? muestra)
    {
        _anotados++;
        var antes = _porVia.TryGetValue(via, out var v) ? v : default;
        _porVia[via] = (antes.Elementos + 1, antes.Triangulos + triangulos);
        if (muestra is not null && _muestras.Count < Muestras) _muestras.Add(muestra);
    }
}

public static class PuertasDeArmadura
{
    /// <summary>Sin triángulos no hubo vía que sirviera.</summary>
    public static string ViaReal(string via, int triangulos) => triangulos > 0 ? via : "ninguna";
}

/// <summary>Lectura de las mallas de los elementos.</summary>
public static class RevitMeshHarvester
{
    /// <summary>Los ejemplares de familia (con visibilidad por nivel de detalle) y la armadura
    /// pueden no dar geometría en grueso y sí en fino.</summary>
    public static bool EsCandidataAFino(Element el)
    {
        long categoria;
        try { categoria = el.Category?.Id?.Value ?? 0; }
        catch { return false; }
        return el is FamilyInstance || ArmaduraScope.NecesitaCaminoPropio(categoria);
    }

    /// <summary>
    /// Los triángulos de un elemento de armadura: primero a través de la vista 3D (vía «vista») y,
    /// sin ella o sin nada en ella, con las opciones dadas (vía «detalle»). Se para en
    /// <paramref name="corte"/>. Los sólidos sin volumen cuentan como alambres.
    /// </summary>
    public static (int Triangles, string Via, MuestraDeArmadura? Muestra) TrianglesDeArmadura(
        Element el, View3D? vista, Options opciones, int corte, bool volumen, bool alambres, bool muestra)
    {
        var intentos = new List<(string Via, Options Opciones)>();
        if (vista != null) intentos.Add(("vista", new Options { View = vista }));
        intentos.Add(("detalle", opciones));
        foreach (var (via, opts) in intentos)
        {
            int tri = 0, hilos = 0;
            double vol = 0;
            void Walk(GeometryElement g, int depth)
            {
                if (depth > 8) return;
                foreach (var obj in g)
                {
                    if (tri >= corte) return;
                    switch (obj)
                    {
                        case Solid s when s.Volume > 1e-9:
                            vol += s.Volume;
                            foreach (Face f in s.Faces) tri += f.Triangulate(0d).NumTriangles;
                            break;
                        case Solid: hilos++; break;
                        case Mesh m: tri += m.NumTriangles; break;
                        case GeometryInstance gi: Walk(gi.GetInstanceGeometry(), depth + 1); break;
                    }
                }
            }
            GeometryElement? geom = null;
            try { geom = el.get_Geometry(opts); } catch { }
            if (geom != null) using (geom) Walk(geom, 0);
            tri = Math.Min(tri, corte);
            if (tri > 0 || via == "detalle")
                return (tri, via, muestra ? new MuestraDeArmadura(volumen ? vol : null, alambres ? hilos : null) : null);
        }
        return (0, "detalle", null);
    }

    /// <summary>
    /// Un documento a cosechar para el 3D del export HTML: su ubicación en el marco del dueño, el
    /// prefijo de sus ids, su etiqueta y nombre, y por partida los elementos a leer.
    /// </summary>
    public sealed class HarvestDoc
    {
        public HarvestDoc(Document doc, RigidoRevit ubicacion, string prefijo, string etiqueta, string nombre,
            IReadOnlyList<(string Label, IReadOnlyList<long> ElementIds)> targets)
        {
            Doc = doc; Ubicacion = ubicacion; Prefijo = prefijo; Etiqueta = etiqueta; Nombre = nombre; Targets = targets;
        }

        public Document Doc { get; }
        public RigidoRevit Ubicacion { get; }
        public string Prefijo { get; }
        public string Etiqueta { get; }
        public string Nombre { get; }
        public IReadOnlyList<(string Label, IReadOnlyList<long> ElementIds)> Targets { get; }
    }

    /// <summary>Cómo llega el documento a coordenadas compartidas; null si no se puede leer.</summary>
    public static RigidoRevit? TransformadaCompartida(Document doc)
    {
        try
        {
            var t = doc.ActiveProjectLocation?.GetTotalTransform();
            return t == null ? null : RigidoRevit.De(t);
        }
        catch { return null; }
    }
}
