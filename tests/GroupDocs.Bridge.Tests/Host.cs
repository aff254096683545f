/*
 * Plays the native host for the tests. It calls the bridge's unmanaged exports through function
 * pointers, passes strings as UTF-8 pointer-and-length pairs, and takes back UTF-8 buffers, which
 * it frees. It answers the bridge's callbacks through Invoker, which looks up the function
 * registered for each callback id. The static constructor runs Bridge_Initialize and registers
 * Invoker before any helper is used. Tests run one at a time because the handle table, the
 * callback map and the registered invoker are shared by the whole process.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using GroupDocs.Editor.Bridge;
using GroupDocs.Markdown.Bridge;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GroupDocs.Bridge.Tests;

/// <summary>A failed call: its status and the error JSON Bridge_GetLastError then gave.</summary>
public sealed class BridgeError(int status, string json) : Exception(json)
{
    public int Status { get; } = status;
    /// <summary>
    /// Parses the message as error JSON on every read, so it only works when the message is the
    /// JSON that LastError returned.
    /// </summary>
    public string Type => JsonDocument.Parse(Message).RootElement.GetProperty("type").GetString()!;
}

/// <summary>
/// Does the native host's part: calls the exports through unmanaged function pointers, starting with
/// Bridge_Initialize, and answers the bridge's callbacks through one registered invoker.
/// </summary>
public static unsafe class Host
{
    /// <summary>
    /// Maps callback ids to the host's answers. Entries are never removed, so an id keeps answering
    /// for the rest of the run.
    /// </summary>
    static readonly ConcurrentDictionary<int, Func<string, string?>> Answers = new();
    static int _lastCallbackId;
    /// <summary>
    /// Taking the address of the UnmanagedCallersOnly Invoker gives a pointer native code can call.
    /// It is kept in a field so a test can register 0 and then restore this pointer.
    /// </summary>
    public static readonly nint InvokerPointer = (nint)(delegate* unmanaged<int, nint, int, nint*, int*, int>)&Invoker;

    static Host()
    {
        // A negative status throws a BridgeError out of the static constructor, so every test that
        // touches Host then fails with a type initialization error.
        Check(Initialize());
        Check(RegisterInvoker(InvokerPointer));
    }

    /// <summary>A new callback id whose requests the host answers with <paramref name="answer"/>.</summary>
    public static int Callback(Func<string, string?> answer)
    {
        int id = Interlocked.Increment(ref _lastCallbackId);
        Answers[id] = answer;
        return id;
    }

    /// <summary>A callback id the host has no answer for: its invoker fails.</summary>
    public static int FailingCallback() => Interlocked.Increment(ref _lastCallbackId);

    [UnmanagedCallersOnly]
    static int Invoker(int callbackId, nint argsJson, int argsLen, nint* result, int* resultLen)
    {
        // Status 1 for an id with no answer, which the bridge reports as "Callback N failed with
        // status 1".
        if (!Answers.TryGetValue(callbackId, out var answer)) return 1;
        var text = answer(Marshal.PtrToStringUTF8(argsJson, argsLen));
        // A null answer leaves *result at the zero the bridge set, which the bridge reads as no
        // answer. The length is a byte count, not a character count: "é" is 2 bytes.
        if (text != null) { *result = Marshal.StringToCoTaskMemUTF8(text); *resultLen = Encoding.UTF8.GetByteCount(text); }
        return 0;
    }

    /// <summary>
    /// U copies the string as UTF-8 into unmanaged memory. L gives its byte length, which every
    /// export takes next to the pointer.
    /// </summary>
    static nint U(string s) => Marshal.StringToCoTaskMemUTF8(s);
    static int L(string s) => Encoding.UTF8.GetByteCount(s);

    /// <summary>
    /// Frees with FreeCoTaskMem, which assumes the bridge allocated its output buffers that way.
    /// </summary>
    static string Take(nint ptr, int len)
    {
        var text = Marshal.PtrToStringUTF8(ptr, len);
        Marshal.FreeCoTaskMem(ptr);
        return text;
    }

    /// <summary>
    /// Only negative statuses are failures. Others are passed through, so exports that return a
    /// handle or a count return it as the status.
    /// </summary>
    public static int Check(int status) => status >= 0 ? status : throw new BridgeError(status, LastError()!);

    public static string? LastError()
    {
        nint ptr; int len;
        ((delegate* unmanaged<nint*, int*, int>)&NativeBridge.Bridge_GetLastError)(&ptr, &len);
        // A zero pointer means the bridge has no error recorded.
        return ptr == 0 ? null : Take(ptr, len);
    }

    /// <summary>
    /// Reads N out of {"$handle":N}; Ref below builds that same shape.
    /// </summary>
    public static int Handle(string json) => JsonDocument.Parse(json).RootElement.GetProperty("$handle").GetInt32();
    public static string Ref(int handle) => $"{{\"$handle\":{handle}}}";

    /// <summary>
    /// Not checked, so a test can assert the status itself.
    /// </summary>
    public static int Initialize() => ((delegate* unmanaged<int>)&NativeBridge.Bridge_Initialize)();
    /// <summary>
    /// Not checked either. Registering 0 makes later callbacks fail with "No callback invoker
    /// registered".
    /// </summary>
    public static int RegisterInvoker(nint invoker) => ((delegate* unmanaged<nint, int>)&NativeBridge.Bridge_RegisterCallbackInvoker)(invoker);

    public static string Echo(string text)
    {
        nint ptr; int len;
        Check(((delegate* unmanaged<nint, int, nint*, int*, int>)&NativeBridge.Bridge_Echo)(U(text), L(text), &ptr, &len));
        return Take(ptr, len);
    }

    /// <summary>
    /// The new object's handle comes back as the status.
    /// </summary>
    public static int New(string type, string args = "")
        => Check(((delegate* unmanaged<nint, int, nint, int, int>)&NativeBridge.Bridge_CreateObject)(U(type), L(type), U(args), L(args)));

    public static string Call(int handle, string method, string args = "")
    {
        nint ptr; int len;
        Check(((delegate* unmanaged<int, nint, int, nint, int, nint*, int*, int>)&NativeBridge.Bridge_InvokeMethod)(
            handle, U(method), L(method), U(args), L(args), &ptr, &len));
        return Take(ptr, len);
    }

    public static string CallStatic(string type, string method, string args = "")
    {
        nint ptr; int len;
        Check(((delegate* unmanaged<nint, int, nint, int, nint, int, nint*, int*, int>)&NativeBridge.Bridge_InvokeStaticMethod)(
            U(type), L(type), U(method), L(method), U(args), L(args), &ptr, &len));
        return Take(ptr, len);
    }

    public static string Get(int handle, string property)
    {
        nint ptr; int len;
        Check(((delegate* unmanaged<int, nint, int, nint*, int*, int>)&NativeBridge.Bridge_GetProperty)(handle, U(property), L(property), &ptr, &len));
        return Take(ptr, len);
    }

    public static void Set(int handle, string property, string json)
        => Check(((delegate* unmanaged<int, nint, int, nint, int, int>)&NativeBridge.Bridge_SetProperty)(handle, U(property), L(property), U(json), L(json)));

    public static string StaticField(string type, string field)
    {
        nint ptr; int len;
        Check(((delegate* unmanaged<nint, int, nint, int, nint*, int*, int>)&NativeBridge.Bridge_GetStaticField)(U(type), L(type), U(field), L(field), &ptr, &len));
        return Take(ptr, len);
    }

    public static string Enumerate(int handle)
    {
        nint ptr; int len;
        Check(((delegate* unmanaged<int, nint*, int*, int>)&NativeBridge.Bridge_Enumerate)(handle, &ptr, &len));
        return Take(ptr, len);
    }

    public static int Count(int handle) => Check(((delegate* unmanaged<int, int>)&NativeBridge.Bridge_GetCount)(handle));
    public static void Dispose(int handle) => Check(((delegate* unmanaged<int, int>)&NativeBridge.Bridge_DisposeObject)(handle));
    public static void Release(int handle) => Check(((delegate* unmanaged<int, int>)&NativeBridge.Bridge_ReleaseHandle)(handle));
    /// <summary>
    /// Not checked, since the count is never negative.
    /// </summary>
    public static int HandleCount() => ((delegate* unmanaged<int>)&NativeBridge.Bridge_GetHandleCount)();

    public static bool Equal(int h1, int h2)
    {
        int result;
        Check(((delegate* unmanaged<int, int, int*, int>)&NativeBridge.Bridge_HandleEquals)(h1, h2, &result));
        // The bridge writes 1 when both handles refer to the same object.
        return result == 1;
    }

    public static int Adapter(string interfaceName, int callbackId)
        => Check(((delegate* unmanaged<nint, int, int, int>)&NativeBridge.Bridge_CreateCallbackAdapter)(U(interfaceName), L(interfaceName), callbackId));

    public static int HtmlSavingCallback(int callbackId) => Check(((delegate* unmanaged<int, int>)&EditorBridge.Bridge_CreateHtmlSavingCallback)(callbackId));
    public static int ImageSavingHandler(int callbackId) => Check(((delegate* unmanaged<int, int>)&MarkdownBridge.Bridge_CreateImageSavingHandler)(callbackId));
    public static int UriSavingHandler(int callbackId) => Check(((delegate* unmanaged<int, int>)&MarkdownBridge.Bridge_CreateUriSavingHandler)(callbackId));
    public static int ImageExportStrategy(int callbackId) => Check(((delegate* unmanaged<int, int>)&MarkdownBridge.Bridge_CreateImageExportStrategy)(callbackId));
    public static int UriExportStrategy(int callbackId) => Check(((delegate* unmanaged<int, int>)&MarkdownBridge.Bridge_CreateUriExportStrategy)(callbackId));

    /// <summary>Calls a licence export with one UTF-8 string, as the host does.</summary>
    public static void SetLicense(delegate* unmanaged<nint, int, int> export, string path) => Check(export(U(path), L(path)));

    public static void SetMeteredKey(delegate* unmanaged<nint, int, nint, int, int> export, string publicKey, string privateKey)
        => Check(export(U(publicKey), L(publicKey), U(privateKey), L(privateKey)));

    public static double Consumption(delegate* unmanaged<double*, int> export)
    {
        // Seeded with a nonzero value, so a test can tell whether the export overwrote it.
        double result = 42;
        Check(export(&result));
        return result;
    }
}
