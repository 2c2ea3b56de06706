/*
 * Builds a dependency container that runs the recipe plug-in outside its usual host, and runs its
 * flow nodes from that container. BuildServices creates the data and config folders and seeds
 * App.json if it is missing. It then registers the file store, logger, variable table, config
 * folder, event aggregator, setup service, a fixed endpoint list, operation gate, security with an
 * operator user, the dialog and selection services, the sample profile and the machine provider.
 * Last, it adds every marked class of the plug-in assembly. RunFlowNodeAsync needs that container:
 * it finds a node type by its attribute id, resolves it and executes it. The caller owns the
 * returned ServiceProvider and must dispose it.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Plugin.Platform.Recipe.Services;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Resources;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Operation;
using SDM.Equipment.Recipes;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.Recipe;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Mvvm;
using SDM.Variable.Abstractions;

namespace Plugin.Platform.Recipe.Example;

/// <summary>
/// Does the host's part at start-up: builds the container with the host's (stand-in) services, registers
/// the plug-in's marked classes, hands in the sample recipe profile and machine layout, and runs flow nodes.
/// </summary>
public static class RecipeHost
{
    /// <summary>
    /// Both plug-in registration and the flow-node lookup scan this same assembly, so any node
    /// found by id is also one the container was given.
    /// </summary>
    public static Assembly PluginAssembly => typeof(DefaultRecipeManager).Assembly;

    public static ServiceProvider BuildServices(string dataFolder, string configFolder, TextWriter log)
    {
        Directory.CreateDirectory(dataFolder);
        Directory.CreateDirectory(configFolder);
        var appJson = Path.Combine(configFolder, "App.json");
        // Written only when absent, so an existing App.json is never overwritten; the machine type
        // it names matches SampleMachineRecipeProvider.MachineId.
        if (!File.Exists(appJson))
            File.WriteAllText(appJson, JsonConvert.SerializeObject(new { CurrentMachineType = SampleMachineRecipeProvider.DemoMachineId }));

        var logger = new LineLogService(log);
        // A static assignment, so each BuildServices call replaces the logger set by the previous
        // one.
        AsyncUi.Logger = logger;
        var store = new DataFolderStore(dataFolder);
        var variables = new VariableTable();
        var security = new SecurityServiceStub { CurrentUser = new SecurityUser { Username = "operator" } };
        // Grants the operator four permissions: create, edit and delete recipes, and configure
        // safety.
        security.Permissions.UnionWith(new[] { "Recipe.Create", "Recipe.Edit", "Recipe.Delete", "Safety.Config" });

        var services = new ServiceCollection();
        // The one store instance is registered under its concrete type and two interfaces, so all
        // three resolve to the same object.
        services.AddSingleton(store).AddSingleton<IJsonStore>(store).AddSingleton<IFileStorageService>(store);
        services.AddSingleton<ILogService>(logger);
        services.AddSingleton(variables).AddSingleton<IVariableService>(variables).AddSingleton<IVariableEditor>(variables);
        services.AddSingleton<ICfgFile>(new CfgFolder(configFolder));
        services.AddSingleton<IEventAggregator, EventAggregator>();
        // The factory forwards the interface to the concrete singleton; a plain interface-to-type
        // registration would create a second, separate instance.
        services.AddSingleton<InMemorySetupService>().AddSingleton<ISetupService>(sp => sp.GetRequiredService<InMemorySetupService>());
        services.AddSingleton<IEndpointDirectory>(new EndpointDirectory(new[]
        {
            new EndpointEntry("DO:Heater.Enable", "Heater enable", EndpointKind.DigitalOutput),
            new EndpointEntry("DO:Gas.Valve", "Gas valve", EndpointKind.DigitalOutput),
            new EndpointEntry("AO:Heater.Power", "Heater power", EndpointKind.AnalogOutput),
        }));
        services.AddSingleton<OperationGate>().AddSingleton<IOperationGate>(sp => sp.GetRequiredService<OperationGate>());
        services.AddSingleton(security).AddSingleton<ISecurityService>(security);
        services.AddSingleton<AuditLogStub>().AddSingleton<ISecurityAuditService>(sp => sp.GetRequiredService<AuditLogStub>());
        services.AddSingleton<DialogServiceStub>().AddSingleton<IDialogService>(sp => sp.GetRequiredService<DialogServiceStub>());
        services.AddSingleton<InputDialogStub>().AddSingleton<IInputDialogService>(sp => sp.GetRequiredService<InputDialogStub>());
        services.AddSingleton<FileDialogStub>().AddSingleton<IFileDialogService>(sp => sp.GetRequiredService<FileDialogStub>());
        services.AddSingleton<ResourceSelectionStub>().AddSingleton<IResourceSelectionService>(sp => sp.GetRequiredService<ResourceSelectionStub>());
        services.AddSingleton<VariableSelectionStub>().AddSingleton<IVariableSelectionService>(sp => sp.GetRequiredService<VariableSelectionStub>());
        services.AddSingleton<IRecipeProfileDef>(new SampleRecipeProfile());
        services.AddSingleton<IMachineRecipeProvider, SampleMachineRecipeProvider>();
        // Registered after the host services; if the plug-in adds any of the same service types, a
        // single resolve returns the later registration.
        services.AddPluginServices(PluginAssembly);
        return services.BuildServiceProvider();
    }

    /// <summary>Runs the plug-in's flow node with the given id, as the host's flow engine does.</summary>
    public static Task<FlowNodeResult> RunFlowNodeAsync(IServiceProvider services, string nodeId, CancellationToken ct = default)
    {
        // Single throws InvalidOperationException when no type, or more than one type, carries a
        // FlowNodeAttribute with this id.
        var nodeType = PluginRegistration.LoadableTypes(PluginAssembly)
            .Single(type => type.GetCustomAttribute<FlowNodeAttribute>()?.Id == nodeId);
        // Throws if the node type was not registered; the cast requires the type to derive from
        // FlowNodeBase.
        var node = (FlowNodeBase)services.GetRequiredService(nodeType);
        // A fresh FlowContext is used for each run, so no context state carries over between runs.
        return node.ExecuteAsync(new FlowContext(), ct);
    }
}
