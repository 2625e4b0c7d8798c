// Stand-in for the host's API: where a model sits in shared coordinates. Not the host's API.
namespace Autodesk.Revit.DB;

/// <summary>A rigid placement: origin and the three axes.</summary>
public sealed class Transform
{
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public static Transform Identity => new();
}

/// <summary>The model's position in shared coordinates (the stand-in holds its total transform).</summary>
public sealed class ProjectLocation
{
    private readonly Transform _total;
    public ProjectLocation(Transform total) => _total = total;
    public Transform GetTotalTransform() => _total;
}
