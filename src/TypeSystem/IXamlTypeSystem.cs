/*
 * Looks types and members up for the markup tooling: types by namespace URI and name, instance
 * members with private ones optionally included, and static members.
 */
using System.Collections.Generic;

namespace Torlerel.Xaml.TypeSystem
{
    public interface IXamlTypeSystem
    {
        IXamlTypeInfo? ResolveType(string namespaceUri, string typeName);

        IXamlMemberInfo? FindMember(IXamlTypeInfo ownerType, string memberName, bool includePrivate);

        IXamlMemberInfo? FindStaticMember(IXamlTypeInfo ownerType, string memberName);

        IReadOnlyList<IXamlTypeInfo> GetTypes(string namespaceUri);
    }
}
