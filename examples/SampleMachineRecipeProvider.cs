/*
 * Supplies a demo machine's recipe layout as a small tree. The root has three items (speed, mode
 * and label) with default values, plus one part that holds two items (pressure and on). Each
 * CreateRecipe call builds a new tree, so edits made to one tree never show in another. Each node
 * keeps item metadata and values in parallel arrays by index and converts edited text to the
 * item's declared type.
 */
using System.Globalization;
using SDM.Equipment.Recipes;

namespace Plugin.Platform.Recipe.Example;

/// <summary>
/// Used as an item value type; edited text is parsed by member name, ignoring case.
/// </summary>
public enum DemoMode
{
    Fast,
    Slow,
}

/// <summary>A sample machine recipe layout as a machine plug-in would hand it in: one step of a demo machine.</summary>
public sealed class SampleMachineRecipeProvider : IMachineRecipeProvider
{
    /// <summary>
    /// Also written into App.json by RecipeHost as the current machine type.
    /// </summary>
    public const string DemoMachineId = "DemoMachine";

    public string MachineId => DemoMachineId;

    public IRecipeNode CreateRecipe() => new SampleRecipeNode(
        new[]
        {
            (new RecipeItemInfo { Key = "Speed", Name = "速度", Unit = "mm/s", Order = 1, Min = 0, Max = 100, ValueType = typeof(double) }, (object?)10.0),
            (new RecipeItemInfo { Key = "Mode", Name = "模式", Order = 2, ValueType = typeof(DemoMode) }, DemoMode.Fast),
            (new RecipeItemInfo { Key = "Label", Name = "标签", Order = 3, ValueType = typeof(string) }, "step"),
        },
        new[]
        {
            (new RecipePartInfo { Key = "Dispenser", Name = "点胶", Order = 1 }, new SampleRecipeNode(
                new[]
                {
                    (new RecipeItemInfo { Key = "Pressure", Name = "压力", Unit = "bar", Order = 1, Min = 0, Max = 6, ValueType = typeof(double) }, (object?)2.0),
                    (new RecipeItemInfo { Key = "On", Name = "开启", Order = 2, ValueType = typeof(bool) }, false),
                },
                Array.Empty<(RecipePartInfo, SampleRecipeNode)>())),
        });

    private sealed class SampleRecipeNode : IRecipeNode
    {
        /// <summary>
        /// Same indexes as RecipeItems; an index out of range throws.
        /// </summary>
        private readonly object?[] _values;
        private readonly IRecipeNode[] _parts;

        public SampleRecipeNode((RecipeItemInfo Info, object? Value)[] items, (RecipePartInfo Info, SampleRecipeNode Node)[] parts)
        {
            RecipeItems = items.Select(item => item.Info).ToArray();
            _values = items.Select(item => item.Value).ToArray();
            RecipeParts = parts.Select(part => part.Info).ToArray();
            _parts = parts.Select(part => (IRecipeNode)part.Node).ToArray();
        }

        public IReadOnlyList<RecipeItemInfo> RecipeItems { get; }
        public IReadOnlyList<RecipePartInfo> RecipeParts { get; }
        public object? GetRecipeItem(int index) => _values[index];
        public IRecipeNode GetRecipePart(int index) => _parts[index];

        /// <summary>Edited text is converted to the item's own type.</summary>
        public void SetRecipeItem(int index, object? value)
        {
            var type = RecipeItems[index].ValueType;
            // Only string input is converted. For example, "12.5" for Speed becomes the double
            // 12.5 (invariant culture), and "slow" for Mode becomes DemoMode.Slow. Non-string
            // values are stored as given, with no type check. Text that does not parse throws
            // before assignment, so the old value stays.
            _values[index] = value is string text && type != typeof(string)
                ? type.IsEnum ? Enum.Parse(type, text, ignoreCase: true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture)
                : value;
        }
    }
}
