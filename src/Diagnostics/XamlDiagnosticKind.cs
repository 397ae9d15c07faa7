/*
 * Lists the kinds of diagnostic the XAML tooling can report. They cover parsing, type and member
 * resolution, markup extensions and bindings, property elements, resources, setters and triggers,
 * runtime instantiation and hot reload. No member has an explicit value, so each value follows
 * declaration order from zero, and inserting or reordering members changes the numbers.
 */
namespace Torlerel.Xaml.Diagnostics
{
    public enum XamlDiagnosticKind
    {
        /// <summary>
        /// Being first, ParseError is the value of an uninitialized XamlDiagnosticKind.
        /// </summary>
        ParseError,
        MissingClassDirective,
        TargetClassNotFound,
        UnsupportedNamespace,
        TypeNotFound,
        MemberNotFound,
        MemberNotWritable,
        ValueConvertFailed,
        EventHandlerNotFound,
        RootTypeMismatch,
        ElementCannotContainChildren,
        CannotAddChild,
        MarkupExtensionNotSupported,
        MarkupExtensionArgumentInvalid,
        MultiplePositionalArguments,
        BindingTargetNotBindable,
        BindingArgumentInvalid,
        PropertyElementMemberNotFound,
        PropertyElementOwnerMismatch,
        PropertyElementNotFillable,
        ResourceEntryKeyMissing,
        ResourceTargetNotBindable,
        TypeValueUnresolved,
        SetterPropertyMissing,
        CollectionElementTypeMismatch,
        TriggerPropertyMissing,
        DataTriggerPathMissing,
        RuntimeFeatureNotSupported,
        RuntimeInstantiationFailed,
        AttachedPropertyTargetNotSupported,
        RuntimeHotReloadDisabled,
        HostProjectNotBuilt,
    }
}
