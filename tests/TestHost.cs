/*
 * Builds the example's service provider over a per-host temp folder, with data and config
 * subfolders and a StringWriter log. It also offers helpers that create recipes and save versions
 * through the workbench service. Restart disposes the current provider and builds a new host on
 * the same folder, so only what was written to disk survives; Dispose removes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Recipe.Example;
using SDM.Motion.Models;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Models;

namespace Plugin.Platform.Recipe.Tests;

/// <summary>The example's host wiring on a fresh data folder; a second host on the same folder is a restart.</summary>
public sealed class TestHost : IDisposable
{
    private readonly ServiceProvider _services;

    public TestHost(string? folder = null)
    {
        // Without a folder each host gets its own GUID-named directory, so tests share no files;
        // passing a folder is how Restart reuses one.
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "recipe-tests", Guid.NewGuid().ToString("N"));
        _services = RecipeHost.BuildServices(Path.Combine(Folder, "data"), Path.Combine(Folder, "config"), Log);
    }

    public string Folder { get; }
    public StringWriter Log { get; } = new();

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Only the provider is disposed, not the folder, so the new host starts from the old host's
    /// files.
    /// </summary>
    public TestHost Restart()
    {
        _services.Dispose();
        return new TestHost(Folder);
    }

    /// <summary>Creates a recipe and saves one version per data JSON given.</summary>
    public async Task<RecipeEntity> CreateRecipeAsync(string name, params string[] versions)
    {
        var workbench = Get<IRecipeWorkbenchService>();
        var recipe = await workbench.CreateRecipeAsync(new RecipeEntity { Name = name });
        foreach (var dataJson in versions)
            await SaveVersionAsync(recipe.RecipeId, dataJson);
        // Returns the recipe as read back after all versions are saved.
        return (await workbench.GetRecipeAsync(recipe.RecipeId))!;
    }

    public Task<RecipeVersion> SaveVersionAsync(Guid recipeId, string dataJson, SetupRef? setup = null)
        => Get<IRecipeWorkbenchService>().SaveNewVersionAsync(recipeId, "test", dataJson, setup,
            new RecipeProfileRef("demo.profile", "1"), null, "tester");

    public void Dispose()
    {
        _services.Dispose();
        // IO errors during deletion are ignored so that cleanup cannot fail a test; other
        // exceptions still propagate.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
