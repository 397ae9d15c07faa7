// Stand-in for the Torlerel UI runtime, which is not in this repository: only the members that
// generated code and the examples call. Bindings are recorded on their target, not evaluated.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Torlerel.DependencyModel;

namespace Torlerel.Core.Binding
{
    public enum BindingMode
    {
        OneWay,
        TwoWay,
        OneTime,
        OneWayToSource,
    }

    public enum UpdateSourceTrigger
    {
        Default,
        PropertyChanged,
        LostFocus,
        Explicit,
    }

    public class Binding
    {
        public Binding()
        {
        }

        public Binding(string path)
        {
            Path = path;
        }

        public string? Path { get; }

        public BindingMode Mode { get; set; }

        public UpdateSourceTrigger UpdateSourceTrigger { get; set; }

        public object? FallbackValue { get; set; }

        public object? TargetNullValue { get; set; }
    }

    public static class BindingOperations
    {
        private static readonly ConditionalWeakTable<IDependencyObject, Dictionary<DependencyProperty, Binding>> Bindings =
            new ConditionalWeakTable<IDependencyObject, Dictionary<DependencyProperty, Binding>>();

        public static void SetBinding(IDependencyObject target, DependencyProperty property, Binding binding)
        {
            Bindings.GetOrCreateValue(target)[property] = binding;
        }

        public static IReadOnlyDictionary<DependencyProperty, Binding> GetBindings(IDependencyObject target)
        {
            return Bindings.GetOrCreateValue(target);
        }
    }

    public static class PropertyAccessorRegistry
    {
        private static readonly Dictionary<(Type, string), Func<object, object?>> Getters = new Dictionary<(Type, string), Func<object, object?>>();
        private static readonly Dictionary<(Type, string), Action<object, object?>?> Setters = new Dictionary<(Type, string), Action<object, object?>?>();
        private static readonly Dictionary<Type, Func<object>> Factories = new Dictionary<Type, Func<object>>();
        private static readonly Dictionary<Type, PropertyMetadataEntry[]> Metadata = new Dictionary<Type, PropertyMetadataEntry[]>();
        private static readonly Dictionary<(Type, string?), Func<TypeConverter>> Converters = new Dictionary<(Type, string?), Func<TypeConverter>>();
        private static readonly Dictionary<(Type, string), Func<DependencyProperty>> DependencyProperties = new Dictionary<(Type, string), Func<DependencyProperty>>();

        public static void Register<T>(string name, Func<T, object?> getter, Action<T, object?>? setter)
        {
            Getters[(typeof(T), name)] = instance => getter((T)instance);
            Setters[(typeof(T), name)] = setter == null ? null : (instance, value) => setter((T)instance, value);
        }

        public static void RegisterFactory<T>(Func<T> factory)
        {
            Factories[typeof(T)] = () => factory()!;
        }

        public static void RegisterPropertyMetadata(Type type, PropertyMetadataEntry[] entries)
        {
            Metadata[type] = entries;
        }

        public static void RegisterConverter(Type type, Func<TypeConverter> factory)
        {
            Converters[(type, null)] = factory;
        }

        public static void RegisterConverter(Type type, string propertyName, Func<TypeConverter> factory)
        {
            Converters[(type, propertyName)] = factory;
        }

        public static void RegisterDependencyProperty(Type ownerType, string fieldName, Func<DependencyProperty> accessor)
        {
            DependencyProperties[(ownerType, fieldName)] = accessor;
        }

        public static object? GetValue(object instance, string name)
        {
            return Getters[FindDeclaringKey(instance, name)](instance);
        }

        public static void SetValue(object instance, string name, object? value)
        {
            var setter = Setters[FindDeclaringKey(instance, name)] ?? throw new InvalidOperationException(name + " is read-only.");
            setter(instance, value);
        }

        public static object CreateInstance(Type type)
        {
            return Factories[type]();
        }

        public static IReadOnlyList<PropertyMetadataEntry> GetPropertyMetadata(Type type)
        {
            return Metadata.TryGetValue(type, out var entries) ? entries : Array.Empty<PropertyMetadataEntry>();
        }

        public static TypeConverter? GetConverter(Type type, string? propertyName)
        {
            return Converters.TryGetValue((type, propertyName), out var factory) ? factory() : null;
        }

        public static DependencyProperty? GetDependencyProperty(Type ownerType, string fieldName)
        {
            return DependencyProperties.TryGetValue((ownerType, fieldName), out var accessor) ? accessor() : null;
        }

        private static (Type, string) FindDeclaringKey(object instance, string name)
        {
            // Accessors are registered on the declaring type, so a base-class property is found by walking up.
            for (Type? type = instance.GetType(); type != null; type = type.BaseType)
            {
                if (Getters.ContainsKey((type, name)))
                {
                    return (type, name);
                }
            }

            throw new KeyNotFoundException(instance.GetType().Name + "." + name + " has no registered accessor.");
        }

        public sealed class PropertyMetadataEntry
        {
            public PropertyMetadataEntry(string name, Type propertyType, bool isWritable)
            {
                Name = name;
                PropertyType = propertyType;
                IsWritable = isWritable;
            }

            public string Name { get; }

            public Type PropertyType { get; }

            public bool IsWritable { get; }
        }
    }
}
