/*
 * Runs the recipe example from the command line. It takes the data and config folders from the
 * first two arguments, or defaults them under the current directory. It then builds the container,
 * registers the recipe variables, runs the Recipe.RestoreLast flow node and prints the node's
 * outcome and the current recipe name.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Recipe.Example;
using Plugin.Platform.Recipe.Services;
using SDM.Recipe.Abstractions;
using SDM.Variable.Abstractions;

// Usage: dotnet run --project examples -- [dataFolder] [configFolder]
var dataFolder = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "recipe-data");
var configFolder = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "recipe-config");

using var services = RecipeHost.BuildServices(dataFolder, configFolder, Console.Out);
await services.GetRequiredService<IRecipeVariableBinding>().RegisterAllRecipeVariablesAsync();
var result = await RecipeHost.RunFlowNodeAsync(services, "Recipe.RestoreLast");

Console.WriteLine($"Recipe.RestoreLast: {(result.IsSuccess ? "success" : "failure: " + result.Message)}");
Console.WriteLine($"Current recipe: {services.GetRequiredService<DefaultRecipeManager>().CurrentRecipeName ?? "(none)"}");
// Ordinal prefix matching and ordinal sorting keep the printed order independent of culture; a
// null value prints as (unset).
foreach (var variable in services.GetRequiredService<IVariableService>().GetAll()
             .Where(v => v.Path.StartsWith("Recipe/", StringComparison.Ordinal)).OrderBy(v => v.Path, StringComparer.Ordinal))
{
    Console.WriteLine($"  {variable.Path} = {variable.Value ?? "(unset)"}");
}
