/*
 * Describes one member for XAML tooling: its name, summary, kind, type, parameter type names,
 * writability and dependency-property field name.
 */
using System.Collections.Generic;

namespace Torlerel.Xaml.TypeSystem
{
    public interface IXamlMemberInfo
    {
        string Name { get; }

        string? Summary { get; }

        XamlMemberKind Kind { get; }

        IXamlTypeInfo? MemberType { get; }

        IReadOnlyList<string> ParameterTypes { get; }

        bool IsWritable { get; }

        string? DependencyPropertyFieldName { get; }
    }
}
