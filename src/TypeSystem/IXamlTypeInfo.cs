/*
 * Describes one type to the markup tooling, whatever its source. It gives the type's names, kind,
 * primitive kind, nullable underlying type, base type and interfaces, indexer and collection
 * element type. It also lists the type's members, enum member names, methods and delegate
 * parameter types.
 */
using System.Collections.Generic;

namespace Torlerel.Xaml.TypeSystem
{
    public interface IXamlTypeInfo
    {
        string Name { get; }

        string NamespaceName { get; }

        string? Summary { get; }

        /// <summary>
        /// Fully qualified name with the "global::" prefix, ready to be emitted into generated code.
        /// </summary>
        string FullName { get; }

        string NamespaceQualifiedName { get; }

        XamlTypeKind Kind { get; }

        XamlPrimitiveKind PrimitiveKind { get; }

        IXamlTypeInfo? NullableUnderlyingType { get; }

        IXamlTypeInfo? BaseType { get; }

        IReadOnlyList<IXamlTypeInfo> Interfaces { get; }

        bool HasPublicIndexer { get; }

        IXamlTypeInfo? CollectionElementType { get; }

        bool HasEnumMember(string memberName);

        IReadOnlyList<IXamlMemberInfo> GetMembers();

        IReadOnlyList<string> GetEnumMemberNames();

        IReadOnlyList<IXamlMemberInfo> GetMethods();

        IReadOnlyList<string> GetDelegateInvokeParameterTypes();
    }
}
