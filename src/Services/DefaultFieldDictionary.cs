/*
 * Builds a hard-coded fallback recipe configuration: four step-level columns, three display groups
 * and an empty key-mapping list. Each column goes through Create, which derives the default value,
 * number formatting and setpoint variable path from the field type and key. Every call builds new
 * collections and objects, so callers can change what they get back without affecting later calls.
 */
using System.Collections.Generic;
using SDM.Process.Models;
using SDM.Variable.Models;

namespace Plugin.Platform.Recipe.Services
{
    /// <summary>
    /// 默认字段定义（硬编码 Fallback）
    /// 
    /// 数据兜底：
    ///   所有 Scalar 字段强制设置 DefaultValue，杜绝空白单元格。
    /// </summary>
    internal static class DefaultFieldDictionary
    {
        // ═══════════════════════════════════════════════════════════════
        //  4 个核心键
        // ═══════════════════════════════════════════════════════════════

        /// <summary>
        /// 获取 4 个核心键的默认配置
        /// </summary>
        public static Dictionary<RecipeFieldKey, RspCfgDef> GetDefaultFields()
        {
            // Keys are set through the indexer, so a repeated key would overwrite the earlier
            // entry instead of throwing. The gridOrder values step by 10 (10, 20, 30, 40).
            var dict = new Dictionary<RecipeFieldKey, RspCfgDef>();

            // 序号列
            dict[RecipeFieldKeys.Step] = Create(RecipeFieldKeys.Step, "步骤", KeyType.Step, FieldType.String, "", enabled: false, gridOrder: 10);

            // 名称列
            dict[RecipeFieldKeys.Name] = Create(RecipeFieldKeys.Name, "名称", KeyType.Step, FieldType.String, "", enabled: false, gridOrder: 20);

            // 启用列
            dict[RecipeFieldKeys.Enabled] = Create(RecipeFieldKeys.Enabled, "启用", KeyType.Step, FieldType.Boolean, "", enabled: true, gridOrder: 30);

            // 备注列
            dict[RecipeFieldKeys.Remarks] = Create(RecipeFieldKeys.Remarks, "备注", KeyType.Step, FieldType.String, "", enabled: false, gridOrder: 40);

            // Only Enabled is Boolean and the only one passed enabled: true. It gets the default
            // "false", while the three String columns default to an empty string.
            return dict;
        }

        /// <summary>
        /// 获取默认分组
        /// </summary>
        public static List<GroupDef> GetDefaultGroups()
        {
            // Groups are ordered by DisplayOrder 10, 50 and 60, and all start expanded.
            return new List<GroupDef>
            {
                new GroupDef { GroupId = "meta",    Name = "基础信息", DisplayOrder = 10, Icon = "Info",       IsCollapsed = false },
                new GroupDef { GroupId = "time",    Name = "时间",     DisplayOrder = 50, Icon = "Clock",      IsCollapsed = false },
                new GroupDef { GroupId = "safety",  Name = "保护",     DisplayOrder = 60, Icon = "Shield",     IsCollapsed = false },
            };
        }

        /// <summary>
        /// 获取默认键映射
        /// </summary>
        public static List<KeyMapping> GetDefaultKeyMappings()
        {
            // No default mappings exist. A new empty list is returned on each call.
            return new List<KeyMapping>();
        }

        // ═══════════════════════════════════════════════════════════════
        //  私有工具
        // ═══════════════════════════════════════════════════════════════

        /// <summary>
        /// 创建 RspCfgDef（带默认值兜底）
        /// 
        /// defaultValue 规则（按 FieldType 自动推断）:
        ///       Scalar  → "0"
        ///       Boolean → "false"
        ///       其他     → ""（保持空，如 Step/Name/Remarks）
        /// </summary>
        private static RspCfgDef Create(
            RecipeFieldKey key,
            string          name,
            KeyType         keyType,
            FieldType       fieldType,
            string          unit,
            bool            enabled,
            double?         minValue      = null,
            double?         maxValue      = null,
            int             gridOrder     = 0)
        {
            // The setpoint path is built from the key text. For example, a key whose Value is
            // "Temp" yields "Recipe/Temp".
            var recipePath = new VariablePath($"Recipe/{key.Value}");
            // 根据 FieldType 自动推断默认值（杜绝空白）
            string autoDefault = fieldType switch
            {
                FieldType.Number  => "0",
                FieldType.Boolean => "false",
                _                 => string.Empty
            };

            // DisplayNameEN reuses key.Value. The required, read-only and sensitive flags are
            // always false for fallback fields.
            var def = new RspCfgDef
            {
                GridOrder        = gridOrder,
                Key              = key,
                DisplayName      = name,
                DisplayNameEN    = key.Value,
                StepKeyType      = keyType,
                Type             = fieldType,
                Unit             = unit,
                IsEnabled        = enabled,
                IsRequired       = false,
                IsReadOnly       = false,
                IsSensitive      = false,
            };
            // Precision 2 and Step 0.1 apply only to Number fields; other types get null. None of
            // the four core columns is Number, so all of them get null.
            def.Precision        = fieldType == FieldType.Number ? 2 : null;
            def.MinValue         = minValue;
            // Min and max pass through unchanged. GetDefaultFields never supplies them, so they
            // stay null.
            def.MaxValue         = maxValue;
            def.Step             = fieldType == FieldType.Number ? 0.1 : null;
            def.SetpointVariable = recipePath;
            // No process-value variable is bound; only the setpoint points at the recipe path.
            def.ProcessValueVariable = VariablePath.Empty;
            // The default comes from the switch above: Number gives "0", Boolean gives "false",
            // and any other type gives an empty string.
            def.DefaultValue     = autoDefault;
            def.Description      = string.Empty;
            def.CurveColor       = string.Empty;
            return def;
        }
    }
}
