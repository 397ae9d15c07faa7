/*
 * An exception that carries a line and column. The parser throws it for its own structural errors
 * and wraps XML syntax errors in it, keeping the original as the inner exception.
 */
using System;

namespace Torlerel.Xaml
{
    /// <summary>
    /// XAML 解析错误，携带行列号，便于编辑器和生成器输出诊断。
    /// </summary>
    public sealed class XamlParseException : Exception
    {
        public XamlParseException(string message, int line, int column)
            : base(message)
        {
            // A line or column can be 0 when the reader supplied no line information.
            Line = line;
            Column = column;
        }

        public XamlParseException(string message, int line, int column, Exception innerException)
            : base(message, innerException)
        {
            Line = line;
            Column = column;
        }

        public int Line { get; }

        public int Column { get; }
    }
}
