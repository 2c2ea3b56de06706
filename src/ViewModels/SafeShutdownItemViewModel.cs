using SDM.Process.Models;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Recipe.ViewModels;

/// <summary>
/// One safe-shutdown entry: a DO, DA or variable target plus the value to write when the machine
/// goes offline. Only the target fields that match ActionType carry meaning.
/// </summary>
public sealed class SafeShutdownItemViewModel: ObservableObject
{
    private string _name = string.Empty;
    private ShutdownActionType _actionType;
    private string? _hardwareTarget = string.Empty;
    private Guid _variableId;
    private string? _variableName = string.Empty;
    private string _targetDisplay = Loc.T("Recipe.SafeShutdown.SelectTarget", "选择目标");
    private double _safeValue;
    private bool _isEnabled = true;
    private int _order;

    /// <summary>
    /// 条目显示名称。
    /// </summary>
    public string Name { get => _name; set => SetProperty(ref _name, value); }
    /// <summary>
    /// 动作类型（硬件 DO / 硬件 DA / 变量）。
    /// </summary>
    public ShutdownActionType ActionType
    {
        get => _actionType;
        set
        {
            if (SetProperty(ref _actionType, value))
            {
                // ActionTypeDisplay is derived from ActionType, so the binding must be told
                // separately that it changed.
                OnPropertyChanged(nameof(ActionTypeDisplay));
                // A target picked for one action type cannot apply to another, so it is cleared
                // only when the type actually changes. Setting the same type again keeps the
                // target.
                ClearTarget();
            }
        }
    }
    /// <summary>
    /// 动作类型的本地化显示文本。
    /// </summary>
    public string ActionTypeDisplay => ActionType switch
    {
        ShutdownActionType.DO => Loc.T("Recipe.SafeShutdown.TypeDO", "DO (数字输出)"),
        ShutdownActionType.DA => Loc.T("Recipe.SafeShutdown.TypeDA", "DA (模拟输出)"),
        ShutdownActionType.Variable => Loc.T("Recipe.SafeShutdown.TypeVariable", "变量"),
        _ => ActionType.ToString(),
    };
    /// <summary>
    /// 硬件 DO/DA 目标的完整硬件路径。
    /// 动作类型为 WriteVariable 时无意义。
    /// </summary>
    public string? HardwarePath => _hardwareTarget;
    /// <summary>
    /// 变量目标的 ID。
    /// 动作类型非 WriteVariable 时无意义。
    /// </summary>
    public Guid VariableId => _variableId;
    /// <summary>
    /// 变量目标的路径。
    /// 动作类型非 WriteVariable 时无意义。
    /// </summary>
    public string? VariableName => _variableName;
    /// <summary>
    /// 上次选中目标的显示文本，用于「目标」MenuList 标签回显。
    /// </summary>
    public string TargetDisplay
    {
        get => _targetDisplay;
        private set => SetProperty(ref _targetDisplay, value);
    }

    /// <summary>
    /// 设置硬件 DO/DA 目标。
    /// </summary>
    /// <param name="target">完整硬件路径。null / empty 将清除当前目标。</param>
    /// <param name="displayName">菜单列表中展示的名称，用于 MenuList 标签回显。</param>
    public void SetHardwareTarget(string? target, string displayName)
    {
        _hardwareTarget = target;
        // Choosing a hardware target resets the variable ID and name, so only one kind of target is
        // filled at a time.
        _variableId = Guid.Empty;
        _variableName = string.Empty;
        // A null or blank path reverts the label to the "select target" prompt, and displayName is
        // then ignored.
        TargetDisplay = string.IsNullOrWhiteSpace(target) ? Loc.T("Recipe.SafeShutdown.SelectTarget", "选择目标") : displayName;
    }

    /// <summary>
    /// 设置变量目标。
    /// </summary>
    /// <param name="variableId">变量 ID。</param>
    /// <param name="displayName">菜单列表中展示的名称，用于 MenuList 标签回显。</param>
    public void SetVariableTarget(Guid variableId, string displayName)
    {
        _variableName = displayName;
        _variableId = variableId;
        // Choosing a variable target empties the hardware path, keeping the two kinds apart.
        _hardwareTarget = string.Empty;
        // A blank displayName shows the prompt, even though variableId is still stored.
        TargetDisplay = string.IsNullOrWhiteSpace(displayName) ? Loc.T("Recipe.SafeShutdown.SelectTarget", "选择目标") : displayName;
    }

    /// <summary>
    /// 清除当前动作目标，将 TargetDisplay 复位为无目标状态。
    /// 在 ActionType 变更时自动调用。
    /// </summary>
    public void ClearTarget()
    {
        // The path becomes null here, while SetVariableTarget sets it to an empty string.
        _hardwareTarget = null;
        _variableId = Guid.Empty;
        _variableName = string.Empty;
        TargetDisplay = Loc.T("Recipe.SafeShutdown.SelectTarget", "选择目标");
    }
    /// <summary>
    /// 脱机时写入的安全值。
    /// </summary>
    public double SafeValue { get => _safeValue; set => SetProperty(ref _safeValue, value); }
    /// <summary>
    /// 该脱机项是否在脱机安全动作中生效。
    /// </summary>
    public bool IsEnabled { get => _isEnabled; set => SetProperty(ref _isEnabled, value); }
    /// <summary>
    /// 脱机安全动作列表中的显示顺序。
    /// </summary>
    public int Order { get => _order; set => SetProperty(ref _order, value); }
}
