/*
 * Holds the XAML language namespace URI and the prefixes used in CLR namespace mappings.
 */
namespace Torlerel.Xaml
{
    public static class XamlNamespaces
    {
        public const string XamlLanguage = "http://schemas.microsoft.com/winfx/2006/xaml";
        public const string ClrNamespacePrefix = "clr-namespace:";
        public const string AssemblyKeyword = "assembly=";
    }
}
