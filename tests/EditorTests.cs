/*
 * Tests the process step grid and the machine recipe editor by building them from a TestHost and
 * driving them the way a view would. Grid tests go through GridAsync, which loads the field
 * dictionary, lets a test change the definitions and then loads step data. Save writes the grid
 * back so the result can be compared as exact compact JSON text. Editor tests load a recipe, edit
 * steps and setup bindings, save drafts, and read the stored versions back through the workbench
 * service. The curve colour tests call RecipeCurveColors directly and need no host.
 */
using Newtonsoft.Json.Linq;
using Plugin.Platform.Recipe.Example;
using Plugin.Platform.Recipe.Services;
using Plugin.Platform.Recipe.ViewModels;
using SDM.Equipment.Recipes;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using SDM.UI.Foundation.Mvvm;
using static Plugin.Platform.Recipe.Tests.SwitchAndRestoreTests;

namespace Plugin.Platform.Recipe.Tests;

/// <summary>Jobs 21 and 22: the process step grid and the machine recipe editor; curve colours.</summary>
public sealed class EditorTests
{
    /// <summary>
    /// The adjust callback runs on the definitions before LoadFromDataJson, so a test can switch a
    /// field on or off and have the grid build its rows from the changed set. Passing a machine
    /// provider builds the grid on that machine's layout instead of only the dictionary fields.
    /// </summary>
    private static async Task<ProcessStepGridViewModel> GridAsync(TestHost host, string dataJson, Action<Dictionary<RecipeFieldKey, RspCfgDef>>? adjust = null, IMachineRecipeProvider? machine = null)
    {
        var dictionary = host.Get<IRecipeFieldDictionary>();
        var definitions = await dictionary.GetFieldDictionaryAsync();
        adjust?.Invoke(definitions);
        var grid = new ProcessStepGridViewModel(dictionary, machine);
        grid.LoadFromDataJson(dataJson, definitions, await dictionary.GetGroupDefinitionsAsync());
        return grid;
    }

    /// <summary>
    /// Writes into a fresh, empty JObject, so the output holds only what the grid writes. The
    /// unindented formatting lets tests compare the result as one exact string.
    /// </summary>
    private static string Save(ProcessStepGridViewModel grid)
    {
        var root = new JObject();
        grid.ApplyToJObject(root);
        return root.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// One step with no values, which is enough for a machine layout to produce its rows.
    /// </summary>
    private const string MachineStep = """{"ProcessSteps":[{}]}""";

    /// <summary>
    /// Reads one row's cell values across all steps, left to right. Single throws if the grid has
    /// no row for the key, which makes a missing row fail the test.
    /// </summary>
    private static string[] Column(ProcessStepGridViewModel grid, RecipeFieldKey key) => grid.Rows.Single(r => r.Key == key).Steps.Select(c => c.Value).ToArray();

    [Fact]
    public async Task Process_grid_loads_steps_inserts_copies_deletes_and_writes_back()
    {
        using var host = new TestHost();
        var grid = await GridAsync(host, TwoSteps);

        grid.InsertStepRight(0);
        grid.CopyStepLeft(2);
        grid.DeleteStep(0);

        Assert.Equal(new[] { RecipeFieldKeys.Enabled, SampleRecipeProfile.Temperature, SampleRecipeProfile.Duration, SampleRecipeProfile.GasOn },
            grid.Rows.Select(r => r.Key));
        Assert.Equal(new[] { "meta", "process", "time" }, grid.Tree.Select(n => n.GroupId));
        Assert.Equal(new[] { "", "180", "180" }, Column(grid, SampleRecipeProfile.Temperature));
        // Numeric cells are written back as JSON numbers (180.0) and the flag as a boolean, not as
        // the text shown in the grid.
        Assert.Equal("""{"ProcessSteps":[{},{"Temperature":180.0,"Duration":60.0,"GasOn":false},{"Temperature":180.0,"Duration":60.0,"GasOn":false}]}""", Save(grid));
    }

    [Fact]
    public async Task Process_grid_step_edits_clamp_at_the_edges_and_keep_one_step()
    {
        using var host = new TestHost();
        var grid = await GridAsync(host, OneStep);

        // Step 5 does not exist, and the grid must keep its only step, so the column still holds
        // one empty cell.
        grid.DeleteStep(5);
        Assert.Equal(new[] { "" }, Column(grid, SampleRecipeProfile.Temperature));
        grid.Rows.Single(r => r.Key == SampleRecipeProfile.Temperature).Steps[0].Value = "1";
        // Out-of-range indexes (99 and -3) are clamped to the last and first steps instead of
        // throwing.
        grid.InsertStepRight(99);
        grid.CopyStepLeft(-3);
        // The final column of ["1", "1"] with selection 1 shows that the command, run with no step
        // selected, removed the trailing empty step rather than the first one.
        grid.SelectedStepIndex = -1;
        grid.DeleteStepAtIndexCommand.Execute(null);

        Assert.Equal(new[] { "1", "1" }, Column(grid, SampleRecipeProfile.Temperature));
        Assert.Equal(1, grid.SelectedStepIndex);
    }

    [Fact]
    public async Task Process_grid_keeps_string_values_and_json_types_over_repeated_saves()
    {
        using var host = new TestHost();
        var data = """{"ProcessSteps":[{"Remarks":"abc","Temperature":12.5,"GasOn":true}]}""";

        for (var round = 0; round < 2; round++)
            data = Save(await GridAsync(host, data, d => d[RecipeFieldKeys.Remarks].IsEnabled = true));

        Assert.Equal("""{"ProcessSteps":[{"Remarks":"abc","Temperature":12.5,"GasOn":true}]}""", data);
    }

    [Fact]
    public async Task Process_grid_on_the_machine_layout_keeps_text_with_escapes_over_repeated_saves()
    {
        using var host = new TestHost();
        var machine = host.Get<IMachineRecipeProvider>();

        // In the JSON input the label is a\b "q". The first assertion checks that the escapes are
        // decoded exactly once, and the second checks that saving again changes nothing.
        var first = Save(await GridAsync(host, """{"ProcessSteps":[{"Label":"a\\b \"q\""},{"Label":"x","Speed":5.5}]}""", machine: machine));
        var second = Save(await GridAsync(host, first, machine: machine));

        Assert.Equal("a\\b \"q\"", (string)JObject.Parse(first)["ProcessSteps"]![0]!["Label"]!);
        Assert.Equal(first, second);
        // A nullable enum item offers exactly the enum's names, with no extra entry for null.
        Assert.Equal(Enum.GetNames<DemoMode>(), (await GridAsync(host, MachineStep, machine: new NullableModeMachine())).Rows.Single().EnumValues);
    }

    /// <summary>A machine layout with one nullable enum item.</summary>
    private sealed class NullableModeMachine : IMachineRecipeProvider, IRecipeNode
    {
        /// <summary>
        /// The provider is its own recipe node: CreateRecipe returns this instance, reads give null
        /// and writes are ignored. With one item and no parts, the grid ends up with a single row.
        /// </summary>
        public string MachineId => "NullableMode";
        public IRecipeNode CreateRecipe() => this;
        public IReadOnlyList<RecipeItemInfo> RecipeItems { get; } = new[] { new RecipeItemInfo { Key = "Mode", ValueType = typeof(DemoMode?) } };
        public IReadOnlyList<RecipePartInfo> RecipeParts { get; } = Array.Empty<RecipePartInfo>();
        public object? GetRecipeItem(int index) => null;
        public void SetRecipeItem(int index, object? value) { }
        /// <summary>
        /// With an empty part list, any part index is out of range.
        /// </summary>
        public IRecipeNode GetRecipePart(int index) => throw new IndexOutOfRangeException();
    }

    [Fact]
    public async Task Process_grid_raises_steps_changed_when_a_cell_value_is_edited()
    {
        using var host = new TestHost();
        var grid = await GridAsync(host, OneStep);
        var raised = 0;
        grid.StepsChanged += (_, _) => raised++;

        grid.Rows.Single(r => r.Key == SampleRecipeProfile.Temperature).Steps[0].Value = "95";

        // One edit of a cell value raises StepsChanged exactly once, not once per layer the value
        // passes through.
        Assert.Equal(1, raised);
    }

    [Fact]
    public async Task Machine_recipe_editor_edits_steps_saves_picks_compares_and_binds_a_setup()
    {
        using var host = new TestHost();
        var setups = host.Get<InMemorySetupService>();
        var setupId = setups.AddSetup("Demo setup");
        // Publishing twice gives the setup versions 1 and 2. Picking the setup below binds the
        // newest one, so the saved reference is version 2.
        setups.PublishVersion(setupId);
        setups.PublishVersion(setupId);
        var recipe = await host.CreateRecipeAsync("Machine");
        var editor = host.Get<MachineRecipeViewModel>();
        await editor.LoadRecipeAsync(recipe.RecipeId);

        // A recipe with no saved version shows the unsaved status text.
        Assert.Equal("未保存", editor.VersionStatusText);
        editor.AddStepCommand.Execute(null);
        editor.Steps[1].Sections[0].Fields.Single(f => f.Key == "Speed").Value = "55";
        // Fields in the second section are stored under a nested Dispenser object, as the
        // assertion on ProcessSteps[0].Dispenser.On shows.
        editor.Steps[1].Sections[1].Fields.Single(f => f.Key == "On").Value = "true";
        editor.Steps[1].Sections[0].Fields.Single(f => f.Key == "Mode").Value = "Slow";
        // Moving the edited step up makes it ProcessSteps[0] in the saved data, which is where the
        // assertions look.
        editor.MoveStepUpCommand.Execute(editor.Steps[1]);
        editor.SelectedSetupBinding = editor.SetupBindings.Single(b => b.SetupId == setupId);
        // The save command is cast to AsyncPermissionCommand so the test can await the save before
        // reading the versions.
        await ((AsyncPermissionCommand)editor.SaveDraftCommand).ExecuteAsync(null);
        // Steps[1] is now the original step, so the second draft holds only the edited step.
        editor.RemoveStepCommand.Execute(editor.Steps[1]);
        await ((AsyncPermissionCommand)editor.SaveDraftCommand).ExecuteAsync(null);

        var versions = await host.Get<IRecipeWorkbenchService>().GetRecipeVersionsAsync(recipe.RecipeId);
        Assert.Equal(2, versions.Count);
        var first = JObject.Parse(versions[0].DataJson);
        Assert.Equal(55.0, (double)first["ProcessSteps"]![0]!["Speed"]!);
        Assert.True((bool)first["ProcessSteps"]![0]!["Dispenser"]!["On"]!);
        Assert.Equal("Slow", (string)first["ProcessSteps"]![0]!["Mode"]!);
        Assert.Equal(new SetupRef(setupId, 2), versions[0].Setup);
        Assert.Single(JObject.Parse(versions[1].DataJson)["ProcessSteps"]!);

        // Selecting version 1 reloads the editor with that version's two steps.
        editor.SelectedVersion = editor.Versions.Single(v => v.VersionNo == 1);
        Assert.Equal(2, editor.Steps.Count);
        editor.SelectedCompareVersion = editor.CompareVersions.Single(v => v.VersionNo == 2);
        await editor.CompareVersionsCommand.ExecuteAsync(null);
        // Version 2 has no second step, so its side of the diff is null, while version 1's
        // original step shows Speed as "10.0".
        Assert.Contains(editor.CompareFieldDiffs, d => d.Path == "ProcessSteps[1].Speed" && d.OldValue is null && d.NewValue == "10.0");
    }

    [Fact]
    public async Task Machine_recipe_editor_saves_the_setup_binding_it_shows_and_forgets_a_pick_in_the_next_recipe()
    {
        using var host = new TestHost();
        var setups = host.Get<InMemorySetupService>();
        var setupId = setups.AddSetup("Demo setup");
        setups.PublishVersion(setupId);
        setups.PublishVersion(setupId);
        var bound = await host.CreateRecipeAsync("Bound");
        await host.SaveVersionAsync(bound.RecipeId, MachineStep, new SetupRef(setupId, 1));
        var other = await host.CreateRecipeAsync("Other", MachineStep);
        var editor = host.Get<MachineRecipeViewModel>();
        var workbench = host.Get<IRecipeWorkbenchService>();
        // Saves a draft through the editor and returns the setup reference stored on the newest
        // version ([^1]) of the given recipe.
        async Task<SetupRef?> SaveAsync(Guid recipeId)
        {
            await ((AsyncPermissionCommand)editor.SaveDraftCommand).ExecuteAsync(null);
            return (await workbench.GetRecipeVersionsAsync(recipeId))[^1].Setup;
        }

        await editor.LoadRecipeAsync(bound.RecipeId);
        // A recipe already bound to setup version 1 keeps version 1 on save and is not moved to
        // the newer published version 2.
        Assert.Equal(new SetupRef(setupId, 1), await SaveAsync(bound.RecipeId));
        // Choosing the entry with this display name clears the binding, so the next save stores
        // null.
        editor.SelectedSetupBinding = editor.SetupBindings.Single(b => b.DisplayName == "不绑定设备预设");
        Assert.Null(await SaveAsync(bound.RecipeId));
        editor.SelectedSetupBinding = editor.SetupBindings.Single(b => b.SetupId == setupId);
        // A binding picked before loading another recipe is dropped; the other recipe saves with
        // no setup.
        await editor.LoadRecipeAsync(other.RecipeId);
        Assert.Null(await SaveAsync(other.RecipeId));
    }

    [Theory]
    [InlineData("#f0a", "#FF00AA")]
    [InlineData(" 0x4682b4 ", "#4682B4")]
    [InlineData("804682B4", "#4682B4")]
    public void Curve_colours_normalise_hex_forms(string text, string expected)
    {
        Assert.Equal(expected, RecipeCurveColors.Resolve(SampleRecipeProfile.Temperature, text));
    }

    [Fact]
    public void Curve_colours_fall_back_to_a_stable_palette_colour_for_bad_input()
    {
        // G is not a hex digit, so the text is rejected and the palette colour is used instead.
        var fallback = RecipeCurveColors.Resolve(SampleRecipeProfile.Temperature, "#12345G");

        Assert.Equal(fallback, RecipeCurveColors.Resolve(SampleRecipeProfile.Temperature, null));
        // The fallback depends only on the field key: a null text and the seed colour of a key
        // built from the same name both give the same colour.
        Assert.Equal(fallback, RecipeCurveColors.GetSeedColor(new RecipeFieldKey("Temperature")));
        Assert.True(RecipeCurveColors.TryParseRgb(fallback, out _, out _, out _));
        // A # and a 0x prefix together are not accepted.
        Assert.False(RecipeCurveColors.TryNormalizeHex("#0x123", out _));
    }
}
