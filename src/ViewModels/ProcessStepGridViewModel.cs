/*
 * Backs an editable grid of recipe process steps in which each row is one field, each column one
 * step and each cell the step's value as text. Loading reads the ProcessSteps array of a JSON
 * document and builds rows either from the step keys of the field dictionary or, when a machine
 * recipe provider was given, from bindings collected once at construction from the machine recipe
 * tree with dot-separated storage paths. The rows are then placed under group nodes in Tree.
 * ApplyToJObject writes the cells back as a new ProcessSteps array, turning text into booleans or
 * numbers by field type. Insert, copy and delete change every row together, so all rows keep the
 * same cell count, and they raise StepsChanged, which cell edits also raise.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Platform.Recipe.Services;
using SDM.Core.Security;
using SDM.Equipment.Recipes;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Recipe.ViewModels
{
    public sealed partial class ProcessStepGridViewModel : ObservableObject
    {
        /// <summary>
        /// A load always yields at least this many steps, so a document with no ProcessSteps still
        /// shows one column of default values.
        /// </summary>
        private const int DefaultStepCount = 1;

        /// <summary>
        /// Used only to find each row's group id when building the tree; the dictionary passed to
        /// LoadFromDataJson supplies the row settings.
        /// </summary>
        private readonly IRecipeFieldDictionary _fieldDictionary;
        /// <summary>
        /// Built once in the constructor and never changed, so the choice between machine rows and
        /// dictionary rows holds for the whole life of this instance.
        /// </summary>
        private readonly IReadOnlyList<MachineRecipeFieldBinding> _machineBindings;
        /// <summary>
        /// -1 means no step is selected; loads set it to 0 whenever a step exists.
        /// </summary>
        private int _selectedStepIndex = -1;
        /// <summary>
        /// Set by each load from the merged group list and read by RebuildTree, so a rebuild before
        /// any load falls back to the default groups.
        /// </summary>
        private IReadOnlyList<GroupDef> _groups = Array.Empty<GroupDef>();

        public ProcessStepGridViewModel(IRecipeFieldDictionary fieldDictionary, IMachineRecipeProvider? machineRecipeProvider = null)
        {
            _fieldDictionary = fieldDictionary ?? throw new ArgumentNullException(nameof(fieldDictionary));
            // Walks the provider's recipe tree now rather than on each load.
            _machineBindings = BuildMachineBindings(machineRecipeProvider);
        }

        public ObservableCollection<ResourceRow> Rows { get; } = new();

        public ObservableCollection<ProcessGridTreeNode> Tree { get; } = new();

        /// <summary>
        /// Reads the first row only, which holds because every load and step operation gives all
        /// rows the same number of cells; with no rows it is 0.
        /// </summary>
        public int StepCount => Rows.FirstOrDefault()?.Steps.Count ?? 0;

        /// <summary>
        /// True only when the provider's recipe tree produced at least one binding.
        /// </summary>
        public bool UsesMachineSchema => _machineBindings.Count > 0;

        public int SelectedStepIndex
        {
            get => _selectedStepIndex;
            set => SetProperty(ref _selectedStepIndex, value);
        }

        public event EventHandler? StepsChanged;

        public void LoadFromDataJson(string? dataJson, Dictionary<RecipeFieldKey, RspCfgDef> fieldDictionary, IReadOnlyList<GroupDef>? groups = null)
        {
            // Merged first because RebuildTree at the end of either load path reads _groups.
            _groups = MergeGroupDefinitions(groups);

            IReadOnlyList<RecipeFieldKey> orderedProcessKeys = GetOrderedProcessKeys(fieldDictionary);
            var stepsArray = ReadProcessStepsArray(dataJson);

            // Machine rows come from the bindings, not from the ordered dictionary keys, and
            // LoadMachineRows does its own tree rebuild, selection and notification.
            if (UsesMachineSchema)
            {
                LoadMachineRows(stepsArray, fieldDictionary);
                return;
            }

            // One column per stored step object, but never fewer than one: an empty array still
            // gives a single default step.
            int stepCount = Math.Max(DefaultStepCount, stepsArray.Count);
            if (stepCount <= 0)
            {
                stepCount = DefaultStepCount;
            }

            // Rows are replaced wholesale; the old cells and their handlers are dropped with them.
            Rows.Clear();

            foreach (var key in orderedProcessKeys)
            {
                RspCfgDef? config = null;
                if (fieldDictionary != null)
                {
                    fieldDictionary.TryGetValue(key, out config);
                }

                // Kept as a local because cells that are missing or empty in the stored step fall
                // back to it below.
                string defaultValue = config?.DefaultValue ?? string.Empty;
                // Without a config entry the row falls back to an enabled, editable string
                // parameter named by its key text.
                var row = new ResourceRow
                {
                    Key = key,
                    Role = config?.Role ?? RecipeFieldRole.Param,
                    Name = config?.DisplayName ?? key.ToString(),
                    Unit = config?.Unit ?? string.Empty,
                    FieldType = config?.Type ?? FieldType.String,
                    StepKeyType = config?.StepKeyType ?? KeyType.Step,
                    IsEnabled = config?.IsEnabled ?? true,
                    IsReadOnly = config?.IsReadOnly ?? false,
                    MinValue = config?.MinValue,
                    MaxValue = config?.MaxValue,
                    Precision = config?.Precision,
                    DefaultValue = defaultValue,
                    EnumValues = config?.EnumValues?.ToList() ?? new List<string>()
                };

                for (int stepIndex = 0; stepIndex < stepCount; stepIndex++)
                {
                    string cellValue = string.Empty;
                    if (stepIndex < stepsArray.Count)
                    {
                        var step = stepsArray[stepIndex];
                        // The key text must match the stored property name exactly, case included;
                        // the null-conditional skips null step entries.
                        if (step?.TryGetValue(key.Value, StringComparison.Ordinal, out JToken? token) == true)
                        {
                            // A string token loads as its text, e.g. a stored "abc" shows as abc,
                            // while the number 1.5 shows as "1.5".
                            cellValue = token is null ? string.Empty : TokenText(token);
                        }
                    }

                    // An empty stored string and a missing property both show the default, so ""
                    // cannot be kept as a distinct value.
                    if (string.IsNullOrEmpty(cellValue))
                    {
                        cellValue = defaultValue;
                    }

                    // The cell gets its step index now; later inserts and deletes renumber it
                    // through ReindexCells.
                    row.Steps.Add(CreateCell(row, stepIndex, cellValue));
                }

                Rows.Add(row);
            }

            RebuildTree();
            // Selects the first step when any exists; StepCount is at least one here whenever a
            // row was added.
            SelectedStepIndex = StepCount > 0 ? 0 : -1;
            RaiseStepsChanged();
        }

        private void LoadMachineRows(
            IReadOnlyList<JObject> stepsArray,
            IReadOnlyDictionary<RecipeFieldKey, RspCfgDef>? fieldDictionary)
        {
            // Same at-least-one-step rule as the dictionary path.
            int stepCount = Math.Max(DefaultStepCount, stepsArray.Count);
            Rows.Clear();

            foreach (MachineRecipeFieldBinding binding in _machineBindings)
            {
                RspCfgDef? definition = null;
                // The dictionary entry, when found, only supplies role, precision and possibly the
                // display name; type, limits and read-only state come from the machine item.
                fieldDictionary?.TryGetValue(binding.Key, out definition);
                // A nullable enum item offers the choices of its enum, as ToFieldType types it.
                Type itemType = Nullable.GetUnderlyingType(binding.Item.ValueType) ?? binding.Item.ValueType;

                var row = new ResourceRow
                {
                    Key = binding.Key,
                    Role = definition?.Role ?? RecipeFieldRole.Param,
                    StoragePath = binding.StoragePath,
                    PersistDefaultValue = true,
                    Name = ResolveMachineRowName(definition, binding),
                    Unit = binding.Item.Unit,
                    FieldType = ToFieldType(binding.Item.ValueType),
                    StepKeyType = KeyType.Step,
                    IsEnabled = true,
                    IsReadOnly = binding.Item.ReadOnly,
                    MinValue = binding.Item.Min,
                    MaxValue = binding.Item.Max,
                    Precision = definition?.Precision,
                    DefaultValue = FormatMachineValue(binding.DefaultValue),
                    EnumValues = itemType.IsEnum
                        ? Enum.GetNames(itemType).ToList()
                        : new List<string>()
                };

                for (int stepIndex = 0; stepIndex < stepCount; stepIndex++)
                {
                    // SelectToken follows the dot-separated storage path, e.g. "Heater.Temp" reads
                    // step.Heater.Temp; steps beyond the stored array get no token.
                    JToken? token = stepIndex < stepsArray.Count
                        ? stepsArray[stepIndex].SelectToken(binding.StoragePath)
                        : null;
                    // A string token loads as its text, as in LoadFromDataJson; a missing path
                    // uses the formatted machine default instead.
                    row.Steps.Add(CreateCell(row, stepIndex, token is null ? row.DefaultValue : TokenText(token)));
                }

                Rows.Add(row);
            }

            RebuildTree();
            SelectedStepIndex = StepCount > 0 ? 0 : -1;
            RaiseStepsChanged();
        }

        private static string ResolveMachineRowName(RspCfgDef? definition, MachineRecipeFieldBinding binding)
        {
            // The dictionary name wins only when it is non-blank and differs from the item's own
            // name; for example a dictionary name equal to the item name "Temp" falls through to
            // the binding's display name.
            string? displayName = definition?.DisplayName;
            if (!string.IsNullOrWhiteSpace(displayName)
                && !string.Equals(displayName, binding.Item.Name, StringComparison.Ordinal))
            {
                return displayName;
            }

            return binding.DisplayName;
        }

        private static List<GroupDef> MergeGroupDefinitions(IReadOnlyList<GroupDef>? groups)
        {
            // The default groups are the base list; the given groups override their settings or
            // add to them.
            var defaults = DefaultFieldDictionary.GetDefaultGroups();

            if (groups == null || groups.Count == 0)
            {
                return defaults;
            }

            // Group ids match case-insensitively; two given groups whose ids differ only by case
            // make ToDictionary throw.
            var groupLookup = groups.ToDictionary(g => g.GroupId, StringComparer.OrdinalIgnoreCase);

            foreach (var defaultGroup in defaults)
            {
                if (!groupLookup.TryGetValue(defaultGroup.GroupId, out GroupDef? source))
                {
                    continue;
                }

                // A blank given name keeps the default name, while order, icon and collapse state
                // are always taken from the given group.
                if (!string.IsNullOrWhiteSpace(source.Name))
                {
                    defaultGroup.Name = source.Name;
                }

                defaultGroup.DisplayOrder = source.DisplayOrder;
                defaultGroup.Icon = source.Icon;
                defaultGroup.IsCollapsed = source.IsCollapsed;
            }

            // Given groups with no default counterpart are appended in their own display order,
            // then the whole list is sorted by DisplayOrder.
            foreach (var source in groups.OrderBy(g => g.DisplayOrder))
            {
                if (defaults.Any(g => string.Equals(g.GroupId, source.GroupId, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                defaults.Add(source);
            }

            return defaults.OrderBy(g => g.DisplayOrder).ToList();
        }

        public void RebuildTree()
        {
            Tree.Clear();
            // With no rows the tree stays empty and no group nodes are created.
            if (Rows.Count == 0)
            {
                return;
            }

            IReadOnlyList<GroupDef> groupDefinitions = _groups.Count > 0
                ? _groups
                : DefaultFieldDictionary.GetDefaultGroups();

            // Case-insensitive, matching the group id comparison used in MergeGroupDefinitions.
            var nodeMap = new Dictionary<string, ProcessGridTreeNode>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in groupDefinitions.OrderBy(g => g.DisplayOrder))
            {
                var node = ProcessGridTreeNode.CreateGroup(group.GroupId, group.Name);
                nodeMap[group.GroupId] = node;
            }

            foreach (var row in Rows)
            {
                // A row whose group id names no known group goes to the first node in the map, or
                // to a new "meta" group when the map is empty.
                string groupId = _fieldDictionary.GetGroupId(row.Key);
                if (!nodeMap.TryGetValue(groupId, out ProcessGridTreeNode? groupNode))
                {
                    groupId = nodeMap.Keys.FirstOrDefault() ?? "meta";
                    if (!nodeMap.TryGetValue(groupId, out groupNode))
                    {
                        groupNode = ProcessGridTreeNode.CreateGroup("meta", "基础信息");
                        nodeMap["meta"] = groupNode;
                    }
                }

                groupNode.Children.Add(ProcessGridTreeNode.CreateResource(row, groupNode.GroupId));
            }

            // Only groups that received rows appear, in display order.
            foreach (var group in groupDefinitions.OrderBy(g => g.DisplayOrder))
            {
                if (nodeMap.TryGetValue(group.GroupId, out ProcessGridTreeNode? node) && node.Children.Count > 0)
                {
                    Tree.Add(node);
                }
            }

            // Adds any node not reached above, such as a "meta" node created for unmatched rows.
            foreach (ProcessGridTreeNode node in nodeMap.Values)
            {
                if (node.Children.Count > 0 && !Tree.Contains(node))
                {
                    Tree.Add(node);
                }
            }
        }

        public void ApplyToJObject(JObject target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            // All rows have this many cells, so indexing row.Steps by stepIndex below stays in
            // range.
            int stepCount = StepCount;
            var stepsArray = new JArray();

            for (int stepIndex = 0; stepIndex < stepCount; stepIndex++)
            {
                var step = new JObject();
                foreach (var row in Rows)
                {
                    // Disabled rows are left out of every step.
                    if (!row.IsEnabled)
                    {
                        continue;
                    }

                    ProcessStepCell cell = row.Steps[stepIndex];
                    // Blank cells are omitted, so a reload shows the row default for them.
                    if (string.IsNullOrWhiteSpace(cell.Value))
                    {
                        continue;
                    }

                    // For dictionary rows a value equal to the default is not written; for example
                    // default "0" and cell "0" leave the key out, and a reload fills "0" back in.
                    if (!row.PersistDefaultValue
                        && string.Equals(cell.Value, row.DefaultValue, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    JToken valueToken = ConvertTextToToken(row, cell.Value);
                    // Dictionary rows are stored flat under their key text; machine rows go under
                    // their nested path.
                    if (string.IsNullOrWhiteSpace(row.StoragePath))
                    {
                        step[row.Key.Value] = valueToken;
                    }
                    else
                    {
                        SetNestedValue(step, row.StoragePath, valueToken);
                    }
                }

                stepsArray.Add(step);
            }

            // Replaces any existing ProcessSteps on the target with the rebuilt array; other
            // properties of the target are left alone.
            target["ProcessSteps"] = stepsArray;
        }

        /// <summary>
        /// Creates missing intermediate objects along the path, e.g. "Heater.Zone1.Temp" sets
        /// root.Heater.Zone1.Temp, and replaces an intermediate that exists but is not an object.
        /// </summary>
        private static void SetNestedValue(JObject root, string path, JToken value)
        {
            string[] segments = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
            JObject current = root;
            for (int i = 0; i < segments.Length - 1; i++)
            {
                if (current[segments[i]] is not JObject child)
                {
                    child = new JObject();
                    current[segments[i]] = child;
                }

                current = child;
            }

            current[segments[^1]] = value;
        }

        private static IReadOnlyList<MachineRecipeFieldBinding> BuildMachineBindings(IMachineRecipeProvider? provider)
        {
            if (provider is null)
            {
                // With no provider the grid uses the field dictionary schema.
                return Array.Empty<MachineRecipeFieldBinding>();
            }

            var bindings = new List<MachineRecipeFieldBinding>();
            // Starts at the root with empty path and part name, so top-level items get their bare
            // keys as paths.
            CollectMachineBindings(provider.CreateRecipe(), string.Empty, string.Empty, bindings);
            return bindings;
        }

        private static void CollectMachineBindings(
            IRecipeNode node,
            string parentPath,
            string parentPartName,
            ICollection<MachineRecipeFieldBinding> bindings)
        {
            // A part's name passes to its items only when the part holds exactly one item;
            // otherwise each item keeps its own name.
            string? inheritedPartName = !string.IsNullOrWhiteSpace(parentPartName) && node.RecipeItems.Count == 1
                ? parentPartName
                : null;
            // Items are added before recursing into parts, so bindings and the rows built from
            // them follow a depth-first order with a node's own items first.
            for (int i = 0; i < node.RecipeItems.Count; i++)
            {
                RecipeItemInfo item = node.RecipeItems[i];
                string path = JoinPath(parentPath, item.Key);
                string partName = inheritedPartName ?? item.Name;
                RecipeFieldKey key = CreateMachineFieldKey(path);
                // The binding also carries the item's current value from GetRecipeItem, which
                // LoadMachineRows formats as the row default.
                bindings.Add(new MachineRecipeFieldBinding(key, path, item, node.GetRecipeItem(i), partName));
            }

            for (int i = 0; i < node.RecipeParts.Count; i++)
            {
                RecipePartInfo part = node.RecipeParts[i];
                // Each child part extends the path with its key, e.g. part "Heater" and item
                // "Temp" give "Heater.Temp".
                CollectMachineBindings(
                    node.GetRecipePart(i),
                    JoinPath(parentPath, part.Key),
                    part.Name,
                    bindings);
            }
        }

        /// <summary>
        /// Paths equal to the well-known step, name, enabled and remarks keys reuse those shared
        /// key instances; any other path is parsed into a new key.
        /// </summary>
        private static RecipeFieldKey CreateMachineFieldKey(string path)
            => path switch
            {
                var value when value == RecipeFieldKeys.Step.Value => RecipeFieldKeys.Step,
                var value when value == RecipeFieldKeys.Name.Value => RecipeFieldKeys.Name,
                var value when value == RecipeFieldKeys.Enabled.Value => RecipeFieldKeys.Enabled,
                var value when value == RecipeFieldKeys.Remarks.Value => RecipeFieldKeys.Remarks,
                _ => RecipeFieldKey.Parse(path)
            };

        /// <summary>
        /// A top-level item has no parent, so its path is just its key, with no leading dot.
        /// </summary>
        private static string JoinPath(string parent, string child)
            => string.IsNullOrEmpty(parent) ? child : parent + "." + child;

        private static FieldType ToFieldType(Type valueType)
        {
            // Nullable types map like their underlying type, e.g. int? gives Number and bool?
            // gives Boolean; anything unlisted, such as a date, is edited as a string.
            Type target = Nullable.GetUnderlyingType(valueType) ?? valueType;
            if (target == typeof(bool)) return FieldType.Boolean;
            if (target.IsEnum) return FieldType.Enum;
            if (target == typeof(byte)
                || target == typeof(sbyte)
                || target == typeof(short)
                || target == typeof(ushort)
                || target == typeof(int)
                || target == typeof(uint)
                || target == typeof(long)
                || target == typeof(ulong)
                || target == typeof(float)
                || target == typeof(double)
                || target == typeof(decimal))
            {
                return FieldType.Number;
            }

            return FieldType.String;
        }

        /// <summary>
        /// Invariant culture keeps the text parseable by ParseNumber, e.g. 1.5 becomes "1.5"
        /// whatever the UI culture; booleans come out lowercase.
        /// </summary>
        private static string FormatMachineValue(object? value)
            => value switch
            {
                null => string.Empty,
                bool flag => flag ? "true" : "false",
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty
            };

        public void InsertStepLeft(int stepIndex)
        {
            // The index is clamped to an existing step first, so -5 inserts before step 0.
            InsertStepAt(NormalizeStepIndex(stepIndex));
        }

        public void InsertStepRight(int stepIndex)
        {
            // On the last step, e.g. index 2 of 3 steps, this inserts at 3, which appends.
            InsertStepAt(NormalizeStepIndex(stepIndex) + 1);
        }

        public void CopyStepLeft(int stepIndex)
        {
            int normalized = NormalizeStepIndex(stepIndex);
            // The copy goes at the source position, pushing the original one step right.
            InsertCopyAt(normalized, normalized);
        }

        public void CopyStepRight(int stepIndex)
        {
            int normalized = NormalizeStepIndex(stepIndex);
            InsertCopyAt(normalized, normalized + 1);
        }

        public void DeleteStep(int stepIndex)
        {
            if (Rows.Count == 0)
            {
                return;
            }

            int normalized = NormalizeStepIndex(stepIndex);
            foreach (var row in Rows)
            {
                // The last remaining step is reset to the row default instead of removed, so the
                // grid keeps at least one step.
                if (row.Steps.Count <= 1)
                {
                    row.Steps[0].Value = row.DefaultValue;
                    continue;
                }

                row.Steps.RemoveAt(normalized);
                // Later cells shift left, so their indexes are renumbered.
                ReindexCells(row.Steps);
            }

            RaiseStepsChanged();
        }

        private void InsertStepAt(int index)
        {
            if (Rows.Count == 0)
            {
                return;
            }

            foreach (var row in Rows)
            {
                // Each row clamps on its own count, so an index past the end appends.
                int safeIndex = Math.Clamp(index, 0, row.Steps.Count);
                row.Steps.Insert(safeIndex, CreateCell(row, safeIndex, row.DefaultValue));
                // Renumbers the inserted cell and every cell after it.
                ReindexCells(row.Steps);
            }

            RaiseStepsChanged();
        }

        private void InsertCopyAt(int sourceIndex, int destinationIndex)
        {
            if (Rows.Count == 0)
            {
                return;
            }

            foreach (var row in Rows)
            {
                // Source is clamped to an existing cell and destination may be one past the end,
                // which appends the copy.
                int safeSource = Math.Clamp(sourceIndex, 0, row.Steps.Count - 1);
                int safeDest = Math.Clamp(destinationIndex, 0, row.Steps.Count);
                var source = row.Steps[safeSource];
                row.Steps.Insert(safeDest, CreateCell(row, safeDest, source.Value));
                ReindexCells(row.Steps);
            }

            RaiseStepsChanged();
        }

        private ProcessStepCell CreateCell(ResourceRow row, int stepIndex, string value)
        {
            var cell = new ProcessStepCell
            {
                StepIndex = stepIndex,
                Value = value,
                IsEnabled = row.IsEnabled,
                FieldType = row.FieldType,
                EnumValues = row.EnumValues
            };
            // An edited value raises StepsChanged too, so the expected curve follows the table.
            cell.PropertyChanged += (_, e) =>
            {
                // Edits to other cell properties do not raise StepsChanged.
                if (e.PropertyName == nameof(ProcessStepCell.Value))
                    StepsChanged?.Invoke(this, EventArgs.Empty);
            };
            return cell;
        }

        private int NormalizeStepIndex(int index)
        {
            if (Rows.Count == 0)
            {
                return 0;
            }

            // With 3 steps any index maps into 0..2; the Max keeps the upper bound at 0 when
            // StepCount is 0.
            int maxIndex = Math.Max(0, StepCount - 1);
            return Math.Clamp(index, 0, maxIndex);
        }

        [RelayCommand]
        private void InsertStepAtIndex(int? index)
        {
            // With no index and no selection, the insert goes at StepCount, which appends a step.
            int target = index ?? SelectedStepIndex;
            if (target < 0)
            {
                target = StepCount;
            }

            InsertStepAt(target);
            // Selects the new step, e.g. 3 steps and no selection give target 3, inserted and
            // selected as the fourth step.
            SelectedStepIndex = Math.Clamp(target, 0, Math.Max(0, StepCount - 1));
        }

        [RelayCommand]
        private void CopyStepAtIndex(int? index)
        {
            // Without an index or selection the last step is copied.
            int target = index ?? SelectedStepIndex;
            if (target < 0)
            {
                target = StepCount - 1;
            }

            CopyStepRight(target);
            // Selects the copy, which sits just right of its source.
            SelectedStepIndex = Math.Clamp(target + 1, 0, Math.Max(0, StepCount - 1));
        }

        [RelayCommand]
        private void CopyStepLeftAtIndex(int? index)
        {
            int target = index ?? SelectedStepIndex;
            if (target < 0)
            {
                target = StepCount - 1;
            }

            CopyStepLeft(target);
            // The copy takes the source's old position, so that position stays selected.
            SelectedStepIndex = Math.Clamp(target, 0, Math.Max(0, StepCount - 1));
        }

        [NoPermission("仅删除配方编辑器内存中的步骤列，持久化由保存命令统一鉴权。")]
        [RelayCommand]
        private void DeleteStepAtIndex(int? index)
        {
            // Without an index or selection the last step is deleted.
            int target = index ?? SelectedStepIndex;
            if (target < 0)
            {
                target = StepCount - 1;
            }

            DeleteStep(target);
            // Selection stays at the same position, pulled back onto the new last step when the
            // deleted one was last.
            SelectedStepIndex = Math.Clamp(target, 0, Math.Max(0, StepCount - 1));
        }

        /// <summary>A stored value as edited text: a string token as its text, any other token as its JSON.</summary>
        internal static string TokenText(JToken token)
            => token.Type == JTokenType.String ? (string?)token ?? string.Empty : token.ToString(Formatting.None);

        private static List<JObject> ReadProcessStepsArray(string? dataJson)
        {
            // Any text that is not a JSON object yields an empty object, and so no stored steps.
            JObject data = SafeParseObject(dataJson);
            if (data["ProcessSteps"] is not JArray array)
            {
                return new List<JObject>();
            }

            // Non-object entries are dropped, so [ {…}, 5, {…} ] loads two steps and the second
            // object becomes step index 1.
            return array
                .OfType<JObject>()
                .Select(x => (JObject)x.DeepClone())
                .ToList();
        }

        private static JObject SafeParseObject(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new JObject();
            }

            // Malformed JSON is swallowed here and loads as an empty document, giving one default
            // step.
            try
            {
                JToken token = JToken.Parse(json);
                return token as JObject ?? new JObject();
            }
            catch
            {
                return new JObject();
            }
        }

        private static IReadOnlyList<RecipeFieldKey> GetOrderedProcessKeys(Dictionary<RecipeFieldKey, RspCfgDef>? fieldDictionary)
        {
            if (fieldDictionary != null && fieldDictionary.Count > 0)
            {
                // Only enabled per-step fields become rows, ordered by GridOrder with the key as
                // tie-break.
                var keys = fieldDictionary
                    .Where(p => p.Value != null)
                    .Where(p => p.Value.StepKeyType == KeyType.Step)
                    .Where(p => p.Value.IsEnabled)
                    .OrderBy(p => p.Value.GridOrder)
                    .ThenBy(p => p.Key)
                    .Select(p => p.Key)
                    .ToList();

                if (keys.Count > 0)
                {
                    return keys;
                }
            }

            // An empty or null dictionary, or one with no enabled step fields, yields no rows at
            // all.
            return Array.Empty<RecipeFieldKey>();
        }

        private static JToken ConvertTextToToken(ResourceRow row, string value)
        {
            // Enum and string rows keep their text; only booleans and numbers change token type.
            return row.FieldType switch
            {
                FieldType.Boolean => ParseBoolean(value),
                FieldType.Number => ParseNumber(value),
                FieldType.Enum => value,
                _ => value
            };
        }

        private static JToken ParseBoolean(string value)
        {
            // bool.TryParse ignores case, so "True" and "true" both give true; other text such as
            // "yes" is kept as a string.
            if (bool.TryParse(value, out bool flag))
            {
                return flag;
            }

            if (value == "1")
            {
                return true;
            }

            if (value == "0")
            {
                return false;
            }

            return value;
        }

        private static JToken ParseNumber(string value)
        {
            // Invariant culture with thousands separators, so "1,234.5" gives 1234.5; every
            // number, including "5", is written as a double, and unparseable text stays a string.
            if (double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double number))
            {
                return number;
            }

            return value;
        }

        private static void ReindexCells(ObservableCollection<ProcessStepCell> cells)
        {
            for (int i = 0; i < cells.Count; i++)
            {
                // Each cell's StepIndex must equal its position, as CreateCell used the insert
                // position only for the new cell.
                cells[i].StepIndex = i;
            }
        }

        private void RaiseStepsChanged()
        {
            // StepCount is computed, so its change is announced explicitly before StepsChanged.
            OnPropertyChanged(nameof(StepCount));
            StepsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
