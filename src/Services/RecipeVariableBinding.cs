/*
 * Links the recipe field dictionary to the variable service. Step-keyed fields are registered as
 * read-write config variables, and a recipe version's step data is written into those variables as
 * one all-or-nothing batch. Both passes read the dictionary and resolve each key to the same path,
 * so registration must run before applying or the apply fails on the first unregistered path.
 * Writes that changed a value are undone in reverse order on any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Process.Models;
using SDM.Recipe.Abstractions;
using SDM.Recipe.Models;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;

namespace Plugin.Platform.Recipe.Services;

/// <summary>Registers dictionary points as <c>Recipe/*</c> variables and applies one committed RecipeVersion.</summary>
[Singleton<IRecipeVariableBinding>]
public sealed class RecipeVariableBinding : IRecipeVariableBinding
{
    private const string DeterministicGroupNamespace = "RecipePlugin.RecipeVariables";
    private readonly IVariableEditor _variableEditor;
    private readonly IVariableService _variableService;
    private readonly IRecipeFieldDictionary _fieldDictionaryService;
    private readonly ILogService _logger;
    private const string RecipePathPrefix = "Recipe/";

    string IRecipeVariableBinding.RecipePathPrefix => RecipePathPrefix;

    public RecipeVariableBinding(IVariableService variableService, IRecipeFieldDictionary fieldDictionaryService,
        ILogService logger)
    {
        _variableService = variableService;
        // This is the same service seen through IVariableEditor; when the service lacks that
        // interface it is null and registration does nothing, while applying still works through
        // IVariableService.
        _variableEditor = variableService as IVariableEditor;
        _fieldDictionaryService = fieldDictionaryService;
        _logger = logger;
    }

    public async Task RegisterAllRecipeVariablesAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_variableEditor is null) return;
        var dict = await _fieldDictionaryService.GetFieldDictionaryAsync(cancellationToken);
        if (dict.Count == 0) return;
        foreach (var pair in dict)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var def = pair.Value;
            // Only Step-keyed fields become variables; CollectEnabledValues applies the same
            // filter, so applied paths match registered ones.
            if (def.StepKeyType != KeyType.Step) continue;
            var path = ResolveVariablePath(def, pair.Key);
            // No value is passed, so the type comes only from the field definition; Number fields
            // become Double variables even when they hold integers.
            _variableEditor.Register(new VariableDef
            {
                Path = path,
                DisplayName = string.IsNullOrWhiteSpace(def.DisplayName) ? pair.Key.Value : def.DisplayName,
                Type = MapVarTypeModel(def, null),
                Source = VarSource.Config,
                Access = VarAccess.ReadWrite
            });
        }

        _logger.Info("注册配方变量完成");
    }

    public async Task ApplyRecipeValuesAsync(RecipeVersion recipeVersion, CancellationToken cancellationToken = default)
    {
        // A null version or blank data is a no-op rather than an error, so no variables change.
        if (recipeVersion is null || string.IsNullOrWhiteSpace(recipeVersion.DataJson)) return;
        cancellationToken.ThrowIfCancellationRequested();
        var dict = await _fieldDictionaryService.GetFieldDictionaryAsync(cancellationToken);
        var enabledValues = CollectEnabledValues(recipeVersion.DataJson, dict);
        var writes = new List<(string Path, object? Value, object? Previous)>();
        foreach (var pair in enabledValues)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // CollectEnabledValues keeps only keys present in the dictionary, so the definition is
            // found here and its SetpointVariable override is honoured.
            dict.TryGetValue(pair.Key, out var definition);
            var path = ResolveVariablePath(definition, pair.Key);
            // Every path is checked and its current value captured before the first write, so a
            // missing variable aborts the apply with nothing changed.
            if (_variableService.Get(path) is not { } previous)
                throw new InvalidOperationException("配方变量未注册: " + path);
            writes.Add((path, pair.Value, previous.Value));
        }

        var applied = new List<(string Path, object? Previous)>();
        try
        {
            foreach (var write in writes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = _variableService.Set(write.Path, write.Value, new WriteOrigin("Recipe"));
                // Any other verdict rejects the whole batch; the throw lands in the catch below,
                // which restores the writes already made.
                if (result.Verdict is not (WriteVerdict.Ok or WriteVerdict.Unchanged or WriteVerdict.EchoedFromSource))
                    throw new InvalidOperationException($"配方变量写入被拒绝: path={write.Path}, verdict={result.Verdict}");
                // Unchanged and echoed writes are not recorded, since there is nothing to restore
                // for them.
                if (result.Verdict is WriteVerdict.Ok) applied.Add((write.Path, write.Previous));
            }
        }
        catch (Exception applyError)
        {
            var rollbackErrors = new List<string>();
            // Restores in reverse order; rollback failures are collected rather than thrown, so
            // every applied path gets its restore attempt.
            for (var i = applied.Count - 1; i >= 0; i--)
            {
                var rollback = _variableService.Set(applied[i].Path, applied[i].Previous, new WriteOrigin("RecipeRollback"));
                if (rollback.Verdict is not (WriteVerdict.Ok or WriteVerdict.Unchanged or WriteVerdict.EchoedFromSource))
                    rollbackErrors.Add($"{applied[i].Path}={rollback.Verdict}");
            }
            var rollbackText = rollbackErrors.Count == 0
                ? "已恢复本次写入的 Recipe/* 变量"
                : "变量恢复失败: " + string.Join(", ", rollbackErrors);
            // A cancellation with a clean rollback keeps the original OperationCanceledException;
            // if any restore failed it becomes an InvalidOperationException carrying the rollback
            // report.
            if (applyError is OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                if (rollbackErrors.Count == 0) throw;
                throw new InvalidOperationException("配方变量写入取消，但恢复未完成: " + rollbackText, applyError);
            }
            // Other errors are wrapped, with the rollback outcome appended to the original
            // message.
            throw new InvalidOperationException(applyError.Message + "; " + rollbackText, applyError);
        }
    }

    /// <summary>
    /// Scans every object in ProcessSteps and keeps properties whose names parse as keys defined as
    /// Step keys; when several steps carry the same key the last one wins, so steps with K=1 then
    /// K=2 yield K=2.
    /// </summary>
    private static Dictionary<RecipeFieldKey, object?> CollectEnabledValues(string dataJson,
        Dictionary<RecipeFieldKey, RspCfgDef> dict)
    {
        var result = new Dictionary<RecipeFieldKey, object?>();
        var data = SafeParseObject(dataJson);
        // A missing or non-array ProcessSteps yields no values, so the apply writes nothing.
        if (data["ProcessSteps"] is not JArray steps) return result;
        foreach (var stepToken in steps)
        {
            if (stepToken is not JObject stepObj) continue;
            foreach (var prop in stepObj.Properties())
            {
                if (!RecipeFieldKey.TryParse(prop.Name, out var key)) continue;
                if (!IsProcessKey(dict, key)) continue;
                result[key] = ConvertTokenValue(prop.Value);
            }
        }

        return result;
    }

    private static bool IsProcessKey(Dictionary<RecipeFieldKey, RspCfgDef> dict, RecipeFieldKey key)
        => dict.TryGetValue(key, out var def) && def.StepKeyType == KeyType.Step;

    /// <summary>
    /// Blank, malformed or non-object JSON all become an empty object instead of throwing.
    /// </summary>
    private static JObject SafeParseObject(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new JObject();
        try
        {
            return JToken.Parse(json) as JObject ?? new JObject();
        }
        catch
        {
            return new JObject();
        }
    }

    /// <summary>
    /// Primitive tokens yield their underlying value, null included; nested objects and arrays are
    /// kept as compact JSON text.
    /// </summary>
    private static object? ConvertTokenValue(JToken token)
    {
        return token switch
        {
            JValue jv => jv.Value,
            _ when token.Type is JTokenType.Object or JTokenType.Array => token.ToString(Newtonsoft.Json.Formatting.None),
            _ => token.ToString()
        };
    }

    /// <summary>
    /// A SetpointVariable on the definition overrides the default path; otherwise key Temp maps to
    /// Recipe/Temp.
    /// </summary>
    private static string ResolveVariablePath(RspCfgDef? definition, RecipeFieldKey key)
    {
        if (definition is not null && !definition.SetpointVariable.IsEmpty) return definition.SetpointVariable.Value;
        return RecipePathPrefix + key.Value;
    }

    /// <summary>
    /// With a definition, Boolean maps to Bool, Number to Double and anything else to String; the
    /// value-based branch applies only when no definition is given.
    /// </summary>
    private static VarType MapVarTypeModel(RspCfgDef? definition, object? value)
    {
        if (definition is not null)
            return definition.Type switch
            {
                FieldType.Boolean => VarType.Bool,
                FieldType.Number => VarType.Double,
                _ => VarType.String
            };
        return value switch
        {
            bool => VarType.Bool,
            sbyte or byte or short or ushort => VarType.Short,
            int or uint or long or ulong => VarType.Int,
            float or double or decimal => VarType.Double,
            _ => VarType.String
        };
    }
}
