/*
 * Relays recipe-editor open requests and configuration-saved notifications to subscribers as plain
 * events, invoked synchronously on the calling thread.
 */
using System;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Platform.Recipe.Navigation;

/// <summary>
/// 配方管理与编辑之间的事件协调器。
/// </summary>
[Singleton<IRecipeEventCoordinator>]
public sealed class RecipeEventCoordinator : IRecipeEventCoordinator
{
    /// <summary>请求打开配方编辑器时触发，参数为目标配方 Id。</summary>
    public event Action<Guid>? OpenRecipeEditorRequested;

    /// <summary>配置保存后触发。</summary>
    public event Action? CfgSaved;

    public void RequestOpenRecipeEditor(Guid recipeId)
    {
        // An empty Id is dropped here, so editor subscribers never receive Guid.Empty.
        if (recipeId == Guid.Empty) return;
        OpenRecipeEditorRequested?.Invoke(recipeId);
    }

    public void NotifyCfgSaved()
    {
        CfgSaved?.Invoke();
    }
}
