/*
 * Resolves curve colors. A configured color text is normalized to uppercase #RRGGBB and used if it
 * is valid; otherwise a color is picked from a fixed eight-entry palette by hashing the field key.
 * Resolve ties TryNormalizeHex to GetSeedColor, and TryParseRgb reuses TryNormalizeHex before
 * splitting the result into bytes.
 */
using SDM.Process.Models;
using System;

namespace Plugin.Platform.Recipe.Services;

/// <summary>
/// 曲线颜色解析：优先沿用字段字典 UIExtension 中的颜色；缺失或非法时按稳定 Key 生成回退色。
/// <para>
/// 字段字典 UIExtension 是名称→颜色 JSON（如 {"Link1Y":"#4682B4"}）。回退色使用固定哈希到配色表：
/// 同一 Key 跨曲线、跨多曲线界面与框选表稳定落在同一索引（见 RecipeFieldKey 注释的跨界面一致性）。
/// </para>
/// </summary>
internal static class RecipeCurveColors
{
    // 8 个可区分的典型色（顺序固定：含义搬迁，重排会导致已有用户图表颜色变化）。
    private static readonly string[] FallbackPalette =
    [
        "#4B8DF8",
        "#3CB371",
        "#F5A623",
        "#E74C3C",
        "#9B59B6",
        "#1ABC9C",
        "#E67E22",
        "#3498DB"
    ];

    /// <summary>按 Key 稳定取回退色（不依赖进程/机器随机性，规避 HashCode 的实现差异）。</summary>
    public static string GetSeedColor(RecipeFieldKey key)
    {
        // FNV-1a 32 位：纯确定性，跨平台一致。
        uint hash = unchecked((uint)2166136261);
        // Each UTF-16 char of the key is XORed into the hash, which is then multiplied by the FNV
        // prime; unchecked lets the product wrap modulo 2^32 instead of throwing.
        foreach (var c in key.Value)
        {
            unchecked
            {
                hash ^= c;
                hash *= (uint)16777619;
            }
        }

        // The remainder by the palette length (8) keeps the index in 0–7, so adding or removing
        // palette entries changes the color of existing keys.
        var index = (int)(hash % (uint)FallbackPalette.Length);
        return FallbackPalette[index];
    }

    /// <summary>优先沿用 configured（字段字典 UIExtension 颜色）；缺失/非法则回退 Key 取色。</summary>
    public static string Resolve(RecipeFieldKey key, string? configured)
    {
        return TryNormalizeHex(configured, out var normalized)
            ? normalized
            : GetSeedColor(key);
    }

    /// <summary>
    /// 把常见颜色输入收敛到标准 #RRGGBB 大写形式（SfGrid ConditionalFormatting HexValue 仅认这种）。
    /// 接受：#RGB / #RRGGBB / 0xRRGGBB / RRGGBB；留白返回 false。
    /// </summary>
    public static bool TryNormalizeHex(string? text, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var trimmed = text.Trim();
        if (trimmed.StartsWith('#') || trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // Only one prefix is stripped, so "#0x123456" keeps "0x" and later fails the hex
            // check.
            trimmed = trimmed.StartsWith('#') ? trimmed[1..] : trimmed[2..];
        }

        // Example: "0xabc" becomes "abc", then "aabbcc", and finally "#AABBCC".
        if (trimmed.Length == 3)
        {
            // #RGB → #RRGGBB
            trimmed = string.Create(6, trimmed, static (span, src) =>
            {
                span[0] = src[0];
                span[1] = src[0];
                span[2] = src[1];
                span[3] = src[1];
                span[4] = src[2];
                span[5] = src[2];
            });
        }
        else if (trimmed.Length == 8)
        {
            // #AARRGGBB（极少见）→ 取后 6 位，丢弃 alpha
            trimmed = trimmed[2..];
        }

        // An eight-character input such as "80FF0000" has already lost its first two characters by
        // this point, leaving "FF0000". Any other length fails here, including the empty string
        // left by a bare "#".
        if (trimmed.Length != 6)
        {
            return false;
        }

        for (var i = 0; i < trimmed.Length; i++)
        {
            if (!Uri.IsHexDigit(trimmed[i]))
            {
                return false;
            }
        }

        normalized = "#" + trimmed.ToUpperInvariant();
        return true;
    }

    /// <summary>输出 0-255 RGB 三元组；失败返回 false（用于 ImageBrush 等需要整数字节的场景）。</summary>
    public static bool TryParseRgb(string? text, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        if (!TryNormalizeHex(text, out var normalized) || normalized.Length != 7)
        {
            return false;
        }

        // Example: "#0A1B2C" gives r=10, g=27, b=44, with each character pair parsed as base 16.
        r = Convert.ToByte(normalized.Substring(1, 2), 16);
        g = Convert.ToByte(normalized.Substring(3, 2), 16);
        b = Convert.ToByte(normalized.Substring(5, 2), 16);
        return true;
    }
}
