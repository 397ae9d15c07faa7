/*
 * Runs the demo as top-level statements. It builds MainWindow and prints its control tree with
 * values, bindings and resource references. It then reads and writes Person through the binding
 * registry, calls a scriptable method with JSON arguments, and writes a theme layout property
 * through its registry. Print walks the tree recursively, and Format renders values the same way
 * in every section.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Demo;
using Torlerel.Controls;
using Torlerel.Core.Binding;
using Torlerel.Core.Resources;
using Torlerel.Core.Scripting;
using Torlerel.Core.Styles;
using Torlerel;

// Job 1: the generated InitializeComponent builds the controls.
var window = new MainWindow();
Console.WriteLine("== Controls built by the generated InitializeComponent ==");
// Resource values go through Format, so strings appear quoted and styles list their setters.
Console.WriteLine("Window.Resources: " + string.Join(", ", window.Resources.Keys.Select(key => key + "=" + Format(window.Resources[key]))));
Print(window, string.Empty);

window.ClickOk();
// window.Controls[0].Controls[0] relies on the status label being the first child of the window's
// first child in the generated tree.
Console.WriteLine("Click raised once; handler OnOkClick ran " + window.ClickCount + " time(s); " +
    "statusLabel.Text = " + Format(window.Controls[0].Controls[0].Text));

// Job 2: accessors, factory, metadata, converter and dependency properties registered at module load.
Console.WriteLine();
Console.WriteLine("== Binding accessors ==");
var person = (Person)PropertyAccessorRegistry.CreateInstance(typeof(Person));
PropertyAccessorRegistry.SetValue(person, "Name", "Ada");
// "36y" goes through the converter registered for int under the property name Age, which turns it
// into 36 before the set. The ! expects that converter to exist.
PropertyAccessorRegistry.SetValue(person, "Age", PropertyAccessorRegistry.GetConverter(typeof(int), "Age")!.ConvertFrom("36y"));
// Summary has only a getter, so its entry is listed with " (read-only)".
Console.WriteLine("Person metadata: " + string.Join(", ", PropertyAccessorRegistry.GetPropertyMetadata(typeof(Person))
    .Select(entry => entry.Name + ":" + entry.PropertyType.Name + (entry.IsWritable ? string.Empty : " (read-only)"))));
// Summary is computed from Name and Age, so with the values above it reads back "Ada (36)".
Console.WriteLine("Person.Name = " + PropertyAccessorRegistry.GetValue(person, "Name") + ", Person.Summary = " + PropertyAccessorRegistry.GetValue(person, "Summary"));
// MainWindow does not declare Text itself, so this read reaches a property inherited from a base
// class.
Console.WriteLine("MainWindow.Text through the registry = " + PropertyAccessorRegistry.GetValue(window, "Text"));
// The ?. prints an empty name instead of throwing when nothing is registered under that field
// name.
Console.WriteLine("Dependency property Control.TextProperty = " + PropertyAccessorRegistry.GetDependencyProperty(typeof(Control), "TextProperty")?.Name);

// Job 3: a scriptable method called through the registry with JSON arguments.
Console.WriteLine();
Console.WriteLine("== Scriptable objects ==");
var greeter = new Greeter();
var webView = new WebView();
// The same greeter goes in twice: here with its static type known, then through Expose, where the
// type is only a generic parameter.
webView.RegisterScriptableObject(greeter);
Greeter.Expose(webView, greeter);
// The two JSON arguments, an object with Person's property names and the number 2, line up with
// Greet(Person, int). With Name Ada, the printed result is "Hello Ada! Hello Ada!".
var arguments = JsonNode.Parse("[{\"Name\":\"Ada\",\"Age\":36},2]")!.AsArray();
var result = await ScriptableTypeRegistry.InvokeAsync(greeter, "Greet", arguments);
Console.WriteLine("Greeter.Greet(" + arguments.ToJsonString() + ") = " + result!.ToJsonString());

// Job 5: a layout property written and read through the theme registry.
Console.WriteLine();
Console.WriteLine("== Theme layout properties ==");
var card = new CardStyle();
// The ! expects an entry for CardStyle.Width to be registered.
var width = ThemeLayoutPropertyRegistry.FindProperty(typeof(CardStyle), "Width")!;
width.SetValue(card, 240);
// The value is written through the registry and read both from card.Width directly and through the
// registry, showing that both paths reach the same property.
Console.WriteLine("CardStyle.Width written through the registry: " + card.Width + ", read back: " + width.GetValue(card));

static void Print(Control control, string indent)
{
    // Each line holds the type name followed by Name=value for every value set on the control.
    // Each level of children is indented two more spaces.
    Console.WriteLine(indent + control.GetType().Name + string.Concat(control.Values.Select(pair => " " + pair.Key.Name + "=" + Format(pair.Value))));
    // Bindings and resource references are printed under their own control, before its children.
    foreach (var pair in BindingOperations.GetBindings(control))
    {
        var binding = pair.Value;
        Console.WriteLine(indent + "  binding " + pair.Key.Name + " <- Path=" + binding.Path + ", Mode=" + binding.Mode +
            ", UpdateSourceTrigger=" + binding.UpdateSourceTrigger + ", FallbackValue=" + binding.FallbackValue);
    }

    foreach (var pair in ResourceLookup.GetReferences(control))
    {
        Console.WriteLine(indent + "  resource " + pair.Key.Name + " <- " + pair.Value);
    }

    foreach (var child in control.Controls)
    {
        Print(child, indent + "  ");
    }
}

static string Format(object? value)
{
    // Arms are tried in order: null, then strings in quotes, Types as typeof with the full name,
    // and Styles with their setters formatted recursively. Anything else uses the invariant
    // culture, so 1.5 always prints as 1.5.
    return value switch
    {
        null => "null",
        string text => "\"" + text + "\"",
        Type type => "typeof(" + type.FullName + ")",
        Style style => "Style(TargetType=" + style.TargetType?.Name + ", Setters: " +
            string.Join(", ", style.Setters.Select(setter => setter.Property + "=" + Format(setter.Value))) + ")",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };
}
