/*
 * Turns an XamlCompletionContext into completion items by dispatching on its Kind. Element,
 * attribute and value completions query the IXamlTypeSystem for the types in a namespace, the
 * members of the owner type, enum names, or methods of the x:Class type. Markup-extension,
 * resource-key and end-tag completions use only data already held by the context. Candidates are
 * filtered by Matches, a case-insensitive starts-with test under which an empty prefix matches
 * everything.
 */
using System;
using System.Collections.Generic;
using Torlerel.Xaml.TypeSystem;

namespace Torlerel.Xaml.Completion
{
    /// <summary>
    /// 根据补全上下文与类型系统给出候选项。
    /// </summary>
    public static class XamlCompletionService
    {
        /// <summary>
        /// 取得指定补全上下文的候选项。
        /// </summary>
        public static IReadOnlyList<XamlCompletionItem> GetCompletions(XamlCompletionContext context, IXamlTypeSystem typeSystem)
        {
            // Null inputs and the None kind return an empty array rather than null.
            if (context == null || typeSystem == null || context.Kind == XamlCompletionKind.None)
            {
                return Array.Empty<XamlCompletionItem>();
            }

            switch (context.Kind)
            {
                case XamlCompletionKind.ElementName:
                    return GetElementNames(context, typeSystem);
                case XamlCompletionKind.AttributeName:
                // Property elements list the owner's members just as attributes do, with the text
                // after the dot as the prefix.
                case XamlCompletionKind.PropertyElement:
                    return GetAttributeNames(context, typeSystem);
                case XamlCompletionKind.AttributeValue:
                    return GetAttributeValues(context, typeSystem);
                case XamlCompletionKind.EndElementName:
                    return GetEndElementName(context);
                case XamlCompletionKind.MarkupExtension:
                    return GetMarkupExtensionNames(context);
                case XamlCompletionKind.ResourceKey:
                    return GetResourceKeys(context);
                default:
                    return Array.Empty<XamlCompletionItem>();
            }
        }

        private static IReadOnlyList<XamlCompletionItem> GetMarkupExtensionNames(XamlCompletionContext context)
        {
            // A fixed list; the 'x:' names include their prefix, so typing 'x:' narrows the list
            // to those two.
            string[] names = { "Binding", "StaticResource", "DynamicResource", "x:Type", "x:Static" };
            var result = new List<XamlCompletionItem>();
            for (int i = 0; i < names.Length; i++)
            {
                if (Matches(names[i], context.Prefix))
                {
                    result.Add(new XamlCompletionItem(names[i], XamlCompletionItemKind.MarkupExtension, "标记扩展"));
                }
            }

            return result;
        }

        private static IReadOnlyList<XamlCompletionItem> GetResourceKeys(XamlCompletionContext context)
        {
            // The keys are the x:Key values collected from the same document, already free of
            // duplicates.
            IReadOnlyList<string> keys = context.ResourceKeys;
            var result = new List<XamlCompletionItem>();
            for (int i = 0; i < keys.Count; i++)
            {
                if (Matches(keys[i], context.Prefix))
                {
                    result.Add(new XamlCompletionItem(keys[i], XamlCompletionItemKind.ResourceKey, "资源键"));
                }
            }

            return result;
        }

        private static IReadOnlyList<XamlCompletionItem> GetEndElementName(XamlCompletionContext context)
        {
            string expected = context.ExpectedElementName;
            // Gives at most one item: the name on top of the open-element stack, if it starts with
            // what was typed.
            if (string.IsNullOrEmpty(expected) || !Matches(expected, context.Prefix))
            {
                return Array.Empty<XamlCompletionItem>();
            }

            return new[]
            {
                new XamlCompletionItem(expected, XamlCompletionItemKind.Element, "配对元素"),
            };
        }

        private static IReadOnlyList<XamlCompletionItem> GetElementNames(XamlCompletionContext context, IXamlTypeSystem typeSystem)
        {
            // Example: prefix 'local:Ca' looks up 'local' in the namespace map and lists that
            // namespace's types starting with 'Ca'; an unprefixed token uses the empty-key default
            // namespace. An unknown prefix or an empty URI gives nothing.
            SplitQualified(context.Prefix, out string prefix, out string typePrefix);
            if (!context.Namespaces.TryGetValue(prefix, out string namespaceUri) || string.IsNullOrEmpty(namespaceUri))
            {
                return Array.Empty<XamlCompletionItem>();
            }

            IReadOnlyList<IXamlTypeInfo> types = typeSystem.GetTypes(namespaceUri);
            var result = new List<XamlCompletionItem>();
            for (int i = 0; i < types.Count; i++)
            {
                string name = types[i].Name;
                if (!Matches(name, typePrefix))
                {
                    continue;
                }

                // The prefix is put back into the inserted text because the replacement starts
                // right after '<' and so covers the typed prefix.
                string insert = prefix.Length > 0 ? prefix + ":" + name : name;
                result.Add(new XamlCompletionItem(insert, XamlCompletionItemKind.Element, "元素"));
            }

            return result;
        }

        private static IReadOnlyList<XamlCompletionItem> GetAttributeNames(XamlCompletionContext context, IXamlTypeSystem typeSystem)
        {
            // Resolving the owner needs both a local name and a known namespace URI.
            IXamlTypeInfo owner = ResolveOwner(context, typeSystem);
            if (owner == null)
            {
                return Array.Empty<XamlCompletionItem>();
            }

            IReadOnlyList<IXamlMemberInfo> members = owner.GetMembers();
            var result = new List<XamlCompletionItem>();
            for (int i = 0; i < members.Count; i++)
            {
                IXamlMemberInfo member = members[i];
                if (!Matches(member.Name, context.Prefix))
                {
                    continue;
                }

                // Members are labelled as events or properties by their member kind.
                bool isEvent = member.Kind == XamlMemberKind.Event;
                result.Add(new XamlCompletionItem(
                    member.Name,
                    isEvent ? XamlCompletionItemKind.Event : XamlCompletionItemKind.Property,
                    isEvent ? "事件" : "属性"));
            }

            return result;
        }

        private static IReadOnlyList<XamlCompletionItem> GetAttributeValues(XamlCompletionContext context, IXamlTypeSystem typeSystem)
        {
            if (string.IsNullOrEmpty(context.AttributeName))
            {
                return Array.Empty<XamlCompletionItem>();
            }

            IXamlTypeInfo owner = ResolveOwner(context, typeSystem);
            if (owner == null)
            {
                return Array.Empty<XamlCompletionItem>();
            }

            // The attribute is looked up on the owner through the type system; no member, or a
            // member with no type, gives nothing.
            IXamlMemberInfo member = typeSystem.FindMember(owner, context.AttributeName, false);
            IXamlTypeInfo memberType = member?.MemberType;
            if (memberType == null)
            {
                return Array.Empty<XamlCompletionItem>();
            }

            // An attribute whose type is a delegate is treated as an event, so handler methods are
            // offered; apart from that, only enum-typed attributes get values.
            if (memberType.Kind == XamlTypeKind.Delegate)
            {
                return GetEventHandlerNames(context, typeSystem, memberType);
            }

            if (memberType.Kind != XamlTypeKind.Enum)
            {
                return Array.Empty<XamlCompletionItem>();
            }

            IReadOnlyList<string> names = memberType.GetEnumMemberNames();
            var result = new List<XamlCompletionItem>();
            for (int i = 0; i < names.Count; i++)
            {
                if (Matches(names[i], context.Prefix))
                {
                    result.Add(new XamlCompletionItem(names[i], XamlCompletionItemKind.EnumMember, memberType.Name));
                }
            }

            return result;
        }

        /// <summary>
        /// 生成事件处理器补全：给出当前文件类型上已有兼容方法的引用，
        /// 并附带一个新建兼容签名方法的占位项。
        /// </summary>
        private static IReadOnlyList<XamlCompletionItem> GetEventHandlerNames(
            XamlCompletionContext context,
            IXamlTypeSystem typeSystem,
            IXamlTypeInfo delegateType)
        {
            // Handlers are looked up on the x:Class type, so without a class name nothing is
            // offered.
            if (string.IsNullOrEmpty(context.ClassName))
            {
                return Array.Empty<XamlCompletionItem>();
            }

            SplitTypeName(context.ClassName, out string namespaceName, out string typeName);
            // The class name must contain a namespace part; a bare 'MainWindow' gives nothing.
            if (string.IsNullOrEmpty(namespaceName) || string.IsNullOrEmpty(typeName))
            {
                return Array.Empty<XamlCompletionItem>();
            }

            // The class is resolved in a namespace URI built by putting
            // XamlNamespaces.ClrNamespacePrefix before its namespace part.
            IXamlTypeInfo classType = typeSystem.ResolveType(XamlNamespaces.ClrNamespacePrefix + namespaceName, typeName);
            if (classType == null)
            {
                return Array.Empty<XamlCompletionItem>();
            }

            IReadOnlyList<string> expectedParameters = delegateType.GetDelegateInvokeParameterTypes();
            IReadOnlyList<IXamlMemberInfo> methods = classType.GetMethods();
            var result = new List<XamlCompletionItem>();
            for (int i = 0; i < methods.Count; i++)
            {
                IXamlMemberInfo method = methods[i];
                if (!Matches(method.Name, context.Prefix))
                {
                    continue;
                }

                // Methods whose parameter list differs from the delegate's are skipped.
                if (!HasMatchingSignature(method, expectedParameters))
                {
                    continue;
                }

                result.Add(new XamlCompletionItem(method.Name, XamlCompletionItemKind.EventHandler, "事件处理器"));
            }

            // The declaration item is added even when no existing method matches, so the list for
            // a resolved class is never empty.
            result.Add(new XamlCompletionItem(
                BuildEventHandlerName(context),
                XamlCompletionItemKind.EventHandlerDeclaration,
                "新建事件处理方法",
                expectedParameters));

            return result;
        }

        private static string BuildEventHandlerName(XamlCompletionContext context)
        {
            // Any typed text becomes the new method's name; otherwise the name is 'On' plus the
            // event name, for example 'OnClick'.
            if (!string.IsNullOrEmpty(context.Prefix))
            {
                return context.Prefix;
            }

            string attributeName = context.AttributeName ?? string.Empty;
            return attributeName.Length > 0 ? "On" + attributeName : "OnEvent";
        }

        /// <summary>
        /// 判断方法是否可作为事件处理器：参数个数与类型完全匹配。
        /// </summary>
        private static bool HasMatchingSignature(IXamlMemberInfo method, IReadOnlyList<string> expectedParameterTypes)
        {
            IReadOnlyList<string> methodParameters = method.ParameterTypes;
            // Types are compared as strings, ordinally and by position, so both lists must spell
            // type names the same way.
            if (methodParameters.Count != expectedParameterTypes.Count)
            {
                return false;
            }

            for (int i = 0; i < methodParameters.Count; i++)
            {
                if (!string.Equals(methodParameters[i], expectedParameterTypes[i], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        private static void SplitTypeName(string fullName, out string namespaceName, out string typeName)
        {
            // Splits at the last '.', so 'App.Views.MainWindow' gives 'App.Views' and
            // 'MainWindow'; no dot, or only a leading one, gives an empty namespace.
            int dot = fullName.LastIndexOf('.');
            if (dot <= 0)
            {
                namespaceName = string.Empty;
                typeName = fullName;
                return;
            }

            namespaceName = fullName.Substring(0, dot);
            typeName = fullName.Substring(dot + 1);
        }

        private static IXamlTypeInfo ResolveOwner(XamlCompletionContext context, IXamlTypeSystem typeSystem)
        {
            if (string.IsNullOrEmpty(context.OwnerTypeName) || string.IsNullOrEmpty(context.OwnerNamespaceUri))
            {
                return null;
            }

            return typeSystem.ResolveType(context.OwnerNamespaceUri, context.OwnerTypeName);
        }

        private static bool Matches(string candidate, string prefix)
        {
            // Case-insensitive, so 'bu' matches 'Button'.
            return string.IsNullOrEmpty(prefix) || candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static void SplitQualified(string token, out string prefix, out string localName)
        {
            // Same split as the analyzer's SplitQualifiedName: the first ':' separates the prefix
            // from the local name.
            int colon = token.IndexOf(':');
            if (colon < 0)
            {
                prefix = string.Empty;
                localName = token;
                return;
            }

            prefix = token.Substring(0, colon);
            localName = token.Substring(colon + 1);
        }
    }
}
