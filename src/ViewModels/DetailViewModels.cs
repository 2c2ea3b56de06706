/*
 * Holds the bindable row, cell and field models behind the recipe detail grids. A ResourceRow owns
 * its step cells and pushes its enabled state down to them. FieldEditItem wraps one RspCfgDef over
 * a dictionary it shares with the caller, so every edit lands in that dictionary. The records are
 * plain display pairs for selection lists and field bindings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using SDM.Equipment.Recipes;
using SDM.Process.Models;
using SDM.UI.Foundation.Abstractions;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Recipe.ViewModels;

public sealed class ResourceRow:ObservableObject
{
    public string StoragePath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public SDM.Process.Models.FieldType FieldType { get; set; } = SDM.Process.Models.FieldType.String;
    public SDM.Process.Models.KeyType StepKeyType { get; set; } = SDM.Process.Models.KeyType.Step;
    public string DefaultValue { get; set; } = string.Empty;
    public List<string> EnumValues { get; set; } = new();
    /// <summary>
    /// Cells are filled by the caller; the row never creates them.
    /// </summary>
    public ObservableCollection<ProcessStepCell> Steps { get; } = new();

    public SDM.Process.Models.RecipeFieldKey Key { get; set; }
    public SDM.Process.Models.RecipeFieldRole Role { get; set; }
    private bool _isEnabled = true;
    public bool IsEnabled 
    { 
        get => _isEnabled; 
        set 
        { 
            // Cells are updated only when the row's value really changes, so cells added
            // afterwards keep their own state, and a new ProcessStepCell starts disabled.
            if (SetProperty(ref _isEnabled, value))
            {
                // 当行级别的 IsEnabled 发生变化时，
                // 将下属的所有工序单元格同步为相同的状态
                foreach (var cell in Steps)
                {
                    cell.IsEnabled = value;
                }
            }
        }
    }
    public bool IsReadOnly { get; set; }
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    public int? Precision { get; set; }
    public bool PersistDefaultValue { get; set; }
}
public sealed class ProcessStepCell:ObservableObject
{
    private int _stepIndex;
    public int StepIndex { get => _stepIndex;set=> SetProperty(ref _stepIndex, value); }
    private string _value;
    public string Value { get=> _value;set=>SetProperty(ref _value, value); }
    public SDM.Process.Models.FieldType FieldType { get; set; } = SDM.Process.Models.FieldType.String;
    private bool _isEnabled;
    public bool IsEnabled { get=>_isEnabled; set=>SetProperty(ref _isEnabled, value); }
    public List<string> EnumValues { get; set; } = new List<string>();
}

public sealed record SetupBindingOption(Guid? SetupId, string DisplayName);
public sealed record SetupVersionBindingOption(int? VersionNo, string DisplayName);
internal sealed record MachineRecipeFieldBinding(
    RecipeFieldKey Key,
    string StoragePath,
    RecipeItemInfo Item,
    object? DefaultValue,
    string DisplayName);

/// <summary>
/// 弹性配置参数项视图模型
/// 将强类型的 RspCfgDef 包裹为 ViewModel 以便界面绑定
/// </summary>
public sealed class FieldEditItem : ObservableObject
{
    /// <summary>
    /// The caller's own dictionary, not a copy: writes through Value and the constructor's default
    /// seeding are visible to whoever supplied it.
    /// </summary>
    private readonly Dictionary<RecipeFieldKey, string> _values;
    public RspCfgDef Def { get; }

    public string DisplayName => Def.DisplayName ?? string.Empty;
    public string Unit => Def.Unit ?? string.Empty;
    public SDM.Process.Models.FieldType FieldType => Def.Type;
    public List<string> EnumValues => Def.EnumValues ?? new List<string>();
    public double? MinValue => Def.MinValue;
    public double? MaxValue => Def.MaxValue;

    public string Value
    {
        // A missing key and an empty string are treated alike, so clearing a field reads back as
        // the definition's default, or an empty string if there is none.
        get => _values.TryGetValue(Def.Key, out var val) && !string.IsNullOrEmpty(val) ? val : (Def.DefaultValue ?? string.Empty);
        set
        {
            _values[Def.Key] = value;
            // BoolValue is computed from Value, so it is raised here too to keep a bound checkbox
            // in step.
            OnPropertyChanged(nameof(Value));
            // 联动 Bool 视图属性
            OnPropertyChanged(nameof(BoolValue));
        }
    }

    public bool BoolValue
    {
        get
        {
            var text = Value;
            // bool.TryParse ignores case, so "True" and "true" give true; otherwise only "1"
            // counts, so "0", "yes" or "" give false.
            return bool.TryParse(text, out var parsed) ? parsed : text == "1";
        }
        // Always stores lowercase text, which round-trips through the getter.
        set => Value = value ? "true" : "false";
    }

    public FieldEditItem(RspCfgDef definition, Dictionary<RecipeFieldKey, string> values)
    {
        Def = definition;
        _values = values;

        // 如果原值为空而默认值不为空，直接在构造时预先写入默认值
        if (!_values.ContainsKey(definition.Key) || string.IsNullOrEmpty(_values[definition.Key]))
        {
            if (!string.IsNullOrEmpty(definition.DefaultValue))
            {
                _values[definition.Key] = definition.DefaultValue;
            }
        }
    }
}
