/*
 * Describes a recipe profile: five own field keys plus four shared ones from RecipeFieldKeys. Each
 * own field is defined with a display name, step or common kind, type, unit, bounds and grid
 * order. The profile also carries a field-to-group map, one group definition, and setpoint and
 * process-value path overrides for Temperature. Define gives every own field the default setpoint
 * path "Recipe/<key>". For Temperature, the override map names "Recipe/Chamber/Temperature"
 * instead.
 */
using SDM.Plugin.SDK.Recipe;
using SDM.Process.Models;
using SDM.Variable.Models;

namespace Plugin.Platform.Recipe.Example;

/// <summary>
/// A sample recipe profile as an industry pack would hand it in: a few common fields edited by group
/// and per-step fields with bounds, one step duration, and one setpoint path override.
/// </summary>
public sealed class SampleRecipeProfile : IRecipeProfileDef
{
    /// <summary>
    /// Static keys shared by all instances; they are used as dictionary keys in both the
    /// constructor and the property initializers.
    /// </summary>
    public static readonly RecipeFieldKey Temperature = new("Temperature");
    public static readonly RecipeFieldKey Duration = new("Duration");
    public static readonly RecipeFieldKey GasOn = new("GasOn");
    public static readonly RecipeFieldKey Pressure = new("Pressure");
    public static readonly RecipeFieldKey Operator = new("Operator");

    /// <summary>
    /// The plug-in id is the only value that differs between instances.
    /// </summary>
    public SampleRecipeProfile(string pluginId = "Demo.RecipePack")
    {
        PluginId = pluginId;
        // Step fields take grid orders 100 to 120 and common fields take 200 to 210. Duration is
        // the only field with the StepDuration role; the others default to Param.
        FieldDefinitions = new Dictionary<RecipeFieldKey, RspCfgDef>
        {
            [Temperature] = Define(Temperature, "温度", KeyType.Step, FieldType.Number, "°C", 0, 400, 100),
            [Duration] = Define(Duration, "时长", KeyType.Step, FieldType.Number, "s", 0, 3600, 110, RecipeFieldRole.StepDuration),
            [GasOn] = Define(GasOn, "通气", KeyType.Step, FieldType.Boolean, "", null, null, 120),
            [Pressure] = Define(Pressure, "压力", KeyType.Common, FieldType.Number, "bar", 0, 10, 200),
            [Operator] = Define(Operator, "操作员", KeyType.Common, FieldType.String, "", null, null, 210),
        };
    }

    public string PluginId { get; }
    public string DisplayName => "演示配方";
    public string ProfileId => "demo.profile";
    public string ProfileVersion => "1";
    public RecipeProfileCapabilities Capabilities => RecipeProfileCapabilities.Motion;

    /// <summary>
    /// Lists the four shared keys first, then the profile's own five.
    /// </summary>
    public IReadOnlyList<RecipeFieldKey> FieldKeys { get; } = new[]
    {
        RecipeFieldKeys.Step, RecipeFieldKeys.Name, RecipeFieldKeys.Enabled, RecipeFieldKeys.Remarks,
        Temperature, Duration, GasOn, Pressure, Operator,
    };

    public IReadOnlyDictionary<RecipeFieldKey, RspCfgDef> FieldDefinitions { get; }

    /// <summary>
    /// Operator has no entry here; Duration maps to "time", which is not among the groups listed in
    /// FieldGroups.
    /// </summary>
    public IReadOnlyDictionary<RecipeFieldKey, string> FieldGroupMap { get; } = new Dictionary<RecipeFieldKey, string>
    {
        [Temperature] = "process",
        [GasOn] = "process",
        [Pressure] = "process",
        [Duration] = "time",
    };

    public IReadOnlyList<GroupDef> FieldGroups { get; } = new[]
    {
        new GroupDef { GroupId = "process", Name = "工艺", DisplayOrder = 20, Icon = "Flask" },
    };

    public IReadOnlyDictionary<RecipeFieldKey, string> DefaultSetpointVariablePathOverrides { get; } = new Dictionary<RecipeFieldKey, string>
    {
        [Temperature] = "Recipe/Chamber/Temperature",
    };

    public IReadOnlyDictionary<RecipeFieldKey, string> DefaultProcessValueVariablePathOverrides { get; } = new Dictionary<RecipeFieldKey, string>
    {
        [Temperature] = "Chamber/Temperature.PV",
    };

    /// <summary>
    /// For example, Define(Temperature, ...) sets DisplayNameEN to "Temperature" and
    /// SetpointVariable to "Recipe/Temperature". Boolean and string fields pass null bounds.
    /// </summary>
    private static RspCfgDef Define(RecipeFieldKey key, string name, KeyType keyType, FieldType type, string unit,
        double? min, double? max, int gridOrder, RecipeFieldRole role = RecipeFieldRole.Param) => new()
    {
        Key = key,
        DisplayName = name,
        DisplayNameEN = key.Value,
        StepKeyType = keyType,
        Type = type,
        Unit = unit,
        MinValue = min,
        MaxValue = max,
        GridOrder = gridOrder,
        Role = role,
        IsEnabled = true,
        SetpointVariable = new VariablePath("Recipe/" + key.Value),
    };
}
