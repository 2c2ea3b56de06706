/*
 * Keeps recipes, their versions and recycle-bin entries in one JSON document at WorkbenchPath.
 * Every call loads the document afresh. Changes go through Modify, which loads, changes and
 * atomically writes the document under one lock, so two writers on this instance don't lose each
 * other's edits. Soft delete only adds a bin entry: the recipe stays stored and ActiveRecipes
 * hides it. Restore removes just the entry, while hard delete also drops the recipe and its
 * versions. Callers receive JSON round-trip copies, and each change publishes
 * RecipeWorkbenchChangedEvent with the id when an event bus is present.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Motion.Models;
using SDM.Plugin.SDK.Registration;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Events;
using SDM.Recipe.Models;

namespace Plugin.Platform.Recipe.Services;

/// <summary>
/// 配方工作台与回收站实现：配方、版本与回收站条目保存在同一个 JSON 文档中，
/// 每次操作都从存储重新读取，修改后原子写回，返回的对象均为副本。
/// </summary>
[Singleton<IRecipeWorkbenchService>]
[Singleton<IRecipeRecycleBinService>]
public sealed class DefaultRecipeWorkbenchService : IRecipeWorkbenchService, IRecipeRecycleBinService
{
    /// <summary>
    /// The ItemType for recipe bin entries; ListRecycleBinAsync matches it case-insensitively.
    /// </summary>
    private const string RecipeItemType = "Recipe";

    /// <summary>回收站条目的保留期限，超过后由 <see cref="CleanupExpiredAsync"/> 彻底删除。</summary>
    public static readonly TimeSpan RecycleBinRetention = TimeSpan.FromDays(30);

    private readonly IJsonStore _jsonStore;
    private readonly RecipeStoragePathService _pathService;
    private readonly IEventAggregator? _eventBus;
    /// <summary>
    /// This lock orders reads and writes only within one service instance.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>DI 构造。</summary>
    public DefaultRecipeWorkbenchService(IJsonStore jsonStore, RecipeStoragePathService pathService, IEventAggregator? eventBus = null)
    {
        _jsonStore = jsonStore ?? throw new ArgumentNullException(nameof(jsonStore));
        _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
        _eventBus = eventBus;
    }

    /// <inheritdoc/>
    public Task<RecipeEntity> CreateRecipeAsync(RecipeEntity recipe, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(recipe);

        // Works on a copy, so the caller's object is not changed. An empty id gets a new Guid, a
        // default CreatedAt becomes now, and UpdatedAt is always now.
        var stored = Clone(recipe);
        if (stored.RecipeId == Guid.Empty)
            stored.RecipeId = Guid.NewGuid();
        var now = DateTime.Now;
        if (stored.CreatedAt == default)
            stored.CreatedAt = now;
        stored.UpdatedAt = now;

        Modify(doc =>
        {
            // No check for an existing RecipeId; a duplicate id adds a second entry, and lookups
            // by id return the earlier one.
            doc.Recipes.Add(stored);
            return true;
        });
        // Published after Modify has left the lock, so event handlers see the written document.
        Publish(stored.RecipeId);
        return Task.FromResult(Clone(stored));
    }

    /// <inheritdoc/>
    public Task<RecipeEntity?> GetRecipeAsync(Guid recipeId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var doc = Read();
        // Soft-deleted recipes are not found here.
        var recipe = ActiveRecipes(doc).FirstOrDefault(r => r.RecipeId == recipeId);
        return Task.FromResult(recipe is null ? null : Clone(recipe));
    }

    /// <inheritdoc/>
    public Task<RecipeEntity?> FindRecipeByNameOrKeyAsync(string nameOrKey, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A blank name returns null without reading the store.
        if (string.IsNullOrWhiteSpace(nameOrKey))
            return Task.FromResult<RecipeEntity?>(null);

        var doc = Read();
        // Matches either name or key, ignoring case; the first match in stored order wins.
        var recipe = ActiveRecipes(doc).FirstOrDefault(r =>
            string.Equals(r.Name, nameOrKey, StringComparison.OrdinalIgnoreCase)
            || string.Equals(r.Key, nameOrKey, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(recipe is null ? null : Clone(recipe));
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<RecipeEntity>> ListRecipesAsync(RecipeFilter? filter = null, int pageIndex = 1, int pageSize = 20, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var doc = Read();
        // For example, pageIndex 3 with pageSize 20 skips 40 recipes and takes 20; a pageIndex of
        // 0 or less is treated as 1.
        IReadOnlyList<RecipeEntity> page = ActiveRecipes(doc)
            .Skip((Math.Max(pageIndex, 1) - 1) * pageSize)
            .Take(pageSize)
            .Select(Clone)
            .ToList();
        return Task.FromResult(page);
    }

    /// <inheritdoc/>
    public Task UpdateRecipeAsync(RecipeEntity recipe, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(recipe);

        var stored = Clone(recipe);
        stored.UpdatedAt = DateTime.Now;
        Modify(doc =>
        {
            // Searches all stored recipes, so a soft-deleted recipe can still be updated; a
            // missing id throws before anything is written.
            var index = doc.Recipes.FindIndex(r => r.RecipeId == stored.RecipeId);
            if (index < 0)
                throw new KeyNotFoundException($"Recipe {stored.RecipeId} was not found.");
            // CurrentVersionNo and CreatedAt keep their stored values, so an update cannot change
            // them.
            stored.CurrentVersionNo = doc.Recipes[index].CurrentVersionNo;
            stored.CreatedAt = doc.Recipes[index].CreatedAt;
            doc.Recipes[index] = stored;
            return true;
        });
        Publish(stored.RecipeId);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task<bool> SoftDeleteRecipeAsync(Guid recipeId, string? reason = null, string? comment = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var deleted = Modify(doc =>
        {
            // A recipe already in the bin is not active, so a second delete returns false and adds
            // no duplicate entry.
            var recipe = ActiveRecipes(doc).FirstOrDefault(r => r.RecipeId == recipeId);
            if (recipe is null)
                return false;

            doc.RecycleBin.Add(new RecycleBinItem
            {
                ItemId = recipeId,
                ItemType = RecipeItemType,
                Name = recipe.Name,
                Reason = reason ?? string.Empty,
                Comment = comment ?? string.Empty,
                DeletedAt = DateTime.Now,
            });
            return true;
        });
        if (deleted)
            Publish(recipeId);
        return Task.FromResult(deleted);
    }

    /// <inheritdoc/>
    public Task<RecipeVersion> SaveNewVersionAsync(Guid recipeId, string? changeNote, string? dataJson, SetupRef? setup,
        RecipeProfileRef profileRef, Guid? processId, string createdBy, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        RecipeVersion? version = null;
        Modify(doc =>
        {
            // A missing or soft-deleted recipe throws here, so nothing is written.
            var recipe = ActiveRecipes(doc).FirstOrDefault(r => r.RecipeId == recipeId)
                ?? throw new InvalidOperationException($"Recipe {recipeId} does not exist or has been deleted.");

            var now = DateTime.Now;
            version = new RecipeVersion
            {
                RecipeId = recipeId,
                VersionNo = doc.Versions.Where(v => v.RecipeId == recipeId).Select(v => v.VersionNo).DefaultIfEmpty(0).Max() + 1,
                DataJson = string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson,
                Setup = setup,
                ProfileRef = profileRef,
                ProcessId = processId,
                ChangeNote = changeNote ?? string.Empty,
                CreatedAt = now,
                CreatedBy = createdBy,
            };
            doc.Versions.Add(version);
            recipe.CurrentVersionNo = version.VersionNo;
            recipe.UpdatedAt = now;
            return true;
        });
        Publish(recipeId);
        // version is set, because Modify either runs the change to completion or throws.
        return Task.FromResult(Clone(version!));
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<RecipeVersion>> GetRecipeVersionsAsync(Guid recipeId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Ordered by version number; the recipe is not checked against the bin.
        IReadOnlyList<RecipeVersion> versions = VersionsOf(Read(), recipeId).Select(Clone).ToList();
        return Task.FromResult(versions);
    }

    /// <inheritdoc/>
    public Task<RecipeVersion?> GetRecipeVersionAsync(Guid recipeId, int versionNo, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var version = FindVersion(Read(), recipeId, versionNo);
        return Task.FromResult(version is null ? null : Clone(version));
    }

    /// <inheritdoc/>
    public Task<string?> ExportRecipeAsync(Guid recipeId, int? versionNo = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var doc = Read();
        // Looks in all recipes, including soft-deleted ones. Returns null when the recipe, or a
        // requested version, is missing; with no versionNo, every version is exported.
        var recipe = doc.Recipes.FirstOrDefault(r => r.RecipeId == recipeId);
        if (recipe is null)
            return Task.FromResult<string?>(null);

        var versions = VersionsOf(doc, recipeId).ToList();
        if (versionNo.HasValue)
        {
            versions = versions.Where(v => v.VersionNo == versionNo.Value).ToList();
            if (versions.Count == 0)
                return Task.FromResult<string?>(null);
        }

        // ImportRecipeAsync reads this shape back: a "recipe" object and a "versions" array.
        var root = new JObject
        {
            ["recipe"] = JObject.FromObject(recipe),
            ["versions"] = JArray.FromObject(versions),
        };
        return Task.FromResult<string?>(root.ToString());
    }

    /// <inheritdoc/>
    public Task<RecipeEntity?> ImportRecipeAsync(string json, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Returns null for text that is not JSON, a root that is not an object, or a missing or
        // non-object "recipe".
        if (ParseOrNull(json) is not JObject root || root["recipe"] is not JObject recipeToken)
            return Task.FromResult<RecipeEntity?>(null);

        var recipe = recipeToken.ToObject<RecipeEntity>() ?? new RecipeEntity();
        // Non-object entries are skipped, and the rest are sorted by their original numbers before
        // renumbering.
        var imported = (root["versions"] as JArray ?? new JArray())
            .OfType<JObject>()
            .Select(token => token.ToObject<RecipeVersion>())
            .OfType<RecipeVersion>()
            .OrderBy(v => v.VersionNo)
            .ToList();

        var now = DateTime.Now;
        // Versions are renumbered from 1. For example, original versions 2, 5 and 9 with current 5
        // become 1, 2 and 3, and current becomes 2. If the original current is not among them, the
        // last version becomes current; with no versions, current stays null. A new RecipeId is
        // always given, so importing twice yields two recipes.
        var originalCurrent = recipe.CurrentVersionNo;
        recipe.RecipeId = Guid.NewGuid();
        recipe.CreatedAt = now;
        recipe.UpdatedAt = now;
        recipe.CurrentVersionNo = null;

        for (var i = 0; i < imported.Count; i++)
        {
            var version = imported[i];
            if (recipe.CurrentVersionNo is null && originalCurrent.HasValue && version.VersionNo == originalCurrent.Value)
                recipe.CurrentVersionNo = i + 1;
            version.VersionNo = i + 1;
            version.RecipeId = recipe.RecipeId;
            version.DataJson ??= "{}";
        }
        if (recipe.CurrentVersionNo is null && imported.Count > 0)
            recipe.CurrentVersionNo = imported.Count;

        Modify(doc =>
        {
            doc.Recipes.Add(recipe);
            doc.Versions.AddRange(imported);
            return true;
        });
        Publish(recipe.RecipeId);
        return Task.FromResult<RecipeEntity?>(Clone(recipe));
    }

    /// <inheritdoc/>
    public Task<VersionDiff?> CompareVersionsAsync(Guid recipeId, int baseVersionNo, int targetVersionNo, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var doc = Read();
        var baseVersion = FindVersion(doc, recipeId, baseVersionNo);
        var targetVersion = FindVersion(doc, recipeId, targetVersionNo);
        // Null if either version number does not exist for this recipe.
        return Task.FromResult(baseVersion is null || targetVersion is null ? null : CompareVersions(baseVersion, targetVersion));
    }

    /// <summary>两个版本（可属不同配方）的数据差异：每个取值不同的叶子路径一条 FieldDiff。</summary>
    public VersionDiff CompareVersions(RecipeVersion baseVersion, RecipeVersion targetVersion)
    {
        // Values are compared as JSON text, so the string "1" and the number 1 differ. For
        // example, base {"a":1,"b":{"c":"x"}} and target {"a":2,"d":true} give three diffs: a 1→2,
        // b.c "x"→null and d null→true. RecipeId comes from the base version.
        var oldValues = Flatten(baseVersion.DataJson);
        var newValues = Flatten(targetVersion.DataJson);
        var diffs = oldValues.Keys.Union(newValues.Keys, StringComparer.Ordinal)
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path => new FieldDiff
            {
                Path = path,
                OldValue = oldValues.GetValueOrDefault(path),
                NewValue = newValues.GetValueOrDefault(path),
            })
            .Where(d => !string.Equals(d.OldValue, d.NewValue, StringComparison.Ordinal))
            .ToList();

        return new VersionDiff
        {
            RecipeId = baseVersion.RecipeId,
            BaseVersionNo = baseVersion.VersionNo,
            TargetVersionNo = targetVersion.VersionNo,
            FieldDiffs = diffs,
            SegmentSummary = $"v{baseVersion.VersionNo} → v{targetVersion.VersionNo}: {diffs.Count} 处差异",
        };
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<RecycleBinItem>> ListRecycleBinAsync(string itemType, RecycleBinFilter filter, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Both a null filter and blank text disable the matching filter; results are listed newest
        // first.
        var searchText = filter?.SearchText;
        IReadOnlyList<RecycleBinItem> items = Read().RecycleBin
            .Where(i => string.IsNullOrWhiteSpace(itemType) || string.Equals(i.ItemType, itemType, StringComparison.OrdinalIgnoreCase))
            .Where(i => string.IsNullOrWhiteSpace(searchText) || (i.Name ?? string.Empty).Contains(searchText, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => i.DeletedAt)
            .Select(Clone)
            .ToList();
        return Task.FromResult(items);
    }

    /// <inheritdoc/>
    public Task RestoreAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only the bin entry is removed, and the recipe becomes active again; the event is
        // published only if an entry existed.
        if (Modify(doc => doc.RecycleBin.RemoveAll(i => i.ItemId == itemId) > 0))
            Publish(itemId);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task HardDeleteAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (Modify(doc => RemoveForGood(doc, itemId)))
            Publish(itemId);
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task CleanupExpiredAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Entries older than 30 days before now are removed; an entry deleted exactly at the
        // cutoff is kept.
        var cutoff = DateTime.Now - RecycleBinRetention;
        var removed = new List<Guid>();
        Modify(doc =>
        {
            // Distinct, because RemoveForGood clears every entry with an id, so a repeated id
            // would return false anyway.
            var expired = doc.RecycleBin.Where(i => i.DeletedAt < cutoff).Select(i => i.ItemId).Distinct().ToList();
            foreach (var id in expired)
            {
                if (RemoveForGood(doc, id))
                    removed.Add(id);
            }
            return removed.Count > 0;
        });
        // Ids are collected inside the lock and published after it.
        foreach (var id in removed)
            Publish(id);
        return Task.CompletedTask;
    }

    private static bool RemoveForGood(WorkbenchDocument doc, Guid itemId)
    {
        // A bin entry is required, so an active recipe cannot be hard-deleted directly; when one
        // exists, the recipe and all its versions go too.
        if (doc.RecycleBin.RemoveAll(i => i.ItemId == itemId) == 0)
            return false;
        doc.Recipes.RemoveAll(r => r.RecipeId == itemId);
        doc.Versions.RemoveAll(v => v.RecipeId == itemId);
        return true;
    }

    private static IEnumerable<RecipeEntity> ActiveRecipes(WorkbenchDocument doc)
        => doc.Recipes.Where(r => !doc.RecycleBin.Any(i => i.ItemId == r.RecipeId));

    private static IEnumerable<RecipeVersion> VersionsOf(WorkbenchDocument doc, Guid recipeId)
        => doc.Versions.Where(v => v.RecipeId == recipeId).OrderBy(v => v.VersionNo);

    private static RecipeVersion? FindVersion(WorkbenchDocument doc, Guid recipeId, int versionNo)
        => doc.Versions.FirstOrDefault(v => v.RecipeId == recipeId && v.VersionNo == versionNo);

    /// <summary>把 DataJson 展开为“叶子路径 → 值文本”；非对象或无效 JSON 视为空。</summary>
    private static Dictionary<string, string> Flatten(string? dataJson)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Blank text counts as an empty object. Invalid JSON and non-object roots such as arrays
        // give no values; each leaf is keyed by its JSON path, such as b.c or list[0].
        if (ParseOrNull(string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson) is JObject obj)
        {
            foreach (var leaf in obj.Descendants().OfType<JValue>())
                values[leaf.Path] = leaf.ToString(Formatting.None);
        }
        return values;
    }

    /// <summary>The parsed JSON, or null for text that is not JSON.</summary>
    private static JToken? ParseOrNull(string json)
    {
        try
        {
            // Only JsonReaderException is caught; other exceptions propagate.
            return JToken.Parse(json);
        }
        catch (JsonReaderException)
        {
            return null;
        }
    }

    private WorkbenchDocument Read()
    {
        // The lock keeps a read from overlapping a Modify on this instance.
        lock (_gate)
            return LoadDocument();
    }

    private WorkbenchDocument LoadDocument()
    {
        // A missing file yields an empty document, and lists stored as null become empty so the
        // callers can use them directly.
        var doc = _jsonStore.ReadOrDefault<WorkbenchDocument>(_pathService.WorkbenchPath()) ?? new WorkbenchDocument();
        doc.Recipes ??= new List<RecipeEntity>();
        doc.Versions ??= new List<RecipeVersion>();
        doc.RecycleBin ??= new List<RecycleBinItem>();
        return doc;
    }

    /// <summary>
    /// 在锁内读取文档并执行修改；仅当修改返回 true 时原子写回（修改抛出异常时不写入）。
    /// </summary>
    private bool Modify(Func<WorkbenchDocument, bool> change)
    {
        lock (_gate)
        {
            var doc = LoadDocument();
            // A change that returns false skips the write; a change that throws propagates, and
            // nothing is written.
            if (!change(doc))
                return false;
            _jsonStore.WriteAtomic(_pathService.WorkbenchPath(), doc);
            return true;
        }
    }

    private void Publish(Guid recipeId)
        => _eventBus?.GetEvent<PubSubEvent<RecipeWorkbenchChangedEvent>>().Publish(new RecipeWorkbenchChangedEvent(recipeId));

    private static T Clone<T>(T value)
        => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value))!;

    /// <summary>持久化文档：配方、版本与回收站条目。</summary>
    private sealed class WorkbenchDocument
    {
        public List<RecipeEntity> Recipes { get; set; } = new();
        public List<RecipeVersion> Versions { get; set; } = new();
        public List<RecycleBinItem> RecycleBin { get; set; } = new();
    }
}
