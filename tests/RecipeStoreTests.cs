/*
 * Tests recipe storage through the workbench service, the recycle bin, DefaultRecipeManager and
 * the version catalog. Each test creates recipes through TestHost helpers, where every data
 * argument after the name becomes the next version, and then reads them back through a different
 * entry point. The manager tests show that it looks recipes up by name, ignoring case. It reports
 * missing recipes as false, null or an empty result instead of throwing. Restart reopens the same
 * folder, so the tests also check what survives on disk.
 */
using Plugin.Platform.Recipe.Services;
using SDM.Core.Abstractions;
using SDM.Flow.ProcessRecipe.Abstractions;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Models;
using static Plugin.Platform.Recipe.Tests.SwitchAndRestoreTests;

namespace Plugin.Platform.Recipe.Tests;

/// <summary>Jobs 4-9 through DefaultRecipeManager and the version catalog, and the recipe store itself.</summary>
public sealed class RecipeStoreTests
{
    [Fact]
    public async Task Store_keeps_versions_exports_imports_compares_and_survives_a_restart()
    {
        using var host = new TestHost();
        var workbench = host.Get<IRecipeWorkbenchService>();
        // OneStep and TwoSteps become versions 1 and 2, and version 2 is current.
        var recipe = await host.CreateRecipeAsync("A", OneStep, TwoSteps);

        var versions = await workbench.GetRecipeVersionsAsync(recipe.RecipeId);
        var diff = await workbench.CompareVersionsAsync(recipe.RecipeId, 1, 2);
        var imported = await workbench.ImportRecipeAsync((await workbench.ExportRecipeAsync(recipe.RecipeId, 2))!);

        Assert.Equal(new[] { 1, 2 }, versions.Select(v => v.VersionNo));
        Assert.Equal(2, recipe.CurrentVersionNo);
        // Diffs are per JSON leaf path. Pressure changes from 2 to 5, and the second step's
        // Temperature is new, so its old value is null.
        Assert.Contains(diff!.FieldDiffs, d => d is { Path: "Pressure", OldValue: "2", NewValue: "5" });
        Assert.Contains(diff.FieldDiffs, d => d is { Path: "ProcessSteps[1].Temperature", OldValue: null, NewValue: "180" });
        // Values that do not change between the versions produce no entry, such as the first
        // step's GasOn.
        Assert.DoesNotContain(diff.FieldDiffs, d => d.Path == "ProcessSteps[0].GasOn");
        // Comparing against a version that does not exist gives null instead of a partial diff.
        Assert.Null(await workbench.CompareVersionsAsync(recipe.RecipeId, 1, 9));
        Assert.NotEqual(recipe.RecipeId, imported!.RecipeId);
        Assert.Equal(TwoSteps, Assert.Single(await workbench.GetRecipeVersionsAsync(imported.RecipeId)).DataJson);
        // An export with no versions is refused, and the import returns null.
        Assert.Null(await workbench.ImportRecipeAsync("""{"versions":[]}"""));
        using var restarted = host.Restart();
        // After the restart both recipes named A are still listed, so imports do not have to use a
        // new name.
        Assert.Equal(new[] { "A", "A" }, (await restarted.Get<IRecipeWorkbenchService>().ListRecipesAsync()).Select(r => r.Name));
    }

    [Fact]
    public async Task Recycle_bin_hides_restores_and_deletes_for_good()
    {
        using var host = new TestHost();
        var workbench = host.Get<IRecipeWorkbenchService>();
        var bin = host.Get<IRecipeRecycleBinService>();
        var kept = await host.CreateRecipeAsync("Kept", OneStep);
        var gone = await host.CreateRecipeAsync("Gone", OneStep);
        await workbench.SoftDeleteRecipeAsync(kept.RecipeId, "why");
        await workbench.SoftDeleteRecipeAsync(gone.RecipeId, "why");

        Assert.Empty(await workbench.ListRecipesAsync());
        // The search matches part of the name and ignores case, so "go" finds Gone but not Kept.
        Assert.Equal("Gone", Assert.Single(await bin.ListRecycleBinAsync("Recipe", new RecycleBinFilter { SearchText = "go" })).Name);
        await bin.RestoreAsync(kept.RecipeId);
        await bin.HardDeleteAsync(gone.RecipeId);

        Assert.Equal("Kept", Assert.Single(await workbench.ListRecipesAsync()).Name);
        Assert.Empty(await bin.ListRecycleBinAsync("Recipe", new RecycleBinFilter()));
        // A hard delete also removes the recipe's versions.
        Assert.Empty(await workbench.GetRecipeVersionsAsync(gone.RecipeId));
    }

    [Fact]
    public async Task Manager_looks_up_recipes_by_name_current_version_names_and_field_definitions()
    {
        using var host = new TestHost();
        var manager = host.Get<DefaultRecipeManager>();
        await host.CreateRecipeAsync("Alpha", OneStep, TwoSteps);
        // Names that differ only by case can both exist. The name lookups below return Alpha, and
        // the name list shows only one of the two.
        await host.CreateRecipeAsync("ALPHA");
        await host.CreateRecipeAsync("Beta");

        Assert.Equal("Alpha", (await manager.LoadAsync("alpha"))!.Name);
        // A blank name finds nothing.
        Assert.Null(await manager.LoadAsync(" "));
        Assert.Equal(TwoSteps, (await manager.LoadCurrentVersionAsync("Alpha"))!.DataJson);
        Assert.Equal(new[] { "Alpha", "Beta" }, await manager.GetRecipeNamesAsync());
        var temperature = Assert.Single(await manager.GetFieldDefinitionsAsync(), f => f.Name == "Temperature");
        // The manager flattens the dictionary into plain definitions: Temperature has the range 0
        // to 400 and the group Step.
        Assert.Equal((0.0, 400.0, "Step"), (temperature.MinValue, temperature.MaxValue, temperature.Group));
    }

    [Fact]
    public async Task Manager_copies_a_recipe_with_its_current_data()
    {
        using var host = new TestHost();
        var manager = host.Get<DefaultRecipeManager>();
        await host.CreateRecipeAsync("A", OneStep, TwoSteps);

        // The copy takes the source's current data, which is TwoSteps from version 2.
        Assert.True(await manager.CopyAsync("A", "B"));
        // A missing source gives false and creates no recipe.
        Assert.False(await manager.CopyAsync("Missing", "C"));
        Assert.Equal(TwoSteps, (await manager.LoadCurrentVersionAsync("B"))!.DataJson);
        Assert.Null(await manager.LoadAsync("C"));
    }

    [Fact]
    public async Task Manager_exports_to_a_file_and_imports_it_back()
    {
        using var host = new TestHost();
        var manager = host.Get<DefaultRecipeManager>();
        await host.CreateRecipeAsync("A", TwoSteps);
        var file = Path.Combine(host.Folder, "a.json");

        Assert.True(await manager.ExportAsync("A", file));
        Assert.False(await manager.ExportAsync("Missing", Path.Combine(host.Folder, "none.json")));
        Assert.True(await manager.ImportAsync(file));
        // A file that does not exist gives false instead of throwing.
        Assert.False(await manager.ImportAsync(Path.Combine(host.Folder, "none.json")));

        var recipes = await host.Get<IRecipeWorkbenchService>().ListRecipesAsync();
        Assert.Equal(2, recipes.Count);
        // The imported recipe is second in the list and holds the exported data as its version 1.
        Assert.Equal(TwoSteps, (await host.Get<IRecipeWorkbenchService>().GetRecipeVersionAsync(recipes[1].RecipeId, 1))!.DataJson);
    }

    [Fact]
    public async Task Manager_import_of_a_file_that_is_not_json_gives_false_and_adds_nothing()
    {
        using var host = new TestHost();
        var file = Path.Combine(host.Folder, "bad.json");
        Directory.CreateDirectory(host.Folder);
        // The JSON text stops partway through, so parsing fails.
        File.WriteAllText(file, """{"recipe": {"Name": "A""");

        Assert.False(await host.Get<DefaultRecipeManager>().ImportAsync(file));
        Assert.Empty(await host.Get<IRecipeWorkbenchService>().ListRecipesAsync());
    }

    [Fact]
    public async Task A_detail_edit_of_a_stale_row_keeps_the_current_version()
    {
        using var host = new TestHost();
        var workbench = host.Get<IRecipeWorkbenchService>();
        var row = await host.CreateRecipeAsync("A", OneStep);
        await host.SaveVersionAsync(row.RecipeId, TwoSteps);
        // This row still shows version 1, because the save above moved the stored recipe to
        // version 2 without touching this object.
        row.Description = "details";

        await workbench.UpdateRecipeAsync(row);

        var stored = await workbench.GetRecipeAsync(row.RecipeId);
        // Updating details from the outdated row keeps the stored current version (2) and changes
        // only the description.
        Assert.Equal((2, "details"), (stored!.CurrentVersionNo, stored.Description));
    }

    [Fact]
    public async Task Manager_compares_the_current_versions_of_two_recipes()
    {
        using var host = new TestHost();
        await host.CreateRecipeAsync("A", """{"Pressure":1}""", """{"Pressure":2}""");
        await host.CreateRecipeAsync("B", """{"Pressure":3}""");

        var diffs = await host.Get<DefaultRecipeManager>().CompareAsync("A", "B");

        var diff = Assert.Single(diffs);
        // Only current versions are compared: A's version 2 (Pressure 2) against B's version 1
        // (Pressure 3).
        Assert.Equal(("Pressure", "2", "3"), (diff.Path, diff.OldValue, diff.NewValue));
        // A missing recipe on either side gives an empty list.
        Assert.Empty(await host.Get<DefaultRecipeManager>().CompareAsync("A", "Missing"));
    }

    [Fact]
    public async Task Manager_deletes_by_name_into_the_recycle_bin()
    {
        using var host = new TestHost();
        var manager = host.Get<DefaultRecipeManager>();
        await host.CreateRecipeAsync("A", OneStep);

        Assert.True(await manager.DeleteAsync("A"));
        // The recipe is now in the recycle bin, so a second delete by name finds nothing and gives
        // false.
        Assert.False(await manager.DeleteAsync("A"));
        Assert.Null(await manager.LoadAsync("A"));
        Assert.Single(await host.Get<IRecipeRecycleBinService>().ListRecycleBinAsync("Recipe", new RecycleBinFilter()));
    }

    [Fact]
    public async Task Version_catalog_finds_a_version_by_recipe_id_and_number()
    {
        using var host = new TestHost();
        var recipe = await host.CreateRecipeAsync("A", OneStep, TwoSteps);
        var catalog = host.Get<IRecipeVersionCatalog>();

        var entry = await catalog.FindAsync(recipe.RecipeId, 1);

        Assert.Equal(("A", OneStep), (entry!.Recipe.Name, entry.Version.DataJson));
        // The version number and the recipe id both have to match; any other pair gives null.
        Assert.Null(await catalog.FindAsync(recipe.RecipeId, 3));
        Assert.Null(await catalog.FindAsync(Guid.NewGuid(), 1));
    }
}
