// Stand-in for the host SDK's process models: recipe field keys and definitions, groups, key mappings,
// tool capabilities and the safe-shutdown configuration. Keys are value types written to JSON as text.
using System.ComponentModel;
using System.Globalization;
using SDM.Variable.Models;

namespace SDM.Process.Models
{
    /// <summary>A recipe field key: a value type over its text, ordered and compared ordinally.</summary>
    [TypeConverter(typeof(RecipeFieldKeyConverter))]
    public readonly struct RecipeFieldKey : IEquatable<RecipeFieldKey>, IComparable<RecipeFieldKey>, IComparable
    {
        private readonly string? _value;

        public RecipeFieldKey(string value) => _value = value;

        public string Value => _value ?? string.Empty;
        public bool IsEmpty => string.IsNullOrEmpty(_value);

        public static bool TryParse(string? text, out RecipeFieldKey key)
        {
            key = string.IsNullOrWhiteSpace(text) ? default : new RecipeFieldKey(text);
            return !key.IsEmpty;
        }

        public static RecipeFieldKey Parse(string text)
            => TryParse(text, out var key) ? key : throw new FormatException($"'{text}' is not a recipe field key.");

        public bool Equals(RecipeFieldKey other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
        public override bool Equals(object? obj) => obj is RecipeFieldKey other && Equals(other);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value);
        public int CompareTo(RecipeFieldKey other) => string.CompareOrdinal(Value, other.Value);
        public int CompareTo(object? obj) => obj is RecipeFieldKey other ? CompareTo(other) : 1;
        public override string ToString() => Value;
        public static bool operator ==(RecipeFieldKey left, RecipeFieldKey right) => left.Equals(right);
        public static bool operator !=(RecipeFieldKey left, RecipeFieldKey right) => !left.Equals(right);
    }

    public sealed class RecipeFieldKeyConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
            => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
            => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
            => value is string text ? (RecipeFieldKey.TryParse(text, out var key) ? key : default) : base.ConvertFrom(context, culture, value);

        public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
            => destinationType == typeof(string) && value is RecipeFieldKey key ? key.Value : base.ConvertTo(context, culture, value, destinationType);
    }

    /// <summary>The four core keys every recipe grid knows.</summary>
    public static class RecipeFieldKeys
    {
        public static readonly RecipeFieldKey Step = new("Step");
        public static readonly RecipeFieldKey Name = new("Name");
        public static readonly RecipeFieldKey Enabled = new("Enabled");
        public static readonly RecipeFieldKey Remarks = new("Remarks");
        public static readonly IReadOnlyList<RecipeFieldKey> All = new[] { Step, Name, Enabled, Remarks };
    }

    /// <summary>Where a field lives: the recipe root (edited by group) or once per process step.</summary>
    public enum KeyType
    {
        Common,
        Step,
    }

    public enum FieldType
    {
        String,
        Number,
        Boolean,
        Enum,
    }

    public enum RecipeFieldRole
    {
        Param,
        StepDuration,
    }

    /// <summary>One recipe field definition of the field dictionary.</summary>
    public sealed class RspCfgDef
    {
        public int GridOrder { get; set; }
        public RecipeFieldKey Key { get; set; }
        public RecipeFieldRole Role { get; set; }
        public VariablePath SetpointVariable { get; set; }
        public VariablePath ProcessValueVariable { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string DisplayNameEN { get; set; } = string.Empty;
        public KeyType StepKeyType { get; set; }
        public string Unit { get; set; } = string.Empty;
        public FieldType Type { get; set; }
        public int? Precision { get; set; }
        public double? MinValue { get; set; }
        public double? MaxValue { get; set; }
        public double? Step { get; set; }
        public double? StepTime { get; set; }
        public List<string>? EnumValues { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsRequired { get; set; }
        public bool IsSensitive { get; set; }
        public bool IsEnabled { get; set; }
        public string Description { get; set; } = string.Empty;
        public string DefaultValue { get; set; } = string.Empty;
        public string CurveColor { get; set; } = string.Empty;
    }

    public sealed class GroupDef
    {
        public string GroupId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int DisplayOrder { get; set; }
        public string Icon { get; set; } = string.Empty;
        public bool IsCollapsed { get; set; }
    }

    public sealed class KeyMapping
    {
        public List<string> VisibleGroups { get; set; } = new();
        public Dictionary<RecipeFieldKey, string> FieldOverrides { get; set; } = new();
    }

    public sealed class ToolCapability
    {
        public string ToolModel { get; set; } = string.Empty;
        public string Chamber { get; set; } = string.Empty;
    }

    public enum ShutdownActionType
    {
        DO,
        DA,
        Variable,
    }

    public sealed class SafeShutdownCfg
    {
        public bool IsEnabled { get; set; } = true;
        public List<SafeShutdownItem> Items { get; set; } = new();
    }

    public sealed class SafeShutdownItem
    {
        public string Name { get; set; } = string.Empty;
        public ShutdownActionType ActionType { get; set; }
        public string? HardwarePath { get; set; }
        public Guid VariableId { get; set; }
        public double SafeValue { get; set; }
        public bool IsEnabled { get; set; }
        public int Order { get; set; }
    }
}

namespace SDM.Process.Abstractions
{
    using SDM.Process.Models;

    public interface ISafeShutdownCfgService
    {
        SafeShutdownCfg GetCfg();
    }
}
