// Stand-in for the host's flow engine SDK: the node base class, its context and result.
using SDM.Core.Abstractions;
using SDM.Flow.Models;

namespace SDM.Flow.Models
{
    public sealed record FlowNodeResult(bool IsSuccess, string Message);
}

namespace SDM.Flow.Abstractions
{
    public enum FlowNodeGroup
    {
        Action,
    }

    public interface IFlowContext
    {
    }

    public sealed class FlowContext : IFlowContext
    {
    }

    public abstract class FlowNodeBase
    {
        protected FlowNodeBase(ILogService? logger) => Logger = logger;

        protected ILogService? Logger { get; }

        public string Name { get; set; } = string.Empty;

        public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

        protected FlowNodeResult Success() => new(true, string.Empty);

        protected FlowNodeResult Failure(string message) => new(false, message);
    }
}
