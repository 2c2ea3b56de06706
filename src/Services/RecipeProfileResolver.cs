/*
 * Chooses the single recipe profile the plugin may use from every registered IRecipeProfileDef.
 * Exactly one registration makes it active, while zero or several leave it unset so that
 * RequireActive throws with the diagnostic text.
 */
using SDM.Plugin.SDK.Recipe;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Recipe.Services;

[Singleton<IRecipeProfileResolver>]
public sealed class RecipeProfileResolver : IRecipeProfileResolver
{
    private readonly IReadOnlyList<IRecipeProfileDef> _profiles;

    public RecipeProfileResolver(IEnumerable<IRecipeProfileDef> profiles)
    {
        // Sorting by PluginId case-insensitively gives the conflict message a stable plugin order.
        _profiles = profiles
            .OrderBy(profile => profile.PluginId, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (_profiles.Count == 1)
        {
            ActiveProfile = _profiles[0];
            Diagnostic = $"当前配方插件：{ActiveProfile.DisplayName} ({ActiveProfile.PluginId})";
        }
        else
        {
            Diagnostic = _profiles.Count == 0
                ? "当前机型未启用配方插件，请在行业包设置中选择一种配方。"
                : $"当前机型启用了 {_profiles.Count} 个配方插件，只允许启用一个："
                  + string.Join(", ", _profiles.Select(profile => profile.PluginId));
        }
    }

    public bool IsValid => ActiveProfile is not null;
    public IRecipeProfileDef? ActiveProfile { get; }

    public string Diagnostic { get; }

    public IRecipeProfileDef RequireActive()
    {
        return ActiveProfile ?? throw new InvalidOperationException(Diagnostic);
    }
}
