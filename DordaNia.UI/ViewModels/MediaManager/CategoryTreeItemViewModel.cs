using System.Collections.ObjectModel;
using DordaNia.Core.Models;

namespace DordaNia.UI.ViewModels.MediaManager;

/// <summary>
/// Nodo del árbol de categorías del gestor de medios. IsSelected va enlazado en los dos sentidos al
/// TreeViewItem, para que el gestor pueda quitar la selección de un árbol desde el view model.
/// </summary>
public sealed class CategoryTreeItemViewModel : BaseViewModel
{
    private bool _isSelected;
    private bool _isExpanded;
    private int _trackCount;

    public CategoryTreeItemViewModel(Category category, IReadOnlyDictionary<int, int> counts)
    {
        Category = category;
        Children = new(category.SubCategories.OrderBy(c => c.Name).Select(c => new CategoryTreeItemViewModel(c, counts)));
        UpdateCounts(counts);
    }

    public Category Category { get; }
    public int Id => Category.Id;
    public string Name => Category.Name;
    public CategoryType Type => Category.Type;
    public string Color => Category.Color;
    public ObservableCollection<CategoryTreeItemViewModel> Children { get; }

    /// <summary>Pistas de la categoría y de las subcategorías cargadas en el árbol.</summary>
    public int TrackCount { get => _trackCount; private set { if (SetProperty(ref _trackCount, value)) OnPropertyChanged(nameof(Label)); } }
    public string Label => $"{Name} ({TrackCount})";

    public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    public bool IsExpanded { get => _isExpanded; set => SetProperty(ref _isExpanded, value); }

    /// <summary>El nodo y todos los que cuelgan de él.</summary>
    public IEnumerable<CategoryTreeItemViewModel> SelfAndDescendants() =>
        Children.SelectMany(c => c.SelfAndDescendants()).Prepend(this);

    /// <summary>Una categoría sin pistas no tiene clave en <paramref name="counts"/>: cuenta cero.</summary>
    public void UpdateCounts(IReadOnlyDictionary<int, int> counts)
    {
        foreach (var child in Children) child.UpdateCounts(counts);
        TrackCount = counts.GetValueOrDefault(Id) + Children.Sum(c => c.TrackCount);
    }
}
