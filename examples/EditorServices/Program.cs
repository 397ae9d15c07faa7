/*
 * A command-line driver for the editor services. It reads one markup file and a 1-based caret
 * position, then compiles every C# file under the given folders against the running runtime's
 * assemblies. It prints what completion, hover, go-to-definition and the event-handler lookup
 * report at that position. Completion, hover and the handler lookup query the type system built
 * from that compilation, while go-to-definition works on the markup text alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Torlerel.Xaml.Completion;
using Torlerel.Xaml.Hover;
using Torlerel.Xaml.Navigation;
using Torlerel.Xaml.SourceGenerator;

// The editor's part: usage is FILE.mxaml LINE COLUMN FOLDER... (1-based position; the folders hold the project's C# files).
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: EditorServices FILE.mxaml LINE COLUMN FOLDER...");
    // Exit code 2 marks wrong usage. A finished run returns 0.
    return 2;
}

var text = File.ReadAllText(args[0]);
// LINE and COLUMN must be integers, or int.Parse throws.
var line = int.Parse(args[1]);
var column = int.Parse(args[2]);
var separator = Path.DirectorySeparatorChar;
// Paths with an obj or bin folder segment are left out. The query is lazy, so the files are read
// only when CSharpCompilation.Create enumerates them.
var trees = args.Skip(3)
    .SelectMany(folder => Directory.GetFiles(folder, "*.cs", SearchOption.AllDirectories))
    .Where(path => !path.Contains(separator + "obj" + separator) && !path.Contains(separator + "bin" + separator))
    .Select(path => CSharpSyntaxTree.ParseText(File.ReadAllText(path), path: path));
// Every DLL in the runtime directory becomes a metadata reference, so framework types resolve.
var references = Directory.GetFiles(RuntimeEnvironment.GetRuntimeDirectory(), "*.dll")
    .Select(path => MetadataReference.CreateFromFile(path));
var typeSystem = new RoslynXamlTypeSystem(CSharpCompilation.Create("Project", trees, references));

var context = XamlCompletionAnalyzer.Analyze(text, line, column);
// The prefix is printed only when text has already been typed at the caret.
Console.WriteLine("context: " + context.Kind + (context.Prefix.Length > 0 ? " prefix \"" + context.Prefix + "\"" : string.Empty));
foreach (var item in XamlCompletionService.GetCompletions(context, typeSystem))
{
    // Parameter types are appended only for items that carry them.
    var parameters = item.ParameterTypes.Count > 0 ? " (" + string.Join(", ", item.ParameterTypes) + ")" : string.Empty;
    Console.WriteLine("completion: " + item.Kind + " " + item.Name + " - " + item.Detail + parameters);
}

var hover = XamlHoverService.GetHover(text, line, column, typeSystem);
if (hover != null)
{
    Console.WriteLine("hover: " + hover.Title);
    foreach (var hoverLine in hover.Lines)
    {
        // A line with an empty label prints its value alone.
        Console.WriteLine("  " + (hoverLine.Label.Length > 0 ? hoverLine.Label + ": " : string.Empty) + hoverLine.Value);
    }
}

var definition = XamlNavigationService.FindDefinitionInDocument(text, line, column);
if (definition != null)
{
    Console.WriteLine("definition: line " + definition.Line + ", column " + definition.Column + " (" + definition.Description + ")");
}

if (XamlNavigationService.TryGetEventHandlerReference(text, line, column, typeSystem, out var className, out var methodName))
{
    Console.WriteLine("event handler: " + className + "." + methodName);
}

return 0;
