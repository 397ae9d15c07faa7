// Stand-in for the Torlerel UI runtime, which is not in this repository: only the members that
// generated code and the examples call.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Torlerel.Core.Scripting
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class ScriptableAttribute : Attribute
    {
    }

    public sealed class ScriptableMethodDescriptor
    {
        public ScriptableMethodDescriptor(string name, int parameterCount, Func<object, JsonArray, Task<JsonNode?>> invoke)
        {
            Name = name;
            ParameterCount = parameterCount;
            Invoke = invoke;
        }

        public string Name { get; }

        public int ParameterCount { get; }

        public Func<object, JsonArray, Task<JsonNode?>> Invoke { get; }
    }

    public static class ScriptableTypeRegistry
    {
        private static readonly Dictionary<Type, ScriptableMethodDescriptor[]> Types = new Dictionary<Type, ScriptableMethodDescriptor[]>();

        public static void Register(Type type, ScriptableMethodDescriptor[] methods)
        {
            Types[type] = methods;
        }

        /// <summary>Calls a method of a registered object the way a page does: JSON arguments in, JSON result out.</summary>
        public static Task<JsonNode?> InvokeAsync(object target, string methodName, JsonArray arguments)
        {
            foreach (var method in Types[target.GetType()])
            {
                if (method.Name == methodName && method.ParameterCount == arguments.Count)
                {
                    return method.Invoke(target, arguments);
                }
            }

            throw new MissingMethodException(target.GetType().Name, methodName);
        }
    }

    public static class ScriptableJsonCodec
    {
        public static string? ReadNullableString(JsonNode? node)
        {
            return node?.GetValue<string>();
        }

        public static int ReadInt32(JsonNode? node)
        {
            return node?.GetValue<int>() ?? 0;
        }

        public static JsonObject ReadObject(JsonNode? node)
        {
            return node?.AsObject() ?? new JsonObject();
        }
    }
}
