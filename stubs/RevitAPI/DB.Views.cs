// Stand-in for the host's API (Autodesk.Revit.DB): views, schedules whose cells come from their elements'
// parameters, graphic overrides and image export, for tests. It is not the host's API.
using System.Globalization;
using System.IO.Compression;

namespace Autodesk.Revit.DB;

public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
public enum ViewFamily { ThreeDimensional }
public enum DisplayStyle { Wireframe, HLR }
public enum ViewDuplicateOption { Duplicate }
public enum SectionType { Header, Body }
public enum ExportRange { SetOfViews }
public enum ImageFileType { PNG }
public enum ImageResolution { DPI_150 }
public enum ZoomFitType { FitToPage }
public enum FitDirectionType { Horizontal }
public enum ScheduleFieldType { Instance }

public sealed class Color
{
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
}

public sealed class FillPattern
{
    /// <summary>
    /// This stub drops the name argument, so the pattern has no name, unlike Revit's FillPattern,
    /// which keeps it as its Name.
    /// </summary>
    public FillPattern(string name, bool isSolidFill) => IsSolidFill = isSolidFill;
    public bool IsSolidFill { get; }
}

public sealed class FillPatternElement : Element
{
    private readonly FillPattern _pattern;
    public FillPatternElement(FillPattern pattern) => _pattern = pattern;
    public FillPattern GetFillPattern() => _pattern;
}

public sealed class OverrideGraphicSettings
{
    public Color? ProjectionLineColor { get; private set; }
    public int ProjectionLineWeight { get; private set; } = -1;
    public Color? SurfaceForegroundPatternColor { get; private set; }
    public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public Color? SurfaceBackgroundPatternColor { get; private set; }
    public ElementId SurfaceBackgroundPatternId { get; private set; } = ElementId.InvalidElementId;
    public bool Halftone { get; private set; }
    public int Transparency { get; private set; }
    public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
    public OverrideGraphicSettings SetProjectionLineWeight(int w) { ProjectionLineWeight = w; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId id) { SurfaceBackgroundPatternId = id; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternColor(Color c) { SurfaceBackgroundPatternColor = c; return this; }
    public OverrideGraphicSettings SetHalftone(bool h) { Halftone = h; return this; }
    /// <summary>
    /// This stub stores any transparency value, unlike Revit, which rejects values outside 0 to
    /// 100.
    /// </summary>
    public OverrideGraphicSettings SetSurfaceTransparency(int t) { Transparency = t; return this; }
}

public class ViewFamilyType : ElementType
{
    public ViewFamilyType(ViewFamily family) => ViewFamily = family;
    public ViewFamily ViewFamily { get; }
}

public class View : Element
{
    private readonly Dictionary<long, OverrideGraphicSettings> _overrides = new();
    private readonly HashSet<long> _hidden = new();
    private DisplayStyle _style = DisplayStyle.Wireframe;
    public bool IsTemplate { get; set; }
    public bool CanBePrinted { get; set; } = true;
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;
    public DisplayStyle DisplayStyle { get => _style; set { var old = _style; Document?.Modify(() => _style = old); _style = value; } }

    /// <summary>What the view shows: every element with a category not hidden in it.</summary>
    internal virtual IEnumerable<Element> ElementsShown()
        => Document.AllElements.Where(e => e.Category is { } c && !_hidden.Contains(c.Id.Value) && e is not ElementType && e is not View);

    /// <summary>
    /// This stub answers true for every category, unlike Revit, which answers false for categories
    /// that a view cannot hide.
    /// </summary>
    public bool CanCategoryBeHidden(ElementId categoryId) => true;
    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        var was = _hidden.Contains(categoryId.Value);
        Document.Modify(() => { if (was) _hidden.Add(categoryId.Value); else _hidden.Remove(categoryId.Value); });
        if (hide) _hidden.Add(categoryId.Value); else _hidden.Remove(categoryId.Value);
    }

    public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings)
    {
        if (Document.GetElement(id) is null) throw new ArgumentException("The element does not exist.");
        var had = _overrides.TryGetValue(id.Value, out var old);
        Document.Modify(() => { if (had) _overrides[id.Value] = old!; else _overrides.Remove(id.Value); });
        _overrides[id.Value] = settings;
    }

    public OverrideGraphicSettings GetElementOverrides(ElementId id)
        => _overrides.TryGetValue(id.Value, out var s) ? s : new OverrideGraphicSettings();

    public ElementId Duplicate(ViewDuplicateOption option)
    {
        Document.RequireTransaction();
        var copy = Copy();
        copy.Name = Name + " Copy 1";
        return Document.Add(copy).Id;
    }

    private protected virtual View Copy() => new View { Category = Category, IsTemplate = IsTemplate, CanBePrinted = CanBePrinted };
}

public sealed class ViewOrientation3D
{
    public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
    {
        EyePosition = eyePosition;
        UpDirection = upDirection;
        ForwardDirection = forwardDirection;
    }
    public XYZ EyePosition { get; }
    public XYZ UpDirection { get; }
    public XYZ ForwardDirection { get; }
}

public sealed class View3D : View
{
    private bool _boxActive;
    private BoundingBoxXYZ? _box;
    private ViewOrientation3D? _orientation;

    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
            throw new ArgumentException("Not a 3D view family type.");
        document.RequireTransaction();
        return document.Add(new View3D { TypeId = viewFamilyTypeId });
    }

    public bool IsSectionBoxActive { get => _boxActive; set { var old = _boxActive; Document.Modify(() => _boxActive = old); _boxActive = value; } }
    public void SetSectionBox(BoundingBoxXYZ box) { var old = _box; Document.Modify(() => _box = old); _box = box; }
    public void SetOrientation(ViewOrientation3D o) { var old = _orientation; Document.Modify(() => _orientation = old); _orientation = o; }

    /// <summary>With an active section box only the elements whose box meets it are shown.</summary>
    internal override IEnumerable<Element> ElementsShown()
        => base.ElementsShown().Where(e => !_boxActive || _box is null || e.BoundingBox is not { } b ||
            (b.Min.X <= _box.Max.X && b.Max.X >= _box.Min.X && b.Min.Y <= _box.Max.Y && b.Max.Y >= _box.Min.Y
             && b.Min.Z <= _box.Max.Z && b.Max.Z >= _box.Min.Z));
}

// ── schedules: one body row per element (itemized) or per distinct row, the headings in row 0 ──

public sealed class ScheduleFieldId : IEquatable<ScheduleFieldId>
{
    internal ScheduleFieldId(int value) => IntegerValue = value;
    public int IntegerValue { get; }
    public bool Equals(ScheduleFieldId? other) => other?.IntegerValue == IntegerValue;
    public override bool Equals(object? obj) => Equals(obj as ScheduleFieldId);
    public override int GetHashCode() => IntegerValue;
}

public sealed class SchedulableField
{
    /// <summary>
    /// This stub drops the field type, unlike Revit's SchedulableField, which keeps it as its
    /// FieldType.
    /// </summary>
    public SchedulableField(ScheduleFieldType fieldType, ElementId parameterId) => ParameterId = parameterId;
    public ElementId ParameterId { get; }
}

public sealed class ScheduleField
{
    private readonly string _name;
    internal ScheduleField(ScheduleFieldId id, ElementId parameterId, string name) { FieldId = id; ParameterId = parameterId; _name = name; }
    public ScheduleFieldId FieldId { get; }
    public ElementId ParameterId { get; }
    public bool IsHidden { get; set; }
    public string ColumnHeading { get; set; } = "";
    /// <summary>Every stand-in field reads a parameter: none is a formula.</summary>
    public bool IsCalculatedField => false;
    /// <summary>Totals: the grouped row of a not itemized schedule shows the sum of its elements' values.</summary>
    public ScheduleFieldDisplayType DisplayType { get; set; }
    public string GetName() => _name;
}

public enum ScheduleFieldDisplayType { Standard, Totals }

/// <summary>A field the schedule sorts its rows by; a not itemized schedule shows one row per value.</summary>
public sealed class ScheduleSortGroupField
{
    public ScheduleSortGroupField(ScheduleFieldId fieldId) => FieldId = fieldId;
    public ScheduleFieldId FieldId { get; }
}

public sealed class ScheduleDefinition
{
    private readonly ViewSchedule _owner;
    internal readonly List<ScheduleField> Fields = new();
    internal readonly List<ScheduleSortGroupField> SortGroupFields = new();
    private bool _itemized = true;
    internal ScheduleDefinition(ViewSchedule owner, ElementId categoryId) { _owner = owner; CategoryId = categoryId; }
    public ElementId CategoryId { get; }
    public bool IsMaterialTakeoff { get; internal set; }
    public bool IsItemized
    {
        get => _itemized;
        set { var old = _itemized; _owner.Document?.Modify(() => _itemized = old); _itemized = value; }
    }

    public int GetFieldCount() => Fields.Count;
    public ScheduleField GetField(int index) => Fields[index];
    public ScheduleField GetField(ScheduleFieldId id) => Fields.First(f => f.FieldId.Equals(id));
    public IList<ScheduleFieldId> GetFieldOrder() => Fields.Select(f => f.FieldId).ToList();
    public int GetSortGroupFieldCount() => SortGroupFields.Count;
    public ScheduleSortGroupField GetSortGroupField(int index) => SortGroupFields[index];
    public void AddSortGroupField(ScheduleSortGroupField field)
    {
        _owner.Document?.Modify(() => SortGroupFields.Remove(field));
        SortGroupFields.Add(field);
    }

    /// <summary>Every parameter the schedule's elements carry.</summary>
    public IList<SchedulableField> GetSchedulableFields()
        => _owner.ElementsShown().SelectMany(e => e.Parameters).Select(p => p.Id)
            .Where(id => id != ElementId.InvalidElementId).Distinct()
            .Select(id => new SchedulableField(ScheduleFieldType.Instance, id)).ToList();

    public ScheduleField AddField(SchedulableField field)
    {
        var name = _owner.ElementsShown().SelectMany(e => e.Parameters).FirstOrDefault(p => p.Id == field.ParameterId)?.Definition.Name
                   ?? throw new ArgumentException("The field is not schedulable here.");
        var added = new ScheduleField(new ScheduleFieldId(Fields.Count == 0 ? 0 : Fields.Max(f => f.FieldId.IntegerValue) + 1),
            field.ParameterId, name);
        _owner.Document?.Modify(() => Fields.Remove(added));
        Fields.Add(added);
        return added;
    }

    internal void CopyFrom(ScheduleDefinition other)
    {
        Fields.AddRange(other.Fields.Select(f => new ScheduleField(f.FieldId, f.ParameterId, f.GetName()) { IsHidden = f.IsHidden, ColumnHeading = f.ColumnHeading }));
        _itemized = other._itemized;
        SortGroupFields.AddRange(other.SortGroupFields);
        IsMaterialTakeoff = other.IsMaterialTakeoff;
    }
}

public sealed class TableSectionData
{
    internal TableSectionData(int rows, int columns) { NumberOfRows = rows; NumberOfColumns = columns; }
    public int NumberOfRows { get; }
    public int NumberOfColumns { get; }
}

public sealed class TableData
{
    private readonly ViewSchedule _schedule;
    internal TableData(ViewSchedule schedule) => _schedule = schedule;
    public TableSectionData? GetSectionData(SectionType section)
    {
        var cells = _schedule.Cells(section);
        return cells is null ? null : new TableSectionData(cells.Count, _schedule.VisibleFields.Count);
    }
}

public sealed class ViewSchedule : View
{
    /// <summary>Stand-in: a schedule of the elements of one category (every category when invalid).</summary>
    public ViewSchedule(ElementId categoryId, bool materialTakeoff = false)
    {
        Definition = new ScheduleDefinition(this, categoryId) { IsMaterialTakeoff = materialTakeoff };
    }

    public ScheduleDefinition Definition { get; }
    public TableData GetTableData() => new(this);
    internal List<ScheduleField> VisibleFields => Definition.Fields.Where(f => !f.IsHidden).ToList();

    internal override IEnumerable<Element> ElementsShown()
        => Document.AllElements.Where(e => e is not ElementType && e is not View && e.Category is { } c
            && (Definition.CategoryId == ElementId.InvalidElementId || c.Id == Definition.CategoryId)
            || Definition.IsMaterialTakeoff && e is Material);

    public string GetCellText(SectionType section, int row, int column)
    {
        var cells = Cells(section) ?? throw new ArgumentException("No such section.");
        return cells[row][column];
    }

    internal List<string[]>? Cells(SectionType section)
    {
        var fields = VisibleFields;
        if (section == SectionType.Header) return new List<string[]> { fields.Select((_, i) => i == 0 ? Name : "").ToArray() };
        if (section != SectionType.Body) return null;
        var rows = ElementsShown().Where(e => e is not Material).Select(e => fields.Select(f => Text(e, f)).ToArray()).ToList();
        var sorted = Definition.SortGroupFields.Select(g => fields.FindIndex(f => f.FieldId.Equals(g.FieldId))).Where(c => c >= 0).ToList();
        if (sorted.Count > 0)
            rows = rows.OrderBy(r => string.Join("\u0001", sorted.Select(c => r[c])), StringComparer.Ordinal).ToList();
        if (!Definition.IsItemized && sorted.Count > 0)
            rows = rows.GroupBy(r => string.Join("\u0001", sorted.Select(c => r[c])))
                .Select(g => fields.Select((f, c) => GroupCell(f, g.Select(r => r[c]).ToList())).ToArray()).ToList();
        else if (!Definition.IsItemized)
            rows = rows.GroupBy(r => string.Join("\u0001", r)).Select(g => g.First()).ToList();
        rows.Insert(0, fields.Select(f => string.IsNullOrEmpty(f.ColumnHeading) ? f.GetName() : f.ColumnHeading).ToArray());
        return rows;
    }

    /// <summary>Writes the schedule as tab-separated text in the folder under the name: the title line when asked,
    /// the column headings, a blank line when asked, then the body rows; every cell in double quotes.</summary>
    public void Export(string folder, string name, ViewScheduleExportOptions options)
    {
        var cells = Cells(SectionType.Body)!;
        var lines = cells.Select(r => string.Join("\t", r.Select(c => "\"" + c.Replace("\"", "\"\"") + "\""))).ToList();
        if (options.HeadersFootersBlanks) lines.Insert(1, "");
        if (options.Title) lines.Insert(0, "\"" + Name + "\"");
        File.WriteAllText(Path.Combine(folder, name), string.Join("\r\n", lines) + "\r\n");
    }

    /// <summary>A grouped row's cell: the sum for a totals field, the shared value, or blank when it varies.</summary>
    private static string GroupCell(ScheduleField field, List<string> values)
    {
        var numbers = values.Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : (double?)null).ToList();
        if (field.DisplayType == ScheduleFieldDisplayType.Totals && numbers.All(n => n.HasValue))
            return numbers.Sum()!.Value.ToString("0.###", CultureInfo.InvariantCulture);
        return values.Distinct().Count() == 1 ? values[0] : "";
    }

    private string Text(Element e, ScheduleField field)
    {
        var p = e.Parameters.FirstOrDefault(x => x.Id == field.ParameterId)
                ?? Document.GetElement(e.GetTypeId())?.Parameters.FirstOrDefault(x => x.Id == field.ParameterId);
        return p is null ? "" : (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
    }

    private protected override View Copy()
    {
        var copy = new ViewSchedule(Definition.CategoryId) { Category = Category };
        copy.Definition.CopyFrom(Definition);
        return copy;
    }
}

public sealed class ViewScheduleExportOptions
{
    public bool Title { get; set; } = true;
    public bool HeadersFootersBlanks { get; set; } = true;
}

public sealed class ImageExportOptions
{
    private IList<ElementId> _views = new List<ElementId>();
    public ExportRange ExportRange { get; set; }
    public string FilePath { get; set; } = "";
    public ImageFileType HLRandWFViewsFileType { get; set; }
    public ImageFileType ShadowViewsFileType { get; set; }
    public ImageResolution ImageResolution { get; set; }
    public int PixelSize { get; set; } = 512;
    public ZoomFitType ZoomType { get; set; }
    public FitDirectionType FitDirection { get; set; }
    public void SetViewsAndSheets(IList<ElementId> views) => _views = views.ToList();
    public IList<ElementId> GetViewsAndSheets() => _views.ToList();
}

/// <summary>Writes each view as a PNG plan (top view of the shown elements' boxes, in their override
/// colours) named as the host names it: the given path, " - ", the view's kind and name.</summary>
internal static class ImageWriter
{
    internal static void Export(Document doc, ImageExportOptions options)
    {
        foreach (var id in options.GetViewsAndSheets())
        {
            var view = doc.GetElement(id) as View ?? throw new ArgumentException("Not a view.");
            int size = Math.Clamp(options.PixelSize / 10, 16, 400);
            var pixels = new byte[size * size * 3];
            Array.Fill(pixels, (byte)255);
            var shown = view.ElementsShown().Where(e => e.BoundingBox is not null).ToList();
            if (shown.Count > 0)
            {
                double minX = shown.Min(e => e.BoundingBox!.Min.X), minY = shown.Min(e => e.BoundingBox!.Min.Y);
                double span = Math.Max(1e-9, Math.Max(shown.Max(e => e.BoundingBox!.Max.X) - minX, shown.Max(e => e.BoundingBox!.Max.Y) - minY));
                foreach (var e in shown)
                {
                    var o = view.GetElementOverrides(e.Id);
                    var c = o.SurfaceForegroundPatternColor ?? o.ProjectionLineColor ?? new Color(0, 0, 0);
                    if (o.Halftone) c = new Color((byte)((c.Red + 255) / 2), (byte)((c.Green + 255) / 2), (byte)((c.Blue + 255) / 2));
                    int Px(double v, double min) => Math.Clamp((int)((v - min) / span * (size - 1)), 0, size - 1);
                    for (int y = Px(e.BoundingBox!.Min.Y, minY); y <= Px(e.BoundingBox.Max.Y, minY); y++)
                        for (int x = Px(e.BoundingBox.Min.X, minX); x <= Px(e.BoundingBox.Max.X, minX); x++)
                        {
                            int at = ((size - 1 - y) * size + x) * 3;
                            pixels[at] = c.Red; pixels[at + 1] = c.Green; pixels[at + 2] = c.Blue;
                        }
                }
            }
            var kind = view is View3D ? "3D View" : view is ViewSchedule ? "Schedule" : "View";
            File.WriteAllBytes($"{options.FilePath} - {kind} - {view.Name}.png", Png(size, size, pixels));
        }
    }

    private static byte[] Png(int width, int height, byte[] rgb)
    {
        var raw = new MemoryStream();
        for (int y = 0; y < height; y++) { raw.WriteByte(0); raw.Write(rgb, y * width * 3, width * 3); }
        var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true)) raw.WriteTo(z);
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2;
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", packed.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var buf = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buf, data.Length);
        s.Write(buf);
        var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(body);
        uint crc = 0xFFFFFFFF;
        foreach (var b in body)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buf, ~crc);
        s.Write(buf);
    }
}
