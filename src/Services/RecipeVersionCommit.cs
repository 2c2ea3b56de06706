/*
 * Thin wrapper that checks the workbench for null and forwards every argument unchanged to its
 * SaveNewVersionAsync, returning that task directly; versioning, setup and profile handling all
 * happen inside the workbench.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Models;

namespace Plugin.Platform.Recipe.Services;

/// <summary>
/// 在配方工作台提交 JSON 版本的通用流程。
/// </summary>
internal static class RecipeVersionCommit
{
    public static Task<RecipeVersion> CommitAsync(IRecipeWorkbenchService workbench, Guid recipeId,
        string? changeNote, string? dataJson, SDM.Motion.Models.SetupRef? setup,
        RecipeProfileRef profileRef, Guid? processId, string createdBy,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workbench);
        return workbench.SaveNewVersionAsync(
            recipeId, changeNote, dataJson, setup, profileRef, processId, createdBy, cancellationToken);
    }
}
