/*
 * Tests the recipe list and recycle bin view models against the stub dialog, file dialog, security
 * and audit services that TestHost registers. Tests set the stubs' answers first, run a command,
 * and then check both the view model's collections and what was stored through the workbench
 * service. Commands are awaited by casting them to AsyncPermissionCommand. One test removes a
 * permission to show that a command then neither runs nor writes an audit entry.
 */
using Newtonsoft.Json.Linq;
using Plugin.Platform.Recipe.Navigation;
using Plugin.Platform.Recipe.Services;
using Plugin.Platform.Recipe.ViewModels;
using Prism.Dialogs;
using SDM.Core.Abstractions;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Models;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Mvvm;
using static Plugin.Platform.Recipe.Tests.SwitchAndRestoreTests;

namespace Plugin.Platform.Recipe.Tests;

/// <summary>Jobs 15-20: the recipe list and recycle bin screens.</summary>
public sealed class ScreenTests
{
    /// <summary>
    /// The cast throws InvalidCastException if a command is not an AsyncPermissionCommand.
    /// </summary>
    private static Task Run(System.Windows.Input.ICommand command, object? parameter) => ((AsyncPermissionCommand)command).ExecuteAsync(parameter);

    private static async Task<RecipeListViewModel> ListAsync(TestHost host)
    {
        var list = host.Get<RecipeListViewModel>();
        await list.LoadRecipesAsync();
        return list;
    }

    [Fact]
    public async Task Recipe_list_loads_creates_and_opens_the_editor()
    {
        using var host = new TestHost();
        await host.CreateRecipeAsync("Existing");
        var opened = new List<Guid>();
        host.Get<RecipeEventCoordinator>().OpenRecipeEditorRequested += opened.Add;
        var list = await ListAsync(host);
        // Spaces around the typed name are removed, so the stored name is "New recipe".
        host.Get<InputDialogStub>().Answer = "  New recipe ";

        await list.CreateCommand.ExecuteAsync(null);
        list.OpenEditorCommand.Execute(list.Recipes[0]);

        Assert.Equal(new[] { "Existing", "New recipe" }, list.Recipes.Select(r => r.Name));
        // Creating a recipe also asks to open its editor, so the new recipe's id comes before the
        // id opened explicitly.
        Assert.Equal(new[] { list.Recipes[1].RecipeId, list.Recipes[0].RecipeId }, opened);
    }

    [Fact]
    public async Task Recipe_list_creates_nothing_when_the_name_prompt_is_cancelled()
    {
        using var host = new TestHost();
        var list = await ListAsync(host);

        // With no answer set on the input stub, the prompt counts as cancelled.
        await list.CreateCommand.ExecuteAsync(null);

        Assert.Empty(list.Recipes);
    }

    [Fact]
    public async Task Recipe_list_copies_a_recipe_under_a_copy_name()
    {
        using var host = new TestHost();
        await host.CreateRecipeAsync("Mixer", OneStep, TwoSteps);
        var list = await ListAsync(host);

        await list.CopyCommand.ExecuteAsync(list.Recipes[0]);

        var copy = list.Recipes[1];
        // The copy's name is the source name plus _Copy, and it holds the source's current data.
        Assert.Equal("Mixer_Copy", copy.Name);
        Assert.Equal(TwoSteps, (await host.Get<IRecipeWorkbenchService>().GetRecipeVersionAsync(copy.RecipeId, copy.CurrentVersionNo!.Value))!.DataJson);
    }

    [Fact]
    public async Task Recipe_list_exports_to_the_chosen_file_and_imports_it_or_shows_why_not()
    {
        using var host = new TestHost();
        await host.CreateRecipeAsync("A", TwoSteps);
        var list = await ListAsync(host);
        var files = host.Get<FileDialogStub>();
        // The same path is used for the export and the first import, so the import reads back the
        // exported file.
        files.SaveAnswer = files.OpenAnswer = Path.Combine(host.Folder, "export.json");

        await list.ExportCommand.ExecuteAsync(list.Recipes[0]);
        await list.ImportCommand.ExecuteAsync(null);
        files.OpenAnswer = Path.Combine(host.Folder, "missing.json");
        await list.ImportCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "A", "A" }, list.Recipes.Select(r => r.Name));
        // Only the import from the missing file shows a dialog, and that dialog is the error.
        Assert.Equal("Error", Assert.Single(host.Get<DialogServiceStub>().Shown).Name);
    }

    [Fact]
    public async Task Recipe_list_saves_edited_name_and_details()
    {
        using var host = new TestHost();
        await host.CreateRecipeAsync("A");
        var list = await ListAsync(host);
        var recipe = list.Recipes[0];
        recipe.Name = "Renamed";
        recipe.Description = "new details";

        await list.UpdateRecipeCommand.ExecuteAsync(recipe);

        var stored = await host.Get<IRecipeWorkbenchService>().GetRecipeAsync(recipe.RecipeId);
        Assert.Equal(("Renamed", "new details"), (stored!.Name, stored.Description));
    }

    [Fact]
    public async Task Recipe_list_deletes_after_confirmation_and_audits_the_run()
    {
        using var host = new TestHost();
        await host.CreateRecipeAsync("A");
        var list = await ListAsync(host);
        var dialogs = host.Get<DialogServiceStub>();

        // The stub's answer is not OK yet, so the confirmation is declined and the recipe stays.
        await Run(list.DeleteCommand, list.Recipes[0]);
        Assert.Single(list.Recipes);
        dialogs.Answer = ButtonResult.OK;
        await Run(list.DeleteCommand, list.Recipes[0]);

        Assert.Empty(list.Recipes);
        // Shown[1] is the confirmation from the second run.
        Assert.Equal("Confirm", dialogs.Shown[1].Name);
        // Each of the two runs, including the declined one, leaves one Recipe.Delete entry marked
        // Success.
        Assert.Equal(new[] { ("Recipe.Delete", "operator", AuditResult.Success), ("Recipe.Delete", "operator", AuditResult.Success) },
            host.Get<AuditLogStub>().Entries.Select(e => (e.Action, e.Username, e.Result)));
    }

    [Fact]
    public async Task Without_the_permission_a_command_cannot_run()
    {
        using var host = new TestHost();
        await host.CreateRecipeAsync("A");
        var list = await ListAsync(host);
        host.Get<DialogServiceStub>().Answer = ButtonResult.OK;
        host.Get<SecurityServiceStub>().Permissions.Remove("Recipe.Delete");

        // CanExecute is false, and running the command anyway deletes nothing and writes no audit
        // entry.
        Assert.False(list.DeleteCommand.CanExecute(list.Recipes[0]));
        await Run(list.DeleteCommand, list.Recipes[0]);

        Assert.Single(await host.Get<IRecipeWorkbenchService>().ListRecipesAsync());
        Assert.Empty(host.Get<AuditLogStub>().Entries);
    }

    [Fact]
    public async Task Recycle_bin_lists_searches_restores_deletes_for_good_and_cleans_up()
    {
        using var host = new TestHost();
        var workbench = host.Get<IRecipeWorkbenchService>();
        foreach (var name in new[] { "Alpha", "Beta", "Old" })
            await workbench.SoftDeleteRecipeAsync((await host.CreateRecipeAsync(name)).RecipeId, "test");
        var store = host.Get<DataFolderStore>();
        var path = host.Get<RecipeStoragePathService>().WorkbenchPath();
        var document = JObject.Parse(store.ReadAllText(path));
        // The stored workbench document is edited so that Old was deleted 31 days ago. This is
        // what lets CleanupExpired remove it while Beta stays.
        document["RecycleBin"]!.Single(item => (string?)item["Name"] == "Old")["DeletedAt"] = DateTime.Now.AddDays(-31);
        store.WriteAllText(path, document.ToString());
        var bin = host.Get<RecycleBinViewModel>();

        bin.SearchText = "alp";
        await bin.LoadItemsAsync();
        var alpha = Assert.Single(bin.Items);
        await Run(bin.RestoreCommand, alpha);
        await bin.CleanupExpiredCommand.ExecuteAsync(null);
        bin.SearchText = null;
        await bin.LoadItemsAsync();
        // After the restore and the cleanup only Beta is left, and hard-deleting it empties the
        // bin.
        await Run(bin.HardDeleteCommand, Assert.Single(bin.Items));

        Assert.True(bin.IsEmpty);
        Assert.Equal("Alpha", Assert.Single(await workbench.ListRecipesAsync()).Name);
        // The soft deletes done directly through the workbench service add no entries, so only the
        // two entries from the screen's commands are left, in this order.
        Assert.Equal(new[] { "Recipe.Create", "Recipe.Delete" }, host.Get<AuditLogStub>().Entries.Select(e => e.Action));
    }
}
