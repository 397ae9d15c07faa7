/*
 * Defines the demo's data, scripting and theme types. Person gives Age a custom converter, so text
 * such as "36y" becomes 36. Greeter is marked scriptable, and its generic Expose passes a target
 * whose type is open at build time. CardStyle supplies layout properties for the theme registry.
 * The partial TorlerelThemeTokens gains a Button slot of ButtonTokenOverrides, while
 * CardTokenOverrides gets no such slot.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Torlerel;
using Torlerel.Controls;
using Torlerel.Core.Scripting;

namespace Demo
{
    public class Person
    {
        public string Name { get; set; } = string.Empty;

        [TypeConverter(typeof(AgeConverter))]
        public int Age { get; set; }

        public string Summary
        {
            // A Name of "Ada" and an Age of 36 give "Ada (36)".
            get { return Name + " (" + Age + ")"; }
        }
    }

    /// <summary>Reads an age written as "36y".</summary>
    public class AgeConverter : TypeConverter
    {
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        {
            // TrimEnd strips every trailing 'y', so "36y" and "36yy" both give 36. Any other
            // suffix makes int.Parse throw, and a non-string value fails the cast.
            return int.Parse(((string)value).TrimEnd('y'), CultureInfo.InvariantCulture);
        }
    }

    [Scriptable]
    public class Greeter
    {
        public string Greet(Person person, int times)
        {
            // A Name of Ada with times 2 gives "Hello Ada! Hello Ada!". A times of 0 gives an
            // empty string, and a negative times makes Enumerable.Repeat throw.
            return string.Join(" ", Enumerable.Repeat("Hello " + person.Name + "!", times));
        }

        public static void Expose<T>(WebView view, T target)
        {
            // T is only known at run time here, so the build warns with TORLEREL0002.
            view.RegisterScriptableObject(target);
        }
    }

    public class CardStyle : TorlerelThemeStyle
    {
        public int Width { get; set; }

        public Padding Margin { get; set; }

        public double? HeightPercent { get; set; }
    }

    public class ButtonTokenOverrides
    {
        public string? Background { get; set; }
    }

    /// <summary>Not carried by TorlerelThemeTokens, so the build warns with TORLEREL0001.</summary>
    public class CardTokenOverrides
    {
        public string? Border { get; set; }
    }
}

namespace Torlerel
{
    public partial class TorlerelThemeTokens
    {
        public Demo.ButtonTokenOverrides Button { get; set; } = new Demo.ButtonTokenOverrides();
    }
}
