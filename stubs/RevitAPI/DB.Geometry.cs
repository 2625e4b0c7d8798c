// Stand-in for the host's API (Autodesk.Revit.DB): points, boxes, geometry and references held in memory
// for tests. It is not the host's API and holds only what the add-in calls.
using System.Collections;

namespace Autodesk.Revit.DB;

public sealed class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ Zero { get; } = new(0, 0, 0);
    public static XYZ BasisX { get; } = new(1, 0, 0);
    public static XYZ BasisZ { get; } = new(0, 0, 1);
    public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsZeroLength() => GetLength() < 1e-9;
    public XYZ Negate() => new(-X, -Y, -Z);
    public XYZ Multiply(double f) => new(X * f, Y * f, Z * f);
    public XYZ Normalize() => IsZeroLength() ? this : Multiply(1 / GetLength());
    public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
}

public sealed class BoundingBoxXYZ
{
    public XYZ Min { get; set; } = XYZ.Zero;
    public XYZ Max { get; set; } = XYZ.Zero;
}

public sealed class Options
{
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
    /// <summary>Read the geometry as this view shows it (at the view's detail level).</summary>
    public View? View { get; set; }
}

public abstract class GeometryObject { }

public sealed class GeometryElement : GeometryObject, IEnumerable<GeometryObject>, IDisposable
{
    private readonly GeometryObject[] _objects;
    public GeometryElement(params GeometryObject[] objects) => _objects = objects;
    public IEnumerator<GeometryObject> GetEnumerator() => ((IEnumerable<GeometryObject>)_objects).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

/// <summary>Stand-in: a triangle mesh of the given number of triangles.</summary>
public sealed class Mesh : GeometryObject
{
    public Mesh(int triangles) => NumTriangles = triangles;
    public int NumTriangles { get; }
}

/// <summary>Stand-in: a face that tessellates into the given number of triangles.</summary>
public sealed class Face
{
    private readonly int _triangles;
    public Face(int triangles) => _triangles = triangles;
    /// <summary>
    /// The levelOfDetail argument is ignored and the fixed triangle count comes back, unlike Revit,
    /// where a higher level gives a finer mesh.
    /// </summary>
    public Mesh Triangulate(double levelOfDetail) => new(_triangles);
}

public sealed class FaceArray : IEnumerable<Face>
{
    private readonly Face[] _faces;
    internal FaceArray(Face[] faces) => _faces = faces;
    public IEnumerator<Face> GetEnumerator() => ((IEnumerable<Face>)_faces).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Solid : GeometryObject
{
    public Solid(double volume, params Face[] faces) { Volume = volume; Faces = new FaceArray(faces); }
    public double Volume { get; }
    public FaceArray Faces { get; }
}

public sealed class GeometryInstance : GeometryObject
{
    private readonly GeometryElement _symbol;
    public GeometryInstance(GeometryElement symbolGeometry) => _symbol = symbolGeometry;
    /// <summary>
    /// The symbol geometry is returned as it was given, with no instance transform applied, unlike
    /// Revit, which gives it placed in model coordinates.
    /// </summary>
    public GeometryElement GetInstanceGeometry() => _symbol;
}

public enum ElementReferenceType
{
    REFERENCE_TYPE_NONE, REFERENCE_TYPE_SUBELEMENT,
}

/// <summary>A reference to a whole element, or through a link instance to an element of the linked model.
/// Its stable form is the host element's UniqueId, then ":RVTLINK:" and the linked element's UniqueId.</summary>
public sealed class Reference
{
    private const string LinkMark = ":RVTLINK:";
    private readonly Document? _linkDoc;

    public Reference(Element element) : this(element.Id, ElementId.InvalidElementId, null) { }

    private Reference(ElementId id, ElementId linked, Document? linkDoc)
    {
        ElementId = id;
        LinkedElementId = linked;
        _linkDoc = linkDoc;
    }

    public ElementId ElementId { get; }
    public ElementId LinkedElementId { get; }
    /// <summary>
    /// This is always REFERENCE_TYPE_NONE here, unlike Revit, which reports the kind of the
    /// reference, such as a subelement reference.
    /// </summary>
    public ElementReferenceType ElementReferenceType => ElementReferenceType.REFERENCE_TYPE_NONE;

    public Reference CreateReferenceInLink()
        => _linkDoc is null ? throw new InvalidOperationException("Not a link reference.") : new(LinkedElementId, ElementId.InvalidElementId, null);

    public string ConvertToStableRepresentation(Document document)
    {
        var host = document.GetElement(ElementId) ?? throw new ArgumentException("The element does not exist.");
        return _linkDoc is null ? host.UniqueId
            : host.UniqueId + LinkMark + (_linkDoc.GetElement(LinkedElementId)?.UniqueId ?? throw new ArgumentException("The linked element does not exist."));
    }

    public static Reference ParseFromStableRepresentation(Document document, string representation)
    {
        var parts = representation.Split(LinkMark);
        var host = document.GetElement(parts[0]) ?? throw new ArgumentException("No element has this stable representation.");
        if (parts.Length == 1) return new Reference(host);
        var linkDoc = (host as RevitLinkInstance)?.GetLinkDocument() ?? throw new ArgumentException("The link is not loaded.");
        var linked = linkDoc.GetElement(parts[1]) ?? throw new ArgumentException("No linked element has this stable representation.");
        return new Reference(host.Id, linked.Id, linkDoc);
    }
}

public static class Subelement
{
    public static bool IsValidSubelementReference(Document document, Reference reference)
        => document.GetElement(reference.ElementId) is not null;
}
