/*
 * Manages recipes by name on top of the recipe workbench service, covering lookup, soft delete,
 * listing, copy, import, export, compare and switching the active recipe. A switch finds the
 * recipe and resolves its current version. It then applies the bound setup and writes the
 * version's values through the variable binding service. Only then does it record the current
 * name, persist it as the last recipe and publish RecipeChangedEvent. Every switch outcome is
 * audited. At startup, RestoreLastRecipeAsync replays the persisted name, or the only listed
 * recipe, through the same switch path. A separate version catalog fetches one recipe version by
 * recipe id and version number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Equipment.Parts;
using SDM.Flow.ProcessRecipe;
using SDM.Flow.ProcessRecipe.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Plugin.SDK.Recipe;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Events;
using SDM.Recipe.Models;
using Prism.Events;

namespace Plugin.Platform.Recipe.Services;

/// <summary>
/// 配方管理器实现（P-XBD-004-C）。
/// 将 RecipeChangedEvent 发布职责下沉到 Service 层。
/// </summary>
[SDM.Plugin.SDK.Registration.Singleton]
public sealed partial class DefaultRecipeManager
{
    /// <summary>
    /// Every lookup, version read, create, import, export and delete goes through this workbench
    /// service; the manager itself keeps only the current recipe name.
    /// </summary>
    private readonly DefaultRecipeWorkbenchService _recipeWorkbenchService;
    private readonly IRecipeFieldDictionary _fieldDictionaryService;
    /// <summary>当前配方名称。</summary>
    private string? _currentRecipeName;
    private readonly IRecipeVariableBinding _recipeVariableBindingService;
    private readonly IFileStorageService _fileStorageService;
    private readonly IJsonStore _jsonStore;
    private readonly RecipeStoragePathService _pathService;
    private readonly IRecipeProfileResolver _profileResolver;
    /// <summary>
    /// The setup service, device tree, logger, event bus, audit and security services are optional;
    /// every use in the code shown goes through ?. so a null one is skipped.
    /// </summary>
    private readonly ISetupService? _setupService;
    private readonly IDevicePartTree? _deviceTree;
    private readonly ILogService? _logger;
    private readonly IEventAggregator? _eventBus;

    /// <summary>DI 构造。</summary>
    public DefaultRecipeManager(
        DefaultRecipeWorkbenchService recipeWorkbenchService,
        IRecipeFieldDictionary fieldDictionaryService,
        IRecipeVariableBinding recipeVariableBindingService,
        IFileStorageService fileStorageService,
        IJsonStore jsonStore,
        RecipeStoragePathService pathService,
        IRecipeProfileResolver profileResolver,
        IEventAggregator? eventBus = null,
        ISetupService? setupService = null,
        IDevicePartTree? deviceTree = null,
        ILogService? logger = null,
        ISecurityAuditService? auditService = null,
        ISecurityService? securityService = null)
    {
        _recipeWorkbenchService = recipeWorkbenchService;
        _fieldDictionaryService = fieldDictionaryService;
        _recipeVariableBindingService = recipeVariableBindingService;
        _fileStorageService = fileStorageService;
        _jsonStore = jsonStore;
        _pathService = pathService;
        _profileResolver = profileResolver;
        _setupService = setupService;
        _deviceTree = deviceTree;
        _logger = logger;
        _auditService = auditService;
        _securityService = securityService;

        _eventBus = eventBus;
    }

    /// <summary>当前配方名称。</summary>
    public string? CurrentRecipeName => _currentRecipeName;

    /// <inheritdoc/>
    public Task<RecipeEntity?> LoadAsync(string recipeName, CancellationToken ct = default)
    {
        // A null, empty or whitespace name returns null without a workbench call; any other string
        // may match either a recipe name or a key.
        if (string.IsNullOrWhiteSpace(recipeName))
            return Task.FromResult<RecipeEntity?>(null);
        return _recipeWorkbenchService.FindRecipeByNameOrKeyAsync(recipeName, ct);
    }

    /// <inheritdoc/>
    public async Task<RecipeVersion?> LoadCurrentVersionAsync(string recipeName, CancellationToken ct = default)
    {
        var entity = await LoadAsync(recipeName, ct);
        if (entity == null)
            return null;

        // The version comes from ResolveCurrentVersionAsync, so a recipe with no versions gives
        // null even though the entity exists.
        return await ResolveCurrentVersionAsync(entity, ct);
    }

    /// <inheritdoc/>
    public async Task<bool> DeleteAsync(string recipeName, CancellationToken ct = default)
    {
        // Returns false for a blank or unknown name; otherwise the result of the workbench's soft
        // delete of that recipe id.
        if (string.IsNullOrWhiteSpace(recipeName))
            return false;

        var entity = await _recipeWorkbenchService.FindRecipeByNameOrKeyAsync(recipeName, ct);
        if (entity == null)
            return false;

        return await _recipeWorkbenchService.SoftDeleteRecipeAsync(entity.RecipeId, ct: ct);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>> GetRecipeNamesAsync(CancellationToken ct = default)
    {
        // Only the first page of at most 200 recipes is read, so names beyond it are never listed.
        // Blank names are dropped and duplicates are removed case-insensitively, so "Main" and
        // "main" yield only the first seen.
        var recipes = await _recipeWorkbenchService.ListRecipesAsync(pageIndex: 1, pageSize: 200, cancellationToken: ct);
        return recipes.Select(r => r.Name).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <inheritdoc/>
    public async Task<RecipeSwitchResult> SwitchRecipeAsync(string recipeName, CancellationToken ct = default)
    {
        // There is no blank-name check here, so any string goes straight to the lookup. A miss is
        // audited and returned as a failure rather than thrown.
        var entity = await _recipeWorkbenchService.FindRecipeByNameOrKeyAsync(recipeName, ct);
        if (entity == null)
        {
            var notFound = RecipeSwitchResult.Failed(recipeName, "RCP.RECIPE.NOT_FOUND", $"配方 '{recipeName}' 不存在。");
            AuditRecipeSwitch(notFound);
            return notFound;
        }

        // The version may be null when the recipe has none; it is passed on unchanged, and Setup
        // in every result is read as version?.Setup.
        var version = await ResolveCurrentVersionAsync(entity, ct);
        var setupApply = await ApplyBoundSetupAsync(version, ct);
        if (!setupApply.Success)
        {
            var failed = RecipeSwitchResult.Failed(recipeName, setupApply.ErrorCode, setupApply.Message,
                version?.Setup);
            AuditRecipeSwitch(failed);
            return failed;
        }

        // Failures here come after the setup has been applied, so in both catch paths the current
        // name and the last-recipe file keep their previous values.
        try
        {
            await _recipeVariableBindingService.ApplyRecipeValuesAsync(version, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation by the caller's token is logged, audited as Blocked rather than
            // Failure, and then rethrown, so the caller gets the exception instead of a result.
            var cancelled = RecipeSwitchResult.Failed(recipeName, "RCP.SWITCH.CANCELLED",
                "换方已取消；点位快照已写入，Recipe/* 变量保持切换前值。",
                version?.Setup);
            _logger?.Warn(cancelled.Message);
            AuditRecipeSwitch(cancelled, AuditResult.Blocked);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a failed result instead of propagating; because nothing
            // was committed, calling the switch again repeats the setup and variable steps.
            var failed = RecipeSwitchResult.Failed(
                recipeName,
                "RCP.VARIABLE.APPLY_FAILED",
                $"配方变量写入失败: {ex.Message}; 点位快照已写入，可重试换方。",
                version?.Setup);
            _logger?.Error($"换方未提交: {failed.ErrorCode}: {failed.Message}");
            AuditRecipeSwitch(failed);
            return failed;
        }

        // The stored name is the caller's string, which can be a key rather than entity.Name, and
        // that same string is persisted and published.
        _currentRecipeName = recipeName;
        // Write errors are only logged inside PersistLastRecipe, so a storage failure never undoes
        // a switch that has already been committed.
        PersistLastRecipe(recipeName);

        try
        {
            // A failed publish is logged and the switch is still reported and audited as a
            // success.
            _eventBus?.GetEvent<PubSubEvent<RecipeChangedEvent>>()
                .Publish(new RecipeChangedEvent(recipeName));
        }
        catch (Exception ex)
        {
            _logger?.Error($"配方已切换，但 RecipeChangedEvent 发布失败: {ex.Message}");
        }

        var succeeded = RecipeSwitchResult.Succeeded(recipeName, version?.Setup);
        AuditRecipeSwitch(succeeded);
        return succeeded;
    }

    /// <summary>启动时恢复上次使用的配方；无记录时若仅有一个可用配方则使用该配方。</summary>
    public async Task RestoreLastRecipeAsync(CancellationToken ct = default)
    {
        string? lastName;
        try
        {
            // A read exception skips restore with a warning instead of throwing; a null document
            // or a blank name falls through to the single-recipe fallback.
            lastName = _jsonStore.ReadOrDefault<LastRecipeDocument>(_pathService.LastRecipePath())?.RecipeName;
        }
        catch (Exception ex)
        {
            _logger?.Warn($"读取上次配方失败，跳过启动恢复: {ex.Message}");
            return;
        }

        if (string.IsNullOrWhiteSpace(lastName))
        {
            // Falls back to a recipe only when exactly one name is listed; zero or several names
            // leave nothing to restore.
            lastName = await ResolveBootstrapRecipeNameAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(lastName))
            {
                _logger?.Info("无上次配方记录，跳过启动恢复。");
                return;
            }

            _logger?.Info($"无上次配方记录，使用唯一可用配方启动恢复: {lastName}");
        }

        try
        {
            // A failed switch is turned into InvalidOperationException, so startup fails loudly.
            // Cancellation and that exception pass through the catch clauses unchanged, and only
            // other exceptions are logged before being rethrown.
            var result = await SwitchRecipeAsync(lastName, ct).ConfigureAwait(false);
            if (result.Success)
            {
                _logger?.Info($"启动已恢复上次配方: {lastName}");
                return;
            }

            var message = $"启动恢复配方失败: {lastName}: {result.ErrorCode}: {result.Message}";
            _logger?.Warn(message);
            throw new InvalidOperationException(message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger?.Error($"启动恢复配方异常: {lastName}: {ex.Message}");
            throw;
        }
    }

    private void PersistLastRecipe(string recipeName)
    {
        try
        {
            // The file holds just the name; it is written with WriteAtomic on every successful
            // switch.
            _jsonStore.WriteAtomic(_pathService.LastRecipePath(), new LastRecipeDocument { RecipeName = recipeName });
        }
        catch (Exception ex)
        {
            _logger?.Warn($"写入上次配方失败: {ex.Message}");
        }
    }

    private async Task<string?> ResolveBootstrapRecipeNameAsync(CancellationToken ct)
    {
        var names = await GetRecipeNamesAsync(ct).ConfigureAwait(false);
        // For example, a list of ["Main"] returns "Main", while [] or ["A","B"] returns null; the
        // list is the capped, case-insensitively de-duplicated one from GetRecipeNamesAsync.
        return names.Count == 1 ? names[0] : null;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<RecipeField>> GetFieldDefinitionsAsync(CancellationToken ct = default)
    {
        var dict = await _fieldDictionaryService.GetFieldDictionaryAsync(ct);
        // Each dictionary entry becomes one RecipeField: Key, Type and StepKeyType are rendered
        // with ToString, StepKeyType becomes Group, and DefaultValue is always null.
        return dict.Values.Select(v => new global::SDM.Recipe.Models.RecipeField
        {
            Name        = v.Key.ToString(),
            DisplayName = v.DisplayName,
            DataType    = v.Type.ToString(),
            DefaultValue = null,
            MinValue    = v.MinValue,
            MaxValue    = v.MaxValue,
            Unit        = v.Unit,
            Group       = v.StepKeyType.ToString(),
            IsRequired  = v.IsRequired,
            Description = v.Description
        }).ToList();
    }

    /// <inheritdoc/>
    public async Task<bool> CopyAsync(string sourceName, string targetName, CancellationToken ct = default)
    {
        // Returns false for a blank source or target, or for an unknown source. The target name is
        // not checked against existing recipes here.
        if (string.IsNullOrWhiteSpace(sourceName) || string.IsNullOrWhiteSpace(targetName))
            return false;

        var source = await _recipeWorkbenchService.FindRecipeByNameOrKeyAsync(sourceName, ct);
        if (source == null)
            return false;

        var sourceVersion = await ResolveCurrentVersionAsync(source, ct);
        // The copy gets a fresh id and an empty Key, takes the description and a new list of the
        // source's tags, and uses the source's CreatedBy for both author fields; both timestamps
        // are local time.
        var newEntity = new RecipeEntity
        {
            RecipeId     = Guid.NewGuid(),
            Name         = targetName,
            Key          = string.Empty,
            Description  = source.Description,
            Tags         = new List<string>(source.Tags),
            CreatedAt    = DateTime.Now,
            UpdatedAt    = DateTime.Now,
            CreatedBy    = source.CreatedBy,
            UpdatedBy    = source.CreatedBy
        };
        var created = await _recipeWorkbenchService.CreateRecipeAsync(newEntity, ct);
        // Content is copied only when the source has a resolvable version; a source with none
        // still yields a new, empty recipe and a true result.
        if (sourceVersion != null)
        {
            _profileResolver.RequireActive();
            await _recipeWorkbenchService.SaveNewVersionAsync(
                created.RecipeId, string.Empty, sourceVersion.DataJson,
                sourceVersion.Setup, sourceVersion.ProfileRef, sourceVersion.ProcessId, source.CreatedBy, ct);
        }
        return true;
    }

    /// <inheritdoc/>
    public async Task<bool> ImportAsync(string filePath, CancellationToken ct = default)
    {
        // A blank path or a file that does not exist returns false before any read.
        if (string.IsNullOrWhiteSpace(filePath) || !_fileStorageService.Exists(filePath))
            return false;

        ct.ThrowIfCancellationRequested();
        // The read runs on the thread pool; the token passed to Task.Run only stops the work from
        // starting, not a read already in progress.
        var json = await Task.Run(() => _fileStorageService.ReadAllText(filePath), ct);
        if (string.IsNullOrWhiteSpace(json))
            return false;

        var imported = await _recipeWorkbenchService.ImportRecipeAsync(json, ct);
        // Success means only that the workbench returned a non-null import result for the file's
        // JSON.
        return imported is not null;
    }

    /// <inheritdoc/>
    public async Task<bool> ExportAsync(string recipeName, string filePath, CancellationToken ct = default)
    {
        // No blank check is made on either argument; an unknown recipe or an empty export returns
        // false before any file is written.
        var entity = await _recipeWorkbenchService.FindRecipeByNameOrKeyAsync(recipeName, ct);
        if (entity == null)
            return false;

        var json = await _recipeWorkbenchService.ExportRecipeAsync(entity.RecipeId, cancellationToken: ct);
        if (string.IsNullOrWhiteSpace(json))
            return false;

        ct.ThrowIfCancellationRequested();
        await Task.Run(() => _fileStorageService.WriteAllText(filePath, json), ct);
        return true;
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<FieldDiff>> CompareAsync(string recipeName1, string recipeName2, CancellationToken ct = default)
    {
        // This shared empty array is returned when either recipe or its version is missing, so
        // callers cannot tell "not found" from "no differences".
        var empty = Array.Empty<FieldDiff>();

        var entity1 = await _recipeWorkbenchService.FindRecipeByNameOrKeyAsync(recipeName1, ct);
        var entity2 = await _recipeWorkbenchService.FindRecipeByNameOrKeyAsync(recipeName2, ct);
        if (entity1 == null || entity2 == null)
            return empty;

        var version1 = await ResolveCurrentVersionAsync(entity1, ct);
        var version2 = await ResolveCurrentVersionAsync(entity2, ct);
        if (version1 == null || version2 == null)
            return empty;

        // Recipe 1's current version is the base and recipe 2's current version the target.
        return _recipeWorkbenchService.CompareVersions(version1, version2).FieldDiffs;
    }

    /// <summary>
    /// Prefers the version numbered CurrentVersionNo. If that number is unset or the lookup returns
    /// null, it takes the last item of the workbench's version list in the order given, and null
    /// when the list is empty.
    /// </summary>
    private async Task<RecipeVersion?> ResolveCurrentVersionAsync(RecipeEntity entity, CancellationToken ct = default)
    {
        if (entity.CurrentVersionNo.HasValue)
        {
            var current = await _recipeWorkbenchService.GetRecipeVersionAsync(entity.RecipeId, entity.CurrentVersionNo.Value, ct);
            if (current != null)
                return current;
        }

        var versions = await _recipeWorkbenchService.GetRecipeVersionsAsync(entity.RecipeId, ct);
        return versions.LastOrDefault();
    }

    private readonly ISecurityAuditService? _auditService;
    private readonly ISecurityService? _securityService;

    /// <summary>
    /// The username falls back to "recipe-service" when there is no current user. Result is Success
    /// or Failure from result.Success unless an override is given. Any exception from the audit
    /// write is logged and swallowed, so auditing never changes a switch outcome.
    /// </summary>
    private void AuditRecipeSwitch(RecipeSwitchResult result, AuditResult? resultOverride = null)
    {
        try
        {
            _auditService?.Log(new SecurityAuditEntry
            {
                Username = _securityService?.CurrentUser?.Username ?? "recipe-service",
                Action   = "Recipe.Switch",
                Target   = result.RecipeName,
                Result   = resultOverride ?? (result.Success ? AuditResult.Success : AuditResult.Failure),
                Detail   = result.Success
                    ? "配方切换成功"
                    : $"{result.ErrorCode}: {result.Message}",
                Context  = new Dictionary<string, object?>
                {
                    ["Setup"] = result.Setup?.ToString(),
                    ["ErrorCode"] = result.ErrorCode
                }
            });
        }
        catch (Exception ex)
        {
            _logger?.Error($"配方换方审计写入失败: {ex.Message}");
        }
    }

    /// <summary>上次使用配方的持久化文档。</summary>
    private sealed class LastRecipeDocument
    {
        /// <summary>
        /// The only property written to and read from the last-recipe file.
        /// </summary>
        public string? RecipeName { get; set; }
    }

    /// <summary>配方换方前的实际 Setup 执行结果。</summary>
    private sealed record SetupApplyOutcome(bool Success, string ErrorCode, string Message)
    {
        /// <summary>
        /// A success carries an empty error code and message; SwitchRecipeAsync uses Success to
        /// decide whether to stop, and uses ErrorCode and Message in the failed result.
        /// </summary>
        public static SetupApplyOutcome Succeeded() => new(true, string.Empty, string.Empty);
        public static SetupApplyOutcome Failed(string errorCode, string message) => new(false, errorCode, message);
    }
}

/// <summary>
/// <see cref="IRecipeVersionCatalog"/> 默认实现。
/// 基于工作台按 <c>recipeId + versionNo</c> 取出配方版本，禁止扫描 current 再比对 versionNo（TC-DP-F404-004）。
/// </summary>
[SDM.Plugin.SDK.Registration.Singleton<IRecipeVersionCatalog>]
public sealed class DefaultRecipeVersionCatalog : IRecipeVersionCatalog
{
    /// <summary>
    /// This interface-typed workbench is separate from the manager's concrete workbench field; the
    /// constructor rejects null.
    /// </summary>
    private readonly IRecipeWorkbenchService _workbench;

    /// <summary>创建目录。</summary>
    public DefaultRecipeVersionCatalog(IRecipeWorkbenchService workbench)
        => _workbench = workbench ?? throw new ArgumentNullException(nameof(workbench));

    /// <inheritdoc />
    public async Task<RecipeVersionCatalogEntry?> FindAsync(Guid recipeId, int versionNo, CancellationToken cancellationToken = default)
    {
        // The recipe is checked first, so a version under an unknown recipe id yields null. The
        // version is then fetched directly by id and number instead of being searched through a
        // version list.
        var recipe = await _workbench.GetRecipeAsync(recipeId, cancellationToken);
        if (recipe is null)
        {
            return null;
        }

        var version = await _workbench.GetRecipeVersionAsync(recipeId, versionNo, cancellationToken);
        return version is null ? null : new RecipeVersionCatalogEntry(recipe, version);
    }
}
