using System.Runtime.InteropServices;
using System.Text;

namespace GroupDocs.Bridge;

public static partial class NativeBridge
{
    /// <summary>
    /// Asks the host through the registered invoker; returns its UTF-8 answer, null when it gave none.
    /// The answer's memory stays the host's.
    /// </summary>
    internal static unsafe string? InvokePythonCallback(int callbackId, string json)
    {
        // With no invoker registered, every callback fails here. Registering a zero pointer
        // returns to this state.
        if (_callbackInvoker == nint.Zero)
            throw new InvalidOperationException("No callback invoker registered (Bridge_RegisterCallbackInvoker).");
        var invoker = Marshal.GetDelegateForFunctionPointer<CallbackInvokerDelegate>(_callbackInvoker);
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        nint result = nint.Zero;
        int resultLen = 0;
        int status;
        // The argument bytes are pinned only for the duration of the call, so the host must copy
        // them before it returns.
        fixed (byte* ptr = bytes)
            status = invoker(callbackId, (nint)ptr, bytes.Length, &result, &resultLen);
        // Any nonzero status from the host becomes an exception.
        if (status != 0)
            throw new InvalidOperationException($"Callback {callbackId} failed with status {status}.");
        // A null answer pointer gives null; a non-null pointer with zero length gives an empty
        // string.
        return result == nint.Zero ? null : ReadUtf8(result, resultLen);
    }
}
