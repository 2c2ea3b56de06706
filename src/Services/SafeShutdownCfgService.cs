/*
 * Reads the safe-shutdown configuration from the JSON store at the path the recipe storage path
 * service supplies, returning whatever ReadOrDefault yields; nothing is cached here, so each
 * GetCfg call goes to the store again.
 */
using SDM.Core.Abstractions;
using SDM.Process.Abstractions;
using SDM.Process.Models;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Recipe.Services;

/// <summary>
/// SafeShutdownCfg 配置读取实现。
/// </summary>
[Singleton<ISafeShutdownCfgService>]
internal sealed class SafeShutdownCfgService : ISafeShutdownCfgService
{
    private readonly IJsonStore _jsonStore;
    private readonly RecipeStoragePathService _pathService;
    public SafeShutdownCfgService(IJsonStore jsonStore, RecipeStoragePathService pathService)
    {
        _jsonStore = jsonStore;
        _pathService = pathService;
    }

    public SafeShutdownCfg GetCfg()
    {
        return _jsonStore.ReadOrDefault<SafeShutdownCfg>(_pathService.SafeShutdownPath());
    }
}
