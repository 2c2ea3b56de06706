/*
 * Flow-engine action node that restores the last recipe through DefaultRecipeManager and turns the
 * outcome into a flow result. Completion gives Success, any error gives a Failure with a fixed
 * operator message, and a cancellation requested through the token propagates.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Flow.Abstractions;
using SDM.Flow.Models;
using SDM.Plugin.SDK.Registration;
using Plugin.Platform.Recipe.Services;

namespace Plugin.Platform.Recipe.Nodes;

/// <summary>
/// 流程引擎节点：恢复上次配方。
/// </summary>
[FlowNode("Recipe.RestoreLast", SDM.Flow.Abstractions.FlowNodeGroup.Action, "恢复上次配方",
    Icon = "Recipe", IconAsset = "NodeAction.png")]
[Transient]
public sealed class RestoreLastRecipeNode : FlowNodeBase
{
    private readonly DefaultRecipeManager _restorer;

    public RestoreLastRecipeNode(
        DefaultRecipeManager restorer,
        ILogService? logger = null)
        : base(logger)
    {
        _restorer = restorer ?? throw new ArgumentNullException(nameof(restorer));
        Name = "恢复上次配方";
    }

    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        try
        {
            await _restorer.RestoreLastRecipeAsync(ct).ConfigureAwait(false);
            Logger?.Info("软件启动：上次配方已恢复。");
            return Success();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;  // 取消必须重新抛出
        }
        catch (Exception ex)
        {
            // An OperationCanceledException raised while ct is not cancelled also lands here and
            // is reported as a failure rather than rethrown.
            Logger?.Error("软件启动恢复配方失败: " + ex.Message, ex);
            // The exception detail goes only to the log, so a load error reaches the flow as a
            // Failure result, not as an exception.
            return Failure("换方未生效：上次配方未能加载，请检查 Setup 与点位修订是否一致。");
        }
    }
}
