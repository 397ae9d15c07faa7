/*
 * Turns one XAML attribute string into the text of a C# expression for a given target type, for a
 * source generator to paste into generated code. TryConvert unwraps Nullable<T> by calling itself
 * on the underlying type, then dispatches on the primitive kind, then on System.Object, enum kind
 * and a fixed set of namespace-qualified names, with each branch delegating to a private
 * converter. Numeric converters parse through XamlLiteralParser and re-print the value in the
 * invariant culture with a type suffix. String output goes through ToStringLiteral so the text is
 * an escaped C# literal. Any type outside these branches yields false.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text;
using Torlerel.Xaml.TypeSystem;

namespace Torlerel.Xaml.Generation
{
    /// <summary>
    /// 把 XAML 属性值（XML 实体展开后的字符串字面量）
    /// 依据**目标类型**转换为可嵌入源生成器产物的 **C# 字面量表达式**。
    /// 生成产物是类型化的赋值，不存在任何运行时反射；转换失败返回 false，由上层报告诊断（MFX008）。
    /// 静态、无状态的纯逻辑，可直接由 netstandard2.0 源生成器引用。
    /// </summary>
    public static class XamlValueConverter
    {
        /// <summary>
        /// 把 XAML 属性值转换为目标类型对应的 C# 字面量表达式。
        /// 目标类型可空（如 <c>Nullable&lt;int&gt;</c>）时按其底层类型处理。
        /// 支持：字符串、布尔、整数（32/64 位）、单精度/双精度/十进制浮点、
        /// 枚举（含位标志）、<c>System.Drawing.Color</c> / <c>Point</c> / <c>Size</c> /
        /// <c>Rectangle</c>、<c>System.Object</c>（按字符串处理）以及 <c>Torlerel.Padding</c>。
        /// </summary>
        /// <param name="targetType">目标属性的 XAML 类型信息。</param>
        /// <param name="rawValue">XAML 属性值字符串（可能为 <c>null</c>）。</param>
        /// <param name="expression">转换成功返回的 C# 表达式；失败时为 <c>null</c>。</param>
        /// <returns>转换成功返回 <c>true</c>；无法识别或格式非法返回 <c>false</c>。</returns>
        public static bool TryConvert(IXamlTypeInfo targetType, string rawValue, out string expression)
        {
            expression = null;
            // A null value is treated as empty. A string or object target then gets "", while
            // every other target fails because the parsers reject empty text.
            string value = rawValue ?? string.Empty;

            // 目标类型可空（Nullable<T>，如 Nullable<int>）时解出底层类型。
            if (targetType.NullableUnderlyingType != null)
            {
                // Recursing on the underlying type sends int? through the Int32 branch, so "5"
                // gives "5". The generated expression has the underlying type, not a nullable one.
                return TryConvert(targetType.NullableUnderlyingType, value, out expression);
            }

            switch (targetType.PrimitiveKind)
            {
                case XamlPrimitiveKind.String:
                    expression = ToStringLiteral(value);
                    return true;
                case XamlPrimitiveKind.Boolean:
                    return TryConvertBoolean(value, out expression);
                case XamlPrimitiveKind.Int32:
                    return TryConvertInteger(value, out expression);
                case XamlPrimitiveKind.Int64:
                    return TryConvertInt64(value, out expression);
                case XamlPrimitiveKind.Single:
                    return TryConvertSingle(value, out expression);
                case XamlPrimitiveKind.Double:
                    return TryConvertDouble(value, out expression);
                case XamlPrimitiveKind.Decimal:
                    return TryConvertDecimal(value, out expression);
                default:
                    // Reached only when PrimitiveKind names none of the seven primitives.
                    // System.Object is matched by name and namespace and gets the string literal,
                    // so "42" becomes the string "42", not a number.
                    if (IsSystemObject(targetType))
                    {
                        // System.Object 类型属性按字符串字面量处理。
                        expression = ToStringLiteral(value);
                        return true;
                    }

                    // Enums are tested before the name switch, so any enum type goes to
                    // TryConvertEnum whatever its namespace.
                    if (targetType.Kind == XamlTypeKind.Enum)
                    {
                        return TryConvertEnum(targetType, value, out expression);
                    }

                    // Matching is an exact string match on the namespace-qualified name. Any other
                    // struct or class type returns false, leaving the caller to report the
                    // failure.
                    switch (targetType.NamespaceQualifiedName)
                    {
                        case "System.Drawing.Color":
                            return TryConvertColor(value, out expression);
                        case "System.Drawing.Point":
                            return TryConvertPoint(value, out expression);
                        case "System.Drawing.Size":
                            return TryConvertSize(value, out expression);
                        case "System.Drawing.Rectangle":
                            return TryConvertRectangle(value, out expression);
                        case "Torlerel.Padding":
                            return TryConvertPadding(value, out expression);
                        default:
                            return false;
                    }
            }
        }

        private static bool IsSystemObject(IXamlTypeInfo type)
        {
            return string.Equals(type.Name, "Object", StringComparison.Ordinal)
                && string.Equals(type.NamespaceName, "System", StringComparison.Ordinal);
        }

        /// <summary>
        /// 把任意字符串转换为 C# 源码字面量。
        /// ASCII 可打印区间直接输出，引号、反斜杠与常见控制字符使用转义，其余字符转为 \uXXXX，
        /// 非 BMP 字符（如 emoji）转为 \U&lt;8 位十六进制&gt;。
        /// </summary>
        public static string ToStringLiteral(string value)
        {
            // The initial capacity assumes each character stays one character, plus the two
            // quotes; escapes simply grow the builder.
            var builder = new StringBuilder(value.Length + 2);
            builder.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '\\':
                        builder.Append("\\\\");
                        break;
                    case '"':
                        builder.Append("\\\"");
                        break;
                    case '\r':
                        builder.Append("\\r");
                        break;
                    case '\n':
                        builder.Append("\\n");
                        break;
                    case '\t':
                        builder.Append("\\t");
                        break;
                    default:
                        // Printable ASCII from space to tilde is copied as is; the characters
                        // escaped by the cases above never reach this branch.
                        if (c >= 0x20 && c <= 0x7E)
                        {
                            builder.Append(c);
                        }
                        else if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                        {
                            int codePoint = char.ConvertToUtf32(c, value[i + 1]);
                            builder.Append("\\U").Append(codePoint.ToString("X8"));
                            i++;
                        }
                        else
                        {
                            builder.Append("\\u").Append(((int)c).ToString("X4"));
                        }
                        break;
                }
            }

            builder.Append('"');
            return builder.ToString();
        }

        // ---------- 数值族 ----------
        private static bool TryConvertBoolean(string value, out string expression)
        {
            expression = null;
            if (!XamlLiteralParser.TryParseBoolean(value, out bool result))
            {
                return false;
            }

            // Written as C# keywords rather than bool.ToString(), which would give "True", and
            // that does not compile.
            expression = result ? "true" : "false";
            return true;
        }

        private static bool TryConvertInteger(string value, out string expression)
        {
            expression = null;
            if (!XamlLiteralParser.TryParseInt32(value, out int result))
            {
                return false;
            }

            // The invariant culture keeps a negative value's minus sign as '-', so "-5" is emitted
            // as -5.
            expression = result.ToString(CultureInfo.InvariantCulture);
            return true;
        }

        private static bool TryConvertInt64(string value, out string expression)
        {
            expression = null;
            if (!XamlLiteralParser.TryParseInt64(value, out long result))
            {
                return false;
            }

            // The L suffix types the literal as long even when the value fits in an int. So "5"
            // gives 5L, and in an object-typed slot it boxes a long.
            expression = result.ToString(CultureInfo.InvariantCulture) + "L";
            return true;
        }

        private static bool TryConvertSingle(string value, out string expression)
        {
            expression = null;
            if (!XamlLiteralParser.TryParseSingle(value, out float result))
            {
                return false;
            }

            // "R" round-trip formatting prints enough digits for the emitted literal to read back
            // as the same float. "1.5" gives 1.5f; without the f suffix, C# would read the literal
            // as a double.
            expression = result.ToString("R", CultureInfo.InvariantCulture) + "f";
            return true;
        }

        private static bool TryConvertDouble(string value, out string expression)
        {
            expression = null;
            if (!XamlLiteralParser.TryParseDouble(value, out double result))
            {
                return false;
            }

            // The d suffix keeps a whole value such as 3 a double where the target is object, as a
            // resource dictionary entry is; "3" alone would box an int there.
            expression = result.ToString("R", CultureInfo.InvariantCulture) + "d";
            return true;
        }

        private static bool TryConvertDecimal(string value, out string expression)
        {
            expression = null;
            if (!XamlLiteralParser.TryParseDecimal(value, out decimal result))
            {
                return false;
            }

            // Decimal ToString keeps the parsed scale, so "1.50" gives 1.50m. The m suffix is
            // needed because an unsuffixed 1.50 is a double in C#.
            expression = result.ToString(CultureInfo.InvariantCulture) + "m";
            return true;
        }

        // ---------- 枚举（含位标志：逗号分隔 → | 合并）----------
        private static bool TryConvertEnum(IXamlTypeInfo enumType, string value, out string expression)
        {
            expression = null;
            // Null, empty or all-blank input fails here, before any member check.
            if (!XamlLiteralParser.TrySplitEnumSegments(value, out string[] segments))
            {
                return false;
            }

            string enumTypeName = enumType.FullName;

            var builder = new StringBuilder();
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                // Every segment must be a member of the enum, so one unknown name fails the whole
                // value.
                if (!enumType.HasEnumMember(segment))
                {
                    return false;
                }

                if (builder.Length > 0)
                {
                    builder.Append(" | ");
                }

                // Each member is qualified with the type's FullName and joined with |, so "Left,
                // Top" becomes FullName.Left | FullName.Top, a flags combination.
                builder.Append(enumTypeName).Append('.').Append(segment);
            }

            expression = builder.ToString();
            return true;
        }

        // ---------- 颜色 / 几何 / 内边距（System.Drawing + Torlerel.Padding）----------
        private static bool TryConvertColor(string value, out string expression)
        {
            expression = null;
            if (!XamlLiteralParser.TryParseColor(value, out Color color, out bool isNamed))
            {
                return false;
            }

            if (isNamed)
            {
                // The trimmed source text is written, not the parsed Color, so the generated code
                // names the color as the markup does.
                expression = "global::System.Drawing.Color.FromName(" + ToStringLiteral(value.Trim()) + ")";
                return true;
            }

            // Hex colors are emitted from the parsed components, so "#80FF0000" becomes
            // FromArgb(128, 255, 0, 0), and "#FF8000" gets an explicit 255 alpha.
            expression = "global::System.Drawing.Color.FromArgb(" + color.A + ", " + color.R + ", " + color.G + ", " + color.B + ")";
            return true;
        }

        private static bool TryConvertPoint(string value, out string expression)
        {
            expression = null;
            // Point takes exactly two comma-separated integers, so "10,20" gives new Point(10,
            // 20), while "10" or "1,2,3" fails.
            if (XamlLiteralParser.TryParseIntegerList(value, 2, out int[] numbers))
            {
                expression = "new global::System.Drawing.Point(" + numbers[0] + ", " + numbers[1] + ")";
                return true;
            }

            return false;
        }

        private static bool TryConvertSize(string value, out string expression)
        {
            expression = null;
            if (XamlLiteralParser.TryParseIntegerList(value, 2, out int[] numbers))
            {
                expression = "new global::System.Drawing.Size(" + numbers[0] + ", " + numbers[1] + ")";
                return true;
            }

            return false;
        }

        private static bool TryConvertRectangle(string value, out string expression)
        {
            expression = null;
            // Rectangle needs four integers, passed in the order given as the constructor's x, y,
            // width and height.
            if (XamlLiteralParser.TryParseIntegerList(value, 4, out int[] numbers))
            {
                expression = "new global::System.Drawing.Rectangle(" + numbers[0] + ", " + numbers[1] + ", " + numbers[2] + ", " + numbers[3] + ")";
                return true;
            }

            return false;
        }

        private static bool TryConvertPadding(string value, out string expression)
        {
            expression = null;
            // Padding 支持单值或四值形式。
            if (XamlLiteralParser.TryParseIntegerList(value, 1, out int[] single))
            {
                expression = "new global::Torlerel.Padding(" + single[0] + ")";
                return true;
            }

            if (XamlLiteralParser.TryParseIntegerList(value, 4, out int[] quad))
            {
                expression = "new global::Torlerel.Padding(" + quad[0] + ", " + quad[1] + ", " + quad[2] + ", " + quad[3] + ")";
                return true;
            }

            return false;
        }
    }
}
