/*
 * Builds the field, group, key-mapping and tool-capability views for the active recipe profile. It
 * layers built-in defaults, the profile's own definitions and optional JSON override files, then
 * filters the result to the profile's declared field keys and the groups those keys map to. The
 * field, group, key-mapping and save methods call RequireActive on the resolver, so they throw
 * when no single profile is active. Override files are read only if they exist, and any failure
 * the loaders catch is logged as a warning and treated as no override. Saving writes the filtered
 * definitions to the same override file that GetFieldDictionaryAsync reads last.
 */
using Newtonsoft.Json;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Recipe;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;

namespace Plugin.Platform.Recipe.Services;

/// <summary>
/// Nothing is cached, so each call re-reads the active profile and the override files, and edits to
/// those files take effect on the next call.
/// </summary>
[Singleton<IRecipeFieldDictionary>]
public sealed class RecipeFieldDictionary : IRecipeFieldDictionary
{
    /// <summary>
    /// RecipeStoragePathService: 配方存储路径服务，用于解析配方相关的文件路径。
    /// </summary>
    private readonly RecipeStoragePathService _pathService;
    /// <summary>
    /// IJsonStore: JSON 存储接口，用于读取和写入配方配置。
    /// </summary>
    private readonly IJsonStore _jsonStore;
    /// <summary>
    /// IFileStorageService: 文件存储服务，用于检查文件是否存在等操作。
    /// </summary>
    private readonly IFileStorageService _fileStorageService;
    /// <summary>
    /// ILogService: 日志服务，用于记录配方加载过程中的信息和警告。
    /// </summary>
    private readonly ILogService _logger;
    /// <summary>
    /// IRecipeProfileResolver: 配方配置解析器，用于获取当前配方的字段定义和分组信息。
    /// </summary>
    private readonly IRecipeProfileResolver _profileResolver;

    /// <summary>
    /// 构造函数，通过依赖注入获取配方存储相关的服务。
    /// </summary>
    public RecipeFieldDictionary(
        RecipeStoragePathService pathService,
        IJsonStore jsonStore,
        IFileStorageService fileStorageService,
        ILogService logger,
        IRecipeProfileResolver profileResolver)
    {
        _pathService = pathService;
        _jsonStore = jsonStore;
        _fileStorageService = fileStorageService;
        _logger = logger;
        _profileResolver = profileResolver;
    }

    /// <summary>
    /// 获取当前配方配置中定义的字段键列表，用于生成和验证配方字段。
    /// </summary>
    public IReadOnlyList<RecipeFieldKey> GetFieldKeys()
    {
        // Empty keys are dropped and duplicates removed, and the result is sorted by the key
        // type's default ordering, so CollectAllowedGroupIds sees a stable list.
        return _profileResolver.RequireActive().FieldKeys
            .Where(key => !key.IsEmpty)
            .Distinct()
            .OrderBy(key => key)
            .ToArray();
    }

    /// <summary>
    /// 获取字段键对应的分组ID。
    /// </summary>
    public string GetGroupId(RecipeFieldKey key)
    {
        // Keys in RecipeFieldKeys.All go to "meta" before the profile map is checked, so a profile
        // cannot move them to another group.
        if (RecipeFieldKeys.All.Contains(key))
        {
            return "meta";
        }

        var profile = _profileResolver.RequireActive();
        if (profile.FieldGroupMap.TryGetValue(key, out var groupId) && !string.IsNullOrWhiteSpace(groupId))
        {
            return groupId;
        }

        // Unmapped keys and keys mapped to a blank group ID also fall back to "meta".
        return "meta";
    }

    /// <summary>
    /// 获取配方字段字典，合并默认字段和配置文件中的定义。
    /// </summary>
    public Task<Dictionary<RecipeFieldKey, RspCfgDef>> GetFieldDictionaryAsync(
        CancellationToken cancellationToken = default)
    {
        var profile = _profileResolver.RequireActive();
        var allowedKeys = profile.FieldKeys.ToHashSet();
        // Precedence from lowest to highest is built-in defaults, then profile FieldDefinitions,
        // then the override file. Every layer is restricted to profile.FieldKeys, so a definition
        // for an undeclared key never appears in the result.
        var definitions = DefaultFieldDictionary.GetDefaultFields()
            .Where(pair => allowedKeys.Contains(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value);
        foreach (var (key, definition) in profile.FieldDefinitions)
        {
            if (!allowedKeys.Contains(key)) continue;
            definitions[key] = definition;
        }

        // Variable-path overrides change the definition objects in place and apply only to keys
        // already present, so a path given for a key with no definition is ignored.
        foreach (var (key, pathText) in profile.DefaultSetpointVariablePathOverrides)
        {
            if (definitions.TryGetValue(key, out var def))
            {
                def.SetpointVariable = SDM.Variable.Models.VariablePath.From(pathText);
            }
        }

        foreach (var (key, pathText) in profile.DefaultProcessValueVariablePathOverrides)
        {
            if (definitions.TryGetValue(key, out var def))
            {
                def.ProcessValueVariable = SDM.Variable.Models.VariablePath.From(pathText);
            }
        }

        var path = _pathService.FieldDictionaryPath();
        var overrideDefinitions = TryLoadFieldDictionaryOverride(path);
        if (overrideDefinitions is not null && overrideDefinitions.Count > 0)
        {
            foreach (var pair in overrideDefinitions.Where(pair => allowedKeys.Contains(pair.Key)))
            {
                // An override GridOrder of 0 counts as unset and inherits a nonzero order from the
                // earlier layer. For example, override 0 over a default of 5 gives 5, while
                // override 3 stays 3. An override therefore cannot force 0 when the earlier layer
                // is nonzero.
                if (pair.Value.GridOrder == 0
                    && definitions.TryGetValue(pair.Key, out var defaultDef)
                    && defaultDef.GridOrder != 0)
                {
                    pair.Value.GridOrder = defaultDef.GridOrder;
                }

                // 覆盖配置未指定曲线颜色时沿用默认配置中的颜色
                if (string.IsNullOrWhiteSpace(pair.Value.CurveColor)
                    && definitions.TryGetValue(pair.Key, out var defaultDef2)
                    && !string.IsNullOrWhiteSpace(defaultDef2.CurveColor))
                {
                    pair.Value.CurveColor = defaultDef2.CurveColor;
                }

                // The override entry then replaces the whole earlier definition, so properties
                // other than GridOrder and CurveColor that it leaves unset are not taken from the
                // defaults.
                definitions[pair.Key] = pair.Value;
            }
        }

        // Validation runs once on the fully merged set, so values from every layer are checked
        // together.
        RecipeFieldBoundaryValidator.ValidateSchema(definitions);

        return Task.FromResult(definitions);
    }

    /// <summary>
    /// 获取分组定义列表，合并默认分组和配置文件中的定义。
    /// </summary>
    public Task<List<GroupDef>> GetGroupDefinitionsAsync(CancellationToken cancellationToken = default)
    {
        var profile = _profileResolver.RequireActive();
        // The allowed groups are "meta" plus the groups of the declared field keys, and default or
        // profile groups outside that set are dropped.
        var allowedGroupIds = CollectAllowedGroupIds();
        var groups = MergeGroupShells(profile)
            .Where(group => allowedGroupIds.Contains(group.GroupId))
            .ToList();

        var path = _pathService.GroupsPath();
        var overrideGroups = TryLoadListOverride<GroupDef>(path);
        // With a non-empty override file, its allowed groups come first in file order. Default and
        // profile groups whose IDs the override lacks (compared case-insensitively) are appended
        // after them, and the DisplayOrder sort from MergeGroupShells is not reapplied.
        if (overrideGroups is { Count: > 0 })
        {
            overrideGroups = overrideGroups
                .Where(group => allowedGroupIds.Contains(group.GroupId))
                .ToList();
            var existingIds = new HashSet<string>(overrideGroups.Select(g => g.GroupId), StringComparer.OrdinalIgnoreCase);
            foreach (var group in groups)
            {
                if (existingIds.Add(group.GroupId))
                {
                    overrideGroups.Add(group);
                }
            }
            groups = overrideGroups;
        }

        return Task.FromResult(groups);
    }

    /// <summary>
    /// 获取按键映射列表，合并默认映射和配置文件中的定义。
    /// </summary>
    public Task<List<KeyMapping>> GetKeyMappingsAsync(CancellationToken cancellationToken = default)
    {
        var profile = _profileResolver.RequireActive();
        var allowedKeys = profile.FieldKeys.ToHashSet();
        var allowedGroupIds = CollectAllowedGroupIds();
        var mappings = DefaultFieldDictionary.GetDefaultKeyMappings();

        var path = _pathService.KeyMappingsPath();
        var overrideMappings = TryLoadListOverride<KeyMapping>(path);
        // A non-empty override file replaces the default mappings as a whole rather than merging
        // mapping by mapping.
        if (overrideMappings is { Count: > 0 })
        {
            mappings = overrideMappings;
        }

        // Each mapping is trimmed in place: visible groups outside the allowed set (matched
        // case-insensitively) and field overrides for undeclared keys are removed.
        foreach (var mapping in mappings)
        {
            mapping.VisibleGroups = mapping.VisibleGroups
                .Where(allowedGroupIds.Contains)
                .ToList();
            mapping.FieldOverrides = mapping.FieldOverrides
                .Where(pair => allowedKeys.Contains(pair.Key))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        return Task.FromResult(mappings);
    }

    /// <summary>
    /// 获取设备能力定义，根据设备型号和腔体名称查找匹配的能力。
    /// </summary>
    public Task<ToolCapability?> GetToolCapabilityAsync(
        string toolModel,
        string chamber,
        List<string> options,
        CancellationToken cancellationToken = default)
    {
        var path = _pathService.CapabilityPath();
        var capabilities = TryLoadListOverride<ToolCapability>(path);
        // Capabilities come only from the capability file, so a missing file or an empty list
        // yields null rather than a default.
        if (capabilities is null || capabilities.Count == 0)
        {
            return Task.FromResult<ToolCapability?>(null);
        }

        // The first entry whose model and chamber both match case-insensitively is returned, and
        // null is returned when none match.
        var match = capabilities.FirstOrDefault(x =>
            string.Equals(x.ToolModel, toolModel, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Chamber, chamber, StringComparison.OrdinalIgnoreCase));

        return Task.FromResult(match);
    }

    /// <summary>
    /// 保存字段字典到配置文件，仅保存当前配方允许的字段。
    /// </summary>
    public Task SaveFieldDictionaryAsync(
        IReadOnlyCollection<RspCfgDef> definitions,
        CancellationToken cancellationToken = default)
    {
        if (definitions is null)
        {
            throw new ArgumentNullException(nameof(definitions));
        }

        var allowedKeys = _profileResolver.RequireActive().FieldKeys.ToHashSet();
        // Definitions for undeclared keys are dropped without notice, and ordering by key keeps
        // the saved file stable.
        var list = definitions
            .Where(definition => allowedKeys.Contains(definition.Key))
            .OrderBy(definition => definition.Key)
            .ToList();
        // ToDictionary throws ArgumentException when two definitions share a key, so a duplicate
        // stops the save before anything is written.
        RecipeFieldBoundaryValidator.ValidateSchema(list.ToDictionary(definition => definition.Key));
        var path = _pathService.FieldDictionaryPath();
        // This is the file GetFieldDictionaryAsync reads as its highest-precedence layer.
        _jsonStore.WriteAtomic(path, list);
        _logger.Info($"保存配方字段字典，数量: {list.Count}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The set starts with "meta" so that group is allowed even when no field key maps to it, and
    /// IDs are compared case-insensitively.
    /// </summary>
    private HashSet<string> CollectAllowedGroupIds()
    {
        // 只加载当前配方声明的字段对应的分组。
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "meta",
        };
        foreach (var key in GetFieldKeys())
        {
            result.Add(GetGroupId(key));
        }

        return result;
    }

    /// <summary>
    /// A default group wins over a profile group with the same ID (case-insensitive), and later
    /// profile duplicates are skipped.
    /// </summary>
    private static List<GroupDef> MergeGroupShells(IRecipeProfileDef profile)
    {
        var groups = DefaultFieldDictionary.GetDefaultGroups();
        var existingIds = new HashSet<string>(groups.Select(g => g.GroupId), StringComparer.OrdinalIgnoreCase);
        foreach (var group in profile.FieldGroups)
        {
            if (existingIds.Add(group.GroupId))
            {
                groups.Add(group);
            }
        }

        // 按 DisplayOrder 重新排列分组
        return groups.OrderBy(g => g.DisplayOrder).ToList();
    }

    private Dictionary<RecipeFieldKey, RspCfgDef>? TryLoadFieldDictionaryOverride(string path)
    {
        if (!_fileStorageService.Exists(path))
        {
            return null;
        }

        // The file is read as an untyped object and round-tripped through JSON text into a list of
        // definitions. Only that conversion is inside the JsonException handler, not the read
        // itself.
        var raw = _jsonStore.ReadOrDefault<object>(path);
        if (raw is null)
        {
            return null;
        }

        try
        {
            var text = JsonConvert.SerializeObject(raw);
            var list = JsonConvert.DeserializeObject<List<RspCfgDef>>(text);
            if (list is null)
            {
                return null;
            }

            // Null entries are skipped, and when several entries share a key the last one in the
            // file wins; for example, with two entries for one key, the second is used.
            var filteredList = list.Where(x => x is not null).ToList();
            var result = filteredList
                .GroupBy(x => x.Key)
                .ToDictionary(g => g.Key, g => g.Last());

            return result;
        }
        catch (JsonException ex)
        {
            _logger.Warn($"加载字段字典覆盖失败: {path}, {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Any exception from the read, including a shape that does not fit List&lt;T&gt;, is logged
    /// and gives null. Callers treat a null or empty result as no override.
    /// </summary>
    private List<T>? TryLoadListOverride<T>(string path)
    {
        if (!_fileStorageService.Exists(path))
        {
            return null;
        }

        try
        {
            return _jsonStore.ReadOrDefault<List<T>>(path);
        }
        catch (Exception ex)
        {
            _logger.Warn($"加载配置覆盖失败: {path}, {ex.Message}");
            return null;
        }
    }
}
