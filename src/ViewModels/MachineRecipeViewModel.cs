/*
 * Backs a screen that edits a machine recipe as an ordered list of process steps and stores it as
 * numbered versions through the workbench service. Loading a recipe picks a version, parses that
 * version's JSON into step view models built by the one provider registered for the configured
 * machine type, and then fills the setup-binding options. Saving turns the steps back into a
 * document with a single ProcessSteps array, resolves the chosen setup to an exact version number,
 * commits a new version and reloads the version lists. Selecting a version, a setup or a setup
 * version starts async work through fire-and-forget. The _syncingSetupBinding flag keeps
 * selections set by code from being recorded as user picks.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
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
using SDM.Plugin.SDK.Recipe;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Models;
using SDM.UI.Foundation.Mvvm;
using SDM.UI.Foundation.Dialogs;

using Plugin.Platform.Recipe.Services;
namespace Plugin.Platform.Recipe.ViewModels;

    [Singleton]
    public sealed partial class MachineRecipeViewModel : SecuredObservableObject
    {
        /// <summary>
        /// The only top-level key a recipe document may have. LoadDocument rejects any other shape,
        /// and SerializeDocument and SerializeNewDocument write exactly this key.
        /// </summary>
        private const string StepsProperty = "ProcessSteps";
        private readonly IRecipeWorkbenchService _workbench;
        private readonly IRecipeProfileResolver _profileResolver;
        private readonly IMachineRecipeProvider _provider;
        private readonly IEventAggregator _toastService;
        private readonly ILogService _logger;
        private readonly IOperationGate _operationPolicyService;
        private readonly ISecurityService _recipeSecurityService;
        private readonly SDM.Motion.Abstractions.ISetupService _setupService;
        private readonly IDevicePartTree _deviceTree;
        private RecipeEntity? _currentRecipe;
        private RecipeVersion? _currentVersion;
        private RecipeVersion? _selectedVersion;
        private RecipeVersion? _selectedCompareVersion;
        private VersionDiff? _currentDiff;
        private MachineRecipeStepViewModel? _selectedStep;
        private SetupBindingOption? _selectedSetupBinding;
        private SetupVersionBindingOption? _selectedSetupVersionBinding;
        /// <summary>
        /// The user's pending setup pick, which is not yet saved. Null means no pick was made, so
        /// sync and save fall back to the current version's stored Setup. Guid.Empty means the "no
        /// binding" entry was picked.
        /// </summary>
        private Guid? _editingSetupId;
        /// <summary>
        /// The pending setup version number. When a setup is picked and this is null, it means the
        /// latest snapshot, which is resolved to a concrete number at save time.
        /// </summary>
        private int? _editingSetupVersionNo;
        /// <summary>
        /// True while code, not the user, is setting the setup selection properties. Their setters
        /// then leave the editing fields alone and start no extra version load.
        /// </summary>
        private bool _syncingSetupBinding;
        /// <summary>
        /// Stays false until LoadSetupBindingsAsync has filled the options. Until then, a change of
        /// CurrentVersion starts no setup sync.
        /// </summary>
        private bool _setupOptionsLoaded;
        public ObservableCollection<SetupBindingOption> SetupBindings { get; } = new();
        public ObservableCollection<SetupVersionBindingOption> SetupVersionBindings { get; } = new();

        public MachineRecipeViewModel(IRecipeWorkbenchService workbench,
            IRecipeProfileResolver profileResolver,
            ICfgFile cfg,
            IEnumerable<IMachineRecipeProvider> providers,
            IEventAggregator eventAggregator,
            IOperationGate operationPolicyService,
            IDialogService? dialogService = null,
            IEventAggregator? toastService = null,
            ILogService? logger = null,
            ISecurityService? securityService = null,
            ISecurityAuditService? auditService = null,
            SDM.Motion.Abstractions.ISetupService? setupService = null,
            IDevicePartTree? deviceTree = null)
            : base(securityService, eventAggregator, auditService, dialogService)
        {
            _workbench = workbench;
            _profileResolver = profileResolver;
            _toastService = toastService!;
            _logger = logger!;
            _operationPolicyService = operationPolicyService;
            _recipeSecurityService = securityService!;
            _setupService = setupService!;
            _deviceTree = deviceTree!;
            // The machine type is read from App.json at machine scope and trimmed. A missing file,
            // section or value ends up as an empty string and fails the check below.
            MachineId = cfg.Load<AppOptions>("App.json", CfgScope.Machine)?
                .CurrentMachineType?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(MachineId))
            {
                throw new InvalidOperationException(
                    "App:CurrentMachineType 未配置，无法解析配方步骤结构。");
            }

            // Providers are matched on machine id without regard to case, then deduplicated by
            // concrete type. Two registrations of the same provider type therefore count as one,
            // while two different types that match make the constructor throw.
            var distinctProviders = providers
                .Where(provider => string.Equals(provider.MachineId, MachineId,
                    StringComparison.OrdinalIgnoreCase))
                .GroupBy(provider => provider.GetType())
                .Select(group => group.First())
                .ToArray();
            _provider = distinctProviders.Length switch
            {
                1 => distinctProviders[0],
                0 => throw new InvalidOperationException(
                    $"当前机型 {MachineId} 未声明配方步骤结构。"),
                _ => throw new InvalidOperationException(
                    $"当前机型 {MachineId} 声明了多份配方步骤结构。")
            };
        }
        public string MachineId { get; }

        public ObservableCollection<RecipeVersion> Versions { get; } = new();
        public ObservableCollection<RecipeVersion> CompareVersions { get; } = new();
        public ObservableCollection<FieldDiff> CompareFieldDiffs { get; } = new();
        public ObservableCollection<MachineRecipeStepViewModel> Steps { get; } = new();

        public RecipeEntity? CurrentRecipe
        {
            get => _currentRecipe;
            private set => SetProperty(ref _currentRecipe, value);
        }

        public RecipeVersion? CurrentVersion
        {
            get => _currentVersion;
            private set
            {
                // Only a real change raises the notices for the version-dependent display
                // properties.
                if (SetProperty(ref _currentVersion, value))
                {
                    OnPropertyChanged(nameof(CanEdit));
                    OnPropertyChanged(nameof(CanEditSetupBinding));
                    OnPropertyChanged(nameof(VersionStatusText));
                    OnPropertyChanged(nameof(SetupBindingHint));
                    // A version change resyncs the setup dropdowns only after the options exist
                    // and only when no sync is already running.
                    if (_setupOptionsLoaded && !_syncingSetupBinding)
                    {
                        AsyncUi.FireAndForget(SyncSetupBindingAsync, "MachineRecipe.SetupBindingSync");
                    }
                }
            }
        }

        public RecipeVersion? SelectedVersion
        {
            get => _selectedVersion;
            set
            {
                if (SetProperty(ref _selectedVersion, value))
                {
                    // Only a real change reaches this fetch. LoadVersionsAsync and
                    // RefreshVersionsAsync write _selectedVersion directly and raise the notice
                    // themselves, so they do not reload the version they just set.
                    AsyncUi.FireAndForget(OnSelectedVersionChangedAsync, "MachineRecipe.VersionChanged");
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

        public string CompareSummary => CurrentDiff?.SegmentSummary ?? string.Empty;

        public bool CanEdit => HasRecipeEditPermission;

        public bool CanEditSetupBinding => HasRecipeEditPermission;

        /// <summary>
        /// Version number 0 marks the in-memory version that has never been committed.
        /// </summary>
        public string VersionStatusText =>
            CurrentVersion is null or { VersionNo: 0 } ? "未保存" : $"v{CurrentVersion.VersionNo}";

        /// <summary>
        /// With no security service present, editing is allowed.
        /// </summary>
        private bool HasRecipeEditPermission =>
            _securityService is null || _securityService.HasPermission("Recipe.Edit");

        public SetupBindingOption? SelectedSetupBinding
        {
            get => _selectedSetupBinding;
            set
            {
                if (!SetProperty(ref _selectedSetupBinding, value))
                {
                    return;
                }

                // A user pick records the setup and clears the version number, so "latest
                // snapshot" applies. It then loads that setup's versions with nothing preselected,
                // which selects the first, "latest" entry.
                if (!_syncingSetupBinding)
                {
                    _editingSetupId = value?.SetupId;
                    _editingSetupVersionNo = null;
                    AsyncUi.FireAndForget(
                        () => LoadSetupVersionsAsync(_editingSetupId, null),
                        "MachineRecipe.SetupVersions");
                }
                OnPropertyChanged(nameof(SetupBindingHint));
            }
        }

        public SetupVersionBindingOption? SelectedSetupVersionBinding
        {
            get => _selectedSetupVersionBinding;
            set
            {
                if (!SetProperty(ref _selectedSetupVersionBinding, value))
                {
                    return;
                }

                if (!_syncingSetupBinding)
                {
                    // Only a user pick is recorded. When sync sets this value, the pending number
                    // is left unchanged.
                    _editingSetupVersionNo = value?.VersionNo;
                }
                OnPropertyChanged(nameof(SetupBindingHint));
            }
        }

        /// <summary>
        /// The hint shows the binding saved on the current version, not the pending pick in the
        /// dropdowns.
        /// </summary>
        public string SetupBindingHint
        {
            get
            {
                if (_setupService is null)
                {
                    return "预设服务未加载";
                }

                if (CurrentVersion?.Setup is null)
                {
                    return "未绑定设备预设";
                }

                return $"已冻结 {CurrentVersion.Setup}";
            }
        }

        public MachineRecipeStepViewModel? SelectedStep
        {
            get => _selectedStep;
            set => SetProperty(ref _selectedStep, value);
        }

        /// <summary>
        /// Guid.Empty is ignored. The order matters: LoadVersionsAsync must set CurrentVersion
        /// before LoadDocument reads its JSON, and the setup options sync against that version.
        /// </summary>
        public async Task LoadRecipeAsync(Guid recipeId)
        {
            if (recipeId == Guid.Empty)
                return;
            // A setup pick belongs to the recipe it was made in; a newly loaded recipe starts with none.
            _editingSetupId = null;
            _editingSetupVersionNo = null;
            CurrentRecipe = await _workbench.GetRecipeAsync(recipeId);
            if (CurrentRecipe is null)
                return;

            await LoadVersionsAsync(recipeId);
            // When the recipe has no versions, CurrentVersion is a new version 0 whose document
            // holds one default step.
            LoadDocument(CurrentVersion?.DataJson);
            await LoadSetupBindingsAsync();
            CurrentDiff = null;
            CompareFieldDiffs.Clear();
        }

        /// <summary>
        /// Writes the edited steps into the current version's DataJson in memory only, without
        /// committing. SerializeDocument throws if no steps remain.
        /// </summary>
        public void FlushPendingEdits()
        {
            if (CurrentVersion is null)
                return;
            CurrentVersion.DataJson = SerializeDocument();
        }

        public Task SaveCurrentDraftAsync() => SaveDraftAsync();

        [RelayCommand]
        private void AddStep()
        {
            if (!CanEdit)
                return;
            // The new step is appended at the end. RenumberSteps then gives it the 1-based Number
            // Steps.Count.
            var step = CreateStep(Steps.Count);
            Steps.Add(step);
            SelectedStep = step;
            RenumberSteps();
        }

        [RelayCommand]
        private void RemoveStep(MachineRecipeStepViewModel? step)
        {
            // At least one step is always kept, so a request to remove the only step is ignored.
            if (!CanEdit || step is null || Steps.Count <= 1)
                return;
            var index = Steps.IndexOf(step);
            Steps.Remove(step);
            // Selection moves to the step that took the removed step's place, or to the new last
            // step. For example, removing index 2 of three steps gives Clamp(2, 0, 1) = 1.
            SelectedStep = Steps[Math.Clamp(index, 0, Steps.Count - 1)];
            RenumberSteps();
        }

        [RelayCommand]
        private void MoveStepUp(MachineRecipeStepViewModel? step)
        {
            if (!CanEdit || step is null)
                return;
            var index = Steps.IndexOf(step);
            if (index <= 0)
                return;
            Steps.Move(index, index - 1);
            RenumberSteps();
        }

        [RelayCommand]
        private void MoveStepDown(MachineRecipeStepViewModel? step)
        {
            if (!CanEdit || step is null)
                return;
            var index = Steps.IndexOf(step);
            // A step that is already last, or not found, is left in place.
            if (index < 0 || index >= Steps.Count - 1)
                return;
            Steps.Move(index, index + 1);
            RenumberSteps();
        }

        /// <summary>
        /// Built on first use. It checks the Recipe.Edit permission through the security and audit
        /// services before it calls SaveDraftAsync.
        /// </summary>
        public System.Windows.Input.ICommand SaveDraftCommand => _saveDraftCommand ??= new AsyncPermissionCommand(_securityService, _audit, "Recipe.Edit", _ => SaveDraftAsync());
        private AsyncPermissionCommand? _saveDraftCommand;

        [PermissionCommand("Recipe.Edit")]
        private async Task SaveDraftAsync()
        {
            // A denial by the operation gate ends the save quietly here. PassesOperationPolicy has
            // already shown the toast and logged the reason.
            if (CurrentRecipe is null || !PassesOperationPolicy(OperationCommand.RecipeWrite))
                return;
            if (CurrentVersion is null)
            {
                // A version 0 is created so there is something to stamp. Its default document is
                // replaced by the serialized steps on the next line anyway.
                CreateUnsavedVersion(CurrentRecipe.RecipeId);
            }

            var dataJson = SerializeDocument();
            // A version without a profile reference is stamped with the active profile before
            // commit.
            if (CurrentVersion!.ProfileRef.IsEmpty)
            {
                CurrentVersion.ProfileRef = CurrentProfileRef();
            }

            var username = CurrentUsername();
            // The setup is frozen to an exact version number before the commit, so the saved
            // version never holds a "latest" reference.
            var setup = await ResolveEditingSetupRefAsync();
            try
            {
                var released = await RecipeVersionCommit.CommitAsync(
                    _workbench,
                    CurrentRecipe.RecipeId,
                    changeNote: "保存版本",
                    dataJson: dataJson,
                    setup: setup,
                    profileRef: CurrentVersion.ProfileRef,
                    processId: CurrentVersion.ProcessId,
                    createdBy: username);
                // The committed version becomes current, and the steps are rebuilt from its stored
                // JSON so the editor shows exactly what was saved. Setting CurrentVersion also
                // starts a setup sync.
                CurrentVersion = released;
                LoadDocument(released.DataJson);
                await RefreshVersionsAsync();
                _toastService?.PublishToast($"已保存为版本 {released.VersionNo}",
                    ToastLevel.Success, 4000);
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException from the commit is turned into a warning dialog.
                // Any other exception passes to the caller.
                if (_dialogService != null)
                {
                    await _dialogService.ShowWarningAsync(ex.Message, "配方保存");
                }
            }
        }

        [RelayCommand]
        private async Task CompareVersionsAsync()
        {
            if (CurrentRecipe is null ||
                 SelectedVersion is null || SelectedCompareVersion is null)
            {
                if (_dialogService != null)
                {
                    await _dialogService.ShowMessageAsync(
                    "请选择两个版本进行对比。",
                    "版本对比");
                }
                return;
            }
            // Comparing a version with itself is refused.
            if (SelectedVersion.VersionNo == SelectedCompareVersion.VersionNo)
            {
                if (_dialogService != null)
                {
                    await _dialogService.ShowMessageAsync("请选择两个不同版本。", "版本对比");
                }
                return;
            }
            // The compare version is passed as the first version and the selected version as the
            // second. The field diffs shown below are replaced in full on each compare.
            CurrentDiff = await _workbench.CompareVersionsAsync(
                CurrentRecipe.RecipeId,
                SelectedCompareVersion.VersionNo,
                SelectedVersion.VersionNo);
            CompareFieldDiffs.Clear();
            foreach (var difference in CurrentDiff?.FieldDiffs ?? new List<FieldDiff>())
            {
                CompareFieldDiffs.Add(difference);
            }
        }

        private async Task OnSelectedVersionChangedAsync()
        {
            if (SelectedVersion is null || CurrentRecipe is null)
                return;
            try
            {
                // Version 0 exists only in memory, so it is used as is; saved versions are fetched
                // again for their full data, falling back to the list item if the fetch gives null.
                var version = SelectedVersion.VersionNo == 0
                    ? SelectedVersion
                    : await _workbench.GetRecipeVersionAsync(CurrentRecipe.RecipeId, SelectedVersion.VersionNo)
                      ?? SelectedVersion;
                // Setting CurrentVersion resyncs the setup dropdowns. Any earlier diff is cleared
                // because it no longer matches the steps on screen.
                CurrentVersion = version;
                LoadDocument(CurrentVersion.DataJson);
                CurrentDiff = null;
                CompareFieldDiffs.Clear();
            }
            catch (Exception ex)
            {
                if (_dialogService != null)
                {
                    await _dialogService.ShowErrorAsync($"切换版本失败：{ex.Message}", "产品配方");
                }
            }
        }

        /// <summary>
        /// Picks the recipe's CurrentVersionNo if that number is in the list, otherwise the last
        /// item in the order the service returned, otherwise a new version 0. For example,
        /// CurrentVersionNo 3 with stored versions 1 and 2 falls back to the list's last item.
        /// </summary>
        private async Task LoadVersionsAsync(Guid recipeId)
        {
            var versions = await _workbench.GetRecipeVersionsAsync(recipeId);
            FillVersionLists(versions);
            var current =
                CurrentRecipe?.CurrentVersionNo is int currentNo
                 ? versions.FirstOrDefault(item => item.VersionNo == currentNo)
                 : null;
            current ??= versions.LastOrDefault();
            if (current is null)
            {
                CreateUnsavedVersion(recipeId);
            }
            else
            {
                CurrentVersion = current;
            }
            // The backing field is written directly so OnSelectedVersionChangedAsync does not run.
            // For an unsaved version 0, which is not in Versions, the selection becomes null.
            _selectedVersion = Versions.FirstOrDefault(
                item => item.VersionNo == CurrentVersion?.VersionNo);
            OnPropertyChanged(nameof(SelectedVersion));
            var currentVersionNo = CurrentVersion?.VersionNo;
            // The lists are sorted newest first, so the compare default is the highest number that
            // differs from the current one. With versions 3, 2 and 1 and current 3, it is 2.
            _selectedCompareVersion = CompareVersions.FirstOrDefault(
                item => item.VersionNo != currentVersionNo);
            OnPropertyChanged(nameof(SelectedCompareVersion));
        }

        private async Task RefreshVersionsAsync()
        {
            if (CurrentRecipe is null)
                return;
            // Both numbers are captured before the lists are cleared, so the selections can be
            // restored by number afterwards.
            var currentNo = CurrentVersion?.VersionNo;
            var compareNo = SelectedCompareVersion?.VersionNo;
            FillVersionLists(await _workbench.GetRecipeVersionsAsync(CurrentRecipe.RecipeId));
            // When the current version is missing from the fresh list, the selection falls back to
            // the CurrentVersion object itself.
            _selectedVersion = Versions.FirstOrDefault(
                version => version.VersionNo == currentNo) ?? CurrentVersion;
            OnPropertyChanged(nameof(SelectedVersion));
            // The earlier compare choice is kept if it still exists. Otherwise the newest version
            // that differs from the current one is used.
            _selectedCompareVersion = CompareVersions.FirstOrDefault(
                version => version.VersionNo == compareNo)
                ?? CompareVersions.FirstOrDefault(
                    version => version.VersionNo != currentNo);
            OnPropertyChanged(nameof(SelectedCompareVersion));
        }

        private void FillVersionLists(IReadOnlyCollection<RecipeVersion> versions)
        {
            Versions.Clear();
            CompareVersions.Clear();
            // Both lists get the same items, newest version first.
            foreach (var version in versions.OrderByDescending(item => item.VersionNo))
            {
                Versions.Add(version);
                CompareVersions.Add(version);
            }
        }
        private void CreateUnsavedVersion(Guid recipeId)
        {
            CurrentVersion = CreateUnsavedVersion(recipeId, SerializeNewDocument());
        }

        private RecipeVersion CreateUnsavedVersion(Guid recipeId, string dataJson)
        {
            // The version is built in memory with number 0, the active profile and the current
            // user. Nothing is saved here.
            return new RecipeVersion
            {
                RecipeId = recipeId,
                VersionNo = 0,
                ProfileRef = CurrentProfileRef(),
                DataJson = string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson,
                CreatedAt = DateTime.Now,
                CreatedBy = CurrentUsername()
            };
        }

        private void LoadDocument(string? dataJson)
        {
            Steps.Clear();
            // A null or blank document yields a single default step rather than an error.
            if (string.IsNullOrWhiteSpace(dataJson))
            {
                Steps.Add(CreateStep(0));
            }
            else
            {
                var document = Newtonsoft.Json.Linq.JObject.Parse(dataJson!);
                var propertyNames = document.Properties().Select(property => property.Name).ToArray();
                // The shape is strict: exactly one property, named ProcessSteps with ordinal case,
                // holding a non-empty array. Anything else, including extra top-level keys, throws
                // JsonException, and text that is not valid JSON already throws from
                // JObject.Parse.
                if (propertyNames.Length != 1 ||
                    !string.Equals(propertyNames[0], StepsProperty, StringComparison.Ordinal) ||
                    document[StepsProperty] is not Newtonsoft.Json.Linq.JArray array ||
                    array.Count == 0)
                {
                    throw new Newtonsoft.Json.JsonException(
                        "当前配方必须只包含非空数组 ProcessSteps。");
                }

                for (var index = 0; index < array.Count; index++)
                {
                    // Each array element fills a fresh recipe object from the provider, so fields
                    // missing from the JSON keep the provider's defaults.
                    var recipe = _provider.CreateRecipe();
                    RecipeJson.Populate(recipe, array[index].ToString(Newtonsoft.Json.Formatting.None));
                    Steps.Add(new MachineRecipeStepViewModel(index, recipe));
                }
            }

            // Numbers are reset to 1-based positions, and the first step is selected, or null if
            // none exist.
            RenumberSteps();
            SelectedStep = Steps.FirstOrDefault();
        }

        private string SerializeDocument()
        {
            // An empty step list is refused, so a saved document always has at least one step.
            if (Steps.Count == 0)
            {
                throw new InvalidOperationException("产品配方至少需要一个工艺步骤。");
            }

            foreach (var step in Steps)
            {
                // Each step commits its pending edits before its Node is read. Without this,
                // unsaved edits would be left out of the JSON.
                step.Commit();
            }

            // The output is compact JSON of the form {"ProcessSteps":[step, ...]}, with the steps
            // in their list order.
            var document = new Newtonsoft.Json.Linq.JObject
            {
                [StepsProperty] = new Newtonsoft.Json.Linq.JArray(Steps.Select(step =>
                    Newtonsoft.Json.Linq.JToken.Parse(RecipeJson.Serialize(step.Node))))
            };
            return document.ToString(Newtonsoft.Json.Formatting.None);
        }

        private string SerializeNewDocument()
        {
            // The document for a brand-new version holds one step with the provider's default
            // values.
            var recipe = _provider.CreateRecipe();

            var document = new Newtonsoft.Json.Linq.JObject
            {
                [StepsProperty] = new Newtonsoft.Json.Linq.JArray(
                    Newtonsoft.Json.Linq.JToken.Parse(RecipeJson.Serialize(recipe)))
            };
            return document.ToString(Newtonsoft.Json.Formatting.None);
        }

        private MachineRecipeStepViewModel CreateStep(int index)
            => new(index, _provider.CreateRecipe());

        private void RenumberSteps()
        {
            for (var index = 0; index < Steps.Count; index++)
            {
                Steps[index].Number = index + 1;
            }
        }

        private bool PassesOperationPolicy(OperationCommand command)
        {
            // The request is checked as coming from the HMI. A denial shows a five-second warning
            // toast and logs the command, reason code and message.
            var decision = _operationPolicyService!.CanExecute(
                command,
                CommandSource.Hmi);
            if (decision.Allowed)
            {
                return true;
            }

            _toastService?.PublishToast(decision.Message,
                ToastLevel.Warning, 5000);
            _logger?.Warn(
                $"配方操作被策略拒绝: command={command} reason={decision.ReasonCode} {decision.Message}");
            return false;
        }

        private async Task LoadSetupBindingsAsync()
        {
            SetupBindings.Clear();
            // The Guid.Empty entry always comes first and stands for "no binding"; sync falls back
            // to it when the stored setup is not found, and picking it saves the version unbound.
            SetupBindings.Add(new SetupBindingOption(Guid.Empty, "不绑定设备预设"));
            // The flag is set before the await, so from here on a change of CurrentVersion
            // triggers a sync.
            _setupOptionsLoaded = true;

            if (_setupService is not null)
            {
                try
                {
                    var setups = await _setupService.ListSetupsAsync(new SDM.Motion.Models.SetupQuery(
                        ResolveEquipmentId(),
                        string.Empty,
                        true));
                    // Setups are listed by name, sorted without regard to case using the current
                    // culture, after the "no binding" entry.
                    foreach (var setup in setups.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
                    {
                        SetupBindings.Add(new SetupBindingOption(setup.SetupId, setup.Name));
                    }
                }
                catch (Exception ex)
                {
                    // If listing fails, only the "no binding" option remains, and the sync below
                    // still runs against it.
                    _logger?.Warn($"加载设备预设列表失败: {ex.Message}");
                }
            }

            await SyncSetupBindingAsync();
        }

        private async Task SyncSetupBindingAsync()
        {
            _syncingSetupBinding = true;

            try
            {
                // A pending pick wins over the version's stored binding. Because the flag is set,
                // assigning SelectedSetupBinding here does not count as a user pick. If nothing
                // matches, the first entry, "no binding", is chosen.
                var desiredSetupId = _editingSetupId ?? CurrentVersion?.Setup?.SetupId;
                SelectedSetupBinding = SetupBindings
                    .FirstOrDefault(item => item.SetupId == desiredSetupId)
                    ?? SetupBindings.FirstOrDefault();
                // For example, a stored binding of setup S at version 4 with no pending pick
                // selects S, then v4 if S still lists it, or else the "latest snapshot" entry.
                var desiredVersionNo = _editingSetupVersionNo ?? CurrentVersion?.Setup?.VersionNo;
                await LoadSetupVersionsAsync(desiredSetupId, desiredVersionNo);
            }
            finally
            {
                // The flag is cleared even when loading fails, so later user picks are recorded
                // again.
                _syncingSetupBinding = false;
                OnPropertyChanged(nameof(SetupBindingHint));
            }
        }

        private async Task LoadSetupVersionsAsync(Guid? setupId, int? selectedVersionNo)
        {
            // When called from SyncSetupBindingAsync the flag is already set, and this nested call
            // must not clear it early. When called from a user pick, it sets the flag so that
            // choosing the default version entry does not overwrite _editingSetupVersionNo.
            var ownsSync = !_syncingSetupBinding;
            if (ownsSync)
            {
                _syncingSetupBinding = true;
            }

            try
            {
                SetupVersionBindings.Clear();
                // No setup, or the "no binding" entry, leaves the version list empty and clears
                // the version selection.
                if (setupId is null || setupId == Guid.Empty)
                {
                    SelectedSetupVersionBinding = null;
                    return;
                }

                // The null entry stands for "latest" and always comes first. The real versions
                // follow, newest first, each labeled with its number and publish time.
                SetupVersionBindings.Add(new SetupVersionBindingOption(null, "最新快照（保存时冻结）"));
                if (_setupService is not null)
                {
                    var versions = await _setupService.GetSetupVersionsAsync(setupId.Value);
                    foreach (var version in versions.OrderByDescending(item => item.VersionNo))
                    {
                        SetupVersionBindings.Add(new SetupVersionBindingOption(
                            version.VersionNo, $"v{version.VersionNo} · {version.PublishedAt:yyyy-MM-dd HH:mm}"));
                    }
                }

                // The requested number is selected if present, otherwise the "latest" entry.
                SelectedSetupVersionBinding = SetupVersionBindings
                    .FirstOrDefault(item => item.VersionNo == selectedVersionNo)
                    ?? SetupVersionBindings.First();
            }
            catch (Exception ex)
            {
                // On failure the version list may be partly filled, and the selection is left as
                // it was.
                _logger?.Warn($"加载设备预设版本失败: {ex.Message}");
            }
            finally
            {
                if (ownsSync)
                {
                    _syncingSetupBinding = false;
                }
            }
        }

        // 返回冻结的精确引用——"跟随最新"在此处解析一次后冻结。
        private async Task<SDM.Motion.Models.SetupRef?> ResolveEditingSetupRefAsync()
        {
            // Without a pick the loaded version's binding is kept, as the dropdown shows it; without a
            // setup service a save stays unbound, as before.
            var setupId = _editingSetupId ?? CurrentVersion?.Setup?.SetupId;
            // No setup, the "no binding" entry, or no setup service means the version is saved
            // unbound.
            if (setupId is null || setupId == Guid.Empty || _setupService is null)
            {
                return null;
            }

            // An explicit version pick wins. With no setup pick at all, the stored version number
            // is kept. A setup picked with "latest" falls through to the lookup below.
            if ((_editingSetupVersionNo ?? (_editingSetupId is null ? CurrentVersion?.Setup?.VersionNo : null)) is int versionNo)
            {
                return new SDM.Motion.Models.SetupRef(setupId.Value, versionNo);
            }
            // "Latest" is the last item in the order the service returns. If the setup has no
            // versions, the save is unbound.
            var versions = await _setupService.GetSetupVersionsAsync(setupId.Value);
            var latest = versions.LastOrDefault();
            return latest is null ? null : new SDM.Motion.Models.SetupRef(setupId.Value, latest.VersionNo);
        }

        private string ResolveEquipmentId()
        {
            try
            {
                // Falls back to "local" when there is no device tree or its current device id is
                // null. Only InvalidOperationException and NullReferenceException are caught, and
                // both also fall back to "local".
                return _deviceTree?.Current.Id ?? "local";
            }
            catch (Exception exception)
                when (exception is InvalidOperationException or NullReferenceException)
            {
                _logger?.Warn($"活动设备身份不可用，预设列表回退到 local: {exception.Message}");
                return "local";
            }
        }

        private RecipeProfileRef CurrentProfileRef()
        {
            // RequireActive supplies the profile id and version that are stamped on new and
            // unstamped versions.
            var profile = _profileResolver.RequireActive();

            return new RecipeProfileRef(profile.ProfileId, profile.ProfileVersion);
        }

        /// <summary>
        /// An empty string stands in for the user name when there is no security service or no user
        /// is signed in.
        /// </summary>
        private string CurrentUsername()
            => _recipeSecurityService?.CurrentUser?.Username ?? string.Empty;

        /// <summary>
        /// A JSON document that deserializes to null, such as the literal null, throws instead of
        /// returning null.
        /// </summary>
        private static Dictionary<string, object?> DeserializeDocument(string dataJson)
            => Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object?>>(dataJson)
                ?? throw new Newtonsoft.Json.JsonException("产品配方 JSON 根节点必须是对象。");
    }
