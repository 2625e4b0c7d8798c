// Stand-in for the host's API (Autodesk.Revit.DB): plain in-memory documents, elements and transactions
// so the add-in's code runs in tests. It is not the host's API and holds only what the add-in calls.
using System.Collections;

namespace Autodesk.Revit.DB;

public sealed class ElementId : IEquatable<ElementId>
{
    public ElementId(long value) => Value = value;
    public long Value { get; }
    public static ElementId InvalidElementId { get; } = new(-1);
    public bool Equals(ElementId? other) => other is not null && other.Value == Value;
    public override bool Equals(object? obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
}

public class Element
{
    internal readonly List<Parameter> Parameters = new();
    private readonly Dictionary<ViewDetailLevel, GeometryObject[]> _geometry = new();
    private string _name = "";
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public string UniqueId { get; internal set; } = "";
    public Document Document { get; internal set; } = null!;
    public virtual string Name { get => _name; set { var old = _name; Document?.Modify(() => _name = old); _name = value; } }
    public Category? Category { get; set; }
    public ElementId GroupId { get; set; } = ElementId.InvalidElementId;
    /// <summary>Stand-in: the element's type (an ElementType of the same document).</summary>
    public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
    /// <summary>Stand-in: the model bounding box a test gives the element.</summary>
    public BoundingBoxXYZ? BoundingBox { get; set; }
    public ElementId GetTypeId() => TypeId;

    /// <summary>Stand-in: adds a parameter with its value (no transaction needed).</summary>
    public Parameter AddParameter(Definition definition, object? value, bool readOnly = false)
    {
        var p = new Parameter(this, definition, readOnly);
        p.Value = value is int i ? (long)i : value;
        Parameters.Add(p);
        return p;
    }

    public Parameter? get_Parameter(BuiltInParameter parameter)
        => Parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameter);
    public Parameter? get_Parameter(Guid guid)
        => Parameters.FirstOrDefault(p => p.Definition is ExternalDefinition d && d.GUID == guid);
    public Parameter? LookupParameter(string name)
        => Parameters.FirstOrDefault(p => p.Definition.Name == name);

    /// <summary>Stand-in: the geometry the element shows from the given detail level up.</summary>
    public void SetGeometry(ViewDetailLevel fromLevel, params GeometryObject[] objects) => _geometry[fromLevel] = objects;

    public GeometryElement? get_Geometry(Options options)
    {
        var level = options.View?.DetailLevel ?? options.DetailLevel;
        if (level == ViewDetailLevel.Undefined) level = ViewDetailLevel.Medium;
        var best = _geometry.Keys.Where(k => k <= level).DefaultIfEmpty(ViewDetailLevel.Undefined).Max();
        return _geometry.TryGetValue(best, out var objects) ? new GeometryElement(objects) : null;
    }

    /// <summary>
    /// The view argument is ignored here and the same stored box is returned for any view or for
    /// null, unlike Revit, which with a view gives the box of the element as that view shows it.
    /// </summary>
    public BoundingBoxXYZ? get_BoundingBox(View? view) => BoundingBox;

    /// <summary>
    /// This stub returns the first object of the element's Fine geometry whenever the reference
    /// names this element, unlike Revit, which returns the particular geometry object the reference
    /// points to.
    /// </summary>
    public GeometryObject? GetGeometryObjectFromReference(Reference reference)
        => reference.ElementId == Id ? get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine })?.FirstOrDefault() : null;
}

public class ElementType : Element { }
public class Instance : Element { }
public class FamilyInstance : Instance { }
public sealed class Material : Element { }
public sealed class ProjectInfo : Element { }

public sealed class RevitLinkInstance : Instance
{
    private readonly Document? _link;
    public RevitLinkInstance(Document? linkDocument) => _link = linkDocument;
    public Document? GetLinkDocument() => _link is { IsValidObject: true } ? _link : null;
}

public sealed class Category
{
    public Category(long id, string name, bool allowsBoundParameters = true, CategoryType type = CategoryType.Model)
    {
        Id = new ElementId(id);
        Name = name;
        AllowsBoundParameters = allowsBoundParameters;
        CategoryType = type;
    }
    public CategoryType CategoryType { get; }
    public ElementId Id { get; }
    public string Name { get; }
    public bool AllowsBoundParameters { get; }
}

/// <summary>A document wrapper. Two wrappers of one open model are distinct objects that compare equal.</summary>
public sealed class Document
{
    internal sealed class Model
    {
        internal readonly Dictionary<long, Element> Elements = new();
        internal readonly List<Action> Journal = new();
        internal readonly List<(FailureSeverity Severity, string Text)> Failures = new();
        internal long NextId = 1000;
        internal int OpenTransactions;
        internal bool Closed;
        internal BindingMap Bindings = null!;
    }

    private readonly Model _m;

    public Document(Autodesk.Revit.ApplicationServices.Application application, string title, string pathName = "",
        bool isLinked = false)
    {
        _m = new Model();
        _m.Bindings = new BindingMap(this);
        Application = application;
        Title = title;
        PathName = pathName;
        IsLinked = isLinked;
        ProjectInformation = Add(new ProjectInfo());
        application.Open.Add(this);
    }

    private Document(Document other)
    {
        _m = other._m;
        Application = other.Application;
        Title = other.Title;
        PathName = other.PathName;
        IsLinked = other.IsLinked;
        ProjectInformation = other.ProjectInformation;
        ActiveProjectLocation = other.ActiveProjectLocation;
    }

    /// <summary>Stand-in: another wrapper of the same open model, as the host hands out per callback.</summary>
    public Document NewWrapper() => new(this);
    /// <summary>Stand-in: closes the model; every wrapper of it stops being valid.</summary>
    public void Close()
    {
        _m.Closed = true;
        Application.Open.RemoveAll(d => d._m == _m);
    }

    public Autodesk.Revit.ApplicationServices.Application Application { get; }
    public string Title { get; }
    public string PathName { get; }
    public bool IsLinked { get; }
    public bool IsReadOnly { get; set; }
    public bool IsFamilyDocument { get; set; }
    public bool IsValidObject => !_m.Closed;
    public ProjectInfo ProjectInformation { get; }
    /// <summary>Stand-in: the model's position in shared coordinates (identity unless set).</summary>
    public ProjectLocation? ActiveProjectLocation { get; set; } = new(Transform.Identity);
    public BindingMap ParameterBindings => _m.Bindings;
    public override bool Equals(object? obj)
    {
        if (obj is not Document other) return false;
        if (!IsValidObject || !other.IsValidObject)
            throw new InvalidOperationException("The document wrapper is no longer valid.");
        return other._m == _m;
    }
    public override int GetHashCode() => _m.GetHashCode();

    /// <summary>Stand-in: puts an element into the model (no transaction needed) and gives it its ids;
    /// a copy of another model keeps that model's UniqueId.</summary>
    public T Add<T>(T element, string? uniqueId = null) where T : Element
    {
        var id = _m.NextId++;
        element.Id = new ElementId(id);
        element.UniqueId = uniqueId ?? $"{Guid.NewGuid()}-{id:x8}";
        element.Document = this;
        _m.Elements[id] = element;
        if (_m.OpenTransactions > 0) _m.Journal.Add(() => _m.Elements.Remove(id));
        return element;
    }

    public Element? GetElement(ElementId id) => id is not null && _m.Elements.TryGetValue(id.Value, out var e) ? e : null;
    public Element? GetElement(string uniqueId) => _m.Elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);
    internal IEnumerable<Element> AllElements => _m.Elements.Values.OrderBy(e => e.Id.Value);

    /// <summary>
    /// Only the given id is removed and returned here, unlike Revit, which also deletes the
    /// elements that depend on it and lists all of their ids.
    /// </summary>
    public ICollection<ElementId> Delete(ElementId id)
    {
        if (GetElement(id) is not { } element) throw new ArgumentException("The element does not exist.");
        RequireTransaction();
        if (element is SharedParameterElement sp)
            foreach (var def in _m.Bindings.Bound.Keys.Where(d => d is ExternalDefinition e && e.GUID == sp.GuidValue).ToList())
                _m.Bindings.Remove(def);
        _m.Elements.Remove(id.Value);
        _m.Journal.Add(() => _m.Elements[id.Value] = element);
        return new List<ElementId> { id };
    }

    public void ExportImage(ImageExportOptions options) => ImageWriter.Export(this, options);

    internal void RequireTransaction()
    {
        if (_m.Closed) throw new InvalidOperationException("The document is closed.");
        if (_m.OpenTransactions == 0)
            throw new InvalidOperationException("Attempt to modify the model outside of a transaction.");
    }

    /// <summary>Records how to undo a change; the change must run inside a transaction.</summary>
    internal void Modify(Action undo)
    {
        RequireTransaction();
        _m.Journal.Add(undo);
    }

    internal int JournalMark => _m.Journal.Count;
    internal void UndoTo(int mark)
    {
        for (int i = _m.Journal.Count - 1; i >= mark; i--) _m.Journal[i]();
        _m.Journal.RemoveRange(mark, _m.Journal.Count - mark);
    }
    internal ref int OpenTransactions => ref _m.OpenTransactions;
    internal List<(FailureSeverity Severity, string Text)> PendingFailures => _m.Failures;
}

public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _elements;

    public FilteredElementCollector(Document document) => _elements = document.AllElements;

    public FilteredElementCollector(Document document, ElementId viewId)
    {
        if (document.GetElement(viewId) is not View view) throw new ArgumentException("viewId is not a view.");
        _elements = view.ElementsShown();
    }

    public FilteredElementCollector OfClass(Type type) { _elements = _elements.Where(type.IsInstanceOfType); return this; }
    public FilteredElementCollector WhereElementIsNotElementType() { _elements = _elements.Where(e => e is not ElementType); return this; }
    public IList<Element> ToElements() => _elements.ToList();
    public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();
    public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }
public enum FailureSeverity { Warning }
public enum FailureProcessingResult { Continue, ProceedWithRollBack }

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public sealed class FailureMessageAccessor
{
    internal FailureMessageAccessor(FailureSeverity severity, string text) { Severity = severity; Text = text; }
    internal FailureSeverity Severity { get; }
    internal string Text { get; }
    public FailureSeverity GetSeverity() => Severity;
    public string GetDescriptionText() => Text;
}

public sealed class FailuresAccessor
{
    internal readonly List<FailureMessageAccessor> Messages;
    internal FailuresAccessor(IEnumerable<FailureMessageAccessor> messages) => Messages = messages.ToList();
    public IList<FailureMessageAccessor> GetFailureMessages() => Messages.ToList();
    public void DeleteWarning(FailureMessageAccessor message)
    {
        if (message.Severity != FailureSeverity.Warning) throw new ArgumentException("Only warnings can be deleted.");
        Messages.Remove(message);
    }
}

public sealed class FailureHandlingOptions
{
    internal IFailuresPreprocessor? Preprocessor;
    /// <summary>
    /// These two settings are stored only, and Commit here never reads them, unlike Revit, where
    /// they decide whether failures are shown modally and whether they are cleared after a
    /// rollback.
    /// </summary>
    internal bool ForcedModal = true, ClearAfterRollback;
    public FailureHandlingOptions SetForcedModalHandling(bool value) { ForcedModal = value; return this; }
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
    public FailureHandlingOptions SetClearAfterRollback(bool value) { ClearAfterRollback = value; return this; }
}

/// <summary>Changes made after Start are undone by RollBack, by Dispose without Commit, or by an
/// error left after the failure preprocessor.</summary>
public sealed class Transaction : IDisposable
{
    private readonly Document _doc;
    private int _mark;
    private FailureHandlingOptions _options = new();
    /// <summary>
    /// The name is ignored here, unlike Revit, which keeps it as the transaction's name.
    /// </summary>
    public Transaction(Document document, string name) => _doc = document;
    public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
    public FailureHandlingOptions GetFailureHandlingOptions() => _options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _options = options;

    /// <summary>
    /// Here a second transaction can start while one is open, because OpenTransactions is a
    /// counter, and IsReadOnly is not checked; Revit refuses to start a transaction when another is
    /// already open in the document or when the document is read-only.
    /// </summary>
    public TransactionStatus Start()
    {
        if (Status == TransactionStatus.Started) throw new InvalidOperationException("The transaction has already started.");
        if (!_doc.IsValidObject) throw new InvalidOperationException("The document is not valid.");
        _mark = _doc.JournalMark;
        _doc.OpenTransactions++;
        _doc.PendingFailures.Clear();
        return Status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not started.");
        var accessor = new FailuresAccessor(_doc.PendingFailures.Select(f => new FailureMessageAccessor(f.Severity, f.Text)));
        _doc.PendingFailures.Clear();
        var result = accessor.Messages.Count > 0 && _options.Preprocessor is { } pre
            ? pre.PreprocessFailures(accessor)
            : FailureProcessingResult.Continue;
        if (result == FailureProcessingResult.ProceedWithRollBack || accessor.Messages.Any(m => m.Severity != FailureSeverity.Warning))
            return RollBack();
        _doc.OpenTransactions--;
        return Status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        if (Status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not started.");
        _doc.UndoTo(_mark);
        _doc.OpenTransactions--;
        return Status = TransactionStatus.RolledBack;
    }

    public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
}

/// <summary>RollBack undoes everything the transactions inside the group committed.</summary>
public sealed class TransactionGroup : IDisposable
{
    private readonly Document _doc;
    private int _mark;
    public TransactionGroup(Document document, string name) => _doc = document;
    public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;

    public TransactionStatus Start()
    {
        if (Status == TransactionStatus.Started) throw new InvalidOperationException("The group has already started.");
        _mark = _doc.JournalMark;
        return Status = TransactionStatus.Started;
    }

    public TransactionStatus RollBack()
    {
        if (Status != TransactionStatus.Started) throw new InvalidOperationException("The group has not started.");
        _doc.UndoTo(_mark);
        return Status = TransactionStatus.RolledBack;
    }

    public void Dispose() { if (Status == TransactionStatus.Started) RollBack(); }
}

public enum BuiltInParameter : long
{
    INVALID = -1,
    ALL_MODEL_INSTANCE_COMMENTS = -1010106,
}

public enum CategoryType { Model, Annotation }

public enum StorageType { Integer, Double, String, ElementId }
