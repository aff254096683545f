/*
 * Implements any interface on the host's behalf. CreateProxy builds a DispatchProxy whose Invoke
 * sends every member call, property getters included, to Call. Call writes the method name,
 * interface name and arguments as JSON, asks the host under the adapter's callback id, and
 * converts the answer to the method's return type.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace GroupDocs.Bridge;

/// <summary>
/// A host callback standing for an interface: passed where that interface is expected, it becomes
/// a DispatchProxy whose every member call asks the host through NativeBridge.InvokePythonCallback.
/// </summary>
public sealed class PythonCallbackAdapter
{
    readonly int _callbackId;
    readonly string _interfaceName;

    public PythonCallbackAdapter(int callbackId, string interfaceName)
    {
        _callbackId = callbackId;
        _interfaceName = interfaceName;
    }

    internal object CreateProxy(Type interfaceType)
    {
        var proxy = DispatchProxy.Create(interfaceType, typeof(Proxy));
        ((Proxy)proxy).Adapter = this;
        return proxy;
    }

    object? Call(MethodInfo method, object?[] args)
    {
        var context = new StringBuilder();
        var parameters = method.GetParameters();
        // Context is a JSON object keyed by parameter name, for example {"x":"b","y":"c"} for
        // Compare(x, y) on strings. Getters such as get_Name have no parameters and give {}. Each
        // argument goes through JsonProtocol.Serialize, so an object argument reaches the host as
        // a newly allocated handle.
        for (int i = 0; i < parameters.Length; i++)
            context.Append(i == 0 ? "" : ",").Append(JsonSerializer.Serialize(parameters[i].Name))
                .Append(':').Append(JsonProtocol.Serialize(args[i]));
        var json = $"{{\"method\":{JsonSerializer.Serialize(method.Name)},\"interface\":{JsonSerializer.Serialize(_interfaceName)},\"context\":{{{context}}}}}";
        var result = NativeBridge.InvokePythonCallback(_callbackId, json);
        var returnType = method.ReturnType;
        // For void methods any answer the host gave is ignored.
        if (returnType == typeof(void)) return null;
        // No answer yields the default value: 0 or false for value types, null for reference
        // types.
        if (string.IsNullOrEmpty(result)) return returnType.IsValueType ? Activator.CreateInstance(returnType) : null;
        using var doc = JsonDocument.Parse(result);
        // The answer is read by DeserializeArg against the return type and then passed through
        // NativeBridge.ConvertArgs with the return parameter.
        return NativeBridge.ConvertArgs(new[] { JsonProtocol.DeserializeArg(doc.RootElement, returnType) },
            new[] { method.ReturnParameter })[0];
    }

    class Proxy : DispatchProxy
    {
        /// <summary>
        /// Set by CreateProxy right after DispatchProxy.Create. DispatchProxy needs a parameterless
        /// constructor, so the adapter cannot be passed in when the proxy is built.
        /// </summary>
        internal PythonCallbackAdapter Adapter = null!;

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
            => Adapter.Call(targetMethod!, args ?? Array.Empty<object?>());
    }
}
