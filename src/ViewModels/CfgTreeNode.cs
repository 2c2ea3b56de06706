/*
 * Wraps one node of a configuration tree that is either a group or a variable, with the variable
 * case backed by an `RspCfgDef`. Each variable property reads from and writes through to that
 * definition and raises change notification. A group node has no definition, so its setters do
 * nothing and its getters return empty, false or null defaults. Changing `Key` also raises
 * `KeyChanged`, so owners can react to a key edit apart from other property changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SDM.Variable.Models;

namespace Plugin.Platform.Recipe.ViewModels;

using System.Collections.ObjectModel;
using SDM.Process.Models;

public sealed class CfgTreeNode : ObservableObject
{
    private string _displayName;

    public event EventHandler? KeyChanged;

    public ObservableCollection<CfgTreeNode> Children { get; } = new();

    /// <summary>
    /// Construction goes only through the two factories; a group node keeps `Def` null for its
    /// whole life, since `Def` can only be set at initialization.
    /// </summary>
    private CfgTreeNode(CfgNodeKind kind, string groupId, string displayName)
    {
        Kind = kind;
        GroupId = groupId;
        _displayName = displayName;
    }

    public static CfgTreeNode CreateGroup(string groupId, string groupName)
        => new(CfgNodeKind.Group, groupId, groupName);

    /// <summary>
    /// The display name is copied from the definition once here; later edits through `DisplayName`
    /// write back into the definition.
    /// </summary>
    public static CfgTreeNode CreateVariable(RspCfgDef definition, string groupId)
        => new(CfgNodeKind.Variable, groupId, definition.DisplayName) { Def = definition };

    public CfgNodeKind Kind { get; }

    public bool IsGroup => Kind == CfgNodeKind.Group;

    public bool IsVariable => Kind == CfgNodeKind.Variable;

    public string GroupId { get; }

    public RspCfgDef? Def { get; private init; }

    public string DisplayName
    {
        get => _displayName;
        set
        {
            // `SetProperty` returns false when the value is unchanged, so an equal value neither
            // touches the definition nor raises a notification.
            if (!SetProperty(ref _displayName, value))
                return;
            // A null name is stored in the definition as an empty string, even though the node's
            // own field keeps the null.
            if (Def != null)
                Def.DisplayName = value ?? string.Empty;
        }
    }

    public RecipeFieldKey? Key
    {
        get => Def?.Key;
        set
        {
            // Ignored on a group node, for a null value and when the key is unchanged, so
            // `KeyChanged` fires only on a real change.
            if (Def == null || value == null || Def.Key == value.Value) return;
            Def.Key = value.Value;
            OnPropertyChanged(nameof(Key));
            // Raised after `PropertyChanged`, so listeners already read the new `Key`.
            KeyChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public VariablePath Variable
    {
        get => Def?.SetpointVariable ?? VariablePath.Empty;
        set
        {
            if (Def == null) return;
            Def.SetpointVariable = value;
            OnPropertyChanged();
        }
    }

    public string DisplayNameEN
    {
        get => Def?.DisplayNameEN ?? string.Empty;
        set { if (Def != null) { Def.DisplayNameEN = value ?? string.Empty; OnPropertyChanged(); } }
    }

    public KeyType? StepKeyType
    {
        get => Def?.StepKeyType;
        // A null value is ignored, so this setter cannot clear the step key type, unlike
        // `MinValue` and `MaxValue`, which store null.
        set { if (Def != null && value.HasValue) { Def.StepKeyType = value.Value; OnPropertyChanged(); } }
    }

    public string Unit
    {
        get => Def?.Unit ?? string.Empty;
        set { if (Def != null) { Def.Unit = value ?? string.Empty; OnPropertyChanged(); } }
    }

    public double? MinValue
    {
        get => Def?.MinValue;
        set { if (Def != null) { Def.MinValue = value; OnPropertyChanged(); } }
    }

    public double? MaxValue
    {
        get => Def?.MaxValue;
        set { if (Def != null) { Def.MaxValue = value; OnPropertyChanged(); } }
    }

    public string Description
    {
        get => Def?.Description ?? string.Empty;
        set { if (Def != null) { Def.Description = value ?? string.Empty; OnPropertyChanged(); } }
    }

    public string CurveColor
    {
        get => Def?.CurveColor ?? string.Empty;
        set { if (Def != null) { Def.CurveColor = value ?? string.Empty; OnPropertyChanged(); } }
    }

    public bool IsEnabled
    {
        get => Def?.IsEnabled ?? false;
        set { if (Def != null) { Def.IsEnabled = value; OnPropertyChanged(); } }
    }
}
