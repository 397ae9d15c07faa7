// Stand-in for the Torlerel UI runtime, which is not in this repository: only the members that
// generated code and the examples call.
namespace Torlerel.DependencyModel
{
    public sealed class DependencyProperty
    {
        public DependencyProperty(string name, object? defaultValue = null)
        {
            Name = name;
            DefaultValue = defaultValue;
        }

        public string Name { get; }

        public object? DefaultValue { get; }
    }

    public interface IDependencyObject
    {
        void SetValue(DependencyProperty property, object? value);

        object? GetValue(DependencyProperty property);
    }
}
