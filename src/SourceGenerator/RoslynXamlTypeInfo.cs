/*
 * Wraps a Roslyn named type as an IXamlTypeInfo and answers the questions the XAML tooling asks
 * about a type. These cover its names, kind, primitive category, nullable and base types,
 * interfaces, indexer assignment and collection element type, and its members, enum names, methods
 * and delegate parameters. Related types come back as new RoslynXamlTypeInfo wrappers, so two
 * wrappers for one symbol are different objects. The answers that walk the symbol are computed on
 * first request and cached per instance, while names and kinds are recomputed on every access.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Torlerel.Xaml.TypeSystem;

namespace Torlerel.Xaml.SourceGenerator
{
    internal sealed class RoslynXamlTypeInfo : IXamlTypeInfo
    {
        /// <summary>
        /// Caches where null is a real answer carry a resolved flag, and _hasPublicIndexer uses its
        /// own nullability instead. The list caches use null to mean not yet computed, since a
        /// computed list is never null.
        /// </summary>
        private IXamlTypeInfo? _baseType;
        private bool _baseTypeResolved;
        private IReadOnlyList<IXamlTypeInfo>? _interfaces;
        private bool? _hasPublicIndexer;
        private IXamlTypeInfo? _collectionElementType;
        private bool _collectionElementTypeResolved;
        private IReadOnlyList<IXamlMemberInfo>? _members;
        private IReadOnlyList<string>? _enumMemberNames;
        private IReadOnlyList<IXamlMemberInfo>? _methods;
        private IReadOnlyList<string>? _delegateInvokeParameterTypes;

        public RoslynXamlTypeInfo(INamedTypeSymbol symbol)
        {
            Symbol = symbol;
        }

        public INamedTypeSymbol Symbol { get; }

        public string Name
        {
            get { return Symbol.Name; }
        }

        public string NamespaceName
        {
            get
            {
                // Returns an empty string, not null, for a type in the global namespace.
                if (Symbol.ContainingNamespace != null && !Symbol.ContainingNamespace.IsGlobalNamespace)
                {
                    return Symbol.ContainingNamespace.ToDisplayString();
                }

                return string.Empty;
            }
        }

        public string? Summary
        {
            get { return XmlDocumentation.GetSummary(Symbol); }
        }

        public string FullName
        {
            // Includes containing types and type arguments, e.g.
            // global::System.Collections.Generic.List<global::Ns.Item>. NamespaceQualifiedName
            // removes every global:: occurrence, including the ones inside type arguments.
            get { return Symbol.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat); }
        }

        public string NamespaceQualifiedName
        {
            get { return FullName.Replace("global::", string.Empty); }
        }

        public XamlTypeKind Kind
        {
            get
            {
                switch (Symbol.TypeKind)
                {
                    case TypeKind.Class:
                        return XamlTypeKind.Class;
                    case TypeKind.Struct:
                        return XamlTypeKind.Struct;
                    case TypeKind.Interface:
                        return XamlTypeKind.Interface;
                    case TypeKind.Enum:
                        return XamlTypeKind.Enum;
                    case TypeKind.Delegate:
                        return XamlTypeKind.Delegate;
                    default:
                        return XamlTypeKind.Unknown;
                }
            }
        }

        public XamlPrimitiveKind PrimitiveKind
        {
            get
            {
                // Only these seven types map; others such as System.Byte, System.Char or any enum
                // report None.
                switch (Symbol.SpecialType)
                {
                    case SpecialType.System_String:
                        return XamlPrimitiveKind.String;
                    case SpecialType.System_Boolean:
                        return XamlPrimitiveKind.Boolean;
                    case SpecialType.System_Int32:
                        return XamlPrimitiveKind.Int32;
                    case SpecialType.System_Int64:
                        return XamlPrimitiveKind.Int64;
                    case SpecialType.System_Single:
                        return XamlPrimitiveKind.Single;
                    case SpecialType.System_Double:
                        return XamlPrimitiveKind.Double;
                    case SpecialType.System_Decimal:
                        return XamlPrimitiveKind.Decimal;
                    default:
                        return XamlPrimitiveKind.None;
                }
            }
        }

        public IXamlTypeInfo? NullableUnderlyingType
        {
            get
            {
                // Matches only Nullable<T> itself, e.g. int? yields a wrapper for System.Int32.
                // Each call builds a new wrapper and nothing is cached.
                if (Symbol.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T &&
                    Symbol.TypeArguments.Length == 1 &&
                    Symbol.TypeArguments[0] is INamedTypeSymbol argument)
                {
                    return new RoslynXamlTypeInfo(argument);
                }

                return null;
            }
        }

        public IXamlTypeInfo? BaseType
        {
            get
            {
                if (!_baseTypeResolved)
                {
                    // Interfaces and System.Object have no base type, so null is cached for them.
                    _baseType = Symbol.BaseType == null
                        ? null
                        : new RoslynXamlTypeInfo(Symbol.BaseType);
                    _baseTypeResolved = true;
                }

                return _baseType;
            }
        }

        public IReadOnlyList<IXamlTypeInfo> Interfaces
        {
            get
            {
                if (_interfaces == null)
                {
                    List<IXamlTypeInfo> values = new List<IXamlTypeInfo>();
                    // AllInterfaces also includes the interfaces inherited through base types and
                    // other interfaces, not only those declared directly.
                    foreach (INamedTypeSymbol interfaceType in Symbol.AllInterfaces)
                    {
                        values.Add(new RoslynXamlTypeInfo(interfaceType));
                    }

                    _interfaces = values;
                }

                return _interfaces;
            }
        }

        public bool HasPublicIndexer
        {
            get
            {
                // Walks the base chain because an indexer declared on an ancestor also counts.
                // Only a public indexer with a public setter qualifies, since the markup needs to
                // assign through it.
                if (!_hasPublicIndexer.HasValue)
                {
                    bool result = false;
                    INamedTypeSymbol? current = Symbol;
                    // Scanning stops at the first ancestor that supplies a qualifying indexer, so
                    // deeper bases are not visited.
                    while (current != null && !result)
                    {
                        foreach (ISymbol member in current.GetMembers())
                        {
                            if (member is IPropertySymbol property &&
                                property.IsIndexer &&
                                property.SetMethod != null &&
                                property.SetMethod.DeclaredAccessibility == Accessibility.Public &&
                                property.DeclaredAccessibility == Accessibility.Public)
                            {
                                result = true;
                                break;
                            }
                        }

                        current = current.BaseType;
                    }

                    _hasPublicIndexer = result;
                }

                return _hasPublicIndexer.Value;
            }
        }

        public IXamlTypeInfo? CollectionElementType
        {
            get
            {
                if (!_collectionElementTypeResolved)
                {
                    INamedTypeSymbol? listInterface = FindGenericListInterface(Symbol);
                    // Example: for List<Button>, IList<Button> is found and Button is wrapped. If
                    // the type argument is not a named type, such as an array or a type parameter,
                    // null is cached.
                    _collectionElementType = listInterface != null &&
                                             listInterface.TypeArguments.Length == 1 &&
                                             listInterface.TypeArguments[0] is INamedTypeSymbol argument
                        ? new RoslynXamlTypeInfo(argument)
                        : null;
                    _collectionElementTypeResolved = true;
                }

                return _collectionElementType;
            }
        }

        private static INamedTypeSymbol? FindGenericListInterface(INamedTypeSymbol type)
        {
            // The type itself is tested first, so a property declared as IList<T> or
            // ICollection<T> counts. Otherwise the first match in AllInterfaces order wins.
            if (IsGenericListInterface(type))
            {
                return type;
            }

            foreach (INamedTypeSymbol interfaceType in type.AllInterfaces)
            {
                if (IsGenericListInterface(interfaceType))
                {
                    return interfaceType;
                }
            }

            return null;
        }

        private static bool IsGenericListInterface(INamedTypeSymbol type)
        {
            // The non-generic IList and ICollection never qualify; only the one-argument generic
            // forms do.
            if (!type.IsGenericType || type.TypeArguments.Length != 1)
            {
                return false;
            }

            SpecialType originalKind = type.OriginalDefinition.SpecialType;
            return originalKind == SpecialType.System_Collections_Generic_IList_T ||
                   originalKind == SpecialType.System_Collections_Generic_ICollection_T;
        }

        public bool HasEnumMember(string memberName)
        {
            if (Symbol.TypeKind != TypeKind.Enum)
            {
                return false;
            }

            // Lookup is by exact, case-sensitive name, and implicitly declared fields are skipped
            // so they never count as enum members.
            foreach (ISymbol member in Symbol.GetMembers(memberName))
            {
                if (member is IFieldSymbol enumField && !enumField.IsImplicitlyDeclared)
                {
                    return true;
                }
            }

            return false;
        }

        public IReadOnlyList<IXamlMemberInfo> GetMembers()
        {
            if (_members != null)
            {
                return _members;
            }

            List<IXamlMemberInfo> values = new List<IXamlMemberInfo>();
            HashSet<string> seenNames = new HashSet<string>(System.StringComparer.Ordinal);
            for (INamedTypeSymbol? current = Symbol; current != null; current = current.BaseType)
            {
                foreach (ISymbol member in current.GetMembers())
                {
                    // The walk starts at the most derived type, and a name is claimed before the
                    // kind checks below. So any public instance member, even a read-only property
                    // or a method, hides a same-named member further up the chain, even when that
                    // member would qualify.
                    if (member.IsStatic ||
                        member.DeclaredAccessibility != Accessibility.Public ||
                        !seenNames.Add(member.Name))
                    {
                        continue;
                    }

                    if (member is IPropertySymbol property)
                    {
                        // Indexers, init-only setters and setters narrowed by their own modifier
                        // (private set, protected set) are excluded because none of them can be
                        // assigned from a markup attribute after construction.
                        if (!property.IsIndexer && property.SetMethod != null && !property.SetMethod.IsInitOnly &&
                            property.SetMethod.DeclaredAccessibility == property.DeclaredAccessibility)
                        {
                            values.Add(new RoslynXamlMemberInfo(property));
                        }
                    }
                    else if (member is IFieldSymbol field)
                    {
                        // Any public instance field that is neither readonly nor const is kept.
                        if (!field.IsReadOnly && !field.IsConst)
                        {
                            values.Add(new RoslynXamlMemberInfo(field));
                        }
                    }
                    else if (member is IEventSymbol eventSymbol)
                    {
                        // Public instance events are kept without a writability test.
                        values.Add(new RoslynXamlMemberInfo(eventSymbol));
                    }
                }
            }

            // An ordinal sort puts upper-case initials before lower-case ones, e.g. Zoom before
            // alpha. The sorted list is cached and returned as the same instance afterwards.
            values.Sort(delegate(IXamlMemberInfo left, IXamlMemberInfo right)
            {
                return System.StringComparer.Ordinal.Compare(left.Name, right.Name);
            });

            _members = values;
            return _members;
        }

        public IReadOnlyList<string> GetEnumMemberNames()
        {
            if (Symbol.TypeKind != TypeKind.Enum)
            {
                // Non-enum types get a fresh empty array, and nothing is cached for them.
                return System.Array.Empty<string>();
            }

            if (_enumMemberNames != null)
            {
                return _enumMemberNames;
            }

            List<string> values = new List<string>();
            foreach (ISymbol member in Symbol.GetMembers())
            {
                // Names keep declaration order and are not sorted.
                if (member is IFieldSymbol field && !field.IsImplicitlyDeclared)
                {
                    values.Add(field.Name);
                }
            }

            _enumMemberNames = values;
            return _enumMemberNames;
        }

        public IReadOnlyList<IXamlMemberInfo> GetMethods()
        {
            if (_methods != null)
            {
                return _methods;
            }

            List<IXamlMemberInfo> values = new List<IXamlMemberInfo>();
            HashSet<string> seenNames = new HashSet<string>(System.StringComparer.Ordinal);
            for (INamedTypeSymbol? type = Symbol; type != null; type = type.BaseType)
            {
                // Methods declared on System.Object, such as ToString, are left out.
                if (type.SpecialType == SpecialType.System_Object)
                {
                    continue;
                }

                foreach (ISymbol member in type.GetMembers())
                {
                    // No accessibility filter applies, so private and protected methods are
                    // returned too. Overloads collapse, because only the first method of each name
                    // from the most derived type is kept. Ordinary excludes accessors,
                    // constructors, operators and event add/remove methods.
                    if (member is IMethodSymbol method &&
                        method.MethodKind == MethodKind.Ordinary &&
                        !method.IsStatic &&
                        !method.IsImplicitlyDeclared &&
                        seenNames.Add(method.Name))
                    {
                        values.Add(new RoslynXamlMemberInfo(method));
                    }
                }
            }

            values.Sort(delegate(IXamlMemberInfo left, IXamlMemberInfo right)
            {
                return System.StringComparer.Ordinal.Compare(left.Name, right.Name);
            });

            _methods = values;
            return _methods;
        }

        public IReadOnlyList<string> GetDelegateInvokeParameterTypes()
        {
            if (_delegateInvokeParameterTypes != null)
            {
                return _delegateInvokeParameterTypes;
            }

            // DelegateInvokeMethod is null for non-delegates, and the shared empty list is cached
            // in that case too. For a delegate such as EventHandler, the list holds its Invoke
            // method's two parameter types.
            IMethodSymbol? invoke = Symbol.DelegateInvokeMethod;
            if (invoke == null)
            {
                _delegateInvokeParameterTypes = RoslynTypeNameFormatter.EmptyParameterTypeNames;
                return _delegateInvokeParameterTypes;
            }

            _delegateInvokeParameterTypes = RoslynTypeNameFormatter.GetParameterTypeNames(invoke.Parameters);
            return _delegateInvokeParameterTypes;
        }
    }
}
