// Stand-in for the Torlerel UI runtime, which is not in this repository: only the members that
// generated code and the examples call. Resource references are recorded on their target, not
// resolved.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Torlerel.DependencyModel;

namespace Torlerel.Core.Resources
{
    public sealed class ResourceDictionary
    {
        private readonly Dictionary<string, object?> _entries = new Dictionary<string, object?>();

        public object? this[string key]
        {
            get { return _entries[key]; }
            set { _entries[key] = value; }
        }

        public IEnumerable<string> Keys
        {
            get { return _entries.Keys; }
        }
    }

    public static class ResourceLookup
    {
        private static readonly ConditionalWeakTable<IDependencyObject, Dictionary<DependencyProperty, string>> References =
            new ConditionalWeakTable<IDependencyObject, Dictionary<DependencyProperty, string>>();

        public static void ApplyStatic(IDependencyObject target, DependencyProperty property, string key)
        {
            References.GetOrCreateValue(target)[property] = "StaticResource " + key;
        }

        public static void ApplyDynamic(IDependencyObject target, DependencyProperty property, string key)
        {
            References.GetOrCreateValue(target)[property] = "DynamicResource " + key;
        }

        public static IReadOnlyDictionary<DependencyProperty, string> GetReferences(IDependencyObject target)
        {
            return References.GetOrCreateValue(target);
        }
    }
}
