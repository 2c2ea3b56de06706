// Stand-in for the host's equipment SDK: machine recipe layout contracts and their JSON form, the
// device tree, the operation gate and the hardware endpoint directory, with plain working stand-ins.
using Newtonsoft.Json.Linq;

namespace SDM.Equipment.Recipes
{
    public sealed class RecipeItemInfo
    {
        public string Key { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string Unit { get; init; } = string.Empty;
        public int Order { get; init; }
        public bool ReadOnly { get; init; }
        public double? Min { get; init; }
        public double? Max { get; init; }
        public Type ValueType { get; init; } = typeof(string);
    }

    public sealed class RecipePartInfo
    {
        public string Key { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public int Order { get; init; }
    }

    /// <summary>One node of a machine recipe layout: items (values) and nested parts.</summary>
    public interface IRecipeNode
    {
        IReadOnlyList<RecipeItemInfo> RecipeItems { get; }
        IReadOnlyList<RecipePartInfo> RecipeParts { get; }
        object? GetRecipeItem(int index);
        void SetRecipeItem(int index, object? value);
        IRecipeNode GetRecipePart(int index);
    }

    /// <summary>Handed in by a machine plug-in: the step layout of one machine type.</summary>
    public interface IMachineRecipeProvider
    {
        string MachineId { get; }
        IRecipeNode CreateRecipe();
    }

    /// <summary>A node's JSON form: items by key (enums by name), parts as nested objects.</summary>
    public static class RecipeJson
    {
        public static string Serialize(IRecipeNode node) => ToJObject(node).ToString(Newtonsoft.Json.Formatting.None);

        public static void Populate(IRecipeNode node, string json) => Populate(node, JObject.Parse(json));

        private static JObject ToJObject(IRecipeNode node)
        {
            var result = new JObject();
            for (var i = 0; i < node.RecipeItems.Count; i++)
                result[node.RecipeItems[i].Key] = node.GetRecipeItem(i) switch
                {
                    null => JValue.CreateNull(),
                    Enum value => new JValue(value.ToString()),
                    var value => JToken.FromObject(value),
                };
            for (var i = 0; i < node.RecipeParts.Count; i++)
                result[node.RecipeParts[i].Key] = ToJObject(node.GetRecipePart(i));
            return result;
        }

        private static void Populate(IRecipeNode node, JObject json)
        {
            for (var i = 0; i < node.RecipeItems.Count; i++)
            {
                var item = node.RecipeItems[i];
                if (json.TryGetValue(item.Key, out var token))
                    node.SetRecipeItem(i, token.Type == JTokenType.Null ? null : token.ToObject(item.ValueType));
            }

            for (var i = 0; i < node.RecipeParts.Count; i++)
            {
                if (json[node.RecipeParts[i].Key] is JObject part)
                    Populate(node.GetRecipePart(i), part);
            }
        }
    }
}

namespace SDM.Equipment.Parts
{
    public sealed class DevicePart
    {
        public string Id { get; init; } = string.Empty;
    }

    public interface IDevicePartTree
    {
        DevicePart Current { get; }
    }
}

namespace SDM.Equipment.Operation
{
    public enum OperationCommand
    {
        RecipeWrite,
    }

    public enum CommandSource
    {
        Hmi,
    }

    public sealed record OperationDecision(bool Allowed, string ReasonCode, string Message);

    public interface IOperationGate
    {
        OperationDecision CanExecute(OperationCommand command, CommandSource source);
    }

    /// <summary>Stand-in operation gate: allows every command that is not blocked.</summary>
    public sealed class OperationGate : IOperationGate
    {
        public HashSet<OperationCommand> Blocked { get; } = new();

        public OperationDecision CanExecute(OperationCommand command, CommandSource source)
            => Blocked.Contains(command)
                ? new OperationDecision(false, "BLOCKED", $"{command} is blocked in the current machine state.")
                : new OperationDecision(true, string.Empty, string.Empty);
    }
}

namespace SDM.Equipment.Abstractions
{
    public enum EndpointKind
    {
        DigitalOutput,
        AnalogOutput,
    }

    public sealed record EndpointEntry(string Key, string Name, EndpointKind Kind);

    public interface IHardwareHandle
    {
    }

    public interface IEndpointDirectory
    {
        IEnumerable<EndpointEntry> Entries { get; }
        IHardwareHandle Do(string path);
        IHardwareHandle Ao(string path);
    }

    /// <summary>Stand-in endpoint directory over a fixed list of endpoints.</summary>
    public sealed class EndpointDirectory : IEndpointDirectory
    {
        public EndpointDirectory(IEnumerable<EndpointEntry> entries) => Entries = entries.ToList();

        public IEnumerable<EndpointEntry> Entries { get; }

        public IHardwareHandle Do(string path) => Find(path, EndpointKind.DigitalOutput);

        public IHardwareHandle Ao(string path) => Find(path, EndpointKind.AnalogOutput);

        private Handle Find(string path, EndpointKind kind)
            => Entries.FirstOrDefault(e => e.Kind == kind && string.Equals(e.Key, path, StringComparison.OrdinalIgnoreCase)) is { } entry
                ? new Handle(entry)
                : throw new KeyNotFoundException($"No {kind} endpoint '{path}'.");

        private sealed record Handle(EndpointEntry Entry) : IHardwareHandle;
    }
}
