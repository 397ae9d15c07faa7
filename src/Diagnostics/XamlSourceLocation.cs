namespace Torlerel.Xaml.Diagnostics
{
    /// <summary>
    /// XAML 诊断在源文件中的位置。
    /// 使用 readonly struct + 属性语法（.NET Fx 4.8 的 C# 7.3 亦支持），
    /// 源生成器将据此构造精确定位到 XAML 文本的诊断。
    /// </summary>
    public readonly struct XamlSourceLocation
    {
        /// <summary>
        /// Length defaults to 0, meaning a single point and not a span.
        /// </summary>
        public XamlSourceLocation(string filePath, int line, int column, int length = 0)
        {
            FilePath = filePath;
            Line = line;
            Column = column;
            Length = length;
        }

        /// <summary>XAML 文件路径（对应 AdditionalFiles 中的路径）。</summary>
        public string FilePath { get; }

        /// <summary>行号（从 1 起；0 或负数表示位置未知）。</summary>
        public int Line { get; }

        /// <summary>列号（从 1 起）。</summary>
        public int Column { get; }

        /// <summary>片段长度（字符数）；0 表示仅该位置。</summary>
        public int Length { get; }

        /// <summary>位置是否有效。</summary>
        public bool IsValid => Line > 0;
    }
}
