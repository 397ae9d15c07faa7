/*
 * Converts a Roslyn parameter list into display strings of the parameter types, for both method
 * parameters and delegate Invoke signatures. Each name is fully qualified, has no global:: prefix
 * and escapes keyword-named identifiers.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;

namespace Torlerel.Xaml.SourceGenerator
{
    internal static class RoslynTypeNameFormatter
    {
        internal static readonly IReadOnlyList<string> EmptyParameterTypeNames = new string[0];

        private static readonly SymbolDisplayFormat ParameterTypeNameFormat =
            SymbolDisplayFormat.FullyQualifiedFormat
                .WithGlobalNamespaceStyle(SymbolDisplayGlobalNamespaceStyle.Omitted)
                .WithMiscellaneousOptions(SymbolDisplayMiscellaneousOptions.EscapeKeywordIdentifiers);

        internal static IReadOnlyList<string> GetParameterTypeNames(ImmutableArray<IParameterSymbol> parameters)
        {
            // Zero parameters return the one shared empty list rather than allocating a new array.
            if (parameters.Length == 0)
            {
                return EmptyParameterTypeNames;
            }

            string[] values = new string[parameters.Length];
            for (int index = 0; index < parameters.Length; index++)
            {
                values[index] = parameters[index].Type.ToDisplayString(ParameterTypeNameFormat);
            }

            return values;
        }
    }
}
