/*
 * Maps XAML namespace URIs and type or member names onto Roslyn symbols of one compilation.
 * ResolveType sends the XAML language namespace to a fixed table of primitive names; any other URI
 * is split into a CLR namespace and an optional assembly name, and the candidate assemblies are
 * searched in order until a type is found. FindMember and FindStaticMember walk the base-type
 * chain outward and return the first member that passes the instance-or-static filter and the
 * access check. GetTypes lists the concrete, public, top-level, non-generic types of a namespace,
 * without duplicates and sorted by name. Only RoslynXamlTypeInfo owners are understood; any other
 * IXamlTypeInfo yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Torlerel.Xaml.TypeSystem;

namespace Torlerel.Xaml.SourceGenerator;

internal sealed class RoslynXamlTypeSystem : IXamlTypeSystem
{
    /// <summary>
    /// Searched together with its referenced assemblies, and also the assembly that internal access
    /// is checked against.
    /// </summary>
    private readonly Compilation _compilation;

    public RoslynXamlTypeSystem(Compilation compilation)
    {
        _compilation = compilation ?? throw new ArgumentNullException(nameof(compilation));
    }

    public IXamlTypeInfo? ResolveType(string namespaceUri, string typeName)
    {
        if (string.Equals(namespaceUri, XamlNamespaces.XamlLanguage, StringComparison.Ordinal))
        {
            return ResolveXamlLanguageType(typeName);
        }

        // A URI without the CLR namespace prefix resolves to null rather than falling back to some
        // default namespace.
        if (!TryParseNamespaceUri(namespaceUri, out var clrNamespace, out var assemblyName))
        {
            return null;
        }

        // With an assembly name only that assembly is searched; without one the compilation's own
        // assembly comes first, so a type declared in source wins over a same-named referenced
        // type.
        foreach (var assembly in GetCandidateAssemblies(assemblyName))
        {
            var namespaceSymbol = FindNamespace(assembly.GlobalNamespace, clrNamespace!);
            if (namespaceSymbol is null)
            {
                continue;
            }

            // GetTypeMembers(name) matches the name at any arity, so the first match is taken
            // whether or not it is generic.
            var type = namespaceSymbol.GetTypeMembers(typeName).FirstOrDefault();
            if (type is not null)
            {
                return new RoslynXamlTypeInfo(type);
            }
        }

        return null;
    }

    public IXamlMemberInfo? FindMember(IXamlTypeInfo ownerType, string memberName, bool includePrivate)
    {
        if (ownerType is not RoslynXamlTypeInfo typeInfo)
        {
            return null;
        }

        // Walking from the type toward object lets a member on a derived type shadow a same-named
        // base member; the first instance member that passes the access check wins, whatever its
        // kind.
        for (INamedTypeSymbol? current = typeInfo.Symbol; current is not null; current = current.BaseType)
        {
            foreach (var symbol in current.GetMembers(memberName))
            {
                // includePrivate applies at every level of the chain, so private members of base
                // classes are accepted too.
                if (symbol.IsStatic || !IsAccessible(symbol, includePrivate))
                {
                    continue;
                }

                return new RoslynXamlMemberInfo(symbol);
            }
        }

        return null;
    }

    public IXamlMemberInfo? FindStaticMember(IXamlTypeInfo ownerType, string memberName)
    {
        if (ownerType is not RoslynXamlTypeInfo typeInfo)
        {
            return null;
        }

        for (INamedTypeSymbol? current = typeInfo.Symbol; current is not null; current = current.BaseType)
        {
            foreach (var symbol in current.GetMembers(memberName))
            {
                // Static lookups never pass includePrivate, so private static members are not
                // found.
                if (!symbol.IsStatic || !IsAccessible(symbol, false))
                {
                    continue;
                }

                return new RoslynXamlMemberInfo(symbol);
            }
        }

        return null;
    }

    public IReadOnlyList<IXamlTypeInfo> GetTypes(string namespaceUri)
    {
        // The XAML language namespace has no prefix, so it also yields an empty list here.
        if (string.IsNullOrEmpty(namespaceUri) || !TryParseNamespaceUri(namespaceUri, out var clrNamespace, out var assemblyName))
        {
            return Array.Empty<IXamlTypeInfo>();
        }

        var result = new List<IXamlTypeInfo>();
        // Keyed by the fully qualified name, which omits the assembly, so when several assemblies
        // declare the same type only the first one searched is kept.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var assembly in GetCandidateAssemblies(assemblyName))
        {
            var namespaceSymbol = FindNamespace(assembly.GlobalNamespace, clrNamespace!);
            if (namespaceSymbol is null)
            {
                continue;
            }

            foreach (var type in namespaceSymbol.GetTypeMembers())
            {
                // Interfaces count as abstract and are dropped as well; nested types are skipped
                // even when public.
                if (type.DeclaredAccessibility != Accessibility.Public ||
                    type.IsAbstract ||
                    type.IsStatic ||
                    type.Arity != 0 ||
                    type.TypeKind == TypeKind.Delegate ||
                    type.TypeKind == TypeKind.Enum ||
                    type.ContainingType is not null)
                {
                    continue;
                }

                var displayName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                if (!seen.Add(displayName))
                {
                    continue;
                }

                result.Add(new RoslynXamlTypeInfo(type));
            }
        }

        result.Sort((left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));
        return result;
    }

    private IXamlTypeInfo? ResolveXamlLanguageType(string typeName)
    {
        // Matching is case-sensitive; any other name, such as "int", resolves to null.
        var special = typeName switch
        {
            "String" => SpecialType.System_String,
            "Boolean" => SpecialType.System_Boolean,
            "Int32" => SpecialType.System_Int32,
            "Int64" => SpecialType.System_Int64,
            "Single" => SpecialType.System_Single,
            "Double" => SpecialType.System_Double,
            "Decimal" => SpecialType.System_Decimal,
            "Object" => SpecialType.System_Object,
            _ => SpecialType.None
        };

        if (special == SpecialType.None)
        {
            return null;
        }

        var symbol = _compilation.GetSpecialType(special);
        // An error-kind symbol appears when the core library is not referenced, and it is treated
        // as not found.
        return symbol is null || symbol.TypeKind == TypeKind.Error ? null : new RoslynXamlTypeInfo(symbol);
    }

    /// <summary>
    /// Example: prefix + "A.B;" + assembly keyword + "Lib" gives "A.B" and "Lib"; without ';' or
    /// without the keyword after it, assemblyName stays null and the URI is still accepted.
    /// </summary>
    private static bool TryParseNamespaceUri(string namespaceUri, out string clrNamespace, out string assemblyName)
    {
        clrNamespace = null!;
        assemblyName = null!;

        if (string.IsNullOrEmpty(namespaceUri) || !namespaceUri.StartsWith(XamlNamespaces.ClrNamespacePrefix, StringComparison.Ordinal))
        {
            return false;
        }

        var value = namespaceUri.Substring(XamlNamespaces.ClrNamespacePrefix.Length);
        // Only the first ';' splits; anything after it, including further ';' parts, belongs to
        // the assembly part.
        var separatorIndex = value.IndexOf(';');
        if (separatorIndex < 0)
        {
            clrNamespace = value;
            return true;
        }

        clrNamespace = value.Substring(0, separatorIndex);
        var assemblyPart = value.Substring(separatorIndex + 1);
        if (assemblyPart.StartsWith(XamlNamespaces.AssemblyKeyword, StringComparison.Ordinal))
        {
            assemblyName = assemblyPart.Substring(XamlNamespaces.AssemblyKeyword.Length);
        }

        return true;
    }

    /// <summary>
    /// A named assembly is matched ordinally against the compilation name, then against the
    /// references, and only the first match is yielded; an unknown name yields nothing, so lookups
    /// fail instead of searching everywhere.
    /// </summary>
    private IEnumerable<IAssemblySymbol> GetCandidateAssemblies(string assemblyName)
    {
        if (!string.IsNullOrEmpty(assemblyName))
        {
            if (string.Equals(_compilation.AssemblyName, assemblyName, StringComparison.Ordinal))
            {
                yield return _compilation.Assembly;
                yield break;
            }

            foreach (var referenced in _compilation.SourceModule.ReferencedAssemblySymbols)
            {
                if (string.Equals(referenced.Name, assemblyName, StringComparison.Ordinal))
                {
                    yield return referenced;
                    yield break;
                }
            }

            yield break;
        }

        yield return _compilation.Assembly;
        foreach (var referenced in _compilation.SourceModule.ReferencedAssemblySymbols)
        {
            yield return referenced;
        }
    }

    /// <summary>
    /// An empty name means the global namespace. Otherwise segments are followed case-sensitively,
    /// e.g. "A.B" goes global → A → B, and a missing or empty segment (as in "A..B") ends the walk
    /// with null.
    /// </summary>
    private static INamespaceSymbol? FindNamespace(INamespaceSymbol globalNamespace, string namespaceName)
    {
        if (string.IsNullOrEmpty(namespaceName))
        {
            return globalNamespace;
        }

        INamespaceSymbol? current = globalNamespace;
        var segments = namespaceName.Split('.');
        for (var index = 0; index < segments.Length && current is not null; index++)
        {
            current = current.GetNamespaceMembers().FirstOrDefault(n => n.Name == segments[index]);
        }

        return current;
    }

    /// <summary>
    /// ProtectedAndInternal is gated exactly like private, that is, only when includePrivate is
    /// set.
    /// </summary>
    private bool IsAccessible(ISymbol member, bool includePrivate)
    {
        // Protected members count as reachable because the generated code is part of the same
        // class; internal ones only where their assembly gives this compilation access.
        return member.DeclaredAccessibility switch
        {
            Accessibility.Public => true,
            Accessibility.Internal => member.ContainingAssembly.GivesAccessTo(_compilation.Assembly),
            Accessibility.Protected => true,
            Accessibility.ProtectedOrInternal => true,
            Accessibility.Private => includePrivate,
            Accessibility.ProtectedAndInternal => includePrivate,
            _ => false
        };
    }
}
