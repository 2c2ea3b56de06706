// Stand-in for the host's variable system: variable paths and definitions, the variable service
// contracts, an in-memory variable table (register, get, set with verdicts, definitions, ids) and a
// variable picker that answers only what a test or the example gives it.
using System.ComponentModel;
using System.Globalization;
using SDM.Core.Resources;

namespace SDM.Variable.Models
{
    /// <summary>A variable path such as "Recipe/Temp": a value type over its text.</summary>
    [TypeConverter(typeof(VariablePathConverter))]
    public readonly struct VariablePath : IEquatable<VariablePath>
    {
        private readonly string? _value;

        public VariablePath(string value) => _value = value;

        public static VariablePath Empty => default;
        public string Value => _value ?? string.Empty;
        public bool IsEmpty => string.IsNullOrEmpty(_value);

        public static VariablePath From(string? text) => string.IsNullOrWhiteSpace(text) ? Empty : new VariablePath(text.Trim());

        public static string ExtractLeaf(string path)
        {
            var slash = path.LastIndexOf('/');
            return slash < 0 ? path : path[(slash + 1)..];
        }

        public static string? ExtractGroupPath(string path)
        {
            var slash = path.LastIndexOf('/');
            return slash <= 0 ? null : path[..slash];
        }

        public bool Equals(VariablePath other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public override bool Equals(object? obj) => obj is VariablePath other && Equals(other);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
        public override string ToString() => Value;
        public static bool operator ==(VariablePath left, VariablePath right) => left.Equals(right);
        public static bool operator !=(VariablePath left, VariablePath right) => !left.Equals(right);
    }

    public sealed class VariablePathConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
            => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
            => value is string text ? VariablePath.From(text) : base.ConvertFrom(context, culture, value);

        public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
            => destinationType == typeof(string) && value is VariablePath path ? path.Value : base.ConvertTo(context, culture, value, destinationType);
    }

    public enum VarType
    {
        Bool,
        Short,
        Int,
        Double,
        String,
    }

    public enum VarSource
    {
        Config,
    }

    public enum VarAccess
    {
        ReadWrite,
        ReadOnly,
    }

    public sealed class VariableDef
    {
        public string Path { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public VarType Type { get; set; }
        public VarSource Source { get; set; }
        public VarAccess Access { get; set; }
    }

    public readonly record struct VariableSnapshot(Guid Id, string Path, object? Value);

    public sealed record WriteOrigin(string Source);

    public enum WriteVerdict
    {
        Ok,
        Unchanged,
        EchoedFromSource,
        Rejected,
        NotFound,
    }

    public sealed record WriteResult(WriteVerdict Verdict);
}

namespace SDM.Variable.Abstractions
{
    using SDM.Variable.Models;

    public interface IVariableService
    {
        VariableSnapshot? Get(string path);
        VariableSnapshot? GetById(Guid id);
        IEnumerable<VariableSnapshot> GetAll();
        VariableDef? GetDef(string path);
        WriteResult Set(string path, object? value, WriteOrigin origin);
    }

    public interface IVariableEditor
    {
        void Register(VariableDef definition);
    }

    public sealed class VariableSelectionRequest
    {
        public string Title { get; set; } = string.Empty;
        public bool IncludeGlobalVariables { get; set; }
        public bool IncludeReadOnly { get; set; }
        public bool AllowEmpty { get; set; }
        public List<ResourceSelectionItem> AdditionalItems { get; set; } = new();
        public IReadOnlyList<string> CurrentPaths { get; set; } = Array.Empty<string>();
    }

    public interface IVariableSelectionService
    {
        ResourceSelectionResult? Select(VariableSelectionRequest request);
    }

    /// <summary>Stand-in variable picker: returns what its Answer gives; with none, the pick is cancelled.</summary>
    public sealed class VariableSelectionStub : IVariableSelectionService
    {
        public Func<VariableSelectionRequest, ResourceSelectionResult?>? Answer { get; set; }

        public ResourceSelectionResult? Select(VariableSelectionRequest request) => Answer?.Invoke(request);
    }

    /// <summary>Stand-in for the host's variable table, held in memory.</summary>
    public sealed class VariableTable : IVariableService, IVariableEditor
    {
        private readonly Dictionary<string, (Guid Id, VariableDef Def, object? Value)> _items = new(StringComparer.OrdinalIgnoreCase);

        public void Register(VariableDef definition)
        {
            // Registering a path again replaces its definition and keeps its value. The id is derived
            // from the path, so a variable keeps its id across starts, as a host's does.
            var existing = _items.TryGetValue(definition.Path, out var item);
            var id = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(definition.Path.ToUpperInvariant())));
            _items[definition.Path] = (id, definition, existing ? item.Value : null);
        }

        public VariableSnapshot? Get(string path)
            => _items.TryGetValue(path, out var item) ? new VariableSnapshot(item.Id, item.Def.Path, item.Value) : null;

        public VariableSnapshot? GetById(Guid id)
            => GetAll().Where(v => v.Id == id).Select(v => (VariableSnapshot?)v).FirstOrDefault();

        public IEnumerable<VariableSnapshot> GetAll()
            => _items.Values.Select(item => new VariableSnapshot(item.Id, item.Def.Path, item.Value)).ToList();

        public VariableDef? GetDef(string path) => _items.TryGetValue(path, out var item) ? item.Def : null;

        public WriteResult Set(string path, object? value, WriteOrigin origin)
        {
            if (!_items.TryGetValue(path, out var item))
                return new WriteResult(WriteVerdict.NotFound);
            if (item.Def.Access == VarAccess.ReadOnly)
                return new WriteResult(WriteVerdict.Rejected);
            object? converted;
            try
            {
                converted = value is null ? null : item.Def.Type switch
                {
                    VarType.Bool => value is string text ? bool.Parse(text) : Convert.ToBoolean(value, CultureInfo.InvariantCulture),
                    VarType.Short => Convert.ToInt16(value, CultureInfo.InvariantCulture),
                    VarType.Int => Convert.ToInt32(value, CultureInfo.InvariantCulture),
                    VarType.Double => Convert.ToDouble(value, CultureInfo.InvariantCulture),
                    _ => Convert.ToString(value, CultureInfo.InvariantCulture)
                };
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
            {
                return new WriteResult(WriteVerdict.Rejected);
            }

            if (Equals(item.Value, converted))
                return new WriteResult(WriteVerdict.Unchanged);
            _items[path] = (item.Id, item.Def, converted);
            return new WriteResult(WriteVerdict.Ok);
        }
    }
}
