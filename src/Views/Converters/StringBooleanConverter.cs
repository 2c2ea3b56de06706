using System;
using System.Globalization;
using System.Windows.Data;

namespace Plugin.Platform.Recipe.Views.Converters
{
    /// <summary>
    /// 字符串到布尔值 Converter（用于 CheckBox 绑定 Scalar 的 String 值）
    /// 
    /// 处理 DataGrid 返回的 bool 值和 Cell.Value 的 string 值双向转换:
    ///   Convert:  string → bool  ("1"/"0", "true"/"false", 优先解析 bool)
    ///   ConvertBack: bool → string ("true"/"false")
    ///   value 本身是 bool 时直接传出（防止 grid 传过来的 bool 被判空返回 false）
    /// </summary>
    public sealed class StringBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // 优先处理原始 bool 值（grid 的 IsChecked 传过来的就是 bool）
            if (value is bool b)
                return b;

            // Anything that is not a bool is read through its text and trimmed, so " 1 " and "1"
            // convert the same way, and a null value gives false.
            string? str = value?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(str))
                return false;

            // 优先解析 bool.TryParse（支持 "True"/"False"）
            if (bool.TryParse(str, out bool result))
                return result;

            // 再尝试 "1"/"0"
            if (str == "1") return true;
            if (str == "0") return false;

            // Unrecognised text such as "yes" or "2" shows as unchecked rather than failing the
            // binding.
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only "true" or "false" is ever written back, so a stored "1" becomes "true" after
            // the first toggle.
            if (value is bool b)
                return b ? "true" : "false";

            // A null or non-bool value from the grid is stored as "false", never left blank.
            return "false";
        }
    }
}
