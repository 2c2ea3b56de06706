// Stand-in for the host SDK: the recipe models, contracts and events that the recipe plug-in uses.
// Written from the plug-in's calls; only the members it, the example or the tests use.
using Newtonsoft.Json;
using SDM.Motion.Models;
using SDM.Process.Models;

namespace SDM.Recipe.Models
{
    public sealed class RecipeEntity
    {
        public Guid RecipeId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<string> Tags { get; set; } = new();
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public string UpdatedBy { get; set; } = string.Empty;
        public int? CurrentVersionNo { get; set; }
    }

    /// <summary>A committed version of a recipe's data; version 0 is an unsaved draft.</summary>
    public sealed class RecipeVersion
    {
        public Guid RecipeId { get; set; }
        public int VersionNo { get; set; }
        public string DataJson { get; set; } = "{}";
        public SetupRef? Setup { get; set; }
        public RecipeProfileRef ProfileRef { get; set; }
        public Guid? ProcessId { get; set; }
        public string ChangeNote { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
    }

    /// <summary>The profile a version was written for.</summary>
    public readonly record struct RecipeProfileRef(string ProfileId, string ProfileVersion)
    {
        [JsonIgnore]
        public bool IsEmpty => string.IsNullOrEmpty(ProfileId);
    }

    public sealed class RecipeField
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public string? DefaultValue { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        public string Unit { get; set; } = string.Empty;
        public string Group { get; set; } = string.Empty;
        public bool IsRequired { get; set; }
        public string Description { get; set; } = string.Empty;
    }

    public sealed class RecipeFilter
    {
    }

    public sealed class RecycleBinFilter
    {
        public string? SearchText { get; set; }
    }

    public sealed class RecycleBinItem
    {
        public Guid ItemId { get; set; }
        public string ItemType { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        public DateTime DeletedAt { get; set; }
    }

    public sealed class VersionDiff
    {
        public Guid RecipeId { get; set; }
        public int BaseVersionNo { get; set; }
        public int TargetVersionNo { get; set; }
        public List<FieldDiff> FieldDiffs { get; set; } = new();
        public string SegmentSummary { get; set; } = string.Empty;
    }

    public sealed class FieldDiff
    {
        public string Path { get; set; } = string.Empty;
        public string? OldValue { get; set; }
        public string? NewValue { get; set; }
    }
}

namespace SDM.Recipe.Events
{
    public sealed record RecipeChangedEvent(string RecipeName);

    public sealed record RecipeWorkbenchChangedEvent(Guid RecipeId);
}

namespace SDM.Recipe.Abstractions
{
    using SDM.Recipe.Models;

    public interface IRecipeWorkbenchService
    {
        Task<RecipeEntity> CreateRecipeAsync(RecipeEntity recipe, CancellationToken cancellationToken = default);
        Task<RecipeEntity?> GetRecipeAsync(Guid recipeId, CancellationToken cancellationToken = default);
        Task<RecipeEntity?> FindRecipeByNameOrKeyAsync(string nameOrKey, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<RecipeEntity>> ListRecipesAsync(RecipeFilter? filter = null, int pageIndex = 1, int pageSize = 20, CancellationToken cancellationToken = default);
        Task UpdateRecipeAsync(RecipeEntity recipe, CancellationToken cancellationToken = default);
        Task<bool> SoftDeleteRecipeAsync(Guid recipeId, string? reason = null, string? comment = null, CancellationToken ct = default);
        Task<RecipeVersion> SaveNewVersionAsync(Guid recipeId, string? changeNote, string? dataJson, SetupRef? setup,
            RecipeProfileRef profileRef, Guid? processId, string createdBy, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<RecipeVersion>> GetRecipeVersionsAsync(Guid recipeId, CancellationToken cancellationToken = default);
        Task<RecipeVersion?> GetRecipeVersionAsync(Guid recipeId, int versionNo, CancellationToken cancellationToken = default);
        Task<string?> ExportRecipeAsync(Guid recipeId, int? versionNo = null, CancellationToken cancellationToken = default);
        Task<RecipeEntity?> ImportRecipeAsync(string json, CancellationToken cancellationToken = default);
        Task<VersionDiff?> CompareVersionsAsync(Guid recipeId, int baseVersionNo, int targetVersionNo, CancellationToken cancellationToken = default);
    }

    public interface IRecipeRecycleBinService
    {
        Task<IReadOnlyList<RecycleBinItem>> ListRecycleBinAsync(string itemType, RecycleBinFilter filter, CancellationToken cancellationToken = default);
        Task RestoreAsync(Guid itemId, CancellationToken cancellationToken = default);
        Task HardDeleteAsync(Guid itemId, CancellationToken cancellationToken = default);
        Task CleanupExpiredAsync(CancellationToken cancellationToken = default);
    }

    public interface IRecipeFieldDictionary
    {
        IReadOnlyList<RecipeFieldKey> GetFieldKeys();
        string GetGroupId(RecipeFieldKey key);
        Task<Dictionary<RecipeFieldKey, RspCfgDef>> GetFieldDictionaryAsync(CancellationToken cancellationToken = default);
        Task<List<GroupDef>> GetGroupDefinitionsAsync(CancellationToken cancellationToken = default);
        Task<List<KeyMapping>> GetKeyMappingsAsync(CancellationToken cancellationToken = default);
        Task<ToolCapability?> GetToolCapabilityAsync(string toolModel, string chamber, List<string> options, CancellationToken cancellationToken = default);
        Task SaveFieldDictionaryAsync(IReadOnlyCollection<RspCfgDef> definitions, CancellationToken cancellationToken = default);
    }

    public interface IRecipeVariableBinding
    {
        string RecipePathPrefix { get; }
        Task RegisterAllRecipeVariablesAsync(CancellationToken cancellationToken = default);
        Task ApplyRecipeValuesAsync(RecipeVersion recipeVersion, CancellationToken cancellationToken = default);
    }

    public interface IRecipeVisionCfgSession
    {
        Task LoadRecipeVersionAsync(RecipeVersion? version);
    }
}

namespace SDM.Flow.ProcessRecipe
{
    /// <summary>Outcome of a recipe switch.</summary>
    public sealed record RecipeSwitchResult(bool Success, string RecipeName, string ErrorCode, string Message, SetupRef? Setup)
    {
        public static RecipeSwitchResult Succeeded(string recipeName, SetupRef? setup = null)
            => new(true, recipeName, string.Empty, string.Empty, setup);

        public static RecipeSwitchResult Failed(string recipeName, string errorCode, string message, SetupRef? setup = null)
            => new(false, recipeName, errorCode, message, setup);
    }
}

namespace SDM.Flow.ProcessRecipe.Abstractions
{
    using SDM.Recipe.Models;

    public sealed record RecipeVersionCatalogEntry(RecipeEntity Recipe, RecipeVersion Version);

    public interface IRecipeVersionCatalog
    {
        Task<RecipeVersionCatalogEntry?> FindAsync(Guid recipeId, int versionNo, CancellationToken cancellationToken = default);
    }
}

namespace SDM.Plugin.SDK.Recipe
{
    [Flags]
    public enum RecipeProfileCapabilities
    {
        Motion = 1,
        VisionConfiguration = 2,
        WorkTrajectory = 4,
    }

    /// <summary>A recipe profile handed in by an industry pack: its fields, groups and defaults.</summary>
    public interface IRecipeProfileDef
    {
        string PluginId { get; }
        string DisplayName { get; }
        string ProfileId { get; }
        string ProfileVersion { get; }
        RecipeProfileCapabilities Capabilities { get; }
        IReadOnlyList<RecipeFieldKey> FieldKeys { get; }
        IReadOnlyDictionary<RecipeFieldKey, RspCfgDef> FieldDefinitions { get; }
        IReadOnlyDictionary<RecipeFieldKey, string> FieldGroupMap { get; }
        IReadOnlyList<GroupDef> FieldGroups { get; }
        IReadOnlyDictionary<RecipeFieldKey, string> DefaultSetpointVariablePathOverrides { get; }
        IReadOnlyDictionary<RecipeFieldKey, string> DefaultProcessValueVariablePathOverrides { get; }
    }

    public interface IRecipeProfileResolver
    {
        bool IsValid { get; }
        IRecipeProfileDef? ActiveProfile { get; }
        string Diagnostic { get; }
        IRecipeProfileDef RequireActive();
    }
}
