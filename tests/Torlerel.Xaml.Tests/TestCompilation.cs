/*
 * Builds in-memory compilations from every assembly in the running framework's directory plus the
 * repository's stub sources. It runs one incremental generator over them, with markup supplied as
 * additional files. The result is a GeneratorRun holding the generator's diagnostics, the updated
 * compilation and the concatenated generated text. RunProbe emits that compilation and executes
 * its Probe.Run.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using Xunit;

namespace Torlerel.Xaml.Tests;

/// <summary>Builds Roslyn compilations the way the compiler host would, over the running framework.</summary>
internal static class TestCompilation
{
    /// <summary>
    /// The latest language version lets test sources use newer features such as required members,
    /// and the driver parses generated trees with the same options.
    /// </summary>
    private static readonly CSharpParseOptions ParseOptions = new CSharpParseOptions(LanguageVersion.Latest);

    /// <summary>
    /// Referencing every DLL in the runtime directory lets test sources use System.Text.Json and
    /// other framework libraries without listing them.
    /// </summary>
    private static readonly MetadataReference[] FrameworkReferences = Directory
        .GetFiles(RuntimeEnvironment.GetRuntimeDirectory(), "*.dll")
        .Select(path => (MetadataReference)MetadataReference.CreateFromFile(path))
        .ToArray();

    /// <summary>The runtime stand-in's sources, read from stubs/ so that tests see what the demo builds.</summary>
    public static readonly string[] StubSources = Directory
        .GetFiles(Path.Combine(FindRepositoryRoot(), "stubs"), "*.cs", SearchOption.AllDirectories)
        .Select(File.ReadAllText)
        .ToArray();

    public static CSharpCompilation Create(params string[] sources)
    {
        // Nullable analysis is enabled, so the ? and null! annotations in test and generated code
        // take effect.
        return CSharpCompilation.Create(
            "TestAssembly",
            sources.Select(source => CSharpSyntaxTree.ParseText(source, ParseOptions)),
            FrameworkReferences,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, nullableContextOptions: NullableContextOptions.Enable));
    }

    /// <summary>Runs a generator over the stand-in plus the given source and markup files, as the compiler does.</summary>
    public static GeneratorRun Run(IIncrementalGenerator generator, string source, params (string Path, string Text)[] markup)
    {
        var compilation = Create(StubSources.Append(source).ToArray());
        var driver = CSharpGeneratorDriver.Create(
            new[] { generator.AsSourceGenerator() },
            markup.Select(file => (AdditionalText)new MarkupFile(file.Path, file.Text)),
            ParseOptions);
        // The returned compilation includes the generated trees, so its diagnostics cover
        // generated code as well.
        var ran = driver.RunGeneratorsAndUpdateCompilation(compilation, out var output, out _);
        // Index 0 is the only generator given to the driver.
        var result = ran.GetRunResult().Results[0];
        // Generated texts are joined without a separator, so tests search them with Contains.
        return new GeneratorRun(output, result.Diagnostics, string.Concat(result.GeneratedSources.Select(generated => generated.SourceText.ToString())));
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output directory to the first folder that contains stubs, which
        // is taken as the repository root.
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
        {
            directory = directory.Parent!;
        }

        return directory.FullName;
    }

    private sealed class MarkupFile : AdditionalText
    {
        private readonly string _text;

        public MarkupFile(string path, string text)
        {
            Path = path;
            _text = text;
        }

        public override string Path { get; }

        public override SourceText GetText(CancellationToken cancellationToken = default)
        {
            return SourceText.From(_text);
        }
    }
}

internal sealed record GeneratorRun(Compilation Output, ImmutableArray<Diagnostic> Diagnostics, string Source)
{
    public IEnumerable<Diagnostic> CompileErrors
    {
        get { return Output.GetDiagnostics().Where(diagnostic => diagnostic.Severity == DiagnosticSeverity.Error); }
    }

    /// <summary>Loads the built assembly and calls its static Probe.Run, so the generated code really runs.</summary>
    public string RunProbe()
    {
        using var stream = new MemoryStream();
        var emit = Output.Emit(stream);
        Assert.True(emit.Success, string.Join(Environment.NewLine, emit.Diagnostics));
        // The stream is rewound after Emit because loading reads from the current position.
        stream.Position = 0;
        // A new collectible context per call keeps each test's assembly apart, although every one
        // is named TestAssembly.
        var assembly = new AssemblyLoadContext(null, isCollectible: true).LoadFromStream(stream);
        return (string)assembly.GetType("Probe")!.GetMethod("Run", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, null)!;
    }
}
