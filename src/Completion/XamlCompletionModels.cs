/*
 * Declares two completion enums: one for the kinds of item offered and one for the kinds of
 * completion context, where None comes first and so is the default.
 */
using Torlerel.Xaml.Diagnostics;

namespace Torlerel.Xaml.Completion
{
    public enum XamlCompletionItemKind
    {
        Element,
        Property,
        Event,
        EnumMember,
        EventHandler,
        MarkupExtension,
        ResourceKey,
        EventHandlerDeclaration,
    }

    public enum XamlCompletionKind
    {
        None,
        ElementName,
        AttributeName,
        AttributeValue,
        EndElementName,
        PropertyElement,
        MarkupExtension,
        ResourceKey,
    }
}
