// Stand-in for the host's API (Autodesk.Revit.DB): parameters, definitions, units and bindings held in
// memory for tests. It is not the host's API and holds only what the add-in calls.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public sealed class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId(string typeId) => TypeId = typeId;
    public string TypeId { get; }
    public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

public static class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
    public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");
    public static class String
    {
        public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0");
    }
}

public static class GroupTypeId
{
    public static ForgeTypeId IdentityData { get; } = new("autodesk.parameter.group:identityData-1.0.0");
}

public static class UnitTypeId
{
    public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet-1.0.1");
    public static ForgeTypeId Meters { get; } = new("autodesk.unit.unit:meters-1.0.1");
    public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters-1.0.1");
    public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters-1.0.1");
    public static ForgeTypeId CubicMeters { get; } = new("autodesk.unit.unit:cubicMeters-1.0.1");
    public static ForgeTypeId General { get; } = new("autodesk.unit.unit:general-1.0.1");
}

/// <summary>Internal units are feet; each unit is its factor from the internal value and its label.</summary>
public static class UnitUtils
{
    internal static readonly Dictionary<ForgeTypeId, (double Factor, string Label)> Units = new()
    {
        [UnitTypeId.Feet] = (1, "ft"), [UnitTypeId.Meters] = (0.3048, "m"), [UnitTypeId.Millimeters] = (304.8, "mm"),
        [UnitTypeId.SquareMeters] = (0.3048 * 0.3048, "m²"), [UnitTypeId.CubicMeters] = (0.3048 * 0.3048 * 0.3048, "m³"),
        [UnitTypeId.General] = (1, ""),
    };

    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        => Units.TryGetValue(unitTypeId, out var u) ? value * u.Factor : throw new ArgumentException("Unknown unit.");
}

public static class LabelUtils
{
    public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        => UnitUtils.Units.TryGetValue(unitTypeId, out var u) ? u.Label : throw new ArgumentException("Unknown unit.");
}

public abstract class Definition
{
    protected Definition(string name, ForgeTypeId dataType) { Name = name; DataType = dataType; }
    public string Name { get; }
    internal ForgeTypeId DataType { get; }
    public ForgeTypeId GetDataType() => DataType;
    /// <summary>The id a schedule field names this parameter by (built-in: negative; else its ParameterElement).</summary>
    internal abstract ElementId ParameterId(Document? doc);
}

public sealed class InternalDefinition : Definition
{
    /// <summary>Stand-in: a built-in parameter or, with INVALID, a project parameter.</summary>
    public InternalDefinition(string name, ForgeTypeId dataType, BuiltInParameter builtIn = BuiltInParameter.INVALID)
        : base(name, dataType) => BuiltInParameter = builtIn;
    public BuiltInParameter BuiltInParameter { get; }
    internal ParameterElement? Element;
    internal override ElementId ParameterId(Document? doc)
        => BuiltInParameter != BuiltInParameter.INVALID ? new ElementId((long)BuiltInParameter) : Element?.Id ?? ElementId.InvalidElementId;
}

public sealed class ExternalDefinition : Definition
{
    internal ExternalDefinition(string name, ForgeTypeId dataType, Guid guid) : base(name, dataType) => GUID = guid;
    public Guid GUID { get; }
    internal override ElementId ParameterId(Document? doc)
        => doc is null ? ElementId.InvalidElementId : SharedParameterElement.Lookup(doc, GUID)?.Id ?? ElementId.InvalidElementId;
}

public sealed class Parameter
{
    private readonly Element _owner;
    internal object? Value;
    internal Parameter(Element owner, Definition definition, bool readOnly)
    {
        _owner = owner;
        Definition = definition;
        IsReadOnly = readOnly;
    }

    public Definition Definition { get; }
    public bool IsReadOnly { get; }
    public ElementId Id => Definition.ParameterId(_owner.Document);
    /// <summary>
    /// The storage type here follows the value currently held, so a Length parameter holding a long
    /// reads as Integer, and one with no value reads as Double; in Revit the storage type is fixed
    /// by the parameter's definition.
    /// </summary>
    public StorageType StorageType
        => Definition.DataType == SpecTypeId.String.Text ? StorageType.String
            : Value is long ? StorageType.Integer : Value is ElementId ? StorageType.ElementId : StorageType.Double;

    public string? AsString() => StorageType == StorageType.String ? Value as string : null;
    public int AsInteger() => Value is long l ? (int)l : 0;
    public double AsDouble() => Value is double d ? d : 0;
    /// <summary>
    /// A fixed metric unit is returned for each spec here, so AsValueString always shows metres,
    /// square metres or cubic metres, unlike Revit, which takes the unit from the document's unit
    /// settings.
    /// </summary>
    public ForgeTypeId GetUnitTypeId()
        => Definition.DataType == SpecTypeId.Length ? UnitTypeId.Meters
            : Definition.DataType == SpecTypeId.Area ? UnitTypeId.SquareMeters
            : Definition.DataType == SpecTypeId.Volume ? UnitTypeId.CubicMeters : UnitTypeId.General;

    /// <summary>The value as shown: doubles in their display unit (metric), integers and ids as numbers.</summary>
    public string? AsValueString() => StorageType switch
    {
        StorageType.String => AsString(),
        StorageType.Double when Value is double d =>
            UnitUtils.ConvertFromInternalUnits(d, GetUnitTypeId()).ToString("0.###", CultureInfo.InvariantCulture),
        StorageType.Integer or StorageType.ElementId => Value?.ToString(),
        _ => null,
    };

    /// <summary>A value of another storage type is refused (false).</summary>
    public bool Set(string value) => StorageType == StorageType.String && SetValue(value);

    private bool SetValue(object? value)
    {
        if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
        var old = Value;
        _owner.Document.Modify(() => Value = old);
        Value = value;
        return true;
    }
}

public class ParameterElement : Element
{
    public ParameterElement(InternalDefinition definition) { Definition = definition; definition.Element = this; }
    private protected ParameterElement(Definition definition) => Definition = definition;
    internal Definition Definition { get; }
    public virtual InternalDefinition GetDefinition() => (InternalDefinition)Definition;
}

public sealed class SharedParameterElement : ParameterElement
{
    internal SharedParameterElement(ExternalDefinition definition) : base(definition) => GuidValue = definition.GUID;
    public Guid GuidValue { get; }
    public override InternalDefinition GetDefinition()
        => new(Definition.Name, Definition.DataType) { Element = this };
    public static SharedParameterElement? Lookup(Document document, Guid guid)
        => new FilteredElementCollector(document).OfClass(typeof(SharedParameterElement))
            .Cast<SharedParameterElement>().FirstOrDefault(p => p.GuidValue == guid);
}

public abstract class Binding : IDisposable { public void Dispose() { } }
public abstract class ElementBinding : Binding
{
    protected ElementBinding(CategorySet categories) => Categories = categories;
    public CategorySet Categories { get; }
}
public sealed class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet categories) : base(categories) { } }

public sealed class CategorySet : IEnumerable<Category>, IDisposable
{
    private readonly List<Category> _items = new();
    public bool IsEmpty => _items.Count == 0;
    public bool Contains(Category category) => _items.Any(c => c.Id == category.Id);
    public bool Insert(Category category) { if (Contains(category)) return false; _items.Add(category); return true; }
    public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

/// <summary>Binding a shared definition makes its parameter element and gives the parameter to every
/// element of the bound categories; removing it takes them away. Both are undone with the transaction.</summary>
public sealed class BindingMap
{
    private readonly Document _doc;
    internal readonly Dictionary<Definition, ElementBinding> Bound = new();
    internal BindingMap(Document doc) => _doc = doc;

    public bool Contains(Definition definition) => Find(definition) is not null;

    private Definition? Find(Definition definition) => Bound.Keys.FirstOrDefault(d => d == definition || d.Name == definition.Name
        && (d is not ExternalDefinition e || definition is not ExternalDefinition f || e.GUID == f.GUID));

    /// <summary>
    /// The groupTypeId argument is ignored here. Only elements already in the model get the
    /// parameter, and elements added later do not. In Revit the parameter goes into that group and
    /// is given to every element of the bound categories, including new ones.
    /// </summary>
    public bool Insert(Definition definition, Binding binding, ForgeTypeId groupTypeId)
    {
        _doc.RequireTransaction();
        if (Contains(definition) || binding is not ElementBinding eb) return false;
        if (definition is ExternalDefinition ext && SharedParameterElement.Lookup(_doc, ext.GUID) is null)
            _doc.Add(new SharedParameterElement(ext));
        Bound[definition] = eb;
        _doc.Modify(() => Bound.Remove(definition));
        foreach (var element in _doc.AllElements.Where(e => e.Category is { } c && eb.Categories.Contains(c)).ToList())
        {
            var p = element.AddParameter(definition, definition.DataType == SpecTypeId.String.Text ? "" : null);
            _doc.Modify(() => element.Parameters.Remove(p));
        }
        return true;
    }

    public bool Remove(Definition definition)
    {
        if (Find(definition) is not { } bound) return false;
        _doc.RequireTransaction();
        var binding = Bound[bound];
        Bound.Remove(bound);
        _doc.Modify(() => Bound[bound] = binding);
        foreach (var element in _doc.AllElements)
            foreach (var p in element.Parameters.Where(p => p.Definition == bound).ToList())
            {
                element.Parameters.Remove(p);
                _doc.Modify(() => element.Parameters.Add(p));
            }
        return true;
    }
}

// ── shared parameter file: read from and written to the file the application points at ──

public sealed class ExternalDefinitionCreationOptions : IDisposable
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
    public string Name { get; }
    public ForgeTypeId Type { get; }
    public Guid GUID { get; set; } = Guid.NewGuid();
    public bool Visible { get; set; } = true;
    public bool UserModifiable { get; set; } = true;
    public string Description { get; set; } = "";
    public void Dispose() { }
}

public sealed class DefinitionFile
{
    internal DefinitionFile(string path) { Filename = path; Groups = new DefinitionGroups(this); }
    public string Filename { get; }
    public DefinitionGroups Groups { get; }

    internal void Append(string line) => File.AppendAllText(Filename, line + "\n");

    /// <summary>Reads the GROUP and PARAM lines; a file without the *META header is not a parameter file.</summary>
    internal static DefinitionFile? Read(string path)
    {
        if (!File.Exists(path)) return null;
        var lines = File.ReadAllLines(path);
        if (!lines.Any(l => l.StartsWith("*META", StringComparison.Ordinal))) return null;
        var file = new DefinitionFile(path);
        foreach (var cells in lines.Select(l => l.Split('\t')))
        {
            if (cells[0] == "GROUP" && cells.Length >= 3)
                file.Groups.Items.Add(new DefinitionGroup(file, int.Parse(cells[1], CultureInfo.InvariantCulture), cells[2]));
            else if (cells[0] == "PARAM" && cells.Length >= 6
                     && file.Groups.Items.FirstOrDefault(g => g.Id.ToString(CultureInfo.InvariantCulture) == cells[5]) is { } group)
                group.Definitions.Items.Add(new ExternalDefinition(cells[2], new ForgeTypeId(cells[3]), Guid.Parse(cells[1])));
        }
        return file;
    }
}

public sealed class DefinitionGroups : IEnumerable<DefinitionGroup>
{
    private readonly DefinitionFile _file;
    internal readonly List<DefinitionGroup> Items = new();
    internal DefinitionGroups(DefinitionFile file) => _file = file;
    public DefinitionGroup Create(string name)
    {
        var group = new DefinitionGroup(_file, Items.Count == 0 ? 1 : Items.Max(g => g.Id) + 1, name);
        _file.Append($"GROUP\t{group.Id}\t{name}");
        Items.Add(group);
        return group;
    }
    public IEnumerator<DefinitionGroup> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class DefinitionGroup
{
    internal DefinitionGroup(DefinitionFile file, int id, string name) { Id = id; Name = name; Definitions = new Definitions(file, this); }
    internal int Id { get; }
    public string Name { get; }
    public Definitions Definitions { get; }
}

public sealed class Definitions : IEnumerable<Definition>
{
    private readonly DefinitionFile _file;
    private readonly DefinitionGroup _group;
    internal readonly List<Definition> Items = new();
    internal Definitions(DefinitionFile file, DefinitionGroup group) { _file = file; _group = group; }
    public Definition Create(ExternalDefinitionCreationOptions options)
    {
        var definition = new ExternalDefinition(options.Name, options.Type, options.GUID);
        _file.Append($"PARAM\t{options.GUID}\t{options.Name}\t{options.Type.TypeId}\t\t{_group.Id}\t{(options.Visible ? 1 : 0)}\t{options.Description}\t{(options.UserModifiable ? 1 : 0)}\t0");
        Items.Add(definition);
        return definition;
    }
    public IEnumerator<Definition> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
