/*
 * Builds a tree of recipe resources and tells listeners when that tree should be rebuilt.
 * GetResourcesAsync lists one page of recipes from the workbench service and then fetches the
 * versions of each recipe. The result is a single "Recipes" folder holding one node per recipe, an
 * optional "Versions" folder under each, and read-only metadata variables on every recipe and
 * version node. Change notices come from two optional sources, a workbench-changed event on the
 * event bus and the coordinator's save event, and both invoke the handlers registered through
 * SubscribeResourcesChanged. Dispose detaches from both sources.
 */
using Prism.Events;
using Plugin.Platform.Recipe.Navigation;
using SDM.Plugin.SDK.Registration;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Events;
using SDM.Recipe.Models;
using SDM.Resources.Abstractions;
using SDM.Resources.Models;

namespace Plugin.Platform.Recipe.Services;

[Singleton<ISystemResourceProvider>]
public sealed class RecipeSystemResourceProvider : ISystemResourceProvider, IDisposable
{
    /// <summary>
    /// Only page 1 is requested, so any recipes beyond this many are left out of the tree.
    /// </summary>
    private const int MaxRecipeCount = 2000;

    private readonly IRecipeWorkbenchService _workbench;
    private readonly RecipeEventCoordinator? _coordinator;
    /// <summary>
    /// Multicast delegate holding the subscribed handlers; it stays null until the first
    /// subscription.
    /// </summary>
    private Action? _resourcesChanged;
    private readonly IDisposable? _recipesChangedSubscription;

    public RecipeSystemResourceProvider(
        IRecipeWorkbenchService workbench,
        RecipeEventCoordinator? coordinator = null,
        IEventAggregator? eventBus = null)
    {
        _workbench = workbench ?? throw new ArgumentNullException(nameof(workbench));
        _coordinator = coordinator;
        // Without an event bus no subscription is made and this field stays null, which Dispose
        // allows for.
        _recipesChangedSubscription = eventBus?
            .GetEvent<PubSubEvent<RecipeWorkbenchChangedEvent>>()
            .Subscribe(_ => OnRecipesChanged(this, EventArgs.Empty));
        if (_coordinator is not null)
        {
            _coordinator.CfgSaved += OnCfgSaved;
        }
    }

    public string Name => "Recipes";

    public void SubscribeResourcesChanged(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // Adding the same handler twice registers it twice, so it runs twice per change, and one
        // unsubscribe removes only one copy.
        _resourcesChanged += handler;
    }

    public void UnsubscribeResourcesChanged(Action handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _resourcesChanged -= handler;
    }

    public async Task<IReadOnlyList<SystemResourceNode>> GetResourcesAsync(
        CancellationToken cancellationToken = default)
    {
        var root = new SystemResourceNode
        {
            BrowseName = "Recipes",
            Kind = ResourceNodeKind.Folder
        };

        var recipes = await _workbench.ListRecipesAsync(
            null,
            pageIndex: 1,
            pageSize: MaxRecipeCount,
            cancellationToken).ConfigureAwait(false);

        // Sorts by Key, falling back to Name when Key is blank; for example, a recipe with Key "B"
        // and a Key-less recipe named "A" come out as A, B.
        foreach (var recipe in recipes.OrderBy(r => string.IsNullOrWhiteSpace(r.Key) ? r.Name : r.Key))
        {
            // Checked once per recipe, because each iteration awaits its own versions call.
            cancellationToken.ThrowIfCancellationRequested();

            // Uses the trimmed Key, else the trimmed Name, else the id as 32 hex digits without
            // hyphens, while the RecipeId metadata below keeps the hyphenated form.
            var browseName = FirstNonEmpty(recipe.Key, recipe.Name, recipe.RecipeId.ToString("N"));
            var recipeNode = new SystemResourceNode
            {
                BrowseName = browseName,
                Kind = ResourceNodeKind.Recipe
            };

            AddMetadata(recipeNode, nameof(RecipeEntity.RecipeId), recipe.RecipeId.ToString("D"), typeof(Guid).FullName);
            AddMetadata(recipeNode, nameof(RecipeEntity.Name), recipe.Name, typeof(string).FullName);
            AddMetadata(recipeNode, nameof(RecipeEntity.Key), recipe.Key, typeof(string).FullName);
            AddMetadata(recipeNode, nameof(RecipeEntity.CurrentVersionNo), recipe.CurrentVersionNo?.ToString() ?? string.Empty, typeof(string).FullName);
            AddMetadata(recipeNode, nameof(RecipeEntity.Tags), recipe.Tags is { Count: > 0 } ? string.Join(",", recipe.Tags) : string.Empty, typeof(string).FullName);

            // One extra round trip per recipe, so N recipes cost N+1 workbench calls.
            var versions = await _workbench.GetRecipeVersionsAsync(recipe.RecipeId, cancellationToken)
                .ConfigureAwait(false);
            // A recipe without versions gets no Versions folder at all, rather than an empty one.
            if (versions.Count > 0)
            {
                var versionsNode = new SystemResourceNode
                {
                    BrowseName = "Versions",
                    Kind = ResourceNodeKind.Folder
                };

                // Newest version first, so versions 1 to 3 appear as v3, v2, v1.
                foreach (var version in versions.OrderByDescending(v => v.VersionNo))
                {
                    var versionNode = new SystemResourceNode
                    {
                        BrowseName = $"v{version.VersionNo}",
                        Kind = ResourceNodeKind.Recipe
                    };

                    AddMetadata(versionNode, nameof(RecipeVersion.VersionNo), version.VersionNo.ToString(), typeof(int).FullName);
                    AddMetadata(versionNode, nameof(RecipeVersion.ProcessId), version.ProcessId?.ToString("D") ?? string.Empty, typeof(string).FullName);
                    AddMetadata(versionNode, nameof(RecipeVersion.Setup), version.Setup?.ToString() ?? string.Empty, typeof(string).FullName);
                    AddMetadata(versionNode, nameof(RecipeVersion.ChangeNote), version.ChangeNote, typeof(string).FullName);
                    versionsNode.Children.Add(versionNode);
                }

                recipeNode.Children.Add(versionsNode);
            }

            root.Children.Add(recipeNode);
        }

        // Always one root, which has no children when the listing returned no recipes.
        return new[] { root };
    }

    public void Dispose()
    {
        // Detaches both sources so that a disposed provider stops forwarding changes.
        _recipesChangedSubscription?.Dispose();
        if (_coordinator is not null)
        {
            _coordinator.CfgSaved -= OnCfgSaved;
        }
    }

    private void OnRecipesChanged(object? sender, EventArgs e)
    {
        // Handlers run synchronously on the thread that raised the source event.
        _resourcesChanged?.Invoke();
    }

    private void OnCfgSaved()
    {
        _resourcesChanged?.Invoke();
    }

    /// <summary>
    /// Each value is stored in Description of a read-only variable whose display name equals its
    /// name, and a null value is stored as null.
    /// </summary>
    private static void AddMetadata(
        SystemResourceNode node,
        string name,
        string? value,
        string? dataType = "System.String")
    {
        node.Variables.Add(new ResourceVariable
        {
            Name = name,
            DataType = dataType,
            IsReadOnly = true,
            DisplayName = name,
            Description = value
        });
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed, or "Unnamed" when
    /// none qualifies.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "Unnamed";
    }
}
