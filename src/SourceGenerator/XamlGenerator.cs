/*
 * Incremental generator that turns each additional file ending in .mxaml, matched
 * case-insensitively, into generated C# for the class named by the root's Class directive. Each
 * run pairs the compilation with all such files and handles them one by one: parse, read the
 * directive, require a partial target type, emit through InitializeComponentEmitter, report its
 * diagnostics, then add the source. A failing step reports a diagnostic and stops only that file.
 * A hint-name set shared across the run keeps output names unique.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Torlerel.Xaml.Diagnostics;
using Torlerel.Xaml.Generation;
using Torlerel.Xaml.TypeSystem;

namespace Torlerel.Xaml.SourceGenerator;

[Generator]
public sealed class XamlGenerator : IIncrementalGenerator
{
    public const string FileExtension = ".mxaml";

    private const string ClassDirectiveName = "Class";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        var xamlFiles = context.AdditionalTextsProvider
            .Where(file => file.Path.EndsWith(FileExtension, StringComparison.OrdinalIgnoreCase));

        // Collecting the files and combining them with the compilation means any change to either
        // reruns every file.
        var combined = context.CompilationProvider.Combine(xamlFiles.Collect());

        context.RegisterSourceOutput(combined, static (productionContext, source) =>
        {
            Execute(productionContext, source.Left, source.Right);
        });
    }

    /// <summary>
    /// hintNames lives for one run only and is shared by all its files.
    /// </summary>
    private static void Execute(SourceProductionContext context, Compilation compilation, System.Collections.Immutable.ImmutableArray<AdditionalText> files)
    {
        var hintNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var sourceText = file.GetText(context.CancellationToken);
            // A file whose text cannot be read is skipped without a diagnostic.
            if (sourceText is null)
            {
                continue;
            }

            ExecuteSingle(context, compilation, file.Path, sourceText, hintNames);
        }
    }

    private static void ExecuteSingle(SourceProductionContext context, Compilation compilation, string filePath, SourceText sourceText, HashSet<string> hintNames)
    {
        XamlObjectNode root;

        try
        {
            // Only XamlParseException is caught; its line and column place the diagnostic.
            root = XamlParser.Parse(sourceText.ToString());
        }
        catch (XamlParseException exception)
        {
            context.ReportDiagnostic(
                Diagnostic.Create(
                    XamlDiagnostics.Get(XamlDiagnosticKind.ParseError),
                    CreateLocation(filePath, sourceText, exception.Line, exception.Column),
                    exception.Message));

            return;
        }

        var className = FindClassDirective(root);
        if (string.IsNullOrWhiteSpace(className))
        {
            context.ReportDiagnostic(
                Diagnostic.Create(
                    XamlDiagnostics.Get(XamlDiagnosticKind.MissingClassDirective),
                    CreateLocation(filePath, sourceText, root.Line, root.Column)));

            return;
        }

        // GetTypeByMetadataName needs a metadata name ('+' for nested types) and returns null when
        // the name is ambiguous across assemblies; a non-partial type reports the same not-found
        // diagnostic.
        var symbol = compilation.GetTypeByMetadataName(className);
        if (symbol is null || !IsPartial(symbol))
        {
            context.ReportDiagnostic(
                Diagnostic.Create(
                    XamlDiagnostics.Get(XamlDiagnosticKind.TargetClassNotFound),
                    CreateLocation(filePath, sourceText, root.Line, root.Column),
                    className));

            return;
        }

        var typeSystem = new RoslynXamlTypeSystem(compilation);
        var typeInfo = new RoslynXamlTypeInfo(symbol);
        var emitter = new InitializeComponentEmitter(typeSystem, typeInfo, filePath);
        // The emitter's diagnostics are reported even when source is produced; a null Source means
        // nothing is added.
        var result = emitter.Emit(root);

        ReportDiagnostics(context, result.Diagnostics, filePath, sourceText);
        if (result.Source is null)
        {
            return;
        }

        // AddSource throws on a hint name already used, which two files of one class, or class
        // names that differ only in punctuation or case, would give; a number keeps each apart.
        var hintName = BuildHintName(className);
        // Example: two files naming My.Main give "My_Main.g.cs" and then "My_Main_2.g.cs"; the set
        // compares case-insensitively, like the hint names themselves.
        for (var index = 2; !hintNames.Add(hintName); index++)
        {
            hintName = BuildHintName(className + "_" + index);
        }

        context.AddSource(
            hintName,
            SourceText.From(result.Source, Encoding.UTF8));
    }

    private static void ReportDiagnostics(
        SourceProductionContext context,
        IReadOnlyList<XamlDiagnostic> diagnostics,
        string filePath,
        SourceText sourceText)
    {
        for (var index = 0; index < diagnostics.Count; index++)
        {
            var diagnostic = diagnostics[index];
            context.ReportDiagnostic(
                Diagnostic.Create(
                    XamlDiagnostics.Get(diagnostic.Kind),
                    CreateLocation(filePath, sourceText, diagnostic.Location.Line, diagnostic.Location.Column),
                    diagnostic.MessageArgs));
        }
    }

    /// <summary>
    /// Only the first directive attribute named exactly "Class" counts; a null or blank value is
    /// rejected by the caller.
    /// </summary>
    private static string? FindClassDirective(XamlObjectNode root)
    {
        for (var index = 0; index < root.Attributes.Count; index++)
        {
            var attribute = root.Attributes[index];
            if (attribute.IsDirective && attribute.Name == ClassDirectiveName)
            {
                return attribute.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Types known only from metadata have no syntax and fail; otherwise every declaration that is
    /// a TypeDeclarationSyntax must carry partial, and other syntax kinds are skipped.
    /// </summary>
    private static bool IsPartial(INamedTypeSymbol type)
    {
        if (type.DeclaringSyntaxReferences.Length == 0)
        {
            return false;
        }

        foreach (var reference in type.DeclaringSyntaxReferences)
        {
            if (reference.GetSyntax() is not TypeDeclarationSyntax syntax)
            {
                continue;
            }

            var hasPartial = false;
            foreach (var modifier in syntax.Modifiers)
            {
                if (modifier.IsKind(SyntaxKind.PartialKeyword))
                {
                    hasPartial = true;
                    break;
                }
            }

            if (!hasPartial)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '_', e.g. "My.App.Main" becomes
    /// "My_App_Main.g.cs".
    /// </summary>
    private static string BuildHintName(string classFullName)
    {
        var builder = new StringBuilder(classFullName.Length + 8);
        for (var index = 0; index < classFullName.Length; index++)
        {
            var character = classFullName[index];
            builder.Append(char.IsLetterOrDigit(character) ? character : '_');
        }

        builder.Append(".g.cs");
        return builder.ToString();
    }

    private static Location CreateLocation(string filePath, SourceText sourceText, int line, int column)
    {
        var lineIndex = line - 1;
        if (lineIndex < 0 || lineIndex >= sourceText.Lines.Count)
        {
            return Location.None;
        }

        var textLine = sourceText.Lines[lineIndex];
        var offset = Math.Max(0, Math.Min(column - 1, textLine.Span.Length));
        var textSpan = new TextSpan(textLine.Start + offset, 0);
        var lineSpan = new LinePositionSpan(
            new LinePosition(lineIndex, 0),
            new LinePosition(lineIndex, textLine.Span.Length));

        return Location.Create(filePath, textSpan, lineSpan);
    }
}
