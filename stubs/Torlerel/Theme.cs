// Stand-in for the Torlerel UI runtime, which is not in this repository: only the members that
// generated code and the examples call.
using System;
using System.Collections.Generic;

namespace Torlerel
{
    /// <summary>Partial so that a project built together with the stand-in can carry its own token classes.</summary>
    public partial class TorlerelThemeTokens
    {
    }

    public partial class ThemeJsonSerializerContext
    {
    }

    public abstract class TorlerelThemeStyle
    {
    }

    public sealed class LayoutPropertyDescriptor
    {
        private readonly Func<object, object?> _getter;
        private readonly Action<object, object?> _setter;

        public LayoutPropertyDescriptor(string name, Type propertyType, Func<object, object?> getter, Action<object, object?> setter)
        {
            Name = name;
            PropertyType = propertyType;
            _getter = getter;
            _setter = setter;
        }

        public string Name { get; }

        public Type PropertyType { get; }

        public object? GetValue(object style)
        {
            return _getter(style);
        }

        public void SetValue(object style, object? value)
        {
            _setter(style, value);
        }
    }

    public static class ThemeLayoutPropertyRegistry
    {
        private static readonly Dictionary<Type, LayoutPropertyDescriptor[]> Layouts = new Dictionary<Type, LayoutPropertyDescriptor[]>();

        public static void RegisterLayout(Type styleType, LayoutPropertyDescriptor[] properties)
        {
            Layouts[styleType] = properties;
        }

        /// <summary>Looks the property up on the style's runtime type first, then its base types.</summary>
        public static LayoutPropertyDescriptor? FindProperty(Type styleType, string name)
        {
            for (Type? type = styleType; type != null; type = type.BaseType)
            {
                if (Layouts.TryGetValue(type, out var properties))
                {
                    foreach (var property in properties)
                    {
                        if (property.Name == name)
                        {
                            return property;
                        }
                    }
                }
            }

            return null;
        }
    }
}
