/*
 * Tests of the recipe plug-in's configuration side: the system-resource provider, the field
 * dictionary editor and the safe-shutdown editor, each run on a fresh TestHost. Picker stubs are
 * given fixed answers before a command runs, so each pick returns a known path. Saves are awaited
 * through Save so their exceptions reach the test. The audit stub's entries then show which saves
 * failed and which succeeded, in order.
 */
using Plugin.Platform.Recipe.Example;
using Plugin.Platform.Recipe.Navigation;
using Plugin.Platform.Recipe.Services;
using Plugin.Platform.Recipe.ViewModels;
using SDM.Core.Abstractions;
using SDM.Core.Resources;
using SDM.Process.Abstractions;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using SDM.Resources.Abstractions;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;
using static Plugin.Platform.Recipe.Tests.SwitchAndRestoreTests;

namespace Plugin.Platform.Recipe.Tests;

/// <summary>Jobs 12, 13, 23 and 24: resource browsing, the field dictionary editor, safe shutdown.</summary>
public sealed class ConfigEditorTests
{
    /// <summary>
    /// Execute hands the run to AsyncUi.FireAndForget, which neither waits nor passes a failure
    /// back. Awaiting ExecuteAsync lets a test see a refused save as an InvalidOperationException.
    /// </summary>
    private static Task Save(System.Windows.Input.ICommand command) => ((AsyncPermissionCommand)command).ExecuteAsync(null);

    /// <summary>
    /// Builds the resource picker's answer for a given path, always with SourceId "DigitalOut".
    /// </summary>
    private static ResourceSelectionResult Pick(string path) => new(new ResourceSelectionItem { Path = path, SourceId = "DigitalOut" });

    [Fact]
    public async Task Resource_provider_lists_recipes_with_versions_newest_first_and_notifies_changes()
    {
        // Counts every change notice from the provider, from recipe creation through the explicit
        // config-saved call.
        using var host = new TestHost();
        var provider = host.Get<ISystemResourceProvider>();
        var notices = 0;
        provider.SubscribeResourcesChanged(() => notices++);

        await host.CreateRecipeAsync("A", OneStep, TwoSteps);
        host.Get<RecipeEventCoordinator>().NotifyCfgSaved();
        var root = Assert.Single(await provider.GetResourcesAsync());

        var recipe = Assert.Single(root.Children);
        Assert.Equal("A", recipe.BrowseName);
        // "2" is the number of the newer of the recipe's two versions.
        Assert.Equal("2", recipe.Variables.Single(v => v.Name == "CurrentVersionNo").Description);
        // The recipe's single child holds its versions, listed newest first.
        Assert.Equal(new[] { "v2", "v1" }, Assert.Single(recipe.Children).Children.Select(v => v.BrowseName));
        // Four notices come from creating recipe A with two versions plus NotifyCfgSaved, so an
        // added or dropped notice in these steps changes the count.
        Assert.Equal(4, notices);
    }

    [Fact]
    public async Task Field_dictionary_editor_loads_edits_picks_a_variable_and_saves_with_audit_and_notice()
    {
        using var host = new TestHost();
        var editor = host.Get<CfgEditorViewModel>();
        var saved = 0;
        host.Get<RecipeEventCoordinator>().CfgSaved += () => saved++;
        // Any pick returns "Chamber/Pressure.SP", which becomes the pressure field's setpoint
        // variable.
        host.Get<VariableSelectionStub>().Answer = _ => new ResourceSelectionResult(new ResourceSelectionItem { Path = "Chamber/Pressure.SP" });
        await editor.InitializeAsync();

        var pressure = editor.Tree.SelectMany(g => g.Children).Single(n => n.Key == SampleRecipeProfile.Pressure);
        pressure.MaxValue = 8;
        editor.SelectVariableCommand.Execute(pressure);
        editor.AddCommand.Execute(null);
        // Saving with the newly added node throws. That failed run is the first "Recipe.Edit"
        // audit entry.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Save(editor.SaveCommand));
        editor.SelectedNode!.Key = new RecipeFieldKey("Extra");
        // The key is set before the added node is deleted. The next save then runs without it.
        editor.DeleteCommand.Execute(editor.SelectedNode);
        await Save(editor.SaveCommand);

        var definitions = await host.Get<IRecipeFieldDictionary>().GetFieldDictionaryAsync();
        Assert.Equal(8, definitions[SampleRecipeProfile.Pressure].MaxValue);
        Assert.Equal("Chamber/Pressure.SP", definitions[SampleRecipeProfile.Pressure].SetpointVariable.Value);
        // Nine parameters remain once the added node is gone.
        Assert.Equal(9, editor.Parameters.Count);
        // CfgSaved fires only for the successful save, not for the refused one.
        Assert.Equal(1, saved);
        // One audit entry per save run, in order: Failure for the refused save, then Success.
        Assert.Equal(new[] { AuditResult.Failure, AuditResult.Success },
            host.Get<AuditLogStub>().Entries.Where(e => e.Action == "Recipe.Edit").Select(e => e.Result));
    }

    [Fact]
    public async Task Safe_shutdown_editor_adds_picks_targets_removes_and_saves_what_the_service_reads()
    {
        using var host = new TestHost();
        // A bool variable the variable picker's answer can resolve to an id.
        host.Get<VariableTable>().Register(new VariableDef { Path = "Recipe/GasOn", Type = VarType.Bool });
        // The picked path is lower case; see the display check below.
        host.Get<ResourceSelectionStub>().Answer = _ => Pick("do:gas.valve");
        host.Get<VariableSelectionStub>().Answer = _ => new ResourceSelectionResult(new ResourceSelectionItem { Path = "Recipe/GasOn" });
        var editor = host.Get<SafeShutdownCfgViewModel>();

        // Items are DO, DA and Variable at indexes 0, 1 and 2. Removing index 1 leaves names
        // "DO_0" and "变量_2", so names keep the index they had when added.
        editor.AddDoCommand.Execute(null);
        editor.AddDaCommand.Execute(null);
        editor.AddVariableCommand.Execute(null);
        editor.SelectTargetCommand.Execute(editor.Items[0]);
        editor.SelectTargetCommand.Execute(editor.Items[2]);
        editor.RemoveCommand.Execute(editor.Items[1]);
        await Save(editor.SaveCommand);

        var cfg = host.Get<ISafeShutdownCfgService>().GetCfg();
        // The variable item stores no hardware path; its target is held as a variable id instead.
        Assert.Equal(new[] { ("DO_0", ShutdownActionType.DO, "do:gas.valve"), ("变量_2", ShutdownActionType.Variable, "") },
            cfg.Items.Select(i => (i.Name, i.ActionType, i.HardwarePath ?? "")));
        Assert.Equal(host.Get<IVariableService>().Get("Recipe/GasOn")!.Value.Id, cfg.Items[1].VariableId);
        // Only the save writes an audit entry; adding, picking and removing write none.
        Assert.Equal(("Safety.Config", AuditResult.Success), host.Get<AuditLogStub>().Entries.Select(e => (e.Action, e.Result)).Single());
        editor.LoadFrom(cfg);
        // The display reads "DO:Gas.Valve" while the stored path is "do:gas.valve", so the display
        // is not a copy of the stored text.
        Assert.Equal("DO:Gas.Valve", editor.Items[0].TargetDisplay);
    }

    [Fact]
    public async Task Safe_shutdown_variable_target_is_found_again_after_a_restart()
    {
        using var host = new TestHost();
        // Registers the recipe variables, among them "Recipe/GasOn", which the picker then
        // returns.
        await host.Get<IRecipeVariableBinding>().RegisterAllRecipeVariablesAsync();
        host.Get<VariableSelectionStub>().Answer = _ => new ResourceSelectionResult(new ResourceSelectionItem { Path = "Recipe/GasOn" });
        var editor = host.Get<SafeShutdownCfgViewModel>();
        editor.AddVariableCommand.Execute(null);
        editor.SelectTargetCommand.Execute(editor.Items[0]);
        await Save(editor.SaveCommand);

        // The restarted host registers the variables again. The reopened editor can only show the
        // path if the id saved before the restart matches the new one.
        using var restarted = host.Restart();
        await restarted.Get<IRecipeVariableBinding>().RegisterAllRecipeVariablesAsync();
        var reopened = restarted.Get<SafeShutdownCfgViewModel>();

        Assert.Equal("Recipe/GasOn", reopened.Items[0].TargetDisplay);
        // Saving again must pass, so the reloaded target still counts as valid.
        await Save(reopened.SaveCommand);
    }

    [Fact]
    public async Task Safe_shutdown_save_refuses_enabled_items_without_a_valid_target()
    {
        using var host = new TestHost();
        host.Get<VariableTable>().Register(new VariableDef { Path = "Recipe/Locked", Access = VarAccess.ReadOnly });
        var editor = host.Get<SafeShutdownCfgViewModel>();
        var path = host.Get<RecipeStoragePathService>().SafeShutdownPath();

        editor.AddDaCommand.Execute(null);
        // A DA item with no target is refused on save.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Save(editor.SaveCommand));
        host.Get<ResourceSelectionStub>().Answer = _ => Pick("DO:Gas.Valve");
        // The throw reaches the test straight through Execute, so this command runs synchronously,
        // unlike the save command.
        Assert.Throws<InvalidOperationException>(() => editor.SelectTargetCommand.Execute(editor.Items[0]));
        // Replaces all items with one enabled item pointing at "DO:Removed", which the save
        // refuses.
        editor.LoadFrom(new SafeShutdownCfg { Items = { new SafeShutdownItem { Name = "gone", HardwarePath = "DO:Removed", IsEnabled = true } } });
        await Assert.ThrowsAsync<InvalidOperationException>(() => Save(editor.SaveCommand));
        editor.Items[0].ActionType = ShutdownActionType.Variable;
        // A read-only variable as target is refused too.
        editor.Items[0].SetVariableTarget(host.Get<IVariableService>().Get("Recipe/Locked")!.Value.Id, "Recipe/Locked");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Save(editor.SaveCommand));
        // Once disabled, the same item saves, so the target checks apply only to enabled items.
        editor.Items[0].IsEnabled = false;
        await Save(editor.SaveCommand);

        Assert.False(host.Get<ISafeShutdownCfgService>().GetCfg().Items[0].IsEnabled);
        // Three refused saves, then one success. The throwing pick and LoadFrom add no entries.
        Assert.Equal(new[] { AuditResult.Failure, AuditResult.Failure, AuditResult.Failure, AuditResult.Success },
            host.Get<AuditLogStub>().Entries.Select(e => e.Result));
    }
}
