// Stand-in for the host's motion setups: setup references, queries, the setup service contract and an
// in-memory setup service with versions that applies a SetupRef (unknown setups or versions are refused).
namespace SDM.Motion.Models
{
    /// <summary>A frozen reference to one published version of a setup.</summary>
    public sealed record SetupRef(Guid SetupId, int VersionNo)
    {
        public override string ToString() => $"{SetupId:D} v{VersionNo}";
    }

    public sealed record SetupQuery(string EquipmentId, string SearchText, bool IncludeInactive);

    public sealed record SetupInfo(Guid SetupId, string Name, string EquipmentId);

    public sealed record SetupVersionInfo(int VersionNo, DateTime PublishedAt);

    public sealed record SetupApplyResult(bool Applied, string Message);
}

namespace SDM.Motion.Abstractions
{
    using SDM.Motion.Models;

    public interface ISetupService
    {
        Task<IReadOnlyList<SetupInfo>> ListSetupsAsync(SetupQuery query, CancellationToken cancellationToken = default);
        /// <summary>Versions in ascending number.</summary>
        Task<IReadOnlyList<SetupVersionInfo>> GetSetupVersionsAsync(Guid setupId, CancellationToken cancellationToken = default);
        /// <summary>Applies one setup version to the equipment; an unknown setup or version is refused.</summary>
        Task<SetupApplyResult> ApplySetupAsync(SetupRef setup, string equipmentId, CancellationToken cancellationToken = default);
    }

    /// <summary>Stand-in setup service: setups and their versions held in memory.</summary>
    public sealed class InMemorySetupService : ISetupService
    {
        private readonly List<SetupInfo> _setups = new();
        private readonly Dictionary<Guid, List<SetupVersionInfo>> _versions = new();

        /// <summary>What was applied, in order.</summary>
        public List<(SetupRef Setup, string EquipmentId)> Applied { get; } = new();

        public Guid AddSetup(string name, string equipmentId = "local")
        {
            var id = Guid.NewGuid();
            _setups.Add(new SetupInfo(id, name, equipmentId));
            _versions[id] = new List<SetupVersionInfo>();
            return id;
        }

        public int PublishVersion(Guid setupId)
        {
            var versions = _versions[setupId];
            var next = new SetupVersionInfo(versions.Count + 1, DateTime.Now);
            versions.Add(next);
            return next.VersionNo;
        }

        public Task<IReadOnlyList<SetupInfo>> ListSetupsAsync(SetupQuery query, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<SetupInfo>>(_setups
                .Where(s => string.Equals(s.EquipmentId, query.EquipmentId, StringComparison.OrdinalIgnoreCase))
                .Where(s => string.IsNullOrEmpty(query.SearchText) || s.Name.Contains(query.SearchText, StringComparison.OrdinalIgnoreCase))
                .ToList());

        public Task<IReadOnlyList<SetupVersionInfo>> GetSetupVersionsAsync(Guid setupId, CancellationToken cancellationToken = default)
            => Task.FromResult<IReadOnlyList<SetupVersionInfo>>(
                _versions.TryGetValue(setupId, out var versions) ? versions.ToList() : new List<SetupVersionInfo>());

        public Task<SetupApplyResult> ApplySetupAsync(SetupRef setup, string equipmentId, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!_versions.TryGetValue(setup.SetupId, out var versions))
                return Task.FromResult(new SetupApplyResult(false, $"Unknown setup {setup.SetupId:D}."));
            if (versions.All(v => v.VersionNo != setup.VersionNo))
                return Task.FromResult(new SetupApplyResult(false, $"Setup {setup.SetupId:D} has no version {setup.VersionNo}."));
            Applied.Add((setup, equipmentId));
            return Task.FromResult(new SetupApplyResult(true, string.Empty));
        }
    }
}
