using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Bribenia.Models;

/// <summary>
/// Partida del presupuesto. Su precio unitario sale de sus recursos; sin recursos, del precio
/// escrito a mano (<see cref="UnitCost"/>).
/// </summary>
public sealed class BudgetItem : INotifyPropertyChanged
{
    private string _code = "";
    private string _typeName = "";
    private string? _customName;
    private string _unit = "";
    private double _quantity;
    private double _unitCost;
    private bool _isExpanded;
    private bool _refreshing;

    public BudgetItem()
    {
        Resources.CollectionChanged += OnResourcesChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Code { get => _code; set => Set(ref _code, value ?? ""); }
    public string TypeName { get => _typeName; set { if (Set(ref _typeName, value ?? "")) Notify(nameof(DisplayName)); } }
    public string? CustomName { get => _customName; set { if (Set(ref _customName, value)) Notify(nameof(DisplayName)); } }
    public string DisplayName => CustomName ?? TypeName;
    public string Unit { get => _unit; set => Set(ref _unit, value ?? ""); }
    public string Category { get; set; } = "";
    public string? Notes { get; set; }
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

    public double Quantity { get => _quantity; set { if (Set(ref _quantity, value)) NotifyCosts(); } }

    /// <summary>Precio unitario manual; sólo cuenta cuando la partida no tiene recursos.</summary>
    public double UnitCost { get => _unitCost; set { if (Set(ref _unitCost, value)) NotifyCosts(); } }

    /// <summary>Suma de los importes de los recursos por unidad, o el precio manual sin recursos.</summary>
    public double ComputedUnitCost => Resources.Count == 0 ? UnitCost : Resources.Sum(r => r.TotalPrice);
    public double TotalCost => Quantity * ComputedUnitCost;
    public double MaterialTotal => TotalOf(ResourceType.Material);
    public double LaborTotal => TotalOf(ResourceType.Labor);
    public double EquipmentTotal => TotalOf(ResourceType.Equipment);
    public double SubcontractTotal => TotalOf(ResourceType.Subcontract);

    /// <summary>Recursos de la partida; cada uno lleva a esta partida en <see cref="BudgetResource.Parent"/>.</summary>
    public ObservableCollection<BudgetResource> Resources { get; private set; } = new();

    /// <summary>Mientras vale true, los cambios de recursos no recalculan los costos.</summary>
    public bool SuppressRefresh { get; set; }

    // Planificación y avance por elemento.
    public PlanningEntry? PlanningData { get; set; }
    public Dictionary<long, double> ElementProgress { get; set; } = new();
    public List<ElementProgressRecord> ElementProgressHistory { get; set; } = new();
    public string? ElementProgressModelKey { get; set; }
    public string? ElementProgressMedidoSobre { get; set; }
    public bool HasElementProgress => ElementProgress.Count > 0;

    /// <summary>
    /// Avance físico registrado (el de su planificación, que fijan "Asignar progreso" y el avance
    /// vinculado a 4D) como fracción 0..1, la que pinta la barra de la fila.
    /// </summary>
    public double AvanceFisico => (PlanningData?.ProgressPercent ?? 0) / 100.0;

    /// <summary>Avisa a la fila que el avance de su planificación pudo cambiar.</summary>
    public void NotifyAvanceFisico() => Notify(nameof(AvanceFisico));

    // Procedencia del enlace con la tabla de planificación.
    public string SourceModelKey { get; set; } = "";
    public string SourceScheduleUniqueId { get; set; } = "";
    public string SourceScheduleName { get; set; } = "";
    public string SourceColumnName { get; set; } = "";
    public string SourceRowKey { get; set; } = "";
    public string SourceRowHash { get; set; } = "";
    public string SourceWallTypeHash { get; set; } = "";
    public string SourceLinkSeal { get; set; } = "";
    public long? SourceScheduleIdValue { get; set; }
    public int? SourceColumnFieldId { get; set; }
    public int SourceColumnIndex { get; set; } = -1;
    public int SourceRowIndex { get; set; } = -1;
    public string[] SourceRowValues { get; set; } = Array.Empty<string>();
    public List<long> SourceMaterialIds { get; set; } = new();

    // Cantidad e identidad del enlace.
    public string? QuantityFormula { get; set; }
    public bool IsAbsoluteFormula => QuantityFormula?.TrimStart().StartsWith('=') == true;
    public double LinkedBaseQuantity { get; set; }
    public Dictionary<string, double> AcceptedRefValues { get; set; } = new();
    public Dictionary<string, string>? RefModelKeys { get; set; }
    public List<long> LinkedElementIds { get; set; } = new();
    public List<string> LinkedElementUniqueIds { get; set; } = new();
    public List<LinkedElementDetail> LinkedElementBreakdown { get; set; } = new();
    public List<long>? MergedScheduleIds { get; set; }
    public bool IdentityResolved { get; set; }
    public bool IsLinkBroken { get; set; }
    public SyncStatus SyncStatus { get; set; }
    public List<QuantityChange> QuantityHistory { get; set; } = new();

    /// <summary>
    /// Recalcula la base de los recursos calculados y avisa de los costos. La base de un recurso
    /// calculado es la suma de los recursos no calculados del tipo que nombra su CalculationBase.
    /// </summary>
    public void RefreshCosts()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            foreach (var calculated in Resources.Where(r => r.IsCalculated))
                calculated.UnitPrice = Resources
                    .Where(r => !r.IsCalculated && IsInBase(r, calculated.CalculationBase))
                    .Sum(r => r.TotalPrice);
        }
        finally { _refreshing = false; }
        NotifyCosts();
    }

    /// <summary>Copia profunda con un identificador nuevo.</summary>
    public BudgetItem Clone()
    {
        var copy = (BudgetItem)MemberwiseClone();
        copy.PropertyChanged = null;
        copy.Id = Guid.NewGuid().ToString();
        // La copia es una partida nueva: no comparte la fila de planificación del original.
        copy.PlanningData = null;
        copy.Resources = new ObservableCollection<BudgetResource>();
        copy.Resources.CollectionChanged += copy.OnResourcesChanged;
        copy.ElementProgress = new(ElementProgress);
        copy.ElementProgressHistory = ElementProgressHistory.Select(r => r.Clone()).ToList();
        copy.SourceRowValues = SourceRowValues.ToArray();
        copy.SourceMaterialIds = SourceMaterialIds.ToList();
        copy.AcceptedRefValues = new(AcceptedRefValues);
        copy.RefModelKeys = RefModelKeys is null ? null : new(RefModelKeys);
        copy.LinkedElementIds = LinkedElementIds.ToList();
        copy.LinkedElementUniqueIds = LinkedElementUniqueIds.ToList();
        copy.LinkedElementBreakdown = LinkedElementBreakdown.Select(d => d with { }).ToList();
        copy.MergedScheduleIds = MergedScheduleIds?.ToList();
        copy.QuantityHistory = QuantityHistory.Select(q => q with { }).ToList();
        copy.SuppressRefresh = true;
        foreach (var resource in Resources) copy.Resources.Add(resource.Clone());
        copy.SuppressRefresh = SuppressRefresh;
        return copy;
    }

    /// <summary>Borra la identidad que dejó un enlace anterior (tabla, fila, elementos), sin tocar la cantidad.</summary>
    public void ClearResidualLinkIdentity()
    {
        SourceModelKey = SourceScheduleUniqueId = SourceScheduleName = SourceColumnName = "";
        SourceRowKey = SourceRowHash = SourceWallTypeHash = SourceLinkSeal = "";
        SourceScheduleIdValue = null;
        SourceColumnFieldId = null;
        SourceColumnIndex = SourceRowIndex = -1;
        SourceRowValues = Array.Empty<string>();
        SourceMaterialIds = new();
        AcceptedRefValues = new();
        RefModelKeys = null;
        LinkedElementIds = new();
        LinkedElementUniqueIds = new();
        LinkedElementBreakdown = new();
        MergedScheduleIds = null;
        IdentityResolved = false;
        IsLinkBroken = false;
    }

    private static bool IsInBase(BudgetResource resource, string calculationBase) =>
        string.IsNullOrWhiteSpace(calculationBase)
        || string.Equals(resource.ResourceType.ToString(), calculationBase.Trim(), StringComparison.OrdinalIgnoreCase);

    private double TotalOf(ResourceType type) =>
        Quantity * Resources.Where(r => r.ResourceType == type).Sum(r => r.TotalPrice);

    private void OnResourcesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (BudgetResource r in e.OldItems)
                if (!Resources.Contains(r)) { r.PropertyChanged -= OnResourceChanged; if (ReferenceEquals(r.Parent, this)) r.Parent = null; }
        if (e.Action == NotifyCollectionChangedAction.Reset)
            foreach (var r in Resources) r.PropertyChanged -= OnResourceChanged;
        if (e.NewItems != null || e.Action == NotifyCollectionChangedAction.Reset)
            foreach (var r in Resources) { r.PropertyChanged -= OnResourceChanged; r.PropertyChanged += OnResourceChanged; r.Parent = this; }
        if (!SuppressRefresh) RefreshCosts();
    }

    private void OnResourceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_refreshing || SuppressRefresh) return;
        if (e.PropertyName is nameof(BudgetResource.Quantity) or nameof(BudgetResource.UnitPrice)
            or nameof(BudgetResource.IsCalculated) or nameof(BudgetResource.CalculationBase)
            or nameof(BudgetResource.ResourceType))
            RefreshCosts();
    }

    private void NotifyCosts()
    {
        foreach (var name in new[] { nameof(ComputedUnitCost), nameof(TotalCost), nameof(MaterialTotal),
                     nameof(LaborTotal), nameof(EquipmentTotal), nameof(SubcontractTotal) })
            Notify(name);
    }

    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Notify(name!);
        return true;
    }
}
