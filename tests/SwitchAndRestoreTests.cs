/*
 * Exercises recipe start-up restore, switching and variable binding through a fully wired
 * TestHost. Each test registers the recipe variables, creates recipes from version data JSON, then
 * either switches through DefaultRecipeManager or runs the Recipe.RestoreLast flow node. It then
 * checks variable values, the current recipe name, published RecipeChangedEvent names and audit
 * entries. Restart cases build a second host on the same folder, so only what was persisted
 * carries over, and they register the variables again before restoring.
 */
using Plugin.Platform.Recipe.Example;
using Plugin.Platform.Recipe.Services;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Events;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace Plugin.Platform.Recipe.Tests;

/// <summary>Jobs 1-3: start-up restore, recipe switch, recipe variables; and the rules they rest on.</summary>
public sealed class SwitchAndRestoreTests
{
    /// <summary>
    /// Two-step data: a switch must leave the last step's values (180, 60, false) in the variables,
    /// so the first step's 120, 30 and true must not remain. Pressure and Operator are top-level
    /// fields that get no variable.
    /// </summary>
    internal const string TwoSteps = """{"Pressure":5,"Operator":"ann","ProcessSteps":[{"Temperature":120,"Duration":30,"GasOn":true},{"Temperature":180,"Duration":60,"GasOn":false}]}""";
    /// <summary>
    /// One-step baseline recipe; its 90 and 10 are the values the failure tests expect to survive a
    /// failed switch.
    /// </summary>
    internal const string OneStep = """{"Pressure":2,"ProcessSteps":[{"Temperature":90,"Duration":10,"GasOn":true}]}""";

    /// <summary>
    /// Registers the recipe variables up front because switches write into those paths; the restart
    /// cases repeat this on the new host before restoring.
    /// </summary>
    private static async Task<TestHost> StartAsync()
    {
        var host = new TestHost();
        await host.Get<IRecipeVariableBinding>().RegisterAllRecipeVariablesAsync();
        return host;
    }

    /// <summary>
    /// Yields null both for an unregistered path and for a registered path with no value.
    /// </summary>
    private static object? Value(TestHost host, string path) => host.Get<IVariableService>().Get(path)?.Value;

    [Fact]
    public async Task RegisterAllRecipeVariables_registers_step_fields_only_at_their_setpoint_paths()
    {
        using var host = await StartAsync();
        var variables = host.Get<IVariableService>();

        Assert.Equal(VarType.Double, variables.GetDef("Recipe/Chamber/Temperature")?.Type);
        Assert.Equal(VarType.Bool, variables.GetDef("Recipe/GasOn")?.Type);
        Assert.NotNull(variables.GetDef("Recipe/Duration"));
        // Step fields exist only at their setpoint paths, so Temperature lives under
        // Recipe/Chamber and not directly under Recipe, and the top-level Pressure gets no
        // variable at all.
        Assert.Null(variables.GetDef("Recipe/Temperature"));
        Assert.Null(variables.GetDef("Recipe/Pressure"));
    }

    [Fact]
    public async Task Switch_applies_bound_setup_writes_last_step_values_remembers_publishes_and_audits()
    {
        using var host = await StartAsync();
        var setups = host.Get<InMemorySetupService>();
        var setupId = setups.AddSetup("Demo setup");
        // Binds the version to a published version of a setup that exists, so the switch has a
        // setup to apply; the single Applied entry records it together with "local".
        var setup = new SetupRef(setupId, setups.PublishVersion(setupId));
        var recipe = await host.CreateRecipeAsync("A");
        await host.SaveVersionAsync(recipe.RecipeId, TwoSteps, setup);
        var published = new List<string>();
        // Subscribed before the switch so that its RecipeChangedEvent is captured.
        host.Get<IEventAggregator>().GetEvent<PubSubEvent<RecipeChangedEvent>>().Subscribe(e => published.Add(e.RecipeName));

        var result = await host.Get<DefaultRecipeManager>().SwitchRecipeAsync("A");

        Assert.True(result.Success);
        Assert.Equal((setup, "local"), Assert.Single(setups.Applied));
        Assert.Equal(180.0, Value(host, "Recipe/Chamber/Temperature"));
        Assert.Equal(60.0, Value(host, "Recipe/Duration"));
        Assert.Equal(false, Value(host, "Recipe/GasOn"));
        Assert.Equal("A", host.Get<DefaultRecipeManager>().CurrentRecipeName);
        Assert.Equal(new[] { "A" }, published);
        var audit = Assert.Single(host.Get<AuditLogStub>().Entries);
        Assert.Equal(("Recipe.Switch", "A", AuditResult.Success), (audit.Action, audit.Target, audit.Result));
    }

    [Fact]
    public async Task Switch_failures_are_audited_and_leave_variables_and_last_recipe_alone()
    {
        using var host = await StartAsync();
        var manager = host.Get<DefaultRecipeManager>();
        await host.CreateRecipeAsync("A", OneStep);
        Assert.True((await manager.SwitchRecipeAsync("A")).Success);
        var refused = await host.CreateRecipeAsync("Refused");
        // Points at a random setup id that was never added, which the setup service refuses,
        // producing RCP.SETUP.APPLY_REFUSED.
        await host.SaveVersionAsync(refused.RecipeId, TwoSteps, new SetupRef(Guid.NewGuid(), 3));

        var unknown = await manager.SwitchRecipeAsync("Nope");
        var setupFailed = await manager.SwitchRecipeAsync("Refused");

        Assert.Equal("RCP.RECIPE.NOT_FOUND", unknown.ErrorCode);
        Assert.False(setupFailed.Success);
        Assert.Equal("RCP.SETUP.APPLY_REFUSED", setupFailed.ErrorCode);
        Assert.Equal(90.0, Value(host, "Recipe/Chamber/Temperature"));
        Assert.Equal("A", manager.CurrentRecipeName);
        var audits = host.Get<AuditLogStub>().Entries;
        // One success from the first switch to A, then one failure per failed switch in call
        // order, so audits[2] belongs to the refused setup.
        Assert.Equal(new[] { AuditResult.Success, AuditResult.Failure, AuditResult.Failure }, audits.Select(a => a.Result));
        Assert.Equal("RCP.SETUP.APPLY_REFUSED", audits[2].Context["ErrorCode"]);
        // The restart shows that the failed switches did not overwrite the remembered recipe on
        // disk either.
        using var restarted = host.Restart();
        await restarted.Get<IRecipeVariableBinding>().RegisterAllRecipeVariablesAsync();
        await RecipeHost.RunFlowNodeAsync(restarted.Get<IServiceProvider>(), "Recipe.RestoreLast");
        Assert.Equal("A", restarted.Get<DefaultRecipeManager>().CurrentRecipeName);
    }

    [Fact]
    public async Task A_refused_variable_write_undoes_the_writes_before_it()
    {
        using var host = await StartAsync();
        var manager = host.Get<DefaultRecipeManager>();
        await host.CreateRecipeAsync("A", OneStep);
        await host.CreateRecipeAsync("B", TwoSteps);
        await manager.SwitchRecipeAsync("A");
        // Re-registering GasOn as read-only makes B's GasOn write fail, so the Temperature and
        // Duration writes made before it must return to A's 90 and 10.
        host.Get<VariableTable>().Register(new VariableDef { Path = "Recipe/GasOn", Type = VarType.Bool, Access = VarAccess.ReadOnly });

        var result = await manager.SwitchRecipeAsync("B");

        Assert.Equal("RCP.VARIABLE.APPLY_FAILED", result.ErrorCode);
        Assert.Equal(90.0, Value(host, "Recipe/Chamber/Temperature"));
        Assert.Equal(10.0, Value(host, "Recipe/Duration"));
        Assert.Equal("A", manager.CurrentRecipeName);
    }

    [Fact]
    public async Task RestoreLast_node_restores_the_recorded_recipe_after_a_restart()
    {
        using var host = await StartAsync();
        await host.CreateRecipeAsync("A", OneStep);
        await host.CreateRecipeAsync("B", TwoSteps);
        await host.Get<DefaultRecipeManager>().SwitchRecipeAsync("B");
        using var restarted = host.Restart();
        await restarted.Get<IRecipeVariableBinding>().RegisterAllRecipeVariablesAsync();

        var result = await RecipeHost.RunFlowNodeAsync(restarted.Get<IServiceProvider>(), "Recipe.RestoreLast");

        Assert.True(result.IsSuccess);
        Assert.Equal("B", restarted.Get<DefaultRecipeManager>().CurrentRecipeName);
        // 180 is B's last-step temperature, showing that the restore re-applies the variables and
        // does not just set the name.
        Assert.Equal(180.0, Value(restarted, "Recipe/Chamber/Temperature"));
    }

    /// <summary>
    /// With no record, zero or two recipes leave no current recipe while a single recipe is chosen;
    /// the node reports success in every case.
    /// </summary>
    [Theory]
    [InlineData(new string[0], null)]
    [InlineData(new[] { "Only" }, "Only")]
    [InlineData(new[] { "One", "Two" }, null)]
    public async Task RestoreLast_without_a_record_picks_only_an_unambiguous_recipe(string[] names, string? expected)
    {
        using var host = await StartAsync();
        foreach (var name in names)
            await host.CreateRecipeAsync(name, OneStep);

        var result = await RecipeHost.RunFlowNodeAsync(host.Get<IServiceProvider>(), "Recipe.RestoreLast");

        Assert.True(result.IsSuccess);
        Assert.Equal(expected, host.Get<DefaultRecipeManager>().CurrentRecipeName);
    }

    [Fact]
    public async Task RestoreLast_reports_failure_when_the_recorded_recipe_cannot_be_switched()
    {
        using var host = await StartAsync();
        // Writes a last-recipe record that names a recipe which does not exist, so the restore's
        // switch fails and no current recipe is set.
        host.Get<IJsonStore>().WriteAtomic(host.Get<RecipeStoragePathService>().LastRecipePath(), new { RecipeName = "Gone" });

        var result = await RecipeHost.RunFlowNodeAsync(host.Get<IServiceProvider>(), "Recipe.RestoreLast");

        Assert.False(result.IsSuccess);
        Assert.Null(host.Get<DefaultRecipeManager>().CurrentRecipeName);
    }
}
