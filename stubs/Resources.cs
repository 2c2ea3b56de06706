// Stand-in for the host's system-resource browser contracts and the trajectory editor contract.
namespace SDM.Resources.Models
{
    public enum ResourceNodeKind
    {
        Folder,
        Recipe,
    }

    public sealed class ResourceVariable
    {
        public string Name { get; set; } = string.Empty;
        public string? DataType { get; set; }
        public bool IsReadOnly { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string? Description { get; set; }
    }

    public sealed class SystemResourceNode
    {
        public string BrowseName { get; set; } = string.Empty;
        public ResourceNodeKind Kind { get; set; }
        public List<SystemResourceNode> Children { get; } = new();
        public List<ResourceVariable> Variables { get; } = new();
    }
}

namespace SDM.Resources.Abstractions
{
    using SDM.Resources.Models;

    public interface ISystemResourceProvider
    {
        string Name { get; }
        void SubscribeResourcesChanged(Action handler);
        void UnsubscribeResourcesChanged(Action handler);
        Task<IReadOnlyList<SystemResourceNode>> GetResourcesAsync(CancellationToken cancellationToken = default);
    }
}

namespace SDM.Foundation.Contracts
{
    public interface ITrajectoryEditorProvider
    {
    }
}
