/*
 * Edits the safe-shutdown list, where each entry drives a digital output, an analog output or a
 * variable to a safe value. It reads its configuration from the JSON store once, during
 * construction. The add commands append untargeted items. `SelectTarget` opens a resource or
 * variable picker and stores the chosen path or variable id. Saving runs through a
 * permission-checked command that blocks re-entry and writes an audit entry. The save converts the
 * items with `ToCfg`, which validates every enabled item, and then writes the result atomically.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Specialized;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Resources;
using SDM.Core.Security;
using SDM.Equipment.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Models;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;
using Plugin.Platform.Recipe.Services;

namespace Plugin.Platform.Recipe.ViewModels;

[Singleton]
public sealed partial class SafeShutdownCfgViewModel : CfgEditorViewModelBase
{
    private readonly IJsonStore _jsonStore;
    private readonly RecipeStoragePathService _pathService;
    private readonly IEventAggregator _toastService;
    private readonly ILogService _logger;
    private readonly IEndpointDirectory? _endpoints;
    private readonly IResourceSelectionService? _resourceSelectionService;
    private readonly IVariableSelectionService? _variableSelectionService;
    private readonly IVariableService? _variableService;

    /// <summary>
    /// Created lazily on first access; it is gated by the "Safety.Config" permission and always
    /// runs the save without a cancellation token.
    /// </summary>
    public System.Windows.Input.ICommand SaveCommand => _saveCommand ??= new SDM.UI.Foundation.Mvvm.AsyncPermissionCommand(_securityService, "Safety.Config", () => ExecuteCommand_Save(System.Threading.CancellationToken.None), null);
        private SDM.UI.Foundation.Mvvm.AsyncPermissionCommand? _saveCommand;
        /// <summary>
        /// Busy flag for the save command: 0 means idle, 1 means a save is running. It is only
        /// changed through `Interlocked`.
        /// </summary>
        private int _isCommandBusy_Save;

        private async System.Threading.Tasks.Task ExecuteCommand_Save(System.Threading.CancellationToken ct = default)
        {
            // A second invocation while a save is running returns at once and writes no audit
            // entry.
            if (System.Threading.Interlocked.CompareExchange(ref _isCommandBusy_Save, 1, 0) != 0)
                return;

            // The entry starts as a success and is only changed to a failure when the save throws.
            var __auditEntry = new SDM.Core.Abstractions.SecurityAuditEntry
            {
                Action = "Safety.Config",
                Username = _securityService?.CurrentUser?.Username ?? string.Empty,
                Result = SDM.Core.Abstractions.AuditResult.Success
            };

            Exception? __auditException = null;

            try
            {
                await SaveAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                __auditException = ex;
                __auditEntry.Result = SDM.Core.Abstractions.AuditResult.Failure;
                __auditEntry.Detail = __auditException.Message;
                // The exception is rethrown after it is recorded, so the caller still sees the
                // failure; the finally block still clears the busy flag and logs the entry.
                throw;
            }
            finally
            {
                // Reset in finally, so a failed save does not block later saves.
                System.Threading.Interlocked.Exchange(ref _isCommandBusy_Save, 0);

                try
                {
                    _audit?.Log(__auditEntry);
                }
                catch
                {
                    // 审计日志失败不应影响用户操作
                }
            }
        }

    /// <summary>
    /// Has no backing field; `OnItemsCollectionChanged` raises its change notification whenever the
    /// list changes.
    /// </summary>
    public bool IsEmpty => Items.Count == 0;
    public bool IsEnabled { get; set => SetProperty(ref field, value); } = true;
    public ObservableCollection<SafeShutdownItemViewModel> Items { get; } = new();

    public SafeShutdownCfgViewModel(
        IJsonStore jsonStore,
        RecipeStoragePathService pathService,
        IEventAggregator eventAggregator,
        IEventAggregator? toastService = null,
        ILogService? logger = null,
        ISecurityService? securityService = null,
        ISecurityAuditService? auditService = null,
        IDialogService? dialogService = null,
        IEndpointDirectory? endpoints = null,
        IResourceSelectionService? resourceSelectionService = null,
        IVariableSelectionService? variableSelectionService = null,
        IVariableService? variableService = null)
        : base(securityService, eventAggregator, auditService, dialogService)
    {
        _jsonStore = jsonStore;
        _pathService = pathService;
        _toastService = toastService;
        _logger = logger;
        _endpoints = endpoints;
        _resourceSelectionService = resourceSelectionService;
        _variableSelectionService = variableSelectionService;
        _variableService = variableService;
        // Subscribed before `Load`, so the items added during loading already raise `IsEmpty`
        // notifications.
        Items.CollectionChanged += OnItemsCollectionChanged;
        Load();
    }

    private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => OnPropertyChanged(nameof(IsEmpty));

    [RelayCommand]
    private void AddDo() => AddItem(ShutdownActionType.DO, "DO");

    [RelayCommand]
    private void AddDa() => AddItem(ShutdownActionType.DA, "DA");

    [RelayCommand]
    private void AddVariable() => AddItem(ShutdownActionType.Variable, Loc.T("Recipe.SafeShutdown.TypeVariable", "变量"));

    [RelayCommand]
    private void Remove(SafeShutdownItemViewModel? item)
    {
        if (item != null) Items.Remove(item);
    }

    private void AddItem(ShutdownActionType type, string prefix)
    {
        // The new order is the highest existing `Order` plus one, not the item count. For example,
        // orders 0, 1 and 5 give 6 and the name "DO_6". Removing an item never renumbers the rest.
        var order = Items.Count > 0 ? Items.Max(x => x.Order) + 1 : 0;
        // The new item has no target; while it stays enabled, saving rejects it in
        // `ValidateTarget`.
        Items.Add(new SafeShutdownItemViewModel
        {
            Name = $"{prefix}_{order}",
            ActionType = type,
            SafeValue = 0.0,
            IsEnabled = true,
            Order = order
        });
    }

    [RelayCommand]
    private void SelectTarget(SafeShutdownItemViewModel? item)
    {
        if (item is null) return;
        // Every non-variable type goes to the hardware picker, where `ExpectedEndpointKind`
        // accepts only DO and DA.
        if (item.ActionType == ShutdownActionType.Variable) SelectVariableTarget(item);
        else SelectHardwareTarget(item);
    }

    private void Load()
    {
        var cfg = _jsonStore.ReadOrDefault<SafeShutdownCfg>(_pathService.SafeShutdownPath());
        // `LoadFrom` treats a null configuration as enabled with no items.
        LoadFrom(cfg);
    }

    [PermissionCommand("Safety.Config")]
    private Task SaveAsync()
    {
        return RunSaveAsync(
            writeAction: () =>
            {
                // `ToCfg` runs inside the write action, so a validation exception happens before
                // `WriteAtomic` and nothing is written.
                var config = ToCfg();
                _jsonStore.WriteAtomic(_pathService.SafeShutdownPath(), config);
            },
            successMessage: () => Loc.T("Recipe.SafeShutdown.SavedMessage", "安全结束配置已保存"),
            failureMessage: ex => string.Format(Loc.T("Recipe.SafeShutdown.SaveFailedFormat", "保存失败：{0}"), ex.Message),
            toastService: _toastService,
            logger: _logger);
    }

    public void LoadFrom(SafeShutdownCfg? config)
    {
        // Clearing first makes a reload replace the list rather than append to it.
        Items.Clear();
        if (config == null)
        {
            IsEnabled = true;
            return;
        }
        IsEnabled = config.IsEnabled;
        // Items are added by ascending `Order`, not file order; items with equal orders keep their
        // file order because `OrderBy` is stable.
        foreach (var item in config.Items.OrderBy(x => x.Order))
        {
            var target = new SafeShutdownItemViewModel
            {
                Name = item.Name,
                ActionType = item.ActionType,
                SafeValue = item.SafeValue,
                IsEnabled = item.IsEnabled,
                Order = item.Order
            };
            // Only the display text depends on the current endpoints and variables; an unresolved
            // target keeps its stored id or path and is shown with the missing-target text.
            ApplyTarget(item, target);
            Items.Add(target);
        }
    }

    public SafeShutdownCfg ToCfg()
    {
        var cfg = new SafeShutdownCfg { IsEnabled = IsEnabled };
        foreach (var item in Items)
        {
            // The first invalid enabled item throws and aborts the whole conversion; disabled
            // items are written even without a target.
            ValidateTarget(item);
            cfg.Items.Add(new SafeShutdownItem
            {
                Name = item.Name,
                ActionType = item.ActionType,
                HardwarePath = item.HardwarePath,
                VariableId = item.VariableId,
                SafeValue = item.SafeValue,
                IsEnabled = item.IsEnabled,
                Order = item.Order
            });
        }
        return cfg;
    }

    private void ApplyTarget(SafeShutdownItem source, SafeShutdownItemViewModel target)
    {
        if (source.ActionType == ShutdownActionType.Variable)
        {
            // An empty id is never looked up. Without a variable service the snapshot is null, so
            // the text shows the id in "D" format as missing.
            var snapshot = source.VariableId == Guid.Empty ? null : _variableService?.GetById(source.VariableId);
            target.SetVariableTarget(source.VariableId, snapshot?.Path ?? MissingTarget(source.VariableId.ToString("D")));
            return;
        }

        // A blank path shows the prompt text. A path found among endpoints of the expected kind
        // shows the directory's key. Anything else, including a missing endpoint directory, shows
        // the missing-target text.
        var displayName = string.IsNullOrWhiteSpace(source.HardwarePath)
            ? SelectTargetText()
            : TryFindEndpointPath(source.HardwarePath, ExpectedEndpointKind(source.ActionType), out var endpoint)
                ? endpoint
                : MissingTarget(source.HardwarePath);
        target.SetHardwareTarget(source.HardwarePath, displayName);
    }

    private void SelectVariableTarget(SafeShutdownItemViewModel item)
    {
        // Without a variable picker or variable service the picker does nothing and the current
        // target stays.
        if (_variableSelectionService is null || _variableService is null) return;
        // Resolved so the picker can pre-select the current variable; an id that no longer
        // resolves pre-selects nothing.
        var current = item.VariableId == Guid.Empty ? null : _variableService.GetById(item.VariableId);
        var result = _variableSelectionService.Select(new VariableSelectionRequest
        {
            Title = Loc.T("Recipe.SafeShutdown.SelectVariableTarget", "选择安全变量"),
            IncludeGlobalVariables = true,
            AllowEmpty = true,
            CurrentPaths = current is null ? Array.Empty<string>() : new[] { current.Value.Path }
        });
        // A null result means the dialog was cancelled; no selected item clears the target.
        if (result is null) return;
        if (result.SelectedItem is null)
        {
            item.ClearTarget();
            return;
        }
        // The picked path is resolved again, and the item stores the variable's id while showing
        // its path.
        var snapshot = _variableService.Get(result.SelectedItem.Path)
            ?? throw new InvalidOperationException(item.Name + ": 变量目标不存在。");
        item.SetVariableTarget(snapshot.Id, snapshot.Path);
    }

    private void SelectHardwareTarget(SafeShutdownItemViewModel item)
    {
        // Without an endpoint directory or a resource picker the call does nothing and the current
        // target stays.
        if (_endpoints is null || _resourceSelectionService is null) return;
        var kind = ExpectedEndpointKind(item.ActionType);
        // This id is used both as the source of every listed item and as the check on the picked
        // item.
        var typeId = kind == EndpointKind.DigitalOutput ? "DigitalOut" : "AnalogOut";
        var typeDisplayName = kind == EndpointKind.DigitalOutput ? "DO" : "AO";

        var items = new List<ResourceSelectionItem>();
        foreach (var ep in _endpoints.Entries)
        {
            if (ep.Kind != kind) continue;
            _ = ResolveHandle(kind, ep.Key);
            items.Add(new ResourceSelectionItem
            {
                Path = ep.Key,
                DisplayName = string.IsNullOrWhiteSpace(ep.Name) ? ep.Key : ep.Name.Trim() + " [" + ep.Key + "]",
                SourceId = typeId,
                SourceDisplayName = typeDisplayName,
                TypeId = typeId,
                TypeDisplayName = typeDisplayName
            });
        }
        // A stored path that is no longer in the directory is listed as a missing entry so the
        // picker can still show it; picking it throws below.
        if (!string.IsNullOrWhiteSpace(item.HardwarePath) && items.All(candidate => candidate.Path != item.HardwarePath))
        {
            items.Add(new ResourceSelectionItem
            {
                Path = item.HardwarePath,
                DisplayName = MissingTarget(item.HardwarePath),
                SourceId = typeId,
                SourceDisplayName = typeDisplayName,
                TypeId = typeId,
                TypeDisplayName = typeDisplayName,
                IsMissing = true
            });
        }

        // Matching ignores case and yields the directory's own key, so the pre-selection matches a
        // listed item's path exactly.
        var currentPath = TryFindEndpointPath(item.HardwarePath, kind, out var current) ? current : string.Empty;
        var result = _resourceSelectionService.Select(new ResourceSelectionRequest
        {
            Title = Loc.T("Recipe.SafeShutdown.SelectHardwareTarget", "选择安全输出"),
            AllowEmpty = true,
            Items = items,
            CurrentPaths = string.IsNullOrWhiteSpace(currentPath) ? Array.Empty<string>() : new[] { currentPath }
        });
        if (result is null) return;
        var selected = result.SelectedItem;
        if (selected is null)
        {
            item.ClearTarget();
            return;
        }
        // Rejects the missing placeholder and any item whose source is not the expected output
        // type.
        if (selected.IsMissing || selected.SourceId != typeId)
        {
            throw new InvalidOperationException("选择的资源类型不正确，期望 " + typeId + "。");
        }
        _ = ResolveHandle(kind, selected.Path);
        // The key is used as the display text too, which matches what `ApplyTarget` shows after a
        // reload.
        item.SetHardwareTarget(selected.Path, selected.Path);
    }

    private void ValidateTarget(SafeShutdownItemViewModel item)
    {
        // Disabled items are never validated, so they may keep an empty or stale target.
        if (!item.IsEnabled) return;
        if (item.ActionType == ShutdownActionType.Variable)
        {
            if (item.VariableId == Guid.Empty)
                throw new InvalidOperationException(item.Name + ": 请选择变量目标。");
            // Without a variable service only the empty-id check applies.
            var snapshot = _variableService?.GetById(item.VariableId);
            if (_variableService is not null && snapshot is null)
                throw new InvalidOperationException(item.Name + ": 变量目标不存在。");
            // Read-only variables are rejected; a variable with no definition is treated as
            // writable.
            if (snapshot is not null && _variableService is not null &&
                _variableService.GetDef(snapshot.Value.Path)?.Access == VarAccess.ReadOnly)
                throw new InvalidOperationException(item.Name + ": 变量目标为只读，不能用于安全写入。");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(item.HardwarePath))
                throw new InvalidOperationException("请选择有效的端点路径。");
            // Without an endpoint directory any non-blank path is accepted.
            if (_endpoints is not null && !TryFindEndpointPath(item.HardwarePath, ExpectedEndpointKind(item.ActionType), out _))
            {
                var suggestion = item.ActionType == ShutdownActionType.DO
                    ? "DO:path"
                    : "AO:path";
                throw new InvalidOperationException(
                    "硬件目标不存在于裸端点目录。请改用裸端点路径（" + suggestion + "）。");
            }
        }
    }

    private bool TryFindEndpointPath(string? targetPath, EndpointKind kind, out string path)
    {
        path = string.Empty;
        // `path` stays empty whenever the method returns false.
        if (_endpoints == null || string.IsNullOrWhiteSpace(targetPath)) return false;

        foreach (var ep in _endpoints.Entries)
        {
            if (ep.Kind != kind) continue;
            try
            {
                // The comparison ignores case, and the first endpoint of the right kind that
                // matches wins.
                if (string.Equals(ep.Key, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    path = ep.Key;
                    return true;
                }
            }
            catch (Exception)
            {
                // 忽略异常
            }
        }
        return false;
    }

    private IHardwareHandle ResolveHandle(EndpointKind kind, string path)
    {
        // Only digital and analog outputs map to a handle; both callers check `_endpoints` for
        // null first.
        return kind switch
        {
            EndpointKind.DigitalOutput => _endpoints!.Do(path),
            EndpointKind.AnalogOutput => _endpoints!.Ao(path),
            _ => throw new InvalidOperationException($"安全结束不支持端点类型 {kind}。")
        };
    }

    private static EndpointKind ExpectedEndpointKind(ShutdownActionType actionType)
    {
        // DO maps to a digital output and DA to an analog output. A variable action throws, so
        // callers branch on the variable case before calling this.
        return actionType switch
        {
            ShutdownActionType.DO => EndpointKind.DigitalOutput,
            ShutdownActionType.DA => EndpointKind.AnalogOutput,
            _ => throw new InvalidOperationException($"动作类型 {actionType} 不使用硬件目标。")
        };
    }

    private static string SelectTargetText() => Loc.T("Recipe.SafeShutdown.SelectTarget", "选择目标");
    /// <summary>
    /// With the default text, a target "X" becomes "缺失：X".
    /// </summary>
    private static string MissingTarget(string target) => string.Format(Loc.T("Recipe.SafeShutdown.MissingTarget", "缺失：{0}"), target);
}
