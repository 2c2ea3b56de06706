/*
 * Gives the recipe plug-in's storage paths, each made by joining the fixed folder "Recipe" with a
 * file name. The results are relative, and the joining uses the platform's directory separator.
 */
using System.IO;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Recipe.Services;

/// <summary>
/// 配方插件的存储路径（相对路径，由宿主 JSON 存储解析到其数据目录下）。
/// </summary>
[Singleton]
public sealed class RecipeStoragePathService
{
    private const string Root = "Recipe";

    public string LastRecipePath() => Path.Combine(Root, "LastRecipe.json");

    public string FieldDictionaryPath() => Path.Combine(Root, "FieldDictionary.json");

    public string GroupsPath() => Path.Combine(Root, "Groups.json");

    public string KeyMappingsPath() => Path.Combine(Root, "KeyMappings.json");

    public string CapabilityPath() => Path.Combine(Root, "Capabilities.json");

    public string SafeShutdownPath() => Path.Combine(Root, "SafeShutdown.json");

    /// <summary>配方、版本与回收站的存储文档。</summary>
    public string WorkbenchPath() => Path.Combine(Root, "Workbench.json");
}
