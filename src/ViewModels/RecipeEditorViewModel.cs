/*
 * Drives the recipe editor: it loads a recipe, picks or creates its current version, and mirrors
 * that version's data JSON into the common-field values (_values, shown per group), the
 * ProcessGrid step table, and an ExpectedCurve that follows the grid. Saving turns these back into
 * JSON through BuildDataJson and commits a new version with a setup reference. That reference
 * comes from the user's pending pick in _editingSetupId and _editingSetupVersionNo, or else from
 * the loaded version's frozen setup. The _syncingSetupBinding flag separates programmatic dropdown
 * updates from user picks, so only user picks change the pending selection. A saved configuration
 * reloads the field dictionary and rebuilds groups, grid and field lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Platform.Recipe.Navigation;
using Plugin.Platform.Recipe.Services;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Cfg.Options;
using SDM.Core.Events;
using SDM.Core.Security;
using SDM.Equipment.Operation;
using SDM.Equipment.Parts;
using SDM.Equipment.Recipes;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Plugin.SDK.Recipe;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Models;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Recipe.ViewModels;

[Singleton]
public sealed partial class RecipeEditorViewModel : SecuredObservableObject
{
    private readonly IRecipeWorkbenchService _recipeWorkbenchService;
    private readonly IRecipeFieldDictionary _fieldDictionaryService;
    private readonly IRecipeProfileResolver _profileResolver;
    private readonly RecipeEventCoordinator _configNotifier;
    private readonly ILocalizationService _localizationService;
    private readonly IEventAggregator _toastService;
    private readonly ILogService _logger;
    private readonly IOperationGate _operationPolicyService;
    private readonly ISecurityService _recipeSecurityService;
    private readonly ISetupService _setupService;
    private readonly IDevicePartTree _deviceTree;

    private RecipeEntity? _currentRecipe;
    private RecipeVersion? _currentVersion;
    private string? _selectedGroupId;
    private RecipeVersion? _selectedVersion;
    private RecipeVersion? _selectedCompareVersion;
    private VersionDiff? _currentDiff;
    private SetupBindingOption? _selectedSetupBinding;
    private SetupVersionBindingOption? _selectedSetupVersionBinding;
    /// <summary>
    /// Pending setup pick: null means no pick, so the loaded version's frozen setup applies, while
    /// Guid.Empty is the explicit no-binding option chosen in the dropdown.
    /// </summary>
    private Guid? _editingSetupId;
    /// <summary>
    /// Pending pinned setup version; when null, the loaded version's pin is used only if no setup
    /// was picked, otherwise the latest version is frozen at save time.
    /// </summary>
    private int? _editingSetupVersionNo;
    /// <summary>
    /// Set while code rather than the user changes the setup dropdowns; the setters then leave the
    /// pending pick untouched and start no reload.
    /// </summary>
    private bool _syncingSetupBinding;
    // 新建版本（尚未落盘）未绑定预设时，落一次机型默认 Setup（非系统默认值）
    private bool _bindMachineDefaultSetup;
    private readonly string? _machineId;
    /// <summary>
    /// Becomes true once LoadSetupBindingsAsync has filled the dropdown; until then, version
    /// changes do not resync the setup selection.
    /// </summary>
    private bool _setupOptionsLoaded;
    /// <summary>
    /// Field definitions by key; null until first fetched, and several checks below treat null as
    /// no filtering.
    /// </summary>
    private Dictionary<RecipeFieldKey, RspCfgDef>? _fieldDict;

    public RecipeEditorViewModel(
        IRecipeWorkbenchService recipeWorkbenchService,
        IRecipeFieldDictionary fieldDictionaryService,
        IRecipeProfileResolver profileResolver,
        RecipeEventCoordinator configNotifier,
        IEventAggregator eventAggregator,
        IOperationGate operationPolicyService,
        ILocalizationService? localizationService = null,
        IDialogService? dialogService = null,
        IEventAggregator? toastService = null,
        ILogService? logger = null,
        ISecurityService? securityService = null,
        ISecurityAuditService? auditService = null,
        ISetupService? setupService = null,
        IDevicePartTree? deviceTree = null,
        ICfgFile? cfg = null,
        IEnumerable<IMachineRecipeProvider>? machineRecipeProviders = null)
        : base(securityService, eventAggregator, auditService, dialogService)
    {
        // The optional constructor parameters may be null, so the fields holding them are used
        // null-conditionally below.
        _recipeWorkbenchService = recipeWorkbenchService;
        _fieldDictionaryService = fieldDictionaryService;
        _profileResolver = profileResolver;
        _configNotifier = configNotifier;
        _localizationService = localizationService;
        _toastService = toastService;
        _logger = logger;
        _operationPolicyService = operationPolicyService;
        _recipeSecurityService = securityService;
        _setupService = setupService;
        _deviceTree = deviceTree;
        // The machine type is read from the machine-scoped App.json and trimmed; without a cfg it
        // stays null.
        var machineId = cfg?.Load<AppOptions>("App.json", CfgScope.Machine)?.CurrentMachineType?.Trim();
        _machineId = machineId;
        // The first provider whose MachineId equals the machine type, ignoring case, is handed to
        // the grid.
        var machineRecipeProvider = machineRecipeProviders?.FirstOrDefault(provider =>
            string.Equals(provider.MachineId, machineId, StringComparison.OrdinalIgnoreCase));
        ProcessGrid = new ProcessStepGridViewModel(_fieldDictionaryService, machineRecipeProvider);
        ExpectedCurve = new ExpectedCurveViewModel();
        // 曲线跟随工艺表实时更新
        ProcessGrid.StepsChanged += (_, _) => ExpectedCurve.UpdateFromGrid(ProcessGrid);

        // The handler stays attached until Dispose detaches it.
        _configNotifier.CfgSaved += OnCfgSaved;
    }

    public void Dispose()
    {
        _configNotifier.CfgSaved -= OnCfgSaved;
    }

    private string GetText(string key, string defaultValue)
    {
        // Without a localization service, or when it returns null, the built-in default text is
        // used.
        return _localizationService?.GetText(key, defaultValue) ?? defaultValue;
    }

    private string FormatText(string key, string defaultFormat, params object?[] args)
    {
        return string.Format(GetText(key, defaultFormat), args);
    }

    public async Task LoadRecipeAsync(Guid recipeId)
    {
        // An empty id leaves the editor's state unchanged.
        if (recipeId == Guid.Empty)
        {
            return;
        }

        // A setup pick belongs to the recipe it was made in; a newly loaded recipe starts with none.
        _editingSetupId = null;
        _editingSetupVersionNo = null;
        CurrentRecipe = await _recipeWorkbenchService.GetRecipeAsync(recipeId);
        if (CurrentRecipe is null)
        {
            return;
        }

        // Order matters: the dictionary is needed before HasAnyFieldInGroup filters groups, groups
        // before the grid is loaded with them, and the version before setup bindings, which read
        // its frozen setup.
        _fieldDict = await _fieldDictionaryService.GetFieldDictionaryAsync();
        ApplyCurveColorsFromFieldDict();
        await LoadGroupsAsync();
        await LoadOrCreateCurrentVersionAsync(recipeId);
        await LoadSetupBindingsAsync();
    }

    /// <summary>
    /// Runs without being awaited; HandleCfgSavedAsync catches its own failures and reports them in
    /// a dialog.
    /// </summary>
    private void OnCfgSaved() => AsyncUi.FireAndForget(HandleCfgSavedAsync, "RecipeEditor.ConfigSaved");

    private async Task HandleCfgSavedAsync()
    {
        try
        {
            _fieldDict = await _fieldDictionaryService.GetFieldDictionaryAsync();
            ApplyCurveColorsFromFieldDict();
            await LoadGroupsAsync();
            // 配置变动后，当前事物编辑表视图需要按新字典重投影
            if (CurrentVersion is not null)
            {
                ReloadProcessGrid();
            }
            // Called explicitly because LoadGroupsAsync may reselect the same group id, in which
            // case the setter does not fire and the field list would keep old definitions.
            await LoadGroupFieldsAsync();
            if (Groups.Any() && string.IsNullOrWhiteSpace(SelectedGroupId))
            {
                SelectedGroupId = Groups.First().GroupId;
            }
        }
        catch (Exception ex)
        {
            if (_dialogService is not null)
            {
                await _dialogService.ShowErrorAsync(
                    FormatText("Recipe.Editor.ConfigRefreshFailedFormat", "配置刷新失败：{0}", ex.Message),
                    GetText("Recipe.Editor.Title", "配方编辑器"));
            }
        }
    }

    private async Task LoadGroupsAsync()
    {
        // The full group list is kept for the grid, while Groups shows, in DisplayOrder, only
        // groups holding at least one enabled common field.
        _processGridGroups = await _fieldDictionaryService.GetGroupDefinitionsAsync();
        Groups.Clear();
        foreach (var group in _processGridGroups.OrderBy(x => x.DisplayOrder))
        {
            if (HasAnyFieldInGroup(group.GroupId))
            {
                Groups.Add(group);
            }
        }

        // Every reload selects the first group again, replacing the earlier selection.
        if (Groups.Any())
        {
            SelectedGroupId = Groups.First().GroupId;
        }
    }

    private bool HasAnyFieldInGroup(string groupId)
    {
        // With no dictionary loaded or a blank group id, the group is kept rather than hidden.
        if (_fieldDict is null || string.IsNullOrWhiteSpace(groupId))
        {
            return true;
        }

        return _fieldDict
            .Where(x => x.Value is not null && x.Value.IsEnabled)
            .Where(x => x.Value.StepKeyType == KeyType.Common)
            .Any(x => string.Equals(_fieldDictionaryService.GetGroupId(x.Key), groupId, StringComparison.OrdinalIgnoreCase));
    }

    private void ApplyCurveColorsFromFieldDict()
    {
        if (_fieldDict is null)
        {
            ExpectedCurve.SetCurveColors(null);
            return;
        }

        // Every defined field gets an entry; a missing CurveColor maps to an empty string.
        var curveColors = _fieldDict
            .Where(x => x.Value is not null)
            .ToDictionary(x => x.Key, x => x.Value.CurveColor ?? string.Empty);
        ExpectedCurve.SetCurveColors(curveColors);
    }

    // ===== 版本数据 → 事物编辑表 / 预期曲线 =====

    private readonly Dictionary<RecipeFieldKey, string> _values = new();

    // 事物编辑表的分组款式（跟随字典刷新）。
    private IReadOnlyList<GroupDef> _processGridGroups = Array.Empty<GroupDef>();

    private void ReloadProcessGrid()
    {
        if (CurrentVersion is null)
        {
            return;
        }

        // The grid is rebuilt from the version's stored DataJson with the current dictionary and
        // group list, and the curve is then recomputed from the grid.
        ProcessGrid.LoadFromDataJson(CurrentVersion.DataJson, _fieldDict, _processGridGroups);
        ExpectedCurve.UpdateFromGrid(ProcessGrid);
    }

    /// <summary>事物编辑表视图（异构表）。</summary>
    public ProcessStepGridViewModel ProcessGrid { get; }

    /// <summary>预期曲线（静态可视化）。</summary>
    public ExpectedCurveViewModel ExpectedCurve { get; }

    public ObservableCollection<GroupDef> Groups { get; } = new();

    /// <summary>
    /// 当前分组内的公共字段列表；切分组 / 配置变动后重建。
    /// </summary>
    public ObservableCollection<FieldEditItem> CurrentGroupFields { get; } = new();

    public RecipeEntity? CurrentRecipe
    {
        get => _currentRecipe;
        set => SetProperty(ref _currentRecipe, value);
    }

    public RecipeVersion? CurrentVersion
    {
        get => _currentVersion;
        set
        {
            // Dependent properties refresh only on an actual change; the setup resync runs only
            // after the dropdown is filled and not during a sync already in progress.
            if (SetProperty(ref _currentVersion, value))
            {
                OnPropertyChanged(nameof(CanEdit));
                OnPropertyChanged(nameof(CanEditSetupBinding));
                OnPropertyChanged(nameof(VersionStatusText));
                OnPropertyChanged(nameof(SetupBindingHint));
                // 预设下拉框加载后，换版本要回放该版本冻结的 Setup 绑定
                // （Setup 随版本冻结 —— 见 RecipeVersion.Setup）
                if (_setupOptionsLoaded && !_syncingSetupBinding)
                {
                    AsyncUi.FireAndForget(SyncSetupBindingAsync, "RecipeEditor.SetupBindingSync");
                }
            }
        }
    }

    /// <summary>编辑器绑定的设备预设（仅选择，数据随 SetupVersion 冻结）。</summary>
    public SetupBindingOption? SelectedSetupBinding
    {
        get => _selectedSetupBinding;
        set
        {
            if (!SetProperty(ref _selectedSetupBinding, value))
            {
                return;
            }

            // A user pick becomes the pending setup and clears any pinned version; that setup's
            // version list then loads with the latest-snapshot entry selected.
            if (!_syncingSetupBinding)
            {
                _editingSetupId = value?.SetupId;
                _editingSetupVersionNo = null;
                AsyncUi.FireAndForget(
                    () => LoadSetupVersionsAsync(_editingSetupId, null),
                    "RecipeEditor.SetupVersions");
            }

            OnPropertyChanged(nameof(SetupBindingHint));
        }
    }

    /// <summary>所绑预设的冻结版本（§附录E E6）：不选 = 保存时冻结该预设最新版本。</summary>
    public SetupVersionBindingOption? SelectedSetupVersionBinding
    {
        get => _selectedSetupVersionBinding;
        set
        {
            if (!SetProperty(ref _selectedSetupVersionBinding, value))
            {
                return;
            }

            // Only user picks are recorded; choosing the latest-snapshot entry records null, so
            // saving freezes the newest version.
            if (!_syncingSetupBinding)
            {
                _editingSetupVersionNo = value?.VersionNo;
            }

            OnPropertyChanged(nameof(SetupBindingHint));
        }
    }

    public bool CanEdit => HasRecipeEditPermission;

    public bool CanEditSetupBinding => HasRecipeEditPermission;

    /// <summary>
    /// VersionNo 0 marks an unsaved version: version 3 shows "v3", version 0 shows the localized
    /// unsaved text.
    /// </summary>
    public string VersionStatusText => CurrentVersion is { VersionNo: not 0 }
        ? $"v{CurrentVersion.VersionNo}"
        : GetText("Recipe.Editor.UnsavedVersion", "未保存");

    /// <summary>
    /// With no security service, editing is permitted.
    /// </summary>
    private bool HasRecipeEditPermission => _securityService is null
        || _securityService.HasPermission("Recipe.Edit");

    /// <summary>当前版本绑定状态的说明文本（见附录 E E3.2）。</summary>
    public string SetupBindingHint
    {
        get
        {
            if (_setupService is null)
            {
                return "预设服务未加载";
            }

            // Three outcomes: no setup service, no frozen setup (worded differently when the
            // active profile has the Motion capability), or the frozen reference as text.
            if (CurrentVersion?.Setup is null)
            {
                return _profileResolver.ActiveProfile?.Capabilities.HasFlag(RecipeProfileCapabilities.Motion) == true
                    ? "未绑定预设；换方不会应用工作点位"
                    : "未绑定预设";
            }

            return $"已冻结 {CurrentVersion.Setup}";
        }
    }

    public ObservableCollection<RecipeVersion> Versions { get; } = new();

    public ObservableCollection<RecipeVersion> CompareVersions { get; } = new();

    public ObservableCollection<FieldDiff> CompareFieldDiffs { get; } = new();

    public ObservableCollection<SetupBindingOption> SetupBindings { get; } = new();

    public ObservableCollection<SetupVersionBindingOption> SetupVersionBindings { get; } = new();

    public RecipeVersion? SelectedVersion
    {
        get => _selectedVersion;
        set
        {
            // Any change loads that version into the editor asynchronously; internal code sets the
            // backing field directly to avoid this.
            if (SetProperty(ref _selectedVersion, value))
            {
                AsyncUi.FireAndForget(OnSelectedVersionChangedAsync, "RecipeEditor.VersionChanged");
            }
        }
    }

    public RecipeVersion? SelectedCompareVersion
    {
        get => _selectedCompareVersion;
        set => SetProperty(ref _selectedCompareVersion, value);
    }

    public VersionDiff? CurrentDiff
    {
        get => _currentDiff;
        private set
        {
            if (SetProperty(ref _currentDiff, value))
            {
                OnPropertyChanged(nameof(CompareSummary));
            }
        }
    }

    public string CompareSummary => string.IsNullOrWhiteSpace(CurrentDiff?.SegmentSummary)
        ? string.Empty
        : CurrentDiff!.SegmentSummary;

    public string? SelectedGroupId
    {
        get => _selectedGroupId;
        set
        {
            if (SetProperty(ref _selectedGroupId, value))
            {
                AsyncUi.FireAndForget(LoadGroupFieldsAsync, "RecipeEditor.GroupChanged");
            }
        }
    }

    private async Task LoadGroupFieldsAsync()
    {
        CurrentGroupFields.Clear();
        if (string.IsNullOrWhiteSpace(SelectedGroupId))
        {
            return;
        }

        // The dictionary is fetched here when still null, such as when a group change fires before
        // LoadRecipeAsync has loaded it.
        if (_fieldDict is null)
        {
            _fieldDict = await _fieldDictionaryService.GetFieldDictionaryAsync();
            ApplyCurveColorsFromFieldDict();
        }

        // Enabled common fields whose group id matches the selection, ignoring case, in key order.
        var keys = _fieldDict
            .Where(x => x.Value is not null && x.Value.IsEnabled && x.Value.StepKeyType == KeyType.Common)
            .Where(x => string.Equals(_fieldDictionaryService.GetGroupId(x.Key), SelectedGroupId, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Key)
            .OrderBy(x => x)
            .ToList();

        foreach (var key in keys)
        {
            var definition = _fieldDict[key];
            // Each item receives the same _values dictionary that BuildDataJson serialises.
            CurrentGroupFields.Add(new FieldEditItem(definition, _values));
        }
    }

    private async Task LoadOrCreateCurrentVersionAsync(Guid recipeId)
    {
        var versions = await _recipeWorkbenchService.GetRecipeVersionsAsync(recipeId);
        FillVersionLists(versions);
        // The recipe's current version number is preferred; if it is unset or not found, the last
        // version the service returned is used.
        var currentNo = CurrentRecipe?.CurrentVersionNo;
        var released = currentNo is { } currentValue
            ? versions.FirstOrDefault(item => item.VersionNo == currentValue)
            : null;
        released ??= versions.LastOrDefault();

        // A recipe with no versions gets an in-memory version 0 with "{}", and is flagged so
        // LoadSetupBindingsAsync may preselect the machine's default setup.
        if (released is null)
        {
            _bindMachineDefaultSetup = true;
            CurrentVersion = CreateUnsavedVersion(recipeId, "{}");
        }
        else
        {
            CurrentVersion = released;
        }

        // The backing field is set directly so the SelectedVersion setter does not start a second
        // load; the UI is notified by hand.
        _selectedVersion = Versions.FirstOrDefault(item => item.VersionNo == CurrentVersion.VersionNo);
        OnPropertyChanged(nameof(SelectedVersion));

        // Because the lists are sorted newest first, the compare pick defaults to the
        // highest-numbered version other than the current one.
        _selectedCompareVersion = CompareVersions.FirstOrDefault(item => item.VersionNo != CurrentVersion.VersionNo);
        OnPropertyChanged(nameof(SelectedCompareVersion));
        CurrentDiff = null;
        CompareFieldDiffs.Clear();
        // Values load first, then the grid, then the field items that read _values.
        LoadValuesFromDataJson(CurrentVersion.DataJson);
        ReloadProcessGrid();
        await LoadGroupFieldsAsync();
    }

    private async Task OnSelectedVersionChangedAsync()
    {
        if (SelectedVersion is null || CurrentRecipe is null)
        {
            return;
        }

        try
        {
            // An unsaved version 0 exists only in memory and is used as is; stored versions are
            // refetched, falling back to the list item when the service returns null.
            var version = SelectedVersion.VersionNo == 0
                ? SelectedVersion
                : await _recipeWorkbenchService.GetRecipeVersionAsync(
                      CurrentRecipe.RecipeId,
                      SelectedVersion.VersionNo)
                  ?? SelectedVersion;

            // Assigning CurrentVersion can also resync the setup dropdowns through its setter.
            CurrentVersion = version;
            LoadValuesFromDataJson(CurrentVersion.DataJson);
            ReloadProcessGrid();
            await LoadGroupFieldsAsync();
            CurrentDiff = null;
            CompareFieldDiffs.Clear();
        }
        catch (Exception ex)
        {
            if (_dialogService is not null)
            {
                await _dialogService.ShowErrorAsync(
                    FormatText("Recipe.Editor.SwitchVersionFailedFormat", "切换版本失败：{0}", ex.Message),
                    GetText("Recipe.Editor.Title", "配方编辑器"));
            }
        }
    }

    private void LoadValuesFromDataJson(string? json)
    {
        // Clearing first means blank or unparsable JSON leaves only the seeded defaults.
        _values.Clear();
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                if (JToken.Parse(json) is JObject obj)
                {
                    foreach (var prop in obj.Properties())
                    {
                        // Property names that are not field keys are skipped and never reach
                        // _values.
                        if (!RecipeFieldKey.TryParse(prop.Name, out var fieldKey))
                        {
                            continue;
                        }

                        // 非公共字段（如 Step 类型）不进 _values：数据由 ProcessGrid 在保存时写回，
                        // 不双写到根上，否则会盖掉索引化步骤数组以及每步的定义（范围 / 开关…）。
                        if (_fieldDict is not null
                            && _fieldDict.TryGetValue(fieldKey, out var definition)
                            && definition is not null
                            && definition.StepKeyType != KeyType.Common)
                        {
                            continue;
                        }

                        // Values keep their JSON text, e.g. a numeric 12.5 becomes "12.5", and a
                        // string loads as its text; BuildDataJson turns them back by field type.
                        _values[fieldKey] = ProcessStepGridViewModel.TokenText(prop.Value);
                    }
                }
            }
            catch
            {
                // 忽略解析失败
            }
        }

        // 机型工艺模式下，已启用但配方里没有的公共参数补上其默认值 —— 这样它会显示在
        // 编辑框里，且随下一次保存落进 JSON。
        SeedMachineParameterDefaults();
    }

    /// <summary>机型工艺模式：把配方里没有的已启用公共参数按其默认值播种进 <c>_values</c>。</summary>
    private void SeedMachineParameterDefaults()
    {
        if (!ProcessGrid.UsesMachineSchema || _fieldDict is null)
        {
            return;
        }

        foreach (var (key, definition) in _fieldDict)
        {
            // A field is seeded only if enabled, common, missing from _values and with a non-empty
            // default; an enabled common field with default "25" and no stored value gets "25".
            if (!(definition.IsEnabled && definition.StepKeyType == KeyType.Common && !_values.ContainsKey(key))
                || string.IsNullOrEmpty(definition.DefaultValue))
            {
                continue;
            }

            _values[key] = definition.DefaultValue;
        }
    }

    private bool PassesOperationPolicy(OperationCommand command)
    {
        // The command is checked with the HMI as its source.
        var decision = _operationPolicyService.CanExecute(command, CommandSource.Hmi);
        if (decision.Allowed)
        {
            return true;
        }

        // 被策略拒绝时弹 toast 提示并记日志。
        _toastService?.PublishToast(decision.Message, ToastLevel.Warning, 5000);
        _logger?.Warn($"配方操作被策略拒绝: command={command} reason={decision.ReasonCode} {decision.Message}");
        return false;
    }

    /// <summary>
    /// Created once on first access and gated on the Recipe.Edit permission.
    /// </summary>
    public ICommand SaveDraftCommand => _saveDraftCommand ??= new AsyncPermissionCommand(_securityService, _audit, "Recipe.Edit", _ => SaveDraftAsync());
    private AsyncPermissionCommand? _saveDraftCommand;

    [PermissionCommand("Recipe.Edit")]
    private async Task SaveDraftAsync()
    {
        if (CurrentRecipe is null)
        {
            return;
        }

        // The operation policy is checked before anything is built or written.
        if (!PassesOperationPolicy(OperationCommand.RecipeWrite))
        {
            return;
        }

        if (CurrentVersion is null)
        {
            CurrentVersion = CreateUnsavedVersion(CurrentRecipe.RecipeId, "{}");
        }

        // The version is tied to the loaded recipe before building, and a missing profile
        // reference is filled from the active profile.
        CurrentVersion.RecipeId = CurrentRecipe.RecipeId;
        var dataJson = BuildDataJson();
        if (CurrentVersion.ProfileRef.IsEmpty)
        {
            CurrentVersion.ProfileRef = CurrentProfileRef();
        }
        var username = CurrentUsername();
        // The setup reference is resolved before the commit, so a latest-snapshot choice freezes
        // the setup version current at this moment.
        var setup = await ResolveEditingSetupRefAsync();

        // "保存" = 固化为一个新的不可变版本并指向它（见 CommitAsync）
        RecipeVersion released;
        try
        {
            released = await RecipeVersionCommit.CommitAsync(
                _recipeWorkbenchService,
                CurrentRecipe.RecipeId,
                GetText("Recipe.Editor.ReleaseComment", "保存版本"),
                dataJson,
                setup,
                CurrentVersion.ProfileRef,
                CurrentVersion.ProcessId,
                username);
        }
        catch (InvalidOperationException ex)
        {
            // 提交被拒：提示原因，当前编辑保持未保存。
            if (_dialogService is not null)
            {
                await _dialogService.ShowWarningAsync(ex.Message, GetText("Recipe.Editor.Title", "配方编辑器"));
            }
            return;
        }

        // The committed version replaces the edited one and its JSON is reloaded, so _values and
        // the grid show the stored, type-converted data.
        CurrentVersion = released;
        LoadValuesFromDataJson(released.DataJson);
        ReloadProcessGrid();
        // Version lists are refetched so the new version appears and stays selected.
        await RefreshVersionsAfterChangeAsync();
        _toastService?.PublishToast(FormatText("Recipe.Editor.SavedVersionFormat", "已保存为版本 {0}", released.VersionNo), ToastLevel.Success, 4000);
    }

    /// <summary>把表格编辑写回当前版本的数据 JSON，避免丢失未保存的修改。</summary>
    public void FlushPendingEdits()
    {
        if (CurrentVersion is null)
        {
            return;
        }

        // Only the in-memory version is updated; nothing is committed and VersionNo is unchanged.
        CurrentVersion.DataJson = BuildDataJson();
    }

    public Task SaveCurrentDraftAsync() => SaveDraftAsync();

    private async Task RefreshVersionsAfterChangeAsync()
    {
        if (CurrentRecipe is null)
        {
            return;
        }

        // Both selections are found again by version number in the refetched lists.
        var currentVersionNo = CurrentVersion?.VersionNo;
        var compareVersionNo = _selectedCompareVersion?.VersionNo;
        var versions = await _recipeWorkbenchService.GetRecipeVersionsAsync(CurrentRecipe.RecipeId);
        FillVersionLists(versions);

        // If the current version is not listed, the current object itself is selected; backing
        // fields are set directly so no reload starts.
        _selectedVersion = Versions.FirstOrDefault(item => item.VersionNo == currentVersionNo) ?? CurrentVersion;
        OnPropertyChanged(nameof(SelectedVersion));

        // The previous compare pick is kept when still present, else the first version other than
        // the current one.
        _selectedCompareVersion = CompareVersions.FirstOrDefault(item => item.VersionNo == compareVersionNo)
                                  ?? CompareVersions.FirstOrDefault(item => item.VersionNo != currentVersionNo);
        OnPropertyChanged(nameof(SelectedCompareVersion));
    }

    private void FillVersionLists(IReadOnlyCollection<RecipeVersion> versions)
    {
        Versions.Clear();
        CompareVersions.Clear();
        // Both lists hold the same items, newest first.
        foreach (var item in versions.OrderByDescending(item => item.VersionNo))
        {
            Versions.Add(item);
            CompareVersions.Add(item);
        }
    }

    /// <summary>
    /// VersionNo 0 is the unsaved marker checked by VersionStatusText, version switching and
    /// comparison; blank JSON becomes "{}".
    /// </summary>
    private RecipeVersion CreateUnsavedVersion(Guid recipeId, string dataJson) => new()
    {
        RecipeId = recipeId,
        VersionNo = 0,
        ProfileRef = CurrentProfileRef(),
        DataJson = string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson,
        CreatedAt = DateTime.Now,
        CreatedBy = CurrentUsername()
    };

    /// <summary>
    /// An empty user name is used when there is no security service or no current user.
    /// </summary>
    private string CurrentUsername() => _recipeSecurityService?.CurrentUser?.Username ?? string.Empty;

    /// <summary>加载可绑定的设备预设列表（当前设备；默认另含该机型自带的 Setup）。</summary>
    private async Task LoadSetupBindingsAsync()
    {
        SetupBindings.Clear();
        // The Guid.Empty "no binding" option is always first, so FirstOrDefault falls back to
        // unbound, and picking it saves the version unbound.
        SetupBindings.Add(new SetupBindingOption(Guid.Empty, "不绑定设备预设"));
        // Because this is set before the awaits below, version changes during this load already
        // trigger a resync.
        _setupOptionsLoaded = true;

        if (_setupService is null)
        {
            // 预设服务缺失时保存回退未绑定预设，先展示一致状态。
            await SyncSetupBindingAsync();
            return;
        }

        try
        {
            // Inactive setups are listed too, for the current equipment, sorted by name in the
            // current culture ignoring case; a listing failure is only logged, leaving the
            // no-binding option alone.
            var setups = await _setupService.ListSetupsAsync(
                new SetupQuery(ResolveEquipmentId(), string.Empty, IncludeInactive: true));
            foreach (var setup in setups.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                SetupBindings.Add(new SetupBindingOption(setup.SetupId, setup.Name));
            }
        }
        catch (Exception ex)
        {
            _logger?.Warn("加载设备预设列表失败: " + ex.Message);
        }

        // §附录E E4：新建版本绑定 Setup 是可选的；未绑定预设的换方不会应用工作点位。
        // 新建版本默认绑定机型自带的 Setup（用户仍可改选或不绑定）。
        if (_bindMachineDefaultSetup && _editingSetupId is null)
        {
            var defaultName = string.IsNullOrWhiteSpace(_machineId) ? null : _machineId + " 默认 Setup";
            var defaultSetup = SetupBindings.FirstOrDefault(item =>
                item.SetupId is not null && string.Equals(item.DisplayName, defaultName, StringComparison.OrdinalIgnoreCase));
            if (defaultSetup is not null)
            {
                _editingSetupId = defaultSetup.SetupId;
            }
            _bindMachineDefaultSetup = false;
        }

        await SyncSetupBindingAsync();
    }

    /// <summary>按当前版本 / 暂存选择刷新编辑器的预设下拉框（含已被移除的绑定预设）。</summary>
    private async Task SyncSetupBindingAsync()
    {
        // The flag keeps the property setters below from treating these assignments as user picks.
        _syncingSetupBinding = true;
        try
        {
            // A pending pick outranks the version's frozen setup; a Guid.Empty pick selects the
            // no-binding option.
            var setupId = _editingSetupId ?? CurrentVersion?.Setup?.SetupId;
            var option = SetupBindings.FirstOrDefault(item => item.SetupId == setupId);
            if (option is null && setupId is { } unresolved)
            {
                // 绑定的预设已不在当前设备（如换机）——保留记录但标明不可解析
                option = new SetupBindingOption(
                    unresolved, $"不可解析的预设 ({unresolved:D})");
                SetupBindings.Add(option);
            }

            // With no setup id at all, the first option, no binding, is selected.
            SelectedSetupBinding = option ?? SetupBindings.FirstOrDefault();
            // The version to select comes from the pending pin, else from the version's frozen
            // setup.
            await LoadSetupVersionsAsync(setupId, _editingSetupVersionNo ?? CurrentVersion?.Setup?.VersionNo);
        }
        finally
        {
            _syncingSetupBinding = false;
            OnPropertyChanged(nameof(SetupBindingHint));
        }
    }

    /// <summary>加载预设的可用版本列表（不选 = 跟随最新，保存时冻结）。</summary>
    private async Task LoadSetupVersionsAsync(Guid? setupId, int? selectedVersionNo)
    {
        // Only the caller that set the flag resets it, so when SyncSetupBindingAsync already holds
        // it, that method's finally block stays in charge.
        var ownsSync = !_syncingSetupBinding;
        if (ownsSync)
        {
            _syncingSetupBinding = true;
        }

        try
        {
            SetupVersionBindings.Clear();
            // No setup, or the no-binding option, leaves the version list empty with nothing
            // selected.
            if (setupId is null || setupId == Guid.Empty)
            {
                SelectedSetupVersionBinding = null;
                return;
            }

            // The first entry has a null version number and is the latest-snapshot choice.
            SetupVersionBindings.Add(new SetupVersionBindingOption(null, "最新快照（保存时冻结）"));
            if (_setupService is not null)
            {
                try
                {
                    var versions = await _setupService.GetSetupVersionsAsync(setupId.Value);
                    foreach (var version in versions.OrderByDescending(item => item.VersionNo))
                    {
                        SetupVersionBindings.Add(new SetupVersionBindingOption(
                            version.VersionNo,
                            $"v{version.VersionNo} · {version.PublishedAt:yyyy-MM-dd HH:mm}"));
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Warn($"加载设备预设版本失败: setup={setupId:D}, error={ex.Message}");
                }
            }

            // The requested number is selected if listed; otherwise, or when null is requested,
            // the latest-snapshot entry is selected.
            var selected = SetupVersionBindings.FirstOrDefault(item => item.VersionNo == selectedVersionNo)
                ?? SetupVersionBindings.First();
            SelectedSetupVersionBinding = selected;
        }
        finally
        {
            if (ownsSync)
            {
                _syncingSetupBinding = false;
            }

            OnPropertyChanged(nameof(SetupBindingHint));
        }
    }

    /// <summary>保存时解析绑定的 Setup 引用：指定的冻结版本，或保存瞬间该预设的最新版本。</summary>
    private async Task<SetupRef?> ResolveEditingSetupRefAsync()
    {
        // Without a pick the loaded version's binding is kept, as the dropdown shows it; without a
        // setup service a save stays unbound, as before.
        var setupId = _editingSetupId ?? CurrentVersion?.Setup?.SetupId;
        if (setupId is null || setupId == Guid.Empty || _setupService is null)
        {
            return null;
        }

        // Pin order: the user's pinned version, else the loaded version's frozen number only when
        // no setup was picked, else the latest. With no pick and a version frozen at setup v4, v4
        // is kept; a picked setup with the latest-snapshot entry asks the service.
        if ((_editingSetupVersionNo ?? (_editingSetupId is null ? CurrentVersion?.Setup?.VersionNo : null)) is { } pinned)
        {
            return new SetupRef(setupId.Value, pinned);
        }

        // The last entry the service returns is used; no versions means the save is unbound.
        var versions = await _setupService.GetSetupVersionsAsync(setupId.Value);
        var latest = versions.LastOrDefault();
        return latest is null ? null : new SetupRef(setupId.Value, latest.VersionNo);
    }

    private string ResolveEquipmentId()
    {
        try
        {
            // Without a device tree, or when reading the current device throws one of the caught
            // exceptions, setups are listed for "local".
            return _deviceTree?.Current.Id ?? "local";
        }
        catch (Exception ex) when (ex is InvalidOperationException or NullReferenceException)
        {
            _logger?.Warn("活动设备身份不可用，预设列表回退到 local: " + ex.Message);
            return "local";
        }
    }

    private RecipeProfileRef CurrentProfileRef()
    {
        var profile = _profileResolver.RequireActive();
        return new RecipeProfileRef(profile.ProfileId, profile.ProfileVersion);
    }

    private static Dictionary<string, object?> DeserializeParameterValues(string dataJson)
        => JsonConvert.DeserializeObject<Dictionary<string, object?>>(dataJson) ?? new Dictionary<string, object?>();

    [RelayCommand]
    private async Task CompareVersionsAsync()
    {
        if (CurrentRecipe is null)
        {
            return;
        }

        // Two stored, different versions are required; each failed check shows a dialog when a
        // dialog service exists, then stops.
        if (SelectedVersion is null || SelectedCompareVersion is null)
        {
            if (_dialogService is not null)
            {
                await _dialogService.ShowMessageAsync(
                    GetText("Recipe.Compare.SelectTwoVersionsMessage", "请选择两个版本进行对比。"),
                    GetText("Recipe.Compare.Title", "版本对比"));
            }

            return;
        }

        if (SelectedVersion.VersionNo == 0 || SelectedCompareVersion.VersionNo == 0)
        {
            if (_dialogService is not null)
            {
                await _dialogService.ShowWarningAsync(
                    GetText("Recipe.Compare.UnsavedVersionMessage", "未保存的版本无法对比，请先保存。"),
                    GetText("Recipe.Compare.Title", "版本对比"));
            }

            return;
        }

        if (SelectedVersion.VersionNo == SelectedCompareVersion.VersionNo)
        {
            if (_dialogService is not null)
            {
                await _dialogService.ShowMessageAsync(
                    GetText("Recipe.Compare.SelectDifferentVersionsMessage", "请选两个不同版本进行对比。"),
                    GetText("Recipe.Compare.Title", "版本对比"));
            }

            return;
        }

        try
        {
            if (SelectedCompareVersion is null)
            {
                return;
            }

            // The compare pick is passed first and the selected version second; the returned field
            // diffs replace the list.
            var diff = await _recipeWorkbenchService.CompareVersionsAsync(
                CurrentRecipe.RecipeId,
                SelectedCompareVersion.VersionNo,
                SelectedVersion.VersionNo);

            CurrentDiff = diff;
            CompareFieldDiffs.Clear();
            if (diff?.FieldDiffs is not null)
            {
                foreach (var fieldDiff in diff.FieldDiffs)
                {
                    CompareFieldDiffs.Add(fieldDiff);
                }
            }
        }
        catch (Exception ex)
        {
            if (_dialogService is not null)
            {
                await _dialogService.ShowErrorAsync(
                    FormatText("Recipe.Compare.FailedFormat", "版本对比失败：{0}", ex.Message),
                    GetText("Recipe.Compare.Title", "版本对比"));
            }
        }
    }
}
