/*
 * Exposes unmanaged entry points that a native caller uses to build callback proxies and to set
 * licensing options for the Markdown library. Each create export wraps a callback id in a proxy
 * object, registers it in HandleTable and returns the handle, or -1 when TryCatch reports a
 * nonzero status. When the library calls one of the proxy interface methods, the proxy writes the
 * relevant context fields into a JSON string and passes it to NativeBridge.InvokePythonCallback.
 * Where a JSON reply is used, it is parsed and its values are applied back to the library's
 * arguments. The license and metered exports decode UTF-8 pointer and length pairs and return
 * TryCatch's status code directly.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using GroupDocs.Bridge;

namespace GroupDocs.Markdown.Bridge;

// =============================================================================
// MarkdownBridge.cs - Native AOT Export Bridge for GroupDocs.Markdown
//
// Commands exposed:
//   Bridge_CreateImageSavingHandler / Bridge_CreateUriSavingHandler / Bridge_CreateImageExportStrategy / Bridge_CreateUriExportStrategy
//   Bridge_License_* / Bridge_Metered_*
//
// Handle-create exports return the handle via [ThreadStatic] _lastHandle, or -1 on failure.
// =============================================================================

public static class MarkdownBridge
{
    // Thread-static to avoid [out] buffer marshaling issues with C#.
    // Safe because Bridge_* call functions always run synchronously on a single thread.
    [ThreadStatic] static int _lastHandle;

    // --- Constructors returning a handle (callback commands) ---

    [UnmanagedCallersOnly]
    public static int Bridge_CreateImageSavingHandler(int callbackId)
    {
        // The lambda cannot return a value through TryCatch, so it writes the new handle into
        // _lastHandle. A nonzero status becomes -1; otherwise the handle just stored on this
        // thread is returned.
        if (NativeBridge.TryCatch(() =>
        {
            _lastHandle = HandleTable.Allocate(new PythonImageSavingHandler(callbackId));
        }) != 0)
            return -1;
        return _lastHandle;
    }

    /// <summary>
    /// Follows the same handle pattern as above, but the proxy is a URI saving handler.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_CreateUriSavingHandler(int callbackId)
    {
        if (NativeBridge.TryCatch(() =>
        {
            _lastHandle = HandleTable.Allocate(new PythonUriSavingHandler(callbackId));
        }) != 0)
            return -1;
        return _lastHandle;
    }

    /// <summary>
    /// Follows the same handle pattern, with a proxy that must hand back image streams.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_CreateImageExportStrategy(int callbackId)
    {
        if (NativeBridge.TryCatch(() =>
        {
            _lastHandle = HandleTable.Allocate(new PythonImageExportStrategy(callbackId));
        }) != 0)
            return -1;
        return _lastHandle;
    }

    /// <summary>
    /// Follows the same handle pattern, with a proxy whose callback reply is never read.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_CreateUriExportStrategy(int callbackId)
    {
        if (NativeBridge.TryCatch(() =>
        {
            _lastHandle = HandleTable.Allocate(new PythonUriExportStrategy(callbackId));
        }) != 0)
            return -1;
        return _lastHandle;
    }

    // --- Direct command functions ---

    [UnmanagedCallersOnly]
    public static int Bridge_License_SetLicense(IntPtr pathUtf8, int pathLen) =>
        NativeBridge.TryCatch(() =>
        {
            // EnsureResolver is called before License is constructed, the same order the metered
            // key export uses.
            NativeBridge.EnsureResolver();
            // Decodes pathLen bytes starting at pathUtf8 as UTF-8 text.
            var path = NativeBridge.ReadUtf8(pathUtf8, pathLen);
            var target = new License();
            target.SetLicense(path);
        });

    /// <summary>
    /// Unlike the create exports, this returns TryCatch's status code itself, and there is no
    /// handle.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_Metered_SetMeteredKey(IntPtr publicKeyUtf8, int publicKeyLen, IntPtr privateKeyUtf8, int privateKeyLen) =>
        NativeBridge.TryCatch(() =>
        {
            NativeBridge.EnsureResolver();
            var publicKey = NativeBridge.ReadUtf8(publicKeyUtf8, publicKeyLen);
            var privateKey = NativeBridge.ReadUtf8(privateKeyUtf8, privateKeyLen);
            var target = new Metered();
            target.SetMeteredKey(publicKey, privateKey);
        });

    /// <summary>
    /// The value is cast to double and written through the caller's pointer. If the call throws,
    /// *result is left unwritten and only the status reports the failure.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int Bridge_Metered_GetConsumptionCredit(double* result) =>
        NativeBridge.TryCatch(() =>
        {
            *result = (double)Metered.GetConsumptionCredit();
        });

    /// <summary>
    /// Uses the same out-pointer and status convention as the consumption credit export.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int Bridge_Metered_GetConsumptionQuantity(double* result) =>
        NativeBridge.TryCatch(() =>
        {
            *result = (double)Metered.GetConsumptionQuantity();
        });

}

/// <summary>
/// Proxy that calls back to Python for IImageSavingHandler.Handle.
/// </summary>
public class PythonImageSavingHandler : IImageSavingHandler
{
    /// <summary>
    /// Passed to InvokePythonCallback on every call so that the reply comes from the matching
    /// callback.
    /// </summary>
    private readonly int _callbackId;

    public PythonImageSavingHandler(int callbackId)
    {
        _callbackId = callbackId;
    }

    public void Handle(CustomImageSavingArgs args)
    {
        // The doubled braces are literal JSON braces, and each string value passes through Esc.
        // For example, an ImageFileName of a"b is embedded as a\"b.
        var contextJson = $"{{\"method\":\"Handle\",\"interface\":\"IImageSavingHandler\",\"context\":{{\"ImageFileName\":\"{Esc(args.ImageFileName)}\",\"ShapeType\":\"{Esc(args.ShapeType)}\",\"OutputDirectory\":\"{Esc(args.OutputDirectory)}\"}}}}";
        var result = NativeBridge.InvokePythonCallback(_callbackId, contextJson);
        // A null or empty reply leaves args exactly as the library supplied them.
        if (string.IsNullOrEmpty(result)) return;
        
        using var doc = JsonDocument.Parse(result);
        var root = doc.RootElement;
        // Each of the three reply keys is optional and is checked independently. An empty string
        // value is ignored.
        if (root.TryGetProperty("output_image_file_name", out var outputElement))
        {
            string outStr = outputElement.GetString();
            if (!string.IsNullOrEmpty(outStr)) args.SetOutputImageFileName(outStr);
        }
        if (root.TryGetProperty("replacement_image_path", out var pathElement))
        {
            string p = pathElement.GetString();
            // A replacement image is applied only when the path names an existing file. Otherwise
            // it is skipped with no error.
            if (!string.IsNullOrEmpty(p) && File.Exists(p)) args.SetReplacementImage(File.OpenRead(p));
        }
        if (root.TryGetProperty("output_stream_path", out var streamElement))
        {
            string p = streamElement.GetString();
            // File.Create creates the file at p, or truncates it if it already exists.
            if (!string.IsNullOrEmpty(p)) args.SetOutputStream(File.Create(p));
        }
    }

    /// <summary>
    /// Backslashes are escaped before quotes, so the backslashes added for quotes are not doubled
    /// again. For example, C:\x" becomes C:\\x\". A null input yields an empty string.
    /// </summary>
    private static string Esc(string s) => s?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";
}

/// <summary>
/// Proxy that calls back to Python for IUriSavingHandler.Handle.
/// </summary>
public class PythonUriSavingHandler : IUriSavingHandler
{
    private readonly int _callbackId;

    public PythonUriSavingHandler(int callbackId)
    {
        _callbackId = callbackId;
    }

    public void Handle(UriSavingArgs args)
    {
        var contextJson = $"{{\"method\":\"Handle\",\"interface\":\"IUriSavingHandler\",\"context\":{{\"ResourceFileName\":\"{Esc(args.ResourceFileName)}\",\"ResourceFileUri\":\"{Esc(args.ResourceFileUri)}\"}}}}";
        var result = NativeBridge.InvokePythonCallback(_callbackId, contextJson);
        if (string.IsNullOrEmpty(result)) return;
        
        using var doc = JsonDocument.Parse(result);
        var root = doc.RootElement;
        // resource_file_uri is the only key read from the reply, and an empty value leaves the URI
        // unchanged.
        if (root.TryGetProperty("resource_file_uri", out var outputElement))
        {
            string outStr = outputElement.GetString();
            if (!string.IsNullOrEmpty(outStr)) args.SetResourceFileUri(outStr);
        }
    }

    private static string Esc(string s) => s?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";
}

/// <summary>
/// Proxy that calls back to Python for IImageExportStrategy.GetImageStream.
/// Python must return {"$handle": N} pointing to a stream it registered.
/// </summary>
public class PythonImageExportStrategy : IImageExportStrategy
{
    private readonly int _callbackId;

    public PythonImageExportStrategy(int callbackId)
    {
        _callbackId = callbackId;
    }

    /// <summary>
    /// Always returns an empty string.
    /// </summary>
    public string ImagesFolder => "";

    public Stream GetImageStream(ImageExportContext context)
    {
        // Escapes the file name inline with the same backslash-then-quote order that Esc uses.
        var contextJson = $"{{\"method\":\"GetImageStream\",\"interface\":\"IImageExportStrategy\",\"context\":{{\"ImageFileName\":\"{context.ImageFileName?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? ""}\"}}}}";
        var result = NativeBridge.InvokePythonCallback(_callbackId, contextJson);
        // A null reply throws here, because GetImageStream must always return a stream.
        if (result == null) throw new InvalidOperationException("Python GetImageStream returned null");
        using var doc = JsonDocument.Parse(result);
        // The reply must be an object such as {"$handle": 7}, which returns the Stream registered
        // under handle 7. Any reply without a $handle property throws.
        if (doc.RootElement.TryGetProperty("$handle", out var h))
            return HandleTable.Get<Stream>(h.GetInt32());
        throw new InvalidOperationException("Python GetImageStream must return {\"$handle\": N}");
    }
}

/// <summary>
/// Proxy that calls back to Python for IUriExportStrategy.UpdateResourceUri.
/// Void method - callback result is ignored.
/// </summary>
public class PythonUriExportStrategy : IUriExportStrategy
{
    private readonly int _callbackId;

    public PythonUriExportStrategy(int callbackId)
    {
        _callbackId = callbackId;
    }

    public void UpdateResourceUri(UriExportContext context)
    {
        var contextJson = $"{{\"method\":\"UpdateResourceUri\",\"interface\":\"IUriExportStrategy\",\"context\":{{\"ResourceFileName\":\"{Esc(context.ResourceFileName)}\",\"ResourceFileUri\":\"{Esc(context.ResourceFileUri)}\"}}}}";
        // The reply is discarded, so the Python side cannot change the context through the return
        // value.
        NativeBridge.InvokePythonCallback(_callbackId, contextJson);
    }

    private static string Esc(string s) => s?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";
}
