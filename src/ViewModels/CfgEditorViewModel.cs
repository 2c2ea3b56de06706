/*
 * Loads recipe field definitions and field keys from IRecipeFieldDictionary into Parameters,
 * groups them under group nodes in Tree, and saves Parameters back through the same service.
 * Initialization runs load, fallback fill, variable-option refresh and tree build in that order,
 * because each step reads what the one before it produced. If loading fails for any reason other
 * than cancellation, the later steps still run and an error dialog follows. While a variable node
 * sits in the tree it is subscribed to KeyChanged, so changing a key moves the node to the group
 * the service maps that key to. Saving is permission-checked, guarded against reentry and audited.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Recipe.Navigation;
using SDM.Core.Abstractions;
using SDM.Core.Resources;
using SDM.Core.Security;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;
using System.Windows;

namespace Plugin.Platform.Recipe.ViewModels;

/// <summary>
/// 字段字典编辑 ViewModel。
/// 配置数据为配方字段规则，通过 IRecipeFieldDictionary 加载和保存。
/// </summary>
[Singleton]
public sealed partial class CfgEditorViewModel : SecuredObservableObject
{
    #region 数据结构

    /// <summary>
    /// 绑定到 ComboBox 的带名称的变量选项。
    /// </summary>
    public sealed class VariableOption
    {
        public VariablePath Variable { get; set; } = VariablePath.Empty;
        /// <summary>
        /// Holds the variable's display name, or the path itself when the variable has no display
        /// name; the blank "no variable" option has an empty Name.
        /// </summary>
        public string Name { get; set; } = string.Empty;
    }

    #endregion

    #region 字段注入与状态

    /// <summary>
    /// 0 when idle and 1 while a save runs; it is switched with Interlocked so that a second save
    /// request arriving mid-save returns at once.
    /// </summary>
    private int _isCommandBusy_Save;
    private readonly IRecipeFieldDictionary _fieldDictionaryService;
    private readonly IVariableService _variableService;
    private readonly RecipeEventCoordinator _configNotifier;
    private readonly ILocalizationService? _localizationService;
    private readonly Prism.Events.IEventAggregator? _toastService;
    private readonly ILogService? _logger;
    private readonly IVariableSelectionService? _variableSelectionService;
    private AsyncPermissionCommand? _saveCommand;

    /// <summary>
    /// Set only after a full, successful initialization; a failed or cancelled run leaves it false
    /// so the next EnsureInitializedAsync call tries again.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Holds the initialization that is running, so concurrent callers await the same work instead
    /// of starting a second load.
    /// </summary>
    private Task? _initializeTask;
    private CfgTreeNode? _selectedNode;
    /// <summary>
    /// Group definitions are cached here; they are fetched only while this list is empty and reused
    /// by every later rebuild.
    /// </summary>
    private List<GroupDef> _groups = [];

    #endregion

    #region 公开属性

    public ObservableCollection<RspCfgDef> Parameters { get; } = [];
    public ObservableCollection<CfgTreeNode> Tree { get; } = [];
    public ObservableCollection<RecipeFieldKey> AvailableKeys { get; } = [];
    /// <summary>
    /// Every KeyType enum value, fixed at construction.
    /// </summary>
    public ObservableCollection<KeyType> AvailableKeyTypes { get; } = new(Enum.GetValues(typeof(KeyType)).Cast<KeyType>());
    public ObservableCollection<VariableOption> AvailableVariables { get; } = [];

    public CfgTreeNode? SelectedNode
    {
        get => _selectedNode;
        set => SetProperty(ref _selectedNode, value);
    }

    /// <summary>
    /// Created lazily on first access and checks the "Recipe.Edit" permission before running; it
    /// passes CancellationToken.None, so a save started from the UI cannot be cancelled.
    /// </summary>
    public ICommand SaveCommand => _saveCommand ??= new AsyncPermissionCommand(_securityService, "Recipe.Edit",async () => await ExecuteCommand_Save(CancellationToken.None));

    private async Task ExecuteCommand_Save(CancellationToken ct = default)
    {
        if (System.Threading.Interlocked.CompareExchange(ref _isCommandBusy_Save, 1, 0) != 0) return;
        // The entry starts as Success, and the catch block overwrites the result and detail if the
        // save throws.
        var _auditEntry = new SecurityAuditEntry
        {
            Action = "Recipe.Edit",
            Username = _securityService?.CurrentUser?.Username ?? string.Empty,
            Result = AuditResult.Success,
        };
        try
        {
            await SaveAsync().ConfigureAwait(true);
        }
        catch (Exception _ex)
        {
            _auditEntry.Result = AuditResult.Failure;
            _auditEntry.Detail = _ex.Message;
            // The exception is rethrown after the failure is recorded, so callers still see it.
            throw;
        }
        finally
        {
            // The busy flag is reset in finally so a failed save does not block later saves; an
            // audit logging error is swallowed so it cannot hide the save outcome.
            System.Threading.Interlocked.Exchange(ref _isCommandBusy_Save, 0);
            try { _audit?.Log(_auditEntry); } catch { }
        }
    }

    #endregion

    #region 构造与初始化

    public CfgEditorViewModel(
        IRecipeFieldDictionary fieldDictionaryService,
        IVariableService variableService,
        RecipeEventCoordinator configNotifier,
        Prism.Events.IEventAggregator eventAggregator,
        ILocalizationService? localizationService = null,
        Prism.Dialogs.IDialogService? dialogService = null,
        Prism.Events.IEventAggregator? toastService = null,
        ILogService? logger = null,
        ISecurityService? securityService = null,
        ISecurityAuditService? auditService = null,
        IVariableSelectionService? variableSelectionService = null)
        : base(securityService, eventAggregator, auditService, dialogService)
    {
        _fieldDictionaryService = fieldDictionaryService;
        _variableService = variableService;
        _configNotifier = configNotifier;
        _localizationService = localizationService;
        _toastService = toastService;
        _logger = logger;
        _variableSelectionService = variableSelectionService;
    }

    public async Task EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        // Returns early only when initialization finished and produced rows; a finished run with
        // zero parameters is repeated.
        if (_isInitialized && Parameters.Count > 0) return;

        // A later caller joins the running task, and its own cancellation token is not used.
        if (_initializeTask != null)
        {
            await _initializeTask;
            return;
        }

        _initializeTask = InitializeCoreAsync(cancellationToken);
        try
        {
            await _initializeTask;
        }
        finally
        {
            // Cleared even when initialization throws, so the next call starts a fresh attempt.
            _initializeTask = null;
        }
    }

    public Task InitializeAsync(CancellationToken cancellationToken = default)
        => EnsureInitializedAsync(cancellationToken);

    /// <summary>
    /// Returns defaultValue when there is no localization service or when the service returns null.
    /// </summary>
    private string GetText(string key, string defaultValue)
        => _localizationService?.GetText(key, defaultValue) ?? defaultValue;

    private string FormatText(string key, string defaultFormat, params object[] args)
        => string.Format(GetText(key, defaultFormat), args);

    /// <summary>
    /// Fallback must follow loading because it acts only on an empty Parameters list; variable
    /// options and the tree both read Parameters, so they come last.
    /// </summary>
    private async Task InitializeCoreAsync(CancellationToken cancellationToken)
    {
        try
        {
            await LoadFromServiceAsync(cancellationToken);
            EnsureFallbackDefinitions();
            RefreshAvailableVariables();
            await BuildTreeAsync(cancellationToken);
            _isInitialized = true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without building a fallback state or showing a dialog.
            _isInitialized = false;
            throw;
        }
        catch (Exception ex)
        {
            // If the load threw after clearing Parameters, the list is empty here, so
            // EnsureFallbackDefinitions adds one disabled default row per key before the tree is
            // rebuilt.
            _isInitialized = false;

            EnsureFallbackDefinitions();
            RefreshAvailableVariables();
            await BuildTreeAsync(cancellationToken);

            if (_dialogService is not null)
            {
                await _dialogService.ShowErrorAsync(
                    FormatText("Recipe.Config.LoadFailedMessageFormat", "配方变量定义加载失败，已回退默认项：{0}", ex.Message),
                    GetText("Recipe.Config.LoadFailedTitle", "配方变量定义"));
            }
        }
    }

    /// <summary>
    /// 从服务加载配置数据到列表（Parameters）。
    /// 某字段无定义时回退为默认项。
    /// </summary>
    private async Task LoadFromServiceAsync(CancellationToken cancellationToken)
    {
        // Keys, not definitions, decide the rows: there is one row per key, and any definition
        // whose key is not in the key list is dropped.
        var definitions = await _fieldDictionaryService.GetFieldDictionaryAsync(cancellationToken);
        var keys = _fieldDictionaryService.GetFieldKeys();

        RefreshAvailableKeys(keys);
        Parameters.Clear();

        foreach (var key in keys)
        {
            if (definitions.TryGetValue(key, out var definition) && definition is not null)
            {
                // Each row is a new object with its own EnumValues list, so editing a row does not
                // change the loaded definition objects themselves.
                Parameters.Add(CloneDef(definition, key));
            }
            else
            {
                Parameters.Add(CreateFallbackDef(key));
            }
        }

        SortParametersByGridOrder();
    }

    /// <summary>
    /// Does nothing when Parameters already has rows; it only fills an empty list, for example
    /// after a failed load.
    /// </summary>
    private void EnsureFallbackDefinitions()
    {
        if (Parameters.Count > 0)
        {
            return;
        }

        var keys = _fieldDictionaryService.GetFieldKeys();
        RefreshAvailableKeys(keys);
        foreach (var key in keys)
        {
            Parameters.Add(CreateFallbackDef(key));
        }
        SortParametersByGridOrder();
    }

    private void RefreshAvailableKeys(IEnumerable<RecipeFieldKey> keys)
    {
        AvailableKeys.Clear();
        foreach (var key in keys)
        {
            AvailableKeys.Add(key);
        }
    }

    private void SortParametersByGridOrder()
    {
        // Rows are ordered by GridOrder and then by Key; fallback rows all have GridOrder 0, so
        // they come first, sorted by key. The collection is cleared and refilled, not moved in
        // place.
        var sorted = Parameters.OrderBy(x => x.GridOrder).ThenBy(x => x.Key).ToList();
        Parameters.Clear();
        foreach (var item in sorted)
        {
            Parameters.Add(item);
        }
    }

    private static RspCfgDef CloneDef(RspCfgDef definition, RecipeFieldKey key)
        => new()
        {
            GridOrder = definition.GridOrder,
            Key = key,
            Role = definition.Role,
            SetpointVariable = definition.SetpointVariable,
            ProcessValueVariable = definition.ProcessValueVariable,
            DisplayName = definition.DisplayName,
            DisplayNameEN = definition.DisplayNameEN,
            StepKeyType = definition.StepKeyType,
            Unit = definition.Unit,
            Type = definition.Type,
            Precision = definition.Precision,
            MinValue = definition.MinValue,
            MaxValue = definition.MaxValue,
            Step = definition.Step,
            StepTime = definition.StepTime,
            EnumValues = definition.EnumValues?.ToList(),
            IsReadOnly = definition.IsReadOnly,
            IsRequired = definition.IsRequired,
            IsSensitive = definition.IsSensitive,
            IsEnabled = definition.IsEnabled,
            Description = definition.Description,
            DefaultValue = definition.DefaultValue,
            CurveColor = definition.CurveColor
        };

    /// <summary>
    /// A placeholder row that starts disabled and points both variables at "Recipe/" plus the key;
    /// for a key value "Temp" both paths become "Recipe/Temp".
    /// </summary>
    private static RspCfgDef CreateFallbackDef(RecipeFieldKey key)
        => new()
        {
            GridOrder = 0,
            Key = key,
            SetpointVariable = new VariablePath("Recipe/" + key.Value),
            ProcessValueVariable = new VariablePath("Recipe/" + key.Value),
            DisplayName = key.Value,
            DisplayNameEN = key.Value,
            StepKeyType = KeyType.Step,
            Type = FieldType.Number,
            IsEnabled = false,
        };

    #endregion

    #region 命令实现

    [RelayCommand]
    private void Add()
    {
        // Each new row uses RecipeFieldKeys.Step as its key, so adding twice before changing a key
        // yields duplicate keys, which the save step reports.
        var newParam = new RspCfgDef
        {
            Key = RecipeFieldKeys.Step,
            DisplayName = GetText("Recipe.Config.NewParameterDisplayName", "新参数"),
            DisplayNameEN = GetText("Recipe.Config.NewParameterDisplayNameEN", "NewParam"),
            StepKeyType = KeyType.Step,
            Type = FieldType.Number,
            IsEnabled = true,
        };

        Parameters.Add(newParam);
        // The node is attached using the groups already in Tree and becomes the selection.
        SelectedNode = AttachVariableNode(newParam, GetGroupNodeMap());
    }

    [NoPermission("仅从字段字典编辑器内存树移除参数行，持久化由保存命令统一鉴权。")]
    [RelayCommand]
    private void Delete(CfgTreeNode? node)
    {
        // Group nodes and nodes without a definition are ignored.
        if (node is null || node.IsGroup || node.Def is null)
        {
            return;
        }

        // Unsubscribing first stops a removed node from being moved back into a group if its key
        // changes later.
        node.KeyChanged -= OnNodeKeyChanged;
        Parameters.Remove(node.Def);
        foreach (var group in Tree)
        {
            if (group.Children.Remove(node))
            {
                break;
            }
        }
        if (ReferenceEquals(SelectedNode, node))
            SelectedNode = null;
    }

    /// <summary>
    /// Writes Parameters sorted by Key rather than GridOrder, then notifies listeners only after
    /// the write completes. The last delegate returns a message naming the first duplicated key, or
    /// null when every key is unique.
    /// </summary>
    [PermissionCommand("Recipe.Edit")]
    private Task SaveAsync() => SaveOperationHelper.RunAsync(async ct =>
    {
        var ordered = Parameters.OrderBy(x => x.Key).ToList();
        await _fieldDictionaryService.SaveFieldDictionaryAsync(ordered);
        _configNotifier.NotifyCfgSaved();
    }, () => GetText("Recipe.Config.SaveSucceededMessage", "保存成功"),
       ex => FormatText("Recipe.Config.SaveFailedMessageFormat", "保存失败：{0}", ex.Message),
       () => Parameters.GroupBy(x => x.Key).FirstOrDefault(g => g.Count() > 1) is { } dup
            ? FormatText("Recipe.Config.DuplicateKeyMessageFormat", "存在重复 Key：{0}，请先去重再保存。", dup.Key)
            : null,
       toastService: _toastService,
       logger: _logger);

    [RelayCommand]
    private void SelectVariable(CfgTreeNode? node)
    {
        if (node is null || node.IsGroup || node.Def is null)
        {
            return;
        }

        // The picker is seeded with the current setpoint variable; a null result means the picker
        // was dismissed or no selection service exists, and nothing changes.
        var selectedVariable = ShowVariablePicker(node.Def.SetpointVariable);
        if (selectedVariable is null)
        {
            return;
        }

        node.Variable = selectedVariable.Value;
        // Setpoint paths from Parameters feed the option list, so the options are rebuilt after a
        // variable is chosen.
        RefreshAvailableVariables();
    }

    #endregion

    #region 树构建与节点管理

    private async Task BuildTreeAsync(CancellationToken cancellationToken)
    {
        // An empty result or a failed fetch leaves the list empty, so the next build fetches
        // again; meanwhile RebuildTree falls back to a single default group.
        if (_groups.Count == 0)
        {
            try
            {
                _groups = await _fieldDictionaryService.GetGroupDefinitionsAsync(cancellationToken);
            }
            catch
            {
                _groups = [];
            }
        }

        RebuildTree();
    }

    private void RebuildTree()
    {
        // Handlers on the old nodes are removed before Tree is cleared, so discarded nodes no
        // longer raise moves.
        foreach (var variable in EnumerateVariableNodes())
        {
            variable.KeyChanged -= OnNodeKeyChanged;
        }

        Tree.Clear();
        var nodeMap = new Dictionary<string, CfgTreeNode>(StringComparer.OrdinalIgnoreCase);
        // Group ids are compared case-insensitively; when two groups share an id, only the one
        // with the lower DisplayOrder is kept.
        foreach (var group in _groups.OrderBy(g => g.DisplayOrder))
        {
            if (nodeMap.ContainsKey(group.GroupId))
            {
                continue;
            }

            var node = CfgTreeNode.CreateGroup(group.GroupId, group.Name);
            nodeMap[group.GroupId] = node;
            Tree.Add(node);
        }

        // The default "meta" group makes sure at least one group exists, which AttachVariableNode
        // needs for its fallback.
        if (nodeMap.Count == 0)
        {
            var legacy = CfgTreeNode.CreateGroup("meta", GetText("Recipe.Config.DefaultGroupName", "基础信息"));
            nodeMap["meta"] = legacy;
            Tree.Add(legacy);
        }

        foreach (var definition in Parameters.OrderBy(x => x.GridOrder).ThenBy(x => x.Key))
        {
            AttachVariableNode(definition, nodeMap);
        }
    }

    private Dictionary<string, CfgTreeNode> GetGroupNodeMap()
    {
        return Tree
            .Where(n => n.IsGroup)
            .ToDictionary(n => n.GroupId, n => n, StringComparer.OrdinalIgnoreCase);
    }

    private CfgTreeNode AttachVariableNode(
        RspCfgDef definition,
        Dictionary<string, CfgTreeNode> groupNodes)
    {
        // The group comes from the service's key-to-group mapping; an id not present in the map
        // sends the node to the first group in the map.
        var groupId = _fieldDictionaryService.GetGroupId(definition.Key);
        if (!groupNodes.TryGetValue(groupId, out var groupNode))
        {
            groupNode = groupNodes.Values.First();
        }

        var node = CfgTreeNode.CreateVariable(definition, groupNode.GroupId);
        node.KeyChanged += OnNodeKeyChanged;
        groupNode.Children.Add(node);
        return node;
    }

    private IEnumerable<CfgTreeNode> EnumerateVariableNodes()
    {
        foreach (var group in Tree)
        {
            foreach (var node in group.Children)
            {
                yield return node;
            }
        }
    }

    /// <summary>
    /// Runs when a node's key changes and moves the node to the group mapped from the new key.
    /// </summary>
    private void OnNodeKeyChanged(object? sender, EventArgs e)
    {
        if (sender is not CfgTreeNode node || node.Def is null)
        {
            return;
        }

        var groupId = _fieldDictionaryService.GetGroupId(node.Def.Key);
        var currentGroup = Tree.FirstOrDefault(g => g.Children.Contains(node));
        // When the node is already in the correct group, nothing moves and the selection is
        // unchanged.
        if (currentGroup is not null && string.Equals(currentGroup.GroupId, groupId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        currentGroup?.Children.Remove(node);

        var map = GetGroupNodeMap();
        // An unknown group id sends the node to the first group in Tree.
        if (!map.TryGetValue(groupId, out var target))
        {
            target = Tree.FirstOrDefault(g => g.IsGroup);
        }

        target?.Children.Add(node);
        // The moved node is reselected because removing and re-adding it detaches it from the tree
        // view.
        SelectedNode = node;
    }

    #endregion

    #region 变量选择

    private VariablePath? ShowVariablePicker(VariablePath currentVariable)
    {
        if (_variableSelectionService is null)
        {
            return null;
        }

        // Setpoint paths not registered with the variable service, such as a fallback
        // "Recipe/Temp", are added as extra picker items under the unrecognized source so the
        // current value can still be shown and chosen.
        var knownPaths = _variableService.GetAll()
            .Select(variable => variable.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var additionalItems = Parameters
            .Select(parameter => parameter.SetpointVariable)
            .Where(variable => !variable.IsEmpty)
            .Select(variable => variable.Value)
            .Where(path => !knownPaths.Contains(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => new ResourceSelectionItem
            {
                Path = path,
                DisplayName = VariablePath.ExtractLeaf(path),
                SourceId = "RecipeLegacy",
                SourceDisplayName = GetText("Recipe.Unrecognized", "未识别"),
                GroupPath = VariablePath.ExtractGroupPath(path) ?? string.Empty
            })
            .ToList();

        var result = _variableSelectionService.Select(new VariableSelectionRequest
        {
            Title = GetText("Recipe.VariablePickerTitle", "选择变量"),
            IncludeGlobalVariables = true,
            IncludeReadOnly = true,
            AllowEmpty = true,
            AdditionalItems = additionalItems,
            CurrentPaths = currentVariable.IsEmpty ? [] : [currentVariable.Value]
        });
        // Three outcomes: null means cancelled and leaves the variable unchanged, a result with no
        // selected item gives VariablePath.Empty and clears the variable, and otherwise the result
        // is the chosen path.
        return result is null
            ? null
            : result.SelectedItem is null
                ? VariablePath.Empty
                : new VariablePath(result.SelectedItem.Path);
    }

    private void RefreshAvailableVariables()
    {
        // Paths are compared case-insensitively, so the first spelling of a path wins over later
        // ones that differ only in case.
        var options = new Dictionary<string, VariableOption>(StringComparer.OrdinalIgnoreCase);

        foreach (var variable in _variableService.GetAll())
        {
            var path = variable.Path;
            if (string.IsNullOrWhiteSpace(path) || options.ContainsKey(path))
            {
                continue;
            }

            var displayName = _variableService.GetDef(path)?.DisplayName;
            options[path] = new VariableOption
            {
                Variable = new VariablePath(path),
                Name = string.IsNullOrWhiteSpace(displayName) ? path : displayName,
            };
        }

        // Setpoint paths unknown to the variable service are kept as options, using the path as
        // their name, so existing values stay selectable.
        foreach (var parameter in Parameters)
        {
            AddVariableOption(options, parameter.SetpointVariable);
        }

        // The empty option lets a combo box show "no variable"; its empty name sorts it to the
        // top.
        if (!options.ContainsKey(string.Empty))
        {
            options[string.Empty] = new VariableOption { Variable = VariablePath.Empty, Name = string.Empty };
        }

        AvailableVariables.Clear();
        foreach (var item in options.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            AvailableVariables.Add(item);
        }
    }

    private static void AddVariableOption(Dictionary<string, VariableOption> options, VariablePath path)
    {
        if (path.IsEmpty)
        {
            return;
        }

        if (!options.ContainsKey(path.Value))
        {
            options[path.Value] = new VariableOption { Variable = path, Name = path.Value };
        }
    }

    #endregion
}
