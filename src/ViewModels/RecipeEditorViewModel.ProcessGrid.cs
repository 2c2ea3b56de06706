/*
 * Turns the editor's field values back into a recipe version's data JSON. BuildDataJson starts
 * from an empty object under the machine schema, or from the current version's JSON otherwise. It
 * strips every common field, rewrites the entries held in _values as scalars chosen by each
 * field's definition, and lets ProcessGrid write its step data before returning compact text.
 * Boolean and Number fields go to parsers that fall back to the raw text when parsing fails.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SDM.Process.Models;

namespace Plugin.Platform.Recipe.ViewModels;

/// <summary>
/// 配方字段显示值与数据 JSON 的转换。
/// </summary>
/// <remarks>
/// <para>保存时把编辑中的字典（公共字段）按 <see cref="RspCfgDef.Type"/> 转成 JSON 标量类型。</para>
/// </remarks>
public sealed partial class RecipeEditorViewModel
{
    private string BuildDataJson()
    {
        // Outside the machine schema the stored JSON is the base, so keys this editor does not
        // manage survive; an unparsable or non-object base becomes an empty object.
        var root = ProcessGrid.UsesMachineSchema ? new JObject() : SafeParseObject(CurrentVersion?.DataJson);
        if (_fieldDict is not null)
        {
            // Every common key is removed first, so a common field that has no entry in _values is
            // absent from the saved JSON.
            var commonKeys = _fieldDict
                .Where(x => x.Value is not null)
                .Where(x => x.Value.StepKeyType == KeyType.Common)
                .Select(x => x.Key)
                .ToList();
            foreach (var key in commonKeys)
            {
                root.Remove(key.ToString());
            }
        }

        foreach (var (key, valueText) in _values)
        {
            if (string.IsNullOrWhiteSpace(valueText))
            {
                root.Remove(key.ToString());
            }
            else if (_fieldDict is not null && _fieldDict.TryGetValue(key, out var definition) && definition is not null)
            {
                // A disabled common field, already removed above, is not written and drops out of
                // the result.
                if (!definition.IsEnabled)
                {
                    continue;
                }

                root[key.Value] = ConvertToToken(definition, valueText);
            }
            else
            {
                // Keys with no definition are written as plain strings without conversion.
                root[key.Value] = valueText;
            }
        }

        ProcessGrid.ApplyToJObject(root);
        return root.ToString(Formatting.None);
    }

    private static JObject SafeParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new JObject();
        }

        try
        {
            return JToken.Parse(json) as JObject ?? new JObject();
        }
        catch
        {
            return new JObject();
        }
    }

    private static JToken ConvertToToken(RspCfgDef definition, string valueText)
    {
        switch (definition.Type)
        {
            case FieldType.Boolean:
                return ConvertBoolean(valueText);
            case FieldType.Number:
                return ConvertNumeric(valueText);
            default:
                return valueText;
        }
    }

    private static JToken ConvertBoolean(string valueText)
    {
        // bool.TryParse ignores case, so "True" and "false" both convert; "0" and "1" are accepted
        // too, and any other text stays a string token.
        if (bool.TryParse(valueText, out var boolean))
        {
            return boolean;
        }

        if (valueText == "0")
        {
            return false;
        }

        if (valueText == "1")
        {
            return true;
        }

        return valueText;
    }

    private static JToken ConvertNumeric(string valueText)
    {
        // Invariant culture with thousands separators, so "1,234.5" becomes 1234.5, while "abc"
        // stays a string token.
        if (double.TryParse(valueText, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number))
        {
            return number;
        }

        return valueText;
    }
}
