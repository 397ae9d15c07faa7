// Stand-in for the Torlerel UI runtime, which is not in this repository: only the members that
// generated code and the examples call.
using System;
using System.Collections.Generic;
using System.Globalization;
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

        public static bool ReadBoolean(JsonNode? node)
        {
            return node?.GetValue<bool>() ?? false;
        }

        public static char ReadChar(JsonNode? node)
        {
            return node?.GetValue<char>() ?? '\0';
        }

        public static sbyte ReadSByte(JsonNode? node)
        {
            return node?.GetValue<sbyte>() ?? 0;
        }

        public static byte ReadByte(JsonNode? node)
        {
            return node?.GetValue<byte>() ?? 0;
        }

        public static short ReadInt16(JsonNode? node)
        {
            return node?.GetValue<short>() ?? 0;
        }

        public static ushort ReadUInt16(JsonNode? node)
        {
            return node?.GetValue<ushort>() ?? 0;
        }

        public static int ReadInt32(JsonNode? node)
        {
            return node?.GetValue<int>() ?? 0;
        }

        public static uint ReadUInt32(JsonNode? node)
        {
            return node?.GetValue<uint>() ?? 0;
        }

        public static long ReadInt64(JsonNode? node)
        {
            return node?.GetValue<long>() ?? 0;
        }

        public static ulong ReadUInt64(JsonNode? node)
        {
            return node?.GetValue<ulong>() ?? 0;
        }

        public static float ReadSingle(JsonNode? node)
        {
            return node?.GetValue<float>() ?? 0;
        }

        public static double ReadDouble(JsonNode? node)
        {
            return node?.GetValue<double>() ?? 0;
        }

        public static decimal ReadDecimal(JsonNode? node)
        {
            return node?.GetValue<decimal>() ?? 0;
        }

        public static Guid ReadGuid(JsonNode? node)
        {
            return node?.GetValue<Guid>() ?? default;
        }

        public static DateTime ReadDateTime(JsonNode? node)
        {
            return node?.GetValue<DateTime>() ?? default;
        }

        // Parsed JSON holds a TimeSpan as text, which GetValue cannot read.
        public static TimeSpan ReadTimeSpan(JsonNode? node)
        {
            return node == null ? default : TimeSpan.Parse(node.GetValue<string>(), CultureInfo.InvariantCulture);
        }

        // Enums travel as their number, as the generated writers emit them.
        public static T ReadEnum<T>(JsonNode? node)
            where T : struct, Enum
        {
            return node == null ? default : (T)Enum.ToObject(typeof(T), node.GetValue<long>());
        }

        public static JsonArray ReadArray(JsonNode? node)
        {
            return node?.AsArray() ?? new JsonArray();
        }

        public static JsonObject ReadObject(JsonNode? node)
        {
            return node?.AsObject() ?? new JsonObject();
        }
    }
}
