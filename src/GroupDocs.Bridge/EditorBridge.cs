/*
 * Exposes unmanaged entry points that let native callers create an HTML-saving callback object,
 * set a license or metered keys, and read metered consumption figures. Every entry point runs its
 * work inside NativeBridge.TryCatch; four of them return that status directly, while the callback
 * creator returns a handle from HandleTable, or -1 on failure. The callback class sends each
 * resource save to a native callback by id as a JSON request, then reads a path back from the
 * reply.
 */
using System;
using System.Runtime.InteropServices;
using GroupDocs.Bridge;
using GroupDocs.Editor;
using GroupDocs.Editor.Options;

namespace GroupDocs.Editor.Bridge
{
    // ------------------------------------------------------------
    // Global / singleton-style facades: static methods map 1:1.
    // ------------------------------------------------------------
    public static class EditorBridge
    {
        // A per-thread "last result handle" set by calls that return an int handle.
        [ThreadStatic] private static int _lastHandle;

        // HtmlSavingCallback --------------------------------------
        [UnmanagedCallersOnly]
        public static int Bridge_CreateHtmlSavingCallback(int callbackId)
        {
            // The lambda stores the handle in the thread-static field, which is read on the same
            // thread right after, and any status other than 0 becomes -1.
            int status = NativeBridge.TryCatch(() =>
            {
                _lastHandle = HandleTable.Allocate(
                    new PythonHtmlSavingCallback(callbackId));
            });
            if (status != 0) return -1;
            return _lastHandle;
        }


        // License -------------------------------------------------
        [UnmanagedCallersOnly]
        public static unsafe int Bridge_License_SetLicense(nint pathUtf8, int pathLen)
        {
            return NativeBridge.TryCatch(() =>
            {
                NativeBridge.EnsureResolver();
                string path = NativeBridge.ReadUtf8(pathUtf8, pathLen);
                var lic = new License();
                lic.SetLicense(path);
            });
        }

        // Metered -------------------------------------------------
        [UnmanagedCallersOnly]
        public static unsafe int Bridge_Metered_SetMeteredKey(
            nint publicKeyUtf8, int publicKeyLen,
            nint privateKeyUtf8, int privateKeyLen)
        {
            return NativeBridge.TryCatch(() =>
            {
                NativeBridge.EnsureResolver();
                string pub = NativeBridge.ReadUtf8(publicKeyUtf8, publicKeyLen);
                string priv = NativeBridge.ReadUtf8(privateKeyUtf8, privateKeyLen);
                var m = new Metered();
                m.SetMeteredKey(pub, priv);
            });
        }

        [UnmanagedCallersOnly]
        public static unsafe int Bridge_Metered_GetConsumptionCredit(double* result)
        {
            // The pointer must be writable; it is written only after GetConsumptionCredit returns
            // without throwing, and the value is converted to double.
            return NativeBridge.TryCatch(() =>
            {
                *result = (double)Metered.GetConsumptionCredit();
            });
        }

        [UnmanagedCallersOnly]
        public static unsafe int Bridge_Metered_GetConsumptionQuantity(double* result)
        {
            return NativeBridge.TryCatch(() =>
            {
                *result = (double)Metered.GetConsumptionQuantity();
            });
        }
    }

    // ------------------------------------------------------------
    // Manual callback bridges: wrap a Python function pointer into the .NET
    // interface the API expects.
    // ------------------------------------------------------------
    public class PythonHtmlSavingCallback : IHtmlSavingCallback
    {
        /// <summary>
        /// The id is passed to InvokePythonCallback on every save to select the native function.
        /// </summary>
        private readonly int _callbackId;

        public PythonHtmlSavingCallback(int callbackId)
        {
            _callbackId = callbackId;
        }

        public string SaveOneResource(
            GroupDocs.Editor.HtmlCss.Resources.IHtmlResource resource)
        {
            // Esc doubles backslashes before escaping quotes, so the added backslashes are not
            // doubled again; a name a"b is sent as "a\"b".
            string context = $@"{{""method"":""SaveOneResource"",""interface"":""IHtmlSavingCallback"",""context"":{{""Name"":""{Esc(resource.Name)}"",""FilenameWithExtension"":""{Esc(resource.FilenameWithExtension)}""}}}}";
            string? result = NativeBridge.InvokePythonCallback(_callbackId, context);
            // A null reply means no path, so an empty string is returned.
            if (result == null) return "";
            // Invalid JSON makes Parse throw; the using disposes the document on every return
            // path.
            using var doc = System.Text.Json.JsonDocument.Parse(result);
            // An object reply such as {"path":"img/a.png"} yields img/a.png, and yields an empty
            // string when path is absent.
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                return doc.RootElement.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.String) return doc.RootElement.GetString()!;
            // Any other kind of reply, such as the number 5, returns the raw reply text with
            // surrounding quotes trimmed.
            return doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Null ? "" : result.Trim('"');
        }

        private static string Esc(string? s) => s?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";
    }
}
