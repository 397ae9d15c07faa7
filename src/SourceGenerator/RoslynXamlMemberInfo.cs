/*
 * Wraps one Roslyn symbol as an IXamlMemberInfo, so tooling can query a property, field, event or
 * method without using Roslyn directly. Kind, writability and parameter names are recomputed from
 * the symbol on each access. The member type and the dependency-property field name are resolved
 * once and then cached.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Torlerel.Xaml.TypeSystem;

namespace Torlerel.Xaml.SourceGenerator
{
    internal sealed class RoslynXamlMemberInfo : IXamlMemberInfo
    {
        /// <summary>
        /// Matched as text against the field type's display name with global:: removed, so only
        /// this exact namespace-qualified name counts.
        /// </summary>
        private const string DependencyPropertyTypeName = "Torlerel.DependencyModel.DependencyProperty";

        /// <summary>
        /// Each cache has a separate resolved flag because null is a valid answer, and a cached
        /// null must not trigger another lookup.
        /// </summary>
        private IXamlTypeInfo? _memberType;
        private bool _memberTypeResolved;
        private bool _dependencyPropertyResolved;
        private string? _dependencyPropertyFieldName;

        public RoslynXamlMemberInfo(ISymbol symbol)
        {
            Symbol = symbol;
        }

        public ISymbol Symbol { get; }

        public string Name
        {
            get { return Symbol.Name; }
        }

        public string? Summary
        {
            get { return XmlDocumentation.GetSummary(Symbol); }
        }

        public XamlMemberKind Kind
        {
            get
            {
                // Checked in this order; a symbol that is none of the four, such as a type or a
                // local, reports Unknown.
                if (Symbol is IPropertySymbol)
                {
                    return XamlMemberKind.Property;
                }

                if (Symbol is IFieldSymbol)
                {
                    return XamlMemberKind.Field;
                }

                if (Symbol is IEventSymbol)
                {
                    return XamlMemberKind.Event;
                }

                if (Symbol is IMethodSymbol)
                {
                    return XamlMemberKind.Method;
                }

                return XamlMemberKind.Unknown;
            }
        }

        public IXamlTypeInfo? MemberType
        {
            get
            {
                if (!_memberTypeResolved)
                {
                    ITypeSymbol? typeSymbol = GetTypeSymbol();
                    // Only named types are wrapped; an array, pointer or type-parameter type
                    // yields null, and that null is cached like any other result.
                    _memberType = typeSymbol is INamedTypeSymbol named
                        ? new RoslynXamlTypeInfo(named)
                        : null;
                    _memberTypeResolved = true;
                }

                return _memberType;
            }
        }

        public IReadOnlyList<string> ParameterTypes
        {
            get
            {
                if (Symbol is IMethodSymbol method)
                {
                    return RoslynTypeNameFormatter.GetParameterTypeNames(method.Parameters);
                }

                return RoslynTypeNameFormatter.EmptyParameterTypeNames;
            }
        }

        public bool IsWritable
        {
            get
            {
                if (Symbol is IPropertySymbol property)
                {
                    // A setter counts only if it is not init-only and has the property's own
                    // accessibility, so public int X { get; private set; } is not writable. Events
                    // and methods are never writable.
                    return property.SetMethod != null && !property.SetMethod.IsInitOnly &&
                           property.SetMethod.DeclaredAccessibility == property.DeclaredAccessibility;
                }

                if (Symbol is IFieldSymbol field)
                {
                    // Field accessibility is not checked; only readonly and const exclude a field.
                    return !field.IsReadOnly && !field.IsConst;
                }

                return false;
            }
        }

        public string? DependencyPropertyFieldName
        {
            get
            {
                if (!_dependencyPropertyResolved)
                {
                    _dependencyPropertyFieldName = FindDependencyPropertyField();
                    _dependencyPropertyResolved = true;
                }

                return _dependencyPropertyFieldName;
            }
        }

        private ITypeSymbol? GetTypeSymbol()
        {
            if (Symbol is IPropertySymbol property)
            {
                return property.Type;
            }

            if (Symbol is IFieldSymbol field)
            {
                return field.Type;
            }

            if (Symbol is IEventSymbol eventSymbol)
            {
                return eventSymbol.Type;
            }

            if (Symbol is IMethodSymbol method)
            {
                return method.ReturnType;
            }

            return null;
        }

        private string? FindDependencyPropertyField()
        {
            // Events and methods never have a dependency-property field.
            if (Kind != XamlMemberKind.Property && Kind != XamlMemberKind.Field)
            {
                return null;
            }

            // Member Width looks for WidthProperty on the declaring type and then on each base
            // type in turn. The first public static readonly field of the dependency property type
            // wins.
            string expectedFieldName = Symbol.Name + "Property";
            for (INamedTypeSymbol? current = Symbol.ContainingType; current != null; current = current.BaseType)
            {
                foreach (ISymbol member in current.GetMembers(expectedFieldName))
                {
                    if (member is IFieldSymbol candidate &&
                        candidate.IsStatic &&
                        candidate.IsReadOnly &&
                        candidate.DeclaredAccessibility == Accessibility.Public &&
                        IsDependencyPropertyFieldType(candidate))
                    {
                        // The owner may be a base class, giving for example
                        // global::Ns.Control.WidthProperty.
                        return candidate.ContainingType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) +
                               "." + expectedFieldName;
                    }
                }
            }

            return null;
        }

        private static bool IsDependencyPropertyFieldType(IFieldSymbol fieldSymbol)
        {
            string displayName = fieldSymbol.Type.ToDisplayString().Replace("global::", string.Empty);
            return string.Equals(displayName, DependencyPropertyTypeName, System.StringComparison.Ordinal);
        }
    }
}
