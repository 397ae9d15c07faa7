/*
 * Turns attribute strings into typed values, using the invariant culture for every numeric parse
 * so a result does not depend on the build machine's locale. Each method follows the Try pattern:
 * it first sets its out values to a default, then returns false for null or malformed text.
 * TryParseColor hands the hex forms to two private helpers. TryParseIntegerList and
 * TrySplitEnumSegments split on commas for the multi-part and flag-enum forms the value converter
 * needs.
 */
using System;
using System.Drawing;
using System.Globalization;

namespace Torlerel.Xaml.Generation
{
    /// <summary>
    /// 纯 XAML 字面量解析：把字符串形式的属性值解析成强类型中间结果。
    /// 静态、无状态、无 Roslyn 依赖，可直接由 netstandard2.0 源生成器引用。
    /// </summary>
    public static class XamlLiteralParser
    {
        /// <summary>
        /// 解析布尔字面量；不区分大小写，仅接受 "true"/"false"。
        /// </summary>
        public static bool TryParseBoolean(string value, out bool result)
        {
            result = false;
            // bool.TryParse matches "true" and "false" ignoring case, so "True" and " FALSE "
            // succeed while "1" or "yes" fail; && skips the parse for null.
            return value != null && bool.TryParse(value.Trim(), out result);
        }

        /// <summary>
        /// 解析 32 位有符号整数（不变区域性）。
        /// </summary>
        public static bool TryParseInt32(string value, out int result)
        {
            result = 0;
            // NumberStyles.Integer allows surrounding whitespace and a leading sign but no
            // thousands separator or decimal point. So "-12" parses while "1,000" and "1.0" fail,
            // and a value past the Int32 range also fails.
            return value != null && int.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// 解析 64 位有符号整数（不变区域性）。
        /// </summary>
        public static bool TryParseInt64(string value, out long result)
        {
            result = 0L;
            return value != null && long.TryParse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// 解析单精度浮点数（不变区域性）。
        /// </summary>
        public static bool TryParseSingle(string value, out float result)
        {
            result = 0f;
            // NumberStyles.Float accepts a decimal point, an exponent and a sign but no thousands
            // separator, so "1.5e3" gives 1500 and "1,5" fails.
            return value != null && float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// 解析双精度浮点数（不变区域性）。
        /// </summary>
        public static bool TryParseDouble(string value, out double result)
        {
            result = 0d;
            return value != null && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// 解析十进制数（不变区域性）。
        /// </summary>
        public static bool TryParseDecimal(string value, out decimal result)
        {
            result = 0;
            // NumberStyles.Number, unlike Float, accepts thousands separators and rejects
            // exponents, so "1,000.5" gives 1000.5 and "1e3" fails.
            return value != null && decimal.TryParse(value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// 解析 .NET 颜色字面量：#RRGGBB / #AARRGGBB 十六进制色值，或命名颜色名（如 "Red"）。
        /// 命名颜色通过 <paramref name="isNamed"/> 输出标记供生成器选择成员写法。
        /// </summary>
        public static bool TryParseColor(string value, out Color color, out bool isNamed)
        {
            color = Color.Empty;
            isNamed = false;
            if (value == null)
            {
                return false;
            }

            string text = value.Trim();
            // Any text not starting with '#' is read as a name, and only a known color name
            // succeeds: an empty or misspelt name gives a color with no value, while every known
            // color, Transparent included, has a nonzero ARGB value.
            if (!text.StartsWith("#", StringComparison.Ordinal))
            {
                // 非十六进制色值一律按命名颜色处理。
                isNamed = true;
                color = Color.FromName(text);
                return color.ToArgb() != 0;
            }

            // Everything after '#' is taken as hex digits, and only lengths 6 and 8 are accepted.
            // So "#FFF" or a bare "#" returns false with color still Empty.
            string hex = text.Substring(1);
            int r, g, b;
            // Six digits are read as RR GG BB with alpha forced to opaque, so "#FF8000" gives
            // A=255, R=255, G=128, B=0.
            if (hex.Length == 6 && TryParseRgbHex(hex, out r, out g, out b))
            {
                color = Color.FromArgb(0xFF, r, g, b);
                return true;
            }

            int a;
            // Eight digits put alpha first, so "#80FF0000" gives A=128, R=255, G=0, B=0.
            if (hex.Length == 8 && TryParseArgbHex(hex, out a, out r, out g, out b))
            {
                color = Color.FromArgb(a, r, g, b);
                return true;
            }

            return false;
        }

        /// <summary>
        /// 解析不带括号、逗号分隔的固定个数整数列表（如 Point "x,y"、Size "w,h"、
        /// Rectangle "x,y,w,h"、Padding "n" 或 "l,t,r,b"）。
        /// 调用方须保证 <paramref name="expectedCount"/> 与所支持的格式一致。
        /// </summary>
        public static bool TryParseIntegerList(string value, int expectedCount, out int[] numbers)
        {
            numbers = null;
            // Split always yields at least one part, so a count of zero or less could never match
            // and is rejected up front.
            if (value == null || expectedCount <= 0)
            {
                return false;
            }

            // Split keeps empty parts, so "1,,2" has three parts and fails a count of 2. Each part
            // is trimmed and parsed by TryParseInt32, so "10, 20" gives [10, 20].
            string[] parts = value.Split(',');
            if (parts.Length != expectedCount)
            {
                return false;
            }

            // Parsing into a scratch buffer means numbers stays null on any failure instead of
            // holding a partial list.
            var buffer = new int[expectedCount];
            for (int i = 0; i < expectedCount; i++)
            {
                if (!TryParseInt32(parts[i], out buffer[i]))
                {
                    return false;
                }
            }

            numbers = buffer;
            return true;
        }

        /// <summary>
        /// 拆分逗号分隔的枚举成员段列表，并裁剪各段两端空白（按段独立去除首尾空白）。
        /// 例如 <c>"Left, Top"</c> 拆分为 ["Left", "Top"]；<c>"NoArrow"</c> 拆分为 ["NoArrow"]。
        /// </summary>
        /// <param name="value">待拆分的源字符串。</param>
        /// <param name="segments">拆分并裁剪后的成员段（裁剪空白）；当 value 为 null 或无任何非空白段时为 null。</param>
        /// <returns>value 为 null 或拆分后无任何非空白段返回 false；否则 true。</returns>
        public static bool TrySplitEnumSegments(string value, out string[] segments)
        {
            segments = null;
            if (value == null)
            {
                return false;
            }

            // Works in two passes: the first counts non-blank parts to size the array exactly, and
            // the second copies them trimmed. So "Left, ,Top" gives ["Left", "Top"], and ", ,"
            // returns false.
            var parts = value.Split(',');
            int count = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Trim().Length > 0)
                {
                    count++;
                }
            }

            if (count == 0)
            {
                return false;
            }

            var result = new string[count];
            int index = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                string trimmed = parts[i].Trim();
                if (trimmed.Length > 0)
                {
                    result[index++] = trimmed;
                }
            }

            segments = result;
            return true;
        }

        private static bool TryParseRgbHex(string hex, out int r, out int g, out int b)
        {
            r = g = b = 0;
            // Each pair is two hex digits read in order. && stops at the first pair that fails,
            // leaving the later outputs at 0.
            return int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
                && int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
                && int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
        }

        private static bool TryParseArgbHex(string hex, out int a, out int r, out int g, out int b)
        {
            a = r = g = b = 0;
            return int.TryParse(hex.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out a)
                && int.TryParse(hex.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
                && int.TryParse(hex.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
                && int.TryParse(hex.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
        }
    }
}
