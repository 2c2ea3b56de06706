using SDM.Recipe.Models;

namespace Plugin.Platform.Recipe.Services;

/// <summary>
/// 配方管理器：换方前应用配方版本绑定的设备预设（Setup）。
/// </summary>
public sealed partial class DefaultRecipeManager
{
    /// <summary>
    /// Applies the setup that the version binds, for the current equipment. A null version or a
    /// version with no bound setup is a success with nothing applied; any failure stops the switch
    /// before a <c>Recipe/*</c> variable is written.
    /// </summary>
    private async Task<SetupApplyOutcome> ApplyBoundSetupAsync(RecipeVersion? version, CancellationToken ct)
    {
        if (version?.Setup is not { } setup)
            return SetupApplyOutcome.Succeeded();

        if (_setupService is null)
            return SetupApplyOutcome.Failed("RCP.SETUP.SERVICE_UNAVAILABLE", $"配方绑定了设备预设 {setup}，但预设服务未加载。");

        try
        {
            var equipmentId = _deviceTree?.Current.Id ?? "local";
            var result = await _setupService.ApplySetupAsync(setup, equipmentId, ct);
            if (!result.Applied)
                return SetupApplyOutcome.Failed("RCP.SETUP.APPLY_REFUSED", $"设备预设 {setup} 应用被拒绝: {result.Message}");

            _logger?.Info($"换方已应用设备预设 {setup} (equipment={equipmentId})");
            return SetupApplyOutcome.Succeeded();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            return SetupApplyOutcome.Failed("RCP.SETUP.APPLY_FAILED", $"设备预设 {setup} 应用失败: {ex.Message}");
        }
    }
}
