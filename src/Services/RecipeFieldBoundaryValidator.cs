/*
 * Checks recipe JSON against the numeric bounds in the field dictionary. ValidateAsync fetches the
 * dictionary and hands it to Validate, which first rejects a dictionary with more than one
 * StepDuration field, then parses the root object and checks the top-level fields before each
 * entry of the ProcessSteps array. Out-of-range values are collected as
 * RecipeFieldBoundaryViolation records and returned. Malformed JSON, a wrongly shaped
 * ProcessSteps, missing required numbers and non-numeric values throw InvalidDataException at
 * once. The violation exception wraps such a list and builds its message from the first entry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using SDM.Plugin.SDK.Registration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Plugin.Platform.Recipe.Services;

public sealed record RecipeFieldBoundaryViolation(
    RecipeFieldKey FieldKey,
    string FieldName,
    string StepLabel,
    double? MinValue,
    double? MaxValue,
    double ActualValue);

public sealed class RecipeFieldBoundaryViolationException : Exception
{
    public RecipeFieldBoundaryViolationException(IReadOnlyList<RecipeFieldBoundaryViolation> violations)
        : base(BuildMessage(violations))
    {
        Violations = violations;
    }

    public IReadOnlyList<RecipeFieldBoundaryViolation> Violations { get; }

    private static string BuildMessage(IReadOnlyList<RecipeFieldBoundaryViolation> violations)
    {
        // An empty list still yields a generic message instead of reading past the end.
        if (violations.Count == 0)
        {
            return "配方字段越界。";
        }

        var first = violations[0];
        // Top-level violations carry a null StepLabel, so they show only the field name; step
        // violations show "Step2/" followed by the field name.
        var label = string.IsNullOrWhiteSpace(first.StepLabel)
            ? first.FieldName
            : $"{first.StepLabel}/{first.FieldName}";
        // With one item the range is shown, and an unset bound prints as empty, e.g. "[, 100]".
        return violations.Count == 1
            ? $"配方字段越界：{label}={first.ActualValue}，允许范围 [{first.MinValue}, {first.MaxValue}]"
            : $"配方字段越界：共 {violations.Count} 项（首项 {label}={first.ActualValue}）";
    }
}

[Singleton]
public sealed class RecipeFieldBoundaryValidator
{
    private readonly IRecipeFieldDictionary _fieldDictionary;

    public RecipeFieldBoundaryValidator(IRecipeFieldDictionary fieldDictionary)
    {
        _fieldDictionary = fieldDictionary ?? throw new ArgumentNullException(nameof(fieldDictionary));
    }

    public async Task<IReadOnlyList<RecipeFieldBoundaryViolation>> ValidateAsync(
        string? dataJson,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the dictionary fetch; the validation after it runs
        // synchronously and does not observe the token.
        cancellationToken.ThrowIfCancellationRequested();
        var dictionary = await _fieldDictionary.GetFieldDictionaryAsync(cancellationToken);
        return Validate(dataJson, dictionary);
    }

    public static IReadOnlyList<RecipeFieldBoundaryViolation> Validate(
        string? dataJson,
        IReadOnlyDictionary<RecipeFieldKey, RspCfgDef> dictionary)
    {
        ValidateSchema(dictionary);
        var root = ParseObject(dataJson);
        var violations = new List<RecipeFieldBoundaryViolation>();

        // Top-level properties are checked without a step label, and names that are not valid keys
        // are skipped.
        foreach (var property in root.Properties())
        {
            if (string.Equals(property.Name, "ProcessSteps", StringComparison.Ordinal))
            {
                continue;
            }

            if (!RecipeFieldKey.TryParse(property.Name, out var key))
            {
                continue;
            }

            TryAddViolation(violations, dictionary, key, stepLabel: null, property.Value);
        }

        // A JSON null under ProcessSteps is a JValue rather than a C# null, so it passes the first
        // test and is rejected here together with objects and scalars; only a missing property
        // skips the step checks.
        if (root["ProcessSteps"] is not null
            && root["ProcessSteps"] is not JArray)
        {
            throw new InvalidDataException("配方 ProcessSteps 必须是数组，不能使用空值或其他类型。");
        }

        if (root["ProcessSteps"] is JArray steps)
        {
            for (var index = 0; index < steps.Count; index++)
            {
                if (steps[index] is not JObject step)
                {
                    throw new InvalidDataException($"配方 ProcessSteps[{index}] 必须是步骤对象。");
                }

                // Labels are one-based: the element at index 0 is reported as Step1.
                var label = $"Step{index + 1}";
                foreach (var property in step.Properties())
                {
                    if (!RecipeFieldKey.TryParse(property.Name, out var key))
                    {
                        continue;
                    }

                    TryAddViolation(violations, dictionary, key, label, property.Value);
                }
            }
        }

        return violations;
    }

    public static void ValidateSchema(IReadOnlyDictionary<RecipeFieldKey, RspCfgDef> dictionary)
    {
        var durationKeys = dictionary
            .Where(static pair => pair.Value.Role == RecipeFieldRole.StepDuration)
            .Select(static pair => pair.Key)
            .OrderBy(static key => key)
            .ToList();

        // Keys are sorted so the error lists them in a fixed order; zero or one StepDuration field
        // passes.
        if (durationKeys.Count > 1)
        {
            throw new InvalidOperationException(
                $"配方 Profile 配置错误：StepDuration 角色只能声明一个字段，当前为 {string.Join(", ", durationKeys.Select(key => key.Value))}。");
        }
    }

    private static void TryAddViolation(
        List<RecipeFieldBoundaryViolation> violations,
        IReadOnlyDictionary<RecipeFieldKey, RspCfgDef> dictionary,
        RecipeFieldKey key,
        string? stepLabel,
        JToken? token)
    {
        // Keys missing from the dictionary and fields not typed Number are ignored, so other typed
        // fields never produce violations.
        if (!dictionary.TryGetValue(key, out var definition) || definition.Type != FieldType.Number)
        {
            return;
        }

        var label = string.IsNullOrWhiteSpace(stepLabel) ? definition.DisplayName : $"{stepLabel}/{definition.DisplayName}";
        // Null, undefined or a whitespace-only string counts as unset: required fields throw, and
        // optional ones are skipped without a violation.
        if (token is null || token.Type is JTokenType.Null or JTokenType.Undefined
            || (token.Type == JTokenType.String
                && string.IsNullOrWhiteSpace(token.Value<string>())))
        {
            if (definition.IsRequired)
            {
                throw new InvalidDataException($"配方必填数值字段 {label} 未设置。");
            }
            return;
        }

        // Strings such as "NaN" or "Infinity" parse, but the finite check rejects them, just as it
        // rejects any token type that TryReadNumeric does not accept.
        if (!TryReadNumeric(token, out var actual) || !double.IsFinite(actual))
        {
            throw new InvalidDataException($"配方字段 {label} 不是有效的有限数值。");
        }

        // The minimum is tested first, so a value is recorded at most once. For example, with
        // bounds [0, 100], -5 and 120 each add one violation and 50 adds none.
        if (definition.MinValue.HasValue && actual < definition.MinValue.Value)
        {
            violations.Add(new RecipeFieldBoundaryViolation(
                key,
                definition.DisplayName,
                stepLabel!,
                definition.MinValue,
                definition.MaxValue,
                actual));
        }
        else if (definition.MaxValue.HasValue && actual > definition.MaxValue.Value)
        {
            violations.Add(new RecipeFieldBoundaryViolation(
                key,
                definition.DisplayName,
                stepLabel!,
                definition.MinValue,
                definition.MaxValue,
                actual));
        }
    }

    private static bool TryReadNumeric(JToken token, out double value)
    {
        value = 0;
        if (token is null || token.Type is JTokenType.Null or JTokenType.Undefined)
        {
            return false;
        }

        switch (token.Type)
        {
            case JTokenType.Integer:
            case JTokenType.Float:
                value = token.Value<double>();
                return true;
            // With AllowThousands, "1,234.5" reads as 1234.5.
            case JTokenType.String:
                // Parsing uses the invariant culture, as the editors write numbers, so a dot is the
                // decimal separator on any machine.
                return double.TryParse(token.Value<string>(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
            case JTokenType.Boolean:
                // Enable-like 0/1 fields are still FieldType.Number, so keep scalar parity.
                value = token.Value<bool>() ? 1 : 0;
                return true;
            default:
                return false;
        }
    }

    private static JObject ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidDataException("配方数据为空；空配方应使用 JSON 对象 {}。");
        }

        try
        {
            // A valid root that is not an object, such as an array or a number, makes the cast
            // yield null and throws here; this exception is not a JsonException, so it passes
            // through the catch unchanged.
            return JToken.Parse(json) as JObject
                   ?? throw new InvalidDataException("配方数据根节点必须是 JSON 对象。");
        }
        catch (JsonException ex)
        {
            // Parser errors are rewrapped as InvalidDataException with the original as the inner
            // exception, so callers see one exception type for bad data.
            throw new InvalidDataException($"配方 JSON 无效：{ex.Message}", ex);
        }
    }
}
