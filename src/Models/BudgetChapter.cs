using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Bribenia.Models;

/// <summary>
/// Capítulo del presupuesto: partidas propias y subcapítulos. Los subtotales suman todo el
/// subárbol.
/// </summary>
public sealed class BudgetChapter : INotifyPropertyChanged
{
    private string _code = "";
    private string _name = "";
    private bool _isExpanded;
    private BudgetChapter? _parent;

    public BudgetChapter()
    {
        SubChapters.CollectionChanged += OnSubChaptersChanged;
        Items.CollectionChanged += (_, _) => NotifyTotals();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Identificador estable; único en todo el árbol (ver <see cref="ChapterIdentity"/>).</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Code { get => _code; set { if (Set(ref _code, value ?? "")) Notify(nameof(DisplayName)); } }
    public string Name { get => _name; set { if (Set(ref _name, value ?? "")) Notify(nameof(DisplayName)); } }
    public string DisplayName => string.IsNullOrWhiteSpace(Code) ? Name : $"{Code} {Name}";
    public string? Note { get; set; }
    public bool IsRoot { get; set; }
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

    public ObservableCollection<BudgetItem> Items { get; } = new();
    public ObservableCollection<BudgetChapter> SubChapters { get; } = new();

    /// <summary>
    /// Código jerárquico (columna A de la hoja): el código propio cuando ya empieza por el del
    /// capítulo padre, si no el del padre, un punto y el propio.
    /// </summary>
    public string CodigoPresupuesto
    {
        get
        {
            if (_parent == null) return Code;
            var parentCode = _parent.CodigoPresupuesto;
            return string.IsNullOrEmpty(parentCode) || Code.StartsWith(parentCode + ".", StringComparison.Ordinal)
                ? Code : $"{parentCode}.{Code}";
        }
    }

    /// <summary>Naturaleza de la fila en la hoja ("Capítulo" o "Subcapítulo"), la que lee la importación.</summary>
    public string Nivel => _parent == null ? "Capítulo" : "Subcapítulo";

    public double Subtotal => Items.Sum(i => i.TotalCost) + SubChapters.Sum(c => c.Subtotal);
    public double MaterialSubtotal => Items.Sum(i => i.MaterialTotal) + SubChapters.Sum(c => c.MaterialSubtotal);
    public double LaborSubtotal => Items.Sum(i => i.LaborTotal) + SubChapters.Sum(c => c.LaborSubtotal);
    public double EquipmentSubtotal => Items.Sum(i => i.EquipmentTotal) + SubChapters.Sum(c => c.EquipmentSubtotal);
    public double SubcontractSubtotal => Items.Sum(i => i.SubcontractTotal) + SubChapters.Sum(c => c.SubcontractSubtotal);
    public int ItemCount => Items.Count + SubChapters.Sum(c => c.ItemCount);

    /// <summary>Partidas propias y luego las de cada subcapítulo, en orden.</summary>
    public IEnumerable<BudgetItem> GetAllItems()
    {
        foreach (var item in Items) yield return item;
        foreach (var sub in SubChapters)
            foreach (var item in sub.GetAllItems()) yield return item;
    }

    /// <summary>Este capítulo y todos sus descendientes, en orden de recorrido.</summary>
    public IEnumerable<BudgetChapter> GetAllChapters()
    {
        yield return this;
        foreach (var sub in SubChapters)
            foreach (var chapter in sub.GetAllChapters()) yield return chapter;
    }

    /// <summary>El capítulo de este subárbol que tiene la partida entre sus partidas propias.</summary>
    public BudgetChapter? FindChapterContaining(BudgetItem item) =>
        GetAllChapters().FirstOrDefault(c => c.Items.Contains(item));

    private void OnSubChaptersChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (BudgetChapter c in e.OldItems)
                if (ReferenceEquals(c._parent, this) && !SubChapters.Contains(c)) c._parent = null;
        foreach (var c in SubChapters) c._parent = this;
        NotifyTotals();
    }

    private void NotifyTotals()
    {
        foreach (var name in new[] { nameof(Subtotal), nameof(MaterialSubtotal), nameof(LaborSubtotal),
                     nameof(EquipmentSubtotal), nameof(SubcontractSubtotal), nameof(ItemCount) })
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
