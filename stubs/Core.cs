// Stand-in for the host's core services: the JSON store and file storage rooted at a data folder,
// a line log, security (one current user with a set of permissions), an audit log kept in a list,
// the App.json config reader, toasts, and the resource picker contracts.
using System.IO;
using Newtonsoft.Json;
using Prism.Events;

namespace SDM.Core.Abstractions
{
    public interface IJsonStore
    {
        T? ReadOrDefault<T>(string path);
        void WriteAtomic<T>(string path, T value);
    }

    public interface IFileStorageService
    {
        bool Exists(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string text);
    }

    public interface ILogService
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception? exception = null);
    }

    public sealed class SecurityUser
    {
        public string Username { get; set; } = string.Empty;
    }

    public interface ISecurityService
    {
        SecurityUser? CurrentUser { get; }
        bool HasPermission(string permission);
    }

    public enum AuditResult
    {
        Success,
        Failure,
        Blocked,
    }

    public sealed class SecurityAuditEntry
    {
        public string Username { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string Target { get; set; } = string.Empty;
        public AuditResult Result { get; set; }
        public string Detail { get; set; } = string.Empty;
        public Dictionary<string, object?> Context { get; set; } = new();
    }

    public interface ISecurityAuditService
    {
        void Log(SecurityAuditEntry entry);
    }

    /// <summary>Stand-in JSON store and file storage: relative paths resolve under the data folder.</summary>
    public sealed class DataFolderStore : IJsonStore, IFileStorageService
    {
        public DataFolderStore(string dataFolder) => DataFolder = Path.GetFullPath(dataFolder);

        public string DataFolder { get; }

        public string Resolve(string path) => Path.IsPathRooted(path) ? path : Path.Combine(DataFolder, path);

        public T? ReadOrDefault<T>(string path)
        {
            var full = Resolve(path);
            return File.Exists(full) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(full)) : default;
        }

        public void WriteAtomic<T>(string path, T value)
        {
            var full = Resolve(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            var temp = full + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(value, Formatting.Indented));
            File.Move(temp, full, overwrite: true);
        }

        public bool Exists(string path) => File.Exists(Resolve(path));

        public string ReadAllText(string path) => File.ReadAllText(Resolve(path));

        public void WriteAllText(string path, string text)
        {
            var full = Resolve(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
        }
    }

    /// <summary>Stand-in log: writes one line per message.</summary>
    public sealed class LineLogService : ILogService
    {
        private readonly TextWriter _writer;

        public LineLogService(TextWriter writer) => _writer = writer;

        public void Info(string message) => _writer.WriteLine("INFO  " + message);
        public void Warn(string message) => _writer.WriteLine("WARN  " + message);
        public void Error(string message, Exception? exception = null)
            => _writer.WriteLine("ERROR " + message + (exception is null ? string.Empty : " | " + exception.Message));
    }

    /// <summary>Stand-in security: one current user and the permissions it holds.</summary>
    public sealed class SecurityServiceStub : ISecurityService
    {
        public SecurityUser? CurrentUser { get; set; }
        public HashSet<string> Permissions { get; } = new(StringComparer.Ordinal);

        public bool HasPermission(string permission) => CurrentUser is not null && Permissions.Contains(permission);
    }

    /// <summary>Stand-in audit log: entries kept in a list.</summary>
    public sealed class AuditLogStub : ISecurityAuditService
    {
        public List<SecurityAuditEntry> Entries { get; } = new();

        public void Log(SecurityAuditEntry entry) => Entries.Add(entry);
    }
}

namespace SDM.Core.Security
{
    /// <summary>Marks a view-model method as a command gated by a permission.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PermissionCommandAttribute : Attribute
    {
        public PermissionCommandAttribute(string permission) => Permission = permission;

        public string Permission { get; }
        public bool RequireJustification { get; set; }
    }

    /// <summary>Marks a command that needs no permission, with the reason.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NoPermissionAttribute : Attribute
    {
        public NoPermissionAttribute(string reason) => Reason = reason;

        public string Reason { get; }
    }
}

namespace SDM.Core.Cfg
{
    public enum CfgScope
    {
        Machine,
    }

    public interface ICfgFile
    {
        T? Load<T>(string fileName, CfgScope scope) where T : class;
    }

    /// <summary>Stand-in config reader: JSON files under a config folder.</summary>
    public sealed class CfgFolder : ICfgFile
    {
        private readonly string _folder;

        public CfgFolder(string folder) => _folder = folder;

        public T? Load<T>(string fileName, CfgScope scope) where T : class
        {
            var path = Path.Combine(_folder, fileName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
        }
    }
}

namespace SDM.Core.Cfg.Options
{
    /// <summary>The host's App.json.</summary>
    public sealed class AppOptions
    {
        public string? CurrentMachineType { get; set; }
    }
}

namespace SDM.Core.Events
{
    public enum ToastLevel
    {
        Success,
        Warning,
        Error,
    }

    public sealed record ToastMessage(string Message, ToastLevel Level, int DurationMs);

    public static class ToastExtensions
    {
        /// <summary>Publishes a toast through the event aggregator.</summary>
        public static void PublishToast(this IEventAggregator events, string message, ToastLevel level, int durationMs)
            => events.GetEvent<PubSubEvent<ToastMessage>>().Publish(new ToastMessage(message, level, durationMs));
    }
}

namespace SDM.Core.Resources
{
    public sealed class ResourceSelectionItem
    {
        public string Path { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string SourceId { get; set; } = string.Empty;
        public string SourceDisplayName { get; set; } = string.Empty;
        public string TypeId { get; set; } = string.Empty;
        public string TypeDisplayName { get; set; } = string.Empty;
        public string GroupPath { get; set; } = string.Empty;
        public bool IsMissing { get; set; }
    }

    public sealed class ResourceSelectionRequest
    {
        public string Title { get; set; } = string.Empty;
        public bool AllowEmpty { get; set; }
        public List<ResourceSelectionItem> Items { get; set; } = new();
        public IReadOnlyList<string> CurrentPaths { get; set; } = Array.Empty<string>();
    }

    /// <summary>A finished pick; a null SelectedItem means the user chose "empty".</summary>
    public sealed record ResourceSelectionResult(ResourceSelectionItem? SelectedItem);

    public interface IResourceSelectionService
    {
        ResourceSelectionResult? Select(ResourceSelectionRequest request);
    }

    /// <summary>Stand-in resource picker: returns what its Answer gives; with none, the pick is cancelled.</summary>
    public sealed class ResourceSelectionStub : IResourceSelectionService
    {
        public Func<ResourceSelectionRequest, ResourceSelectionResult?>? Answer { get; set; }

        public ResourceSelectionResult? Select(ResourceSelectionRequest request) => Answer?.Invoke(request);
    }
}
