/*
 * Builds an editable view of one recipe step by walking its node tree depth-first. Each node that
 * has items becomes a section of field view models, with fields and child parts both sorted by
 * Order and then by ordinal Key, and child paths built as dotted part keys. Each field reads its
 * value once, as invariant-culture text, and writes it back only when the step's Commit passes the
 * call to every field. Renumbering a step refreshes its display name and the heading of the root
 * section.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SDM.Equipment.Recipes;

namespace Plugin.Platform.Recipe.ViewModels;

public sealed class MachineRecipeStepViewModel : ObservableObject
{
    private int _number;

    public ObservableCollection<MachineRecipeSectionViewModel> Sections { get; } = new();

    internal MachineRecipeStepViewModel(int index, IRecipeNode node)
    {
        _number = index + 1;
        Node = node;
        // The root call uses an empty path, which marks the section that the Number setter
        // renames.
        AddNode(node, string.Empty, $"步骤 {_number}");
    }

    internal IRecipeNode Node { get; }

    public int Number
    {
        get => _number;
        internal set
        {
            // SetProperty returns false for an unchanged value, so renumbering to the same number
            // raises no notifications.
            if (SetProperty(ref _number, value))
            {
                OnPropertyChanged(nameof(DisplayName));
                // The root section (empty path) is headed with the step label, so it follows the number.
                if (Sections.Count > 0 && Sections[0].Path.Length == 0)
                    Sections[0] = Sections[0] with { Name = DisplayName };
            }
        }
    }

    public string DisplayName => $"步骤 {Number}";

    internal void Commit()
    {
        foreach (var field in Sections.SelectMany(section => section.Fields))
            field.Commit();
    }

    private void AddNode(IRecipeNode node, string path, string displayName)
    {
        // A node without items adds no section, but its parts are still walked, so Sections may
        // hold no root (empty-path) entry.
        if (node.RecipeItems.Count > 0)
        {
            var fields = node.RecipeItems
                .Select((item, index) => new MachineRecipeFieldViewModel(node, index, item))
                .OrderBy(field => field.Order)
                .ThenBy(field => field.Key, StringComparer.Ordinal)
                .ToArray();
            Sections.Add(new MachineRecipeSectionViewModel(path, displayName, fields));
        }

        foreach (var pair in node.RecipeParts
            .Select((part, index) => (part, index))
            .OrderBy(pair => pair.part.Order)
            .ThenBy(pair => pair.part.Key, StringComparer.Ordinal))
        {
            // A top-level part keyed "a" gets path "a", and its child part "b" gets "a.b".
            var childPath = string.IsNullOrEmpty(path) ? pair.part.Key : $"{path}.{pair.part.Key}";
            AddNode(node.GetRecipePart(pair.index), childPath, pair.part.Name);
        }
    }
}

public sealed record MachineRecipeSectionViewModel(
    string Path,
    string Name,
    IReadOnlyList<MachineRecipeFieldViewModel> Fields);

public sealed partial class MachineRecipeFieldViewModel : ObservableObject
{
    private readonly IRecipeNode _node;
    private readonly int _index;
    private readonly RecipeItemInfo _item;

    [ObservableProperty]
    private string _value;

    internal MachineRecipeFieldViewModel(IRecipeNode node, int index, RecipeItemInfo item)
    {
        _node = node;
        _index = index;
        _item = item;
        // The value is read only here, and a null conversion becomes an empty string.
        _value = Convert.ToString(node.GetRecipeItem(index), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    public string Key => _item.Key;
    public string Name => _item.Name;
    public string Unit => _item.Unit;
    public int Order => _item.Order;
    public bool IsReadOnly => _item.ReadOnly;

    /// <summary>
    /// Min 0 and Max 10 give "0 ～ 10", only Min 5 gives "≥ 5", and no bounds give an empty string.
    /// </summary>
    public string RangeText => _item switch
    {
        { Min: { } min, Max: { } max } => $"{min:g} ～ {max:g}",
        { Min: { } min } => $"≥ {min:g}",
        { Max: { } max } => $"≤ {max:g}",
        _ => string.Empty
    };

    internal void Commit()
    {
        // The raw text is passed on, and any parsing is left to SetRecipeItem.
        if (!_item.ReadOnly)
            _node.SetRecipeItem(_index, Value);
    }
}
