/*
 * Converts between .NET values and the JSON the host exchanges. Serialize writes numbers, strings
 * and bools as JSON, writes enums as their underlying number, and stores any other object in
 * HandleTable, writing a {"$handle":N} reference in its place. ParseArgs and DeserializeArg read a
 * JSON argument array back, steering each element by its target parameter type. They resolve
 * handles through HandleTable and turn a callback adapter that arrives where an interface is
 * expected into a proxy for that interface.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace GroupDocs.Bridge;

/// <summary>A host callback passed as {"$callback":N}, turned into a delegate by NativeBridge.ConvertArgs.</summary>
public sealed record CallbackRef(int CallbackId);

/// <summary>The JSON the host and the bridge exchange: values, handles as {"$handle":N}, errors.</summary>
public static class JsonProtocol
{
    /// <summary>
    /// Type and message each go through JsonSerializer, so quotes or backslashes in the message
    /// still give valid JSON, such as {"type":"System.InvalidOperationException","message":"Handle
    /// not found: 7"}.
    /// </summary>
    public static string SerializeError(Exception ex)
        => $"{{\"type\":{JsonSerializer.Serialize(ex.GetType().FullName)},\"message\":{JsonSerializer.Serialize(ex.Message)}}}";

    /// <summary>
    /// Each call on a non-primitive allocates a new handle, so serializing one object twice gives
    /// two handles, each held until released. Char, TimeSpan and other structs are not in the list,
    /// so they become handles too. An enum goes through its type code, so
    /// StringComparison.OrdinalIgnoreCase gives "5".
    /// </summary>
    public static string Serialize(object? value) => value switch
    {
        null => "null",
        Enum e => Convert.ToString(Convert.ChangeType(e, e.GetTypeCode()), CultureInfo.InvariantCulture)!,
        string or bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal
            => JsonSerializer.Serialize(value, value.GetType()),
        _ => $"{{\"$handle\":{HandleTable.Allocate(value)}}}",
    };

    /// <summary>
    /// With no parameter info, every element is read against object.
    /// </summary>
    public static object?[] ParseArgs(string json) => ParseArgs(json, Array.Empty<ParameterInfo>());

    public static object?[] ParseArgs(string json, ParameterInfo[] parameters)
    {
        // Blank text, {} and [] all mean no arguments, which avoids parsing empty text. Any other
        // input must be a JSON array, since EnumerateArray throws on an object. Elements past the
        // last parameter are read as object.
        if (string.IsNullOrWhiteSpace(json) || json == "{}" || json == "[]") return Array.Empty<object?>();
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.EnumerateArray()
            .Select((el, i) => DeserializeArg(el, i < parameters.Length ? parameters[i].ParameterType : typeof(object)))
            .ToArray();
    }

    public static object? DeserializeArg(JsonElement el, Type target)
    {
        // Nullable<T> is unwrapped first, so int? steers a number exactly as int does.
        target = Nullable.GetUnderlyingType(target) ?? target;
        switch (el.ValueKind)
        {
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                return null;
            case JsonValueKind.True:
            case JsonValueKind.False:
                return el.GetBoolean();
            case JsonValueKind.String:
                // Enum names are matched case-sensitively by Enum.Parse. For any other target the
                // string is returned unchanged.
                return target.IsEnum ? Enum.Parse(target, el.GetString()!) : el.GetString();
            case JsonValueKind.Number:
                if (target.IsEnum) return Enum.ToObject(target, el.GetInt64());
                // GetByte and the other getters throw FormatException when the number does not fit
                // the target, for example 300 for a byte. With a non-numeric target the number
                // becomes an int if it fits, else a long, else a double: 3 gives an int,
                // 3000000000 a long, 2.5 a double.
                return Type.GetTypeCode(target) switch
                {
                    TypeCode.Byte => el.GetByte(),
                    TypeCode.SByte => el.GetSByte(),
                    TypeCode.Int16 => el.GetInt16(),
                    TypeCode.UInt16 => el.GetUInt16(),
                    TypeCode.Int32 => el.GetInt32(),
                    TypeCode.UInt32 => el.GetUInt32(),
                    TypeCode.Int64 => el.GetInt64(),
                    TypeCode.UInt64 => el.GetUInt64(),
                    TypeCode.Single => el.GetSingle(),
                    TypeCode.Double => el.GetDouble(),
                    TypeCode.Decimal => el.GetDecimal(),
                    _ => el.TryGetInt32(out var i) ? i : el.TryGetInt64(out var l) ? (object)l : el.GetDouble(),
                };
            case JsonValueKind.Array:
                // The result is always a List<object?>, never an array. The element type comes
                // from an array target or a single-argument generic such as List<int> giving int.
                // Any other target, such as Dictionary<,>, gives object.
                var elementType = target.IsArray ? target.GetElementType()!
                    : target.IsGenericType && target.GetGenericArguments().Length == 1 ? target.GetGenericArguments()[0]
                    : typeof(object);
                return el.EnumerateArray().Select(item => DeserializeArg(item, elementType)).ToList();
        }
        // Only JSON objects reach this point, because the switch returns for every other kind. The
        // keys are tried in order: $handle, then $callback, then R/G/B. An object carrying both
        // $handle and R is therefore read as a handle.
        if (el.TryGetProperty("$handle", out var handle))
        {
            var obj = HandleTable.Get(handle.GetInt32());
            // The adapter becomes a proxy only for an interface target. For object or a class
            // target the adapter itself is returned. An unknown handle throws from
            // HandleTable.Get.
            return obj is PythonCallbackAdapter adapter && target.IsInterface ? adapter.CreateProxy(target) : obj;
        }
        if (el.TryGetProperty("$callback", out var callback)) return new CallbackRef(callback.GetInt32());
        if (el.TryGetProperty("R", out var r) && el.TryGetProperty("G", out var g) && el.TryGetProperty("B", out var b))
            return System.Drawing.Color.FromArgb(el.TryGetProperty("A", out var a) ? a.GetInt32() : 255, r.GetInt32(), g.GetInt32(), b.GetInt32());
        // The element is cloned because ParseArgs disposes its JsonDocument, and the element must
        // outlive it.
        return el.Clone();
    }
}
