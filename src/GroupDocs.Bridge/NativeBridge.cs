/*
 * Exposes .NET objects to a native host through exported C-callable entry points that pass type
 * names, member names and arguments as UTF-8 JSON buffers and return results the same way. Created
 * objects live in HandleTable and are addressed by integer handles, so each call looks its object
 * up by handle, resolves the member by reflection and serializes the result with JsonProtocol.
 * Constructor and method overloads go through CreateInstanceCore or ResolveMethod, which score
 * candidates and use ConvertArgs to turn parsed JSON values into parameter types, opening file
 * streams for path strings; ClosePathStreams disposes those streams after the call. Entry points
 * return 0 or a handle on success and -1 on failure, with the error JSON kept per thread for
 * Bridge_GetLastError. EnsureResolver has to run before types from the libs directory can be
 * found, and Bridge_Initialize, Bridge_CreateObject and Bridge_GetStaticField each call it.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;

namespace GroupDocs.Bridge;

public static partial class NativeBridge
{
    /// <summary>
    /// Serialized error of the most recent failing call on this thread; a successful call does not
    /// clear it, so Bridge_GetLastError must be called on the same thread right after a -1.
    /// </summary>
    [ThreadStatic] static string? _lastError;
    /// <summary>
    /// Set at the start of EnsureResolver so that every later call returns at once and the
    /// load-context handlers are added only once.
    /// </summary>
    static bool _resolverRegistered = false;
    /// <summary>
    /// Absolute or relative path of the libs folder beside this assembly; both resolver handlers
    /// and the preload loops read it.
    /// </summary>
    static string? _libsPath;
    static string? _wrapperPlatform;        // returned by GetWrapperPlatform
    /// <summary>
    /// Carries the new handle out of the TryCatch lambda in Bridge_CreateCallbackAdapter, because
    /// the lambda cannot return a value.
    /// </summary>
    [ThreadStatic] static int _lastCallbackHandle;
    /// <summary>
    /// Host function pointer stored by Bridge_RegisterCallbackInvoker; stays zero until the host
    /// registers one.
    /// </summary>
    static nint _callbackInvoker = nint.Zero;

    /// <summary>
    /// Signature the host's invoker follows: callback id plus argument JSON bytes in, a result JSON
    /// pointer and length written through the two out pointers.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    unsafe delegate int CallbackInvokerDelegate(
        int callbackId, nint argsJsonUtf8, int argsJsonLen,
        nint* resultJsonUtf8, int* resultJsonLen);

    /// <summary>
    /// Decodes exactly len bytes, so the host buffer needs no terminator; a null pointer or a
    /// length of zero or less yields an empty string instead of throwing.
    /// </summary>
    internal static unsafe string ReadUtf8(nint ptr, int len)
    {
        if (ptr == IntPtr.Zero || len <= 0) return string.Empty;
        return Encoding.UTF8.GetString((byte*)ptr, len);
    }

    /// <summary>
    /// Allocates exactly the encoded byte count with AllocCoTaskMem, without a trailing zero, and
    /// hands ownership of that block to the caller through the out pointers; nothing in this class
    /// frees it.
    /// </summary>
    internal static unsafe void WriteUtf8(string value, nint* outPtr, int* outLen)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        nint ptr = Marshal.AllocCoTaskMem(bytes.Length);
        Marshal.Copy(bytes, 0, ptr, bytes.Length);
        *outPtr = ptr; *outLen = bytes.Length;
    }

    /// <summary>
    /// Gives the 0/-1 convention most entry points use; nested TargetInvocationExceptions are
    /// peeled off so that, e.g., an IOException thrown inside a method reached by MethodInfo.Invoke
    /// is recorded as the IOException, not as the reflection wrapper.
    /// </summary>
    internal static int TryCatch(Action action)
    {
        try { action(); return 0; }
        catch (Exception ex) { while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException; _lastError = JsonProtocol.SerializeError(ex); return -1; }
    }

    /// <summary>
    /// Records an error the same way as TryCatch but keeps the exception exactly as given, without
    /// unwrapping.
    /// </summary>
    internal static void SetLastError(Exception ex) => _lastError = JsonProtocol.SerializeError(ex);

    /// <summary>
    /// Runs in a fixed order: managed and native resolve handlers first, then search-path
    /// variables, then eager loading of every native and managed file in libs, so that types from
    /// libs are visible to ResolveType's scan of loaded assemblies.
    /// </summary>
    internal static void EnsureResolver()
    {
        if (_resolverRegistered) return;
        _resolverRegistered = true;
        // When the assembly location gives no directory the base falls back to ".", which makes
        // libs relative to the current working directory.
        _libsPath = Path.Combine(Path.GetDirectoryName(typeof(NativeBridge).Assembly.Location) ?? ".", "libs");

        // Resolve managed assemblies from libs/
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            // Only libs/<simple name>.dll is probed; returning null lets the load fail as it would
            // without this handler.
            if (_libsPath == null) return null;
            string path = Path.Combine(_libsPath, name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        };

        // Resolve native libraries from libs/
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, libraryName) =>
            ResolveNativeLibrary(libraryName);

        // Also prepend libs/ to PATH/LD_LIBRARY_PATH
        // so the runtime finds native deps even before our resolver fires
        if (_libsPath != null && Directory.Exists(_libsPath))
        {
            string fullPath = Path.GetFullPath(_libsPath); // ".../libs"
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // This is a substring check, so any existing PATH text that already contains the libs
            // path skips the prepend.
            if (!path.Contains(fullPath))
                Environment.SetEnvironmentVariable("PATH", fullPath + Path.PathSeparator + path);

            // Unix-like systems also get the libs path prepended to the loader variable for their
            // platform, DYLD_LIBRARY_PATH on macOS and LD_LIBRARY_PATH elsewhere.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                string libPath = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                    ? "DYLD_LIBRARY_PATH" : "LD_LIBRARY_PATH";
                string current = Environment.GetEnvironmentVariable(libPath) ?? "";
                if (!current.Contains(fullPath))
                    Environment.SetEnvironmentVariable(libPath,
                        fullPath + Path.PathSeparator + current);
            }
        }

        // Pre-load native libraries so their symbols are available for P/Invoke
        if (_libsPath != null && Directory.Exists(_libsPath))
        {
            // Accepts names ending in .so or .dylib or containing ".so." (versioned names such as
            // libx.so.2); files ending in .dll are left to the managed loop below, so native
            // Windows libraries are reached only through ResolveNativeLibrary.
            foreach (var soFile in Directory.GetFiles(_libsPath))
            {
                string fileName = Path.GetFileName(soFile);
                // Skip managed assemblies
                if (fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
                // Only native libraries/files
                if (!fileName.EndsWith(".so") && !fileName.EndsWith(".dylib") &&
                    !fileName.Contains(".so.")) continue;
                try
                {
                    // TryLoad reports failure through its return value, which is discarded; the
                    // catch covers anything it still throws, so one bad file never stops the loop.
                    NativeLibrary.TryLoad(Path.GetFullPath(soFile), out _);
                }
                catch (Exception) { /* skip non-loadable files */ }
            }
        }

        // Pre-load managed satellite assemblies from libs/ so namespace types resolve
        if (_libsPath != null && Directory.Exists(_libsPath))
        {
            // Every .dll in libs is loaded into the default context, and failures such as native
            // DLLs or assemblies already loaded are ignored.
            foreach (var dllFile in Directory.GetFiles(_libsPath, "*.dll"))
            {
                try
                {
                    AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(dllFile));
                }
                catch (Exception) { /* satellite may already be loaded or not .NET */ }
            }
        }
    }

    /// <summary>
    /// Type.GetType only finds a plain full name in the calling or core assembly, so the fallback
    /// walks every loaded assembly and returns the first one defining that name; the name must be
    /// namespace-qualified, and null means no loaded assembly has it.
    /// </summary>
    internal static Type? ResolveType(string typeName)
    {
        var type = Type.GetType(typeName);
        if (type != null) return type;
        // Fallback: search all loaded assemblies
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            type = asm.GetType(typeName);
            if (type != null) return type;
        }
        return null;
    }

    /// <summary>
    /// The constructor runs on a new thread with a 4 MB stack while the caller blocks; any
    /// exception is rethrown on the calling thread with its original stack trace, and a null result
    /// means no constructor fitted.
    /// </summary>
    internal static object? CreateInstance(Type type, object?[]? args, string[]? ctorTypeNames)
    {
        object? instance = null;
        Exception? error = null;

        var thread = new Thread(() =>
        {
            try { instance = CreateInstanceCore(type, args, ctorTypeNames); }
            catch (Exception ex) { error = ex; }
        }, 4 * 1024 * 1024);
        thread.Start(); thread.Join();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        return instance;
    }

    /// <summary>
    /// Tries, in order: a parameterless constructor when there are no arguments, the exact
    /// constructor named by ctorTypeNames when given, Activator with the raw arguments, ranked
    /// constructors with converted arguments, and finally reordered arguments.
    /// </summary>
    private static object? CreateInstanceCore(Type type, object?[]? args, string[]? ctorTypeNames)
    {
        // Null or empty args take this path, which needs a parameterless constructor (or a value
        // type).
        if (args == null || args.Length == 0) return Activator.CreateInstance(type);

        // Each declared type name must resolve or a TypeLoadException ends the attempt; a public
        // constructor with exactly those types is looked for first, then a non-public one.
        if (ctorTypeNames != null)
        {
            // Try targeted resolution first using declared types
            var ctorTypes = ctorTypeNames.Select(n =>
                Type.GetType(n) ?? ResolveType(n) ?? throw new TypeLoadException($"Constructor parameter type not found: {n}")).ToArray();
            var ctorInfo = type.GetConstructor(ctorTypes);
            if (ctorInfo == null)
            {
                ctorInfo = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, ctorTypes, null);
            }
            if (ctorInfo == null)
            {
                // The error lists the parameter types of every public constructor so the caller
                // can see which overloads exist.
                var available = string.Join("; ", type.GetConstructors().Select(c =>
                    "(" + string.Join(", ", c.GetParameters().Select(p => p.ParameterType.FullName)) + ")"));
                throw new MissingMethodException(
                    $"Constructor not found on '{type.FullName}' with types: " +
                    $"{string.Join(", ", ctorTypes.Select(t => t.FullName))}. " +
                    $"Available: {available}");
            }
            var ctorParams = ctorInfo.GetParameters();
            // When the constructor body throws, streams opened from path arguments are closed and
            // its own exception is rethrown; when it succeeds the streams stay open for the new
            // object.
            var convertedArgs = ConvertArgs(args, ctorParams);
            try { return ctorInfo.Invoke(convertedArgs); }
            catch (TargetInvocationException tie) when (tie.InnerException != null)
            { ClosePathStreams(convertedArgs); throw tie.InnerException; }
        }

        // Default: try Activator.CreateInstance first — handles common cases
        try { return Activator.CreateInstance(type, args); }
        catch (TargetInvocationException tie) when (
            tie.InnerException != null
            && tie.InnerException is not InvalidCastException
            && tie.InnerException is not FormatException
            && tie.InnerException is not ArgumentException)
        { throw tie.InnerException; }
        catch (Exception)
        {
            // Activator failed — fall back to ranking matches by specificity
            // 1) Collect constructors that fit the argument count
            var allCtors = type.GetConstructors();
            // Candidates take exactly args.Length parameters, or more when every extra one is
            // optional or a CancellationToken; the ordering scores string and primitive parameters
            // 0, delegates 10 and others 1, so ctor(string, int) scoring 0 is tried before
            // ctor(Stream, Action) scoring 11, and ties keep GetConstructors order.
            var allMatching = allCtors
                .Where(c => c.GetParameters().Length == args.Length
                         || (c.GetParameters().Length > args.Length
                             && c.GetParameters().Skip(args.Length).All(p => p.IsOptional || p.ParameterType.Name == "CancellationToken")))
                .OrderBy(c =>
                {
                    int score = 0;
                    foreach (var p in c.GetParameters())
                    {
                        var pt = p.ParameterType;
                        if (pt == typeof(string) || pt.IsPrimitive) score += 0; // primitives first
                        else if (typeof(Delegate).IsAssignableFrom(pt)) score += 10; // delegates last
                        else score += 1;
                    }
                    return score;
                })
                .ToList();

            // Try in ranked order
            foreach (var ctorInfo in allMatching)
            {
                // The first constructor whose conversion and invocation both succeed wins; after a
                // failure the streams opened for that attempt are closed before the next
                // candidate.
                var ctorParams = ctorInfo.GetParameters();
                object?[]? convertedArgs = null;
                try
                {
                    convertedArgs = ConvertArgs(args, ctorParams);
                    return ctorInfo.Invoke(convertedArgs);
                }
                catch (Exception) { ClosePathStreams(convertedArgs); continue; }
            }

            // 2) Try argument reordering — for setter+delegate ambiguity,
            //    test each overload with reordered args (delegate placed in
            //    slot reserved for the other overload's callback)
            foreach (var ci in allMatching)
            {
                // TryReorderArgs moves arguments into the slots their types fit, e.g. a lone
                // delegate into the callback slot of ctor(string setter, Action onComplete).
                var ps = ci.GetParameters();
                var reordered = TryReorderArgs(args, ps);
                if (reordered == null) continue;
                try
                {
                    var convertedArgs = ConvertArgs(reordered, ps);
                    return ci.Invoke(convertedArgs);
                }
                catch (Exception) { continue; }
            }
            // Null tells Bridge_CreateObject that no constructor accepted the arguments.
            return null;
        }
    }

    /// <summary>
    /// Attempt to reorder provided args to fit constructor parameter slots.
    /// For ctor(setter, onComplete=callback) with 1 arg: try the delegate
    /// in the callback slot, skipping the setter arg.
    /// </summary>
    private static object?[]? TryReorderArgs(object?[] args, ParameterInfo[] ps)
    {
        // Greedy placement: each argument, in order, takes the first free slot that can hold it;
        // null is returned as soon as there are more arguments than slots or any argument fits
        // nowhere.
        if (args.Length > ps.Length) return null;

        // For each slot, try to match remaining args by type
        var reordered = new object?[ps.Length];
        var slotUsed = new bool[ps.Length];

        foreach (var arg in args)
        {
            int matchSlot = -1;
            // Try exact/assignable match first
            if (arg == null)
            {
                // null can go in any value-type nullable or reference type slot
                for (int si = 0; si < ps.Length; si++)
                {
                    if (slotUsed[si]) continue;
                    var pt = ps[si].ParameterType;
                    // A null argument can only sit in a reference-type or Nullable<T> slot, never
                    // in a plain value-type one.
                    if (!pt.IsValueType || Nullable.GetUnderlyingType(pt) != null)
                    { matchSlot = si; break; }
                }
            }
            else
            {
                var argType = arg.GetType();
                for (int si = 0; si < ps.Length; si++)
                {
                    if (slotUsed[si]) continue;
                    // Uses the boxed runtime type, so a long argument does not count as assignable
                    // to an int slot and has to use the numeric fallback below.
                    if (ps[si].ParameterType.IsAssignableFrom(argType))
                    { matchSlot = si; break; }
                }
                // Try numeric→int fallback for ambiguity
                if (matchSlot < 0)
                {
                    bool isNum = argType == typeof(int) || argType == typeof(long)
                        || argType == typeof(short) || argType == typeof(byte)
                        || argType == typeof(float) || argType == typeof(double) || argType == typeof(decimal);
                    for (int si = 0; si < ps.Length; si++)
                    {
                        if (slotUsed[si]) continue;
                        var pt = ps[si].ParameterType;
                        bool ptIsNum = pt == typeof(int) || pt == typeof(long)
                            || pt == typeof(short) || pt == typeof(byte)
                            || pt == typeof(float) || pt == typeof(double) || pt == typeof(decimal);
                        // A numeric argument of any of the seven listed types may take a numeric
                        // or enum slot of another width, leaving the actual conversion to
                        // ConvertArgs.
                        if (isNum && (ptIsNum || pt.IsEnum))
                        { matchSlot = si; break; }
                    }
                }
            }
            if (matchSlot == -1) return null; // can't fit
            reordered[matchSlot] = arg;
            slotUsed[matchSlot] = true;
        }

        // Fill remaining slots with defaults
        for (int si = 0; si < ps.Length; si++)
        {
            // Only slots no argument took are filled, so a slot that received a null argument
            // keeps that null.
            if (!slotUsed[si] || reordered[si] == null)
            {
                if (!slotUsed[si])
                {
                    // An unused slot gets its declared default, default(T) for a non-nullable
                    // value type, or null otherwise.
                    if (ps[si].HasDefaultValue) reordered[si] = ps[si].DefaultValue;
                    else if (ps[si].ParameterType.IsValueType && Nullable.GetUnderlyingType(ps[si].ParameterType) == null)
                        reordered[si] = Activator.CreateInstance(ps[si].ParameterType);
                    // else: null for reference types
                }
            }
        }
        return reordered;
    }

    /// <summary>
    /// Picks one overload and converts the arguments for it without invoking it; the caller invokes
    /// the method and then closes any path streams through ClosePathStreams.
    /// </summary>
    internal static (MethodInfo method, object?[] convertedArgs) ResolveMethod(
        MethodInfo[] methods, string argsJson, string methodName, string typeName)
    {
        // Check for type-qualified method format: {"$method":["ParamType1",...],"$args":[...]}
        string[]? declaredParamTypes = null;
        string actualArgsJson = argsJson;
        // Argument JSON is either a plain argument list or an object naming parameter types under
        // "$method" with the values under "$args"; anything that is not such an object keeps the
        // plain form.
        try
        {
            using var doc = JsonDocument.Parse(argsJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("$method", out var mpEl))
            {
                declaredParamTypes = mpEl.EnumerateArray().Select(e => e.GetString()!).ToArray();
                actualArgsJson = doc.RootElement.GetProperty("$args").GetRawText();
            }
        }
        catch (Exception) { /* not type-qualified format */ }

        var args = JsonProtocol.ParseArgs(actualArgsJson);

        // Use declared param types for direct resolution
        if (declaredParamTypes != null
            && declaredParamTypes.All(n => !string.IsNullOrEmpty(n) && (Type.GetType(n) != null || ResolveType(n) != null)))
        {
            var paramTypes = declaredParamTypes.Select(n =>
                Type.GetType(n) ?? ResolveType(n) ?? throw new TypeLoadException($"Method parameter type not found: {n}")).ToArray();

            // Exact match: find method whose parameters match declared types exactly
            var method = methods.FirstOrDefault(m =>
            {
                var mps = m.GetParameters();
                if (mps.Length < paramTypes.Length) return false;
                for (int i = 0; i < paramTypes.Length; i++)
                    if (mps[i].ParameterType != paramTypes[i]) return false;
                // Extra params OK if rest are optional/overload
                for (int i = paramTypes.Length; i < mps.Length; i++)
                    if (!mps[i].IsOptional && mps[i].ParameterType.Name != "CancellationToken")
                        return false;
                return true;
            });
            // Also try: find method that could accept the declared types (assignable from overload)
            if (method == null)
                method = methods.FirstOrDefault(m =>
                {
                    var mps = m.GetParameters();
                    if (mps.Length < paramTypes.Length) return false;
                    for (int i = 0; i < paramTypes.Length; i++)
                        if (!mps[i].ParameterType.IsAssignableFrom(paramTypes[i])) return false;
                    for (int i = paramTypes.Length; i < mps.Length; i++)
                        if (!mps[i].IsOptional && mps[i].ParameterType.Name != "CancellationToken")
                            return false;
                    return true;
                });
            if (method == null)
                throw new MissingMethodException($"Method '{methodName}' not found on '{typeName}' with types: {string.Join(", ", declaredParamTypes)}");

            // Here the arguments come from the parse without parameter types, unlike the scoring
            // path, which reparses with them.
            var converted = ConvertArgs(args, method.GetParameters());
            return (method, converted);
        }

        // Score overloads by argument type match to resolve ambiguity
        MethodInfo? resolvedMethod = null;
        object?[]? resolvedArgs = null;
        // Each overload with enough parameters gets a score where lower is better: for a present
        // argument exact type 0, assignable 1, integer into enum 1, string/primitive/enum 2,
        // concrete non-delegate class 3, anything else 10; a null or missing argument costs 0, 1
        // or 10 for those same kinds, so trailing optional parameters also add to the score.
        var sorted = methods.Where(m => m.GetParameters().Length >= args.Length) // enough parameters for all args
            .OrderBy(m =>
            {
                int score = 0;
                var ps = m.GetParameters();
                for (int i = 0; i < ps.Length; i++)
                {
                    Type pt = ps[i].ParameterType;
                    if (i < args.Length && args[i] != null)
                    {
                        Type at = args[i]!.GetType();
                        if (pt == at) { score += 0; continue; } // exact type match - best
                        if (pt.IsAssignableFrom(at)) { score += 1; continue; } // assignable
                        // If ParseArgs yields a string for the only argument, Load(string) scores
                        // 0 while Load(Stream) scores 10 because Stream is abstract, so the string
                        // overload is tried first.
                        if (pt.IsEnum && (at == typeof(int) || at == typeof(long) || at == typeof(short) || at == typeof(byte))) { score += 1; continue; } // enum from int
                        if (pt == typeof(string) || pt.IsPrimitive || pt.IsEnum) { score += 2; continue; }
                        if (pt.IsClass && !pt.IsAbstract && !typeof(Delegate).IsAssignableFrom(pt)) { score += 3; continue; }
                        score += 10; // interface/abstract/delegate
                    }
                    else
                    {
                        // arg is null or missing — prefer strings and primitives
                        // over reference types so null is delivered
                        // to the correct overload
                        if (pt == typeof(string) || pt.IsPrimitive || pt.IsEnum) { score += 0; continue; }
                        if (pt.IsClass && !pt.IsAbstract && !typeof(Delegate).IsAssignableFrom(pt)) { score += 1; continue; }
                        score += 10; // null for interface/delegate — last resort
                    }
                }
                return score;
            }).ToList();

        var errors = new List<string>();
        foreach (var m in sorted)
        {
            // Overloads with a required parameter beyond the supplied arguments are skipped,
            // although they pass the length filter above.
            if (m.GetParameters().Skip(args.Length).Any(p => !p.IsOptional && p.ParameterType.Name != "CancellationToken")) continue;
            try
            {
                var method = m;
                // A generic method with a single type parameter used by its first parameter is
                // closed over the runtime type of the first argument; if constraints reject that
                // type the open method is kept and will fail later.
                if (m.IsGenericMethodDefinition && args.Length > 0)
                {
                    var genArgs = m.GetGenericArguments();
                    var mParams = m.GetParameters();
                    if (genArgs.Length == 1 && mParams.Length >= 1 && mParams[0].ParameterType.IsGenericParameter)
                    {
                        Type? concreteType = args[0]?.GetType();
                        if (concreteType != null && !concreteType.IsPointer)
                        {
                            try { method = m.MakeGenericMethod(concreteType); }
                            catch (ArgumentException) { /* fall back to generic method */ }
                        }
                    }
                }
                // The JSON is reparsed with this overload's parameters so ParseArgs can use the
                // target types; the first overload in score order whose conversion succeeds is
                // returned.
                var converted = ConvertArgs(JsonProtocol.ParseArgs(actualArgsJson, method.GetParameters()), method.GetParameters());
                return (method, converted);
            }
            catch (Exception ex)
            {
                var ps = m.GetParameters();
                var sig = string.Join(", ", ps.Select(p => p.ParameterType.Name));
                // Each failed signature and its reason go into the final error message.
                errors.Add($"({sig}): {ex.Message}");
                continue;
            }
        }

        // Second pass: try argument reordering for setter+callback ambiguity
        if (resolvedMethod == null)
        {
            foreach (var m in sorted)
            {
                var m2 = m;
                if (m.IsGenericMethodDefinition && args.Length > 0)
                {
                    Type? ct = args[0]?.GetType();
                    var ps = m.GetParameters();
                    if (ct != null && ps.Length >= 1 && ps[0].ParameterType.IsGenericParameter)
                    {
                        try { m2 = m.MakeGenericMethod(ct); } catch (ArgumentException) { /* keep generic method */ }
                    }
                }
                var mParams2 = m2.GetParameters();
                // Arguments parsed without parameter types are fitted by type into slots; the
                // first overload whose reordered arguments convert is chosen, and failures here
                // add nothing to the error list.
                var reordered = TryReorderArgs(args, mParams2);
                if (reordered != null)
                {
                    try
                    {
                        resolvedArgs = ConvertArgs(reordered, mParams2);
                        resolvedMethod = m2;
                        break;
                    }
                    catch (Exception) { continue; }
                }
            }
        }

        if (resolvedMethod == null)
        {
            var detail = new System.Text.StringBuilder();
            // The message holds the raw argument JSON and every first-pass failure, e.g. "No
            // matching overload for T.M with args [1]. Tried: (String): ...;".
            detail.Append("No matching overload for ").Append(typeName).Append('.').Append(methodName)
                .Append(" with args ").Append(actualArgsJson).Append(". Tried:");
            foreach (var e in errors)
            {
                detail.Append(' ').Append(e).Append(';');
            }
            throw new MissingMethodException(detail.ToString());
        }
        return (resolvedMethod, resolvedArgs!);
    }

    /// <summary>
    /// Returns an array sized to the parameter list: arguments beyond the parameters are ignored,
    /// each argument goes through an ordered chain of conversions where the first matching rule
    /// wins, and missing trailing parameters get defaults.
    /// </summary>
    internal static object?[] ConvertArgs(object?[] args, ParameterInfo[] parameters)
    {
        // With no arguments and no parameters the input array itself is returned.
        if (args.Length == 0 && parameters.Length == 0) return args;

        var converted = new object?[parameters.Length];
        try
        {
        for (int i = 0; i < args.Length; i++)
        {
            if (i >= parameters.Length) break;
            Type pType = parameters[i].ParameterType;
            object? val = args[i];

            if (val == null)
            {
                converted[i] = null;
                continue;
            }

            // JsonElement → native
            if (val is JsonElement je)
            {
                converted[i] = JsonProtocol.DeserializeArg(je, pType);
                continue;
            }

            // Primitive → enum
            if (pType.IsEnum && (val is int or long or short or byte))
            { converted[i] = Enum.ToObject(pType, val); continue; }

            // Direct type match
            if (pType.IsAssignableFrom(val.GetType())) { converted[i] = val; continue; }

            // Host callback adapter → proxy implementing the expected interface
            if (val is PythonCallbackAdapter adapter && pType.IsInterface) { converted[i] = adapter.CreateProxy(pType); continue; }

            // System.Drawing.Color → other color type via FromArgb(A,R,G,B)
            if (val is System.Drawing.Color pyColor)
            {
                if (pType.IsAssignableFrom(typeof(System.Drawing.Color)))
                {
                    // .NET Color struct — let normal conversion proceed below
                }
                else
                {
                    // Looks for a public static FromArgb(int, int, int, int) on the target type
                    // and calls it with alpha, red, green, blue, so A=255, R=10, G=20, B=30
                    // becomes FromArgb(255, 10, 20, 30).
                    var fromArgb = pType.GetMethod("FromArgb", 
                        BindingFlags.Public | BindingFlags.Static,
                        null, new[] { typeof(int), typeof(int), typeof(int), typeof(int) }, null);
                    if (fromArgb != null)
                    {
                        converted[i] = fromArgb.Invoke(null, new object[]
                        {
                            (int)pyColor.A, (int)pyColor.R, (int)pyColor.G, (int)pyColor.B
                        });
                    }
                    else
                    {
                        // Without such a method the Color is passed unchanged, and invoking the
                        // member will then fail on the type mismatch.
                        converted[i] = val; // pass as-is if no FromArgb
                    }
                    continue;
                }
            }

            // String path → Stream (file path → FileStream)
            if (typeof(System.IO.Stream).IsAssignableFrom(pType))
            {
                // Only a path string can fill a Stream parameter. A parameter whose lowercased
                // name starts with "dst" or "out" or contains "destination", "target" or "output"
                // opens with Create and ReadWrite, truncating the file; any other opens an
                // existing file read-only, or creates an empty file when none exists, e.g.
                // "outputStream" truncates while "stream" on a missing path creates it.
                if (val is string path) {
                    // Determine FileMode: source streams (Src, Source, In, Input) must exist,
                    // destination streams (Dst, Destination, Target, Out, Output) create or truncate
                    var pname = (parameters[i].Name ?? "").ToLowerInvariant();
                    System.IO.FileMode mode;
                    System.IO.FileAccess access;
                    bool isOutput = pname.StartsWith("dst") || pname.StartsWith("out")
                        || pname.Contains("destination") || pname.Contains("target")
                        || pname.Contains("output");
                    if (isOutput) {
                        mode = System.IO.FileMode.Create;
                        access = System.IO.FileAccess.ReadWrite;
                    } else {
                        mode = System.IO.File.Exists(path) ? System.IO.FileMode.Open : System.IO.FileMode.Create;
                        access = mode == System.IO.FileMode.Open ? System.IO.FileAccess.Read : System.IO.FileAccess.ReadWrite;
                    }
                    // The stream records the array it was opened for, which is how
                    // ClosePathStreams later picks out only the streams this conversion opened.
                    converted[i] = new PathFileStream(path, mode, access, converted);
                }
                else throw new InvalidCastException($"Cannot convert {val.GetType().Name} to {pType.Name}");
                continue;
            }

            // CallbackRef → .NET delegate (for Func<T, bool> predicate parameters)
            if (val is CallbackRef cbRef)
            {
                // A callback reference becomes a delegate only for two-type-argument delegates
                // whose second argument is bool, such as Func<T, bool>; any other delegate type is
                // rejected, and a non-delegate parameter falls through to the later rules.
                if (typeof(Delegate).IsAssignableFrom(pType))
                {
                    var generics = pType.GetGenericArguments();
                    if (generics.Length == 2 && generics[1] == typeof(bool))
                    {
                        // Func<T, bool> — create typed predicate via reflection
                        var method = typeof(NativeBridge).GetMethod(
                            nameof(_PredicateFromCallback),
                            BindingFlags.NonPublic | BindingFlags.Static)!
                            .MakeGenericMethod(generics[0]);
                        converted[i] = method.Invoke(null, new object[] { cbRef.CallbackId, pType });
                        continue;
                    }
                    throw new InvalidCastException($"Callback-to-delegate not supported for {pType.Name}");
                }
            }

            // Delegate wrapping — plain value → .NET delegate returning it
            // Vendor API uses Func<T, R> and Func<T> delegates as method overload discriminators
            if (typeof(Delegate).IsAssignableFrom(pType))
            {
                var generics = pType.GetGenericArguments();
                // A plain value fits a delegate parameter only when the delegate's last type
                // argument can hold it; the delegate then ignores any input and returns the value,
                // e.g. "x" for Func<string> gives () => "x".
                if (generics.Length > 0 && generics[generics.Length - 1].IsAssignableFrom(val.GetType()))
                {
                    if (generics.Length == 1)
                    {
                        var method = typeof(NativeBridge).GetMethod(
                            nameof(_FuncWrapper),
                            BindingFlags.NonPublic | BindingFlags.Static)!
                            .MakeGenericMethod(generics[0]);
                        // The Func<T> from _FuncWrapper is rebound through its Invoke method to
                        // the exact delegate type the parameter declares.
                        converted[i] = Delegate.CreateDelegate(pType, method.Invoke(null, new object?[] { val })!, "Invoke");
                    }
                    else if (generics.Length == 2)
                    {
                        var method = typeof(NativeBridge).GetMethod(
                            nameof(_Func2Wrapper),
                            BindingFlags.NonPublic | BindingFlags.Static)!
                            .MakeGenericMethod(generics[0], generics[1]);
                        converted[i] = method.Invoke(null, new object[] { val, pType });
                    }
                    else throw new InvalidCastException($"Cannot wrap {val.GetType().Name} as {pType.Name}");
                    continue;
                }
                throw new InvalidCastException($"Cannot convert {val.GetType().Name} to {pType.Name}");
            }

            // Number-to-enum conversion
            if (pType.IsEnum && (val is int || val is long))
            { converted[i] = Enum.ToObject(pType, val); continue; }

            // TimeSpan from string
            if (pType == typeof(TimeSpan) && val is string ts)
            { converted[i] = TimeSpan.Parse(ts, CultureInfo.InvariantCulture); continue; }

            // Encoding from string
            if (pType == typeof(Encoding) && val is string enc)
            { converted[i] = Encoding.GetEncoding(enc); continue; }

            // JSON array → .NET array/List
            if (val is IList arr && pType.IsArray)
            {
                // Each element is kept when it already fits the element type and otherwise goes
                // through Convert.ChangeType, e.g. a long element of an int[] parameter.
                Type et = pType.GetElementType()!;
                var a = Array.CreateInstance(et, arr.Count);
                for (int j = 0; j < arr.Count; j++)
                    a.SetValue(et.IsAssignableFrom(arr[j]?.GetType()) ? arr[j] : Convert.ChangeType(arr[j], et), j);
                converted[i] = a;
            }
            else if (val is IList lst && pType.IsGenericType)
            {
                var gt = pType.GetGenericTypeDefinition();
                // List<T>, IList<T>, IEnumerable<T> or a generic IList-implementing parameter all
                // receive a new List<T> built from the first type argument.
                if (gt == typeof(List<>) || gt == typeof(IList<>)
                    || gt == typeof(IEnumerable<>) || typeof(IList).IsAssignableFrom(pType))
                {
                    Type? et = pType.GetGenericArguments()[0];
                    var l = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et))!;
                    for (int j = 0; j < lst.Count; j++) l.Add(et.IsAssignableFrom(lst[j]?.GetType()) ? lst[j] : Convert.ChangeType(lst[j], et));
                    converted[i] = l;
                }
                else converted[i] = Convert.ChangeType(val, pType);
            }
            else if (pType == typeof(string) && (val is bool || val is int || val is long || val is short || val is byte || val is float || val is double || val is decimal))
                throw new InvalidCastException($"Refusing lossy {val.GetType().Name}→string at slot {i}");
            else converted[i] = Convert.ChangeType(val, pType);
        }
        }
        catch (Exception) { ClosePathStreams(converted); throw; }

        // Fill remaining parameters with defaults
        for (int i = args.Length; i < parameters.Length; i++)
        {
            Type pType = parameters[i].ParameterType;
            // Matched by type name, so the parameter gets a default CancellationToken.
            if (pType.Name == "CancellationToken")
                converted[i] = default(System.Threading.CancellationToken);
            else if (parameters[i].HasDefaultValue)
                converted[i] = parameters[i].DefaultValue;
            else
                converted[i] = pType.IsValueType ? Activator.CreateInstance(pType) : null;
        }

        return converted;
    }

    /// <summary>A FileStream that ConvertArgs opened from a path string for one argument list.</summary>
    sealed class PathFileStream(string path, FileMode mode, FileAccess access, object?[] openedFor) : FileStream(path, mode, access)
    {
        /// <summary>
        /// Reference to the argument array the stream was created for; ClosePathStreams compares
        /// against it by reference.
        /// </summary>
        public readonly object?[] OpenedFor = openedFor;
    }

    /// <summary>Closes the streams opened for these arguments once their call or try is over; a constructed object keeps its own.</summary>
    static void ClosePathStreams(object?[]? convertedArgs)
    {
        // Disposes only streams whose OpenedFor is this same array; a null array, or a stream
        // opened for another array, is left alone.
        foreach (var stream in convertedArgs?.OfType<PathFileStream>().Where(s => s.OpenedFor == convertedArgs) ?? [])
            stream.Dispose();
    }

    /// <summary>
    /// Null until Bridge_Initialize has run.
    /// </summary>
    public static string? GetWrapperPlatform() => _wrapperPlatform;

    /// <summary>Detect whether a managed wrapper platform loaded us.</summary>
    public static bool IsWrappedPlatform()
    {
        // Once Bridge_Initialize has set the platform this is true; before that, the answer
        // depends on whether an assembly with the checked name is loaded.
        if (_wrapperPlatform != null) return true;
        // Check for any known wrapper assemblies
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var name = asm.GetName().Name;
            if (name == "GroupDocs.Bridge")
                return true;
        }
        return false;
    }

    /// <summary>
    /// Registers the resolvers, then records the platform string both in the field and in a process
    /// environment variable; returns 0, or -1 with the error stored.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_Initialize() => TryCatch(() => { EnsureResolver(); _wrapperPlatform = "python-net-wrapper"; Environment.SetEnvironmentVariable("GROUPDOCS_WRAPPER_PLATFORM", _wrapperPlatform); });

    /// <summary>
    /// Round-trips the host's bytes through a .NET string, so invalid UTF-8 comes back with
    /// replacement characters.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int Bridge_Echo(nint inputUtf8, int inputLen, nint* resultUtf8, int* resultLen)
        => TryCatch(() => { WriteUtf8(ReadUtf8(inputUtf8, inputLen), resultUtf8, resultLen); });

    /// <summary>
    /// Returns a new handle, or -1 with the error stored; errors are caught directly here instead
    /// of through TryCatch because the return value is the handle.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_CreateObject(nint typeNameUtf8, int typeNameLen, nint argsJsonUtf8, int argsJsonLen)
    {
        try
        {
            EnsureResolver();
            string typeName = ReadUtf8(typeNameUtf8, typeNameLen);
            string argsJson = ReadUtf8(argsJsonUtf8, argsJsonLen);

            var type = ResolveType(typeName);
            if (type == null) throw new TypeLoadException($"Type not found: {typeName}");

            object? instance;
            // An empty string, "{}" or "[]" means no arguments; other JSON that parses to zero
            // arguments also reaches the parameterless path inside CreateInstanceCore.
            if (string.IsNullOrEmpty(argsJson) || argsJson == "{}" || argsJson == "[]")
            {
                instance = CreateInstance(type, null, null);
            }
            else
            {
                string[]? ctorTypeNames = null;
                string actualArgsJson = argsJson;
                // An object with "$ctor" names the constructor parameter types and carries the
                // values in "$args"; JSON that is not such an object is used as the plain argument
                // list.
                try
                {
                    using var doc = JsonDocument.Parse(argsJson);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("$ctor", out var ctorEl))
                    {
                        ctorTypeNames = ctorEl.EnumerateArray().Select(e => e.GetString()).ToArray();
                        actualArgsJson = doc.RootElement.GetProperty("$args").GetRawText();
                    }
                }
                catch (Exception) { /* not a JSON object */ }
                var args = JsonProtocol.ParseArgs(actualArgsJson);
                instance = CreateInstance(type, args, ctorTypeNames);
                if (instance == null)
                    throw new MissingMethodException($"Constructor on type '{typeName}' not found for given arguments.");
            }

            // Reached only on the parameterless path, e.g. when Activator.CreateInstance returns
            // null for a Nullable<T> type.
            if (instance == null)
                throw new InvalidOperationException($"Failed to create instance of {typeName}");

            // The instance is stored in HandleTable and stays reachable under this handle until it
            // is disposed or released.
            return HandleTable.Allocate(instance);
        }
        catch (Exception ex)
        {
            _lastError = JsonProtocol.SerializeError(ex);
            return -1;
        }
    }

    /// <summary>
    /// Disposes the object and frees its handle; an unknown handle is reported as an error.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_DisposeObject(int handle)
        => TryCatch(() => { if (!HandleTable.ReleaseAndDispose(handle)) throw new InvalidOperationException($"Handle not found: {handle}"); });

    /// <summary>
    /// Calls HandleTable.Release without disposing the object, and adds no error of its own for an
    /// unknown handle.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_ReleaseHandle(int handle)
        => TryCatch(() => HandleTable.Release(handle));

    /// <summary>
    /// Writes 1 for the same handle, the same object or objects that are Equals, and 0 when either
    /// handle is unknown (even two unknown distinct handles) or either object is null; the return
    /// code is -1 only if Equals throws.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int Bridge_HandleEquals(int h1, int h2, int* result)
        => TryCatch(() =>
        {
            if (h1 == h2) { *result = 1; return; }
            if (!HandleTable.TryGet(h1, out var o1) || !HandleTable.TryGet(h2, out var o2))
                { *result = 0; return; }
            if (o1 == o2) { *result = 1; return; }
            if (o1 == null || o2 == null) { *result = 0; return; }
            *result = o1.Equals(o2) ? 1 : 0;
        });

    /// <summary>
    /// Method names match case-insensitively over public instance methods including inherited ones;
    /// interfaces are searched only when the class itself has none, which also reaches explicitly
    /// implemented members.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int Bridge_InvokeMethod(
        int handle, nint methodNameUtf8, int methodNameLen,
        nint argsJsonUtf8, int argsJsonLen,
        nint* resultJsonUtf8, int* resultJsonLen)
        => TryCatch(() =>
        {
            var obj = HandleTable.Get(handle);
            var methodName = ReadUtf8(methodNameUtf8, methodNameLen);
            var argsJson = ReadUtf8(argsJsonUtf8, argsJsonLen);

            var type = obj.GetType();

            // 1) Try all public instance methods (including inherited)
            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // 2) If none found, also search the implemented interfaces
            if (methods.Count == 0)
            {
                var ifaces = type.GetInterfaces();
                foreach (var iface in ifaces)
                {
                    methods.AddRange(iface.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .Where(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)));
                }
            }

            if (methods.Count == 0) throw new MissingMethodException(type.FullName, methodName);

            var resolved = ResolveMethod(methods.ToArray(), argsJson, methodName, type.FullName ?? "");
            // A void method yields null, which is serialized like any other value; the finally
            // closes path streams even when the call or the serialization throws.
            try { WriteUtf8(JsonProtocol.Serialize(resolved.method.Invoke(obj, resolved.convertedArgs)), resultJsonUtf8, resultJsonLen); }
            finally { ClosePathStreams(resolved.convertedArgs); }
        });

    /// <summary>
    /// Only public static methods declared on the named type are candidates, since no
    /// FlattenHierarchy flag is given; inherited static methods are not found.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int Bridge_InvokeStaticMethod(
        nint typeNameUtf8, int typeNameLen,
        nint methodNameUtf8, int methodNameLen,
        nint argsJsonUtf8, int argsJsonLen,
        nint* resultJsonUtf8, int* resultJsonLen)
        => TryCatch(() =>
        {
            var typeName = ReadUtf8(typeNameUtf8, typeNameLen);
            var methodName = ReadUtf8(methodNameUtf8, methodNameLen);
            var argsJson = ReadUtf8(argsJsonUtf8, argsJsonLen);

            var type = ResolveType(typeName);
            if (type == null) throw new TypeLoadException($"Type not found: {typeName}");

            var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (methods.Length == 0) throw new MissingMethodException(typeName, methodName);

            var (method, convertedArgs) = ResolveMethod(methods, argsJson, methodName, typeName);
            try { WriteUtf8(JsonProtocol.Serialize(method.Invoke(null, convertedArgs)), resultJsonUtf8, resultJsonLen); }
            finally { ClosePathStreams(convertedArgs); }
        });

    /// <summary>
    /// The property is found through ResolveProperty and its value serialized with JsonProtocol.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int Bridge_GetProperty(int handle, nint propNameUtf8, int propNameLen, nint* resultJsonUtf8, int* resultJsonLen)
        => TryCatch(() =>
        {
            var obj = HandleTable.Get(handle);
            var propName = ReadUtf8(propNameUtf8, propNameLen);
            var prop = ResolveProperty(obj.GetType(), propName);
            if (prop == null) throw new MissingMemberException(obj.GetType().FullName, propName);
            WriteUtf8(JsonProtocol.Serialize(prop.GetValue(obj)), resultJsonUtf8, resultJsonLen);
        });

    /// <summary>
    /// The value JSON is deserialized toward the property type, then, if the result still does not
    /// fit, the same family of fallbacks as ConvertArgs is tried; a null value is assigned
    /// unchanged.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_SetProperty(int handle, nint propNameUtf8, int propNameLen, nint valueJsonUtf8, int valueJsonLen)
        => TryCatch(() =>
        {
            var obj = HandleTable.Get(handle);
            var propName = ReadUtf8(propNameUtf8, propNameLen);
            var valueJson = ReadUtf8(valueJsonUtf8, valueJsonLen);
            var prop = ResolveProperty(obj.GetType(), propName);
            if (prop == null) throw new MissingMemberException(obj.GetType().FullName, propName);
            using var doc = JsonDocument.Parse(valueJson);
            var value = JsonProtocol.DeserializeArg(doc.RootElement, prop.PropertyType);

            // Convert value to property type
            if (value != null && !prop.PropertyType.IsAssignableFrom(value.GetType()))
            {
                // Integer-valued boxes become enum members with that number.
                if (prop.PropertyType.IsEnum && (value is int || value is long))
                { value = Enum.ToObject(prop.PropertyType, value); }
                else if (value is System.Drawing.Color c)
                {
                    // Color → other color type via FromArgb
                    var fromArgb = prop.PropertyType.GetMethod("FromArgb",
                        BindingFlags.Static | BindingFlags.Public, null,
                        new[] { typeof(int), typeof(int), typeof(int), typeof(int) }, null);
                    // Without a public static FromArgb(int, int, int, int) on the property type
                    // the Color is left as is and SetValue fails.
                    if (fromArgb != null)
                        value = fromArgb.Invoke(null, new object[]
                            { (int)c.A, (int)c.R, (int)c.G, (int)c.B });
                }
                else if (prop.PropertyType == typeof(TimeSpan) && value is string ts)
                { value = TimeSpan.Parse(ts, CultureInfo.InvariantCulture); }
                else if (prop.PropertyType == typeof(Encoding) && value is string enc)
                { value = Encoding.GetEncoding(enc); }
                else if (value is IList arr2 && prop.PropertyType.IsArray)
                {
                    Type et = prop.PropertyType.GetElementType()!;
                    var a = Array.CreateInstance(et, arr2.Count);
                    for (int j = 0; j < arr2.Count; j++) a.SetValue(et.IsAssignableFrom(arr2[j]?.GetType()) ? arr2[j] : Convert.ChangeType(arr2[j], et), j);
                    value = a;
                }
                else if (value is IList lst2 && prop.PropertyType.IsGenericType &&
                         (prop.PropertyType.GetGenericTypeDefinition() == typeof(List<>) ||
                          prop.PropertyType.GetGenericTypeDefinition() == typeof(IList<>) ||
                          typeof(IList).IsAssignableFrom(prop.PropertyType)))
                {
                    Type et = prop.PropertyType.IsGenericType ? prop.PropertyType.GetGenericArguments()[0] : typeof(object);
                    var l = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et))!;
                    for (int j = 0; j < lst2.Count; j++) l.Add(et.IsAssignableFrom(lst2[j]?.GetType()) ? lst2[j] : Convert.ChangeType(lst2[j], et));
                    value = l;
                }
                else if (value is JsonElement valEl && valEl.ValueKind == JsonValueKind.Object)
                {
                    // JSON object → typed .NET value (e.g. RGB Color, complex types)
                    if (valEl.TryGetProperty("R", out var rProp) && valEl.TryGetProperty("G", out var gProp) && valEl.TryGetProperty("B", out var bProp))
                    {
                        byte r = (byte)rProp.GetInt32();
                        byte g = (byte)gProp.GetInt32();
                        byte b = (byte)bProp.GetInt32();
                        byte a = valEl.TryGetProperty("A", out var aProp) ? (byte)aProp.GetInt32() : (byte)255;
                        // Try FromRgba first, then System.Drawing.Color.FromArgb
                        var fromRgba = prop.PropertyType.GetMethod("FromRgba",
                            BindingFlags.Static | BindingFlags.Public, null,
                            new[] { typeof(byte), typeof(byte), typeof(byte), typeof(byte) }, null);
                        if (fromRgba != null)
                            value = fromRgba.Invoke(null, new object[] { r, g, b, a });
                        else
                            value = System.Drawing.Color.FromArgb(a, r, g, b);
                    }
                    else
                    {
                        value = Convert.ChangeType(value, prop.PropertyType);
                    }
                }
                else
                {
                    value = Convert.ChangeType(value, prop.PropertyType);
                }
            }
            // Throws for a read-only property or a value still of the wrong type, and TryCatch
            // turns that into -1.
            prop.SetValue(obj, value);
        });

    /// <summary>
    /// Case-insensitive public instance lookup; returns null when neither the class nor any
    /// interface has the property.
    /// </summary>
    private static PropertyInfo? ResolveProperty(Type type, string propName)
    {
        PropertyInfo? prop = null;
        // An AmbiguousMatchException occurs, for example, when a derived class hides a base
        // property with new or two properties differ only in case.
        try { prop = type.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase); }
        catch (AmbiguousMatchException)
        {
            // Ambiguous match: walk base types to find the one that
            // declares this property, preferring the most-derived class.
            for (var baseType = type; baseType != null; baseType = baseType.BaseType!)
            {
                // The walk starts at the type itself and goes up to object, so the most derived
                // declaring class wins.
                var byDecl = baseType.GetProperty(propName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase
                    | BindingFlags.DeclaredOnly);
                if (byDecl != null) return byDecl;
            }
        }
        if (prop != null) return prop;
        // Interface properties are tried next, which finds explicitly implemented properties; an
        // interface where the name is ambiguous is skipped.
        foreach (var i in type.GetInterfaces())
        {
            try { prop = i.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase); if (prop != null) return prop; }
            catch (AmbiguousMatchException) { /* ambiguous on interface; skip */ }
        }
        return null;
    }

    // Native library resolution for AssemblyLoadContext.ResolvingUnmanagedDll
    // Looks up libraries in libs/
    private static nint ResolveNativeLibrary(string libraryName)
    {
        if (_libsPath == null) return nint.Zero;
        var nativeExt = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".dll"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? ".dylib" : ".so";

        // Try with the platform-specific extension
        var path = Path.Combine(_libsPath, libraryName + nativeExt);
        if (File.Exists(path) && NativeLibrary.TryLoad(path, out var handle))
            return handle;

        // Try with the "lib" prefix (common on Linux: foo → libfoo.so)
        if (!libraryName.StartsWith("lib"))
        {
            path = Path.Combine(_libsPath, "lib" + libraryName + nativeExt);
            if (File.Exists(path) && NativeLibrary.TryLoad(path, out handle))
                return handle;
        }

        // Try plain name
        path = Path.Combine(_libsPath, libraryName);
        if (File.Exists(path) && NativeLibrary.TryLoad(path, out handle))
            return handle;

        // Try runtimes/{rid}/native
        try
        {
            path = Path.Combine(_libsPath, "runtimes", RuntimeInformation.RuntimeIdentifier,
                "native", libraryName + nativeExt);
            if (File.Exists(path) && NativeLibrary.TryLoad(path, out handle))
                return handle;
        }
        catch (Exception) { /* fall through */ }

        return nint.Zero;
    }

    // ---- Callback → .NET callback bridging ----
    // Create a .NET delegate from a CallbackRef that forwards invocations to Python via the registered callback invoker.
    // Used when a Python callback needs to be passed to a .NET API expecting a .NET delegate (e.g. Func<T, bool> predicate).
    static object? _PredicateFromCallback<T>(int callbackId, Type delegateType)
    {
        // Return a Func<T, bool> that forwards to the Python callback
        var func = new Func<T, bool>((item) =>
        {
            int itemHandle = HandleTable.Allocate(item!);
            try
            {
                var argsJson = $"{{\"context\":{{\"$handle\":{itemHandle}}}}}";
                var resultJson = InvokePythonCallback(callbackId, argsJson);
                if (resultJson == null) return false;
                using var doc = JsonDocument.Parse(resultJson);
                return doc.RootElement.TryGetProperty("result", out var r) && r.GetBoolean();
            }
            catch (Exception) { return false; }
            finally { HandleTable.Release(itemHandle); }
        });
        // Any other delegate type is built from the same closure target and method, so it behaves
        // exactly like the Func<T, bool>.
        if (delegateType == typeof(Func<T, bool>))
            return func;
        // Wrap in the specific delegate type
        return Delegate.CreateDelegate(delegateType, func.Target, func.Method);
    }

    // Wrap a .NET object in Func<TResult> for delegate type resolution
    static Func<TResult> _FuncWrapper<TResult>(object value)
    {
        var typedValue = (TResult)value;
        return () => typedValue;
    }

    // Wrap a .NET object in Func<TContext, TResult> for delegate type resolution
    static object _Func2Wrapper<TContext, TResult>(object value, Type delegateType)
    {
        var typedValue = (TResult)value;
        return (TContext _) => typedValue;
    }

    /// <summary>
    /// A public static property is tried before a public static field, both case-insensitively, so
    /// a property and a field whose names differ only in case resolve to the property; const fields
    /// are found as fields.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int Bridge_GetStaticField(
        nint typeNameUtf8, int typeNameLen,
        nint fieldNameUtf8, int fieldNameLen,
        nint* resultJsonUtf8, int* resultJsonLen)
        => TryCatch(() =>
        {
            EnsureResolver();
            string typeName = ReadUtf8(typeNameUtf8, typeNameLen);
            string fieldName = ReadUtf8(fieldNameUtf8, fieldNameLen);

            var type = ResolveType(typeName);
            if (type == null) throw new TypeLoadException($"Type not found: {typeName}");

            // Try property first
            var prop = type.GetProperty(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (prop != null)
            {
                WriteUtf8(JsonProtocol.Serialize(prop.GetValue(null)), resultJsonUtf8, resultJsonLen);
                return;
            }

            // Try field
            var field = type.GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
            if (field != null)
            {
                WriteUtf8(JsonProtocol.Serialize(field.GetValue(null)), resultJsonUtf8, resultJsonLen);
                return;
            }

            throw new MissingMemberException(typeName, fieldName);
        });

    // ---- $enumerate / $count ----

    [UnmanagedCallersOnly]
    public static unsafe int Bridge_Enumerate(int handle, nint* resultJsonUtf8, int* resultJsonLen)
        => TryCatch(() =>
        {
            var obj = HandleTable.Get(handle);
            if (!(obj is IEnumerable enumerable))
                throw new InvalidOperationException($"Object of type '{obj.GetType().FullName}' is not enumerable.");

            var sb = new StringBuilder();
            sb.Append('[');
            bool first = true;
            foreach (var item in enumerable)
            {
                if (!first) sb.Append(',');
                sb.Append(JsonProtocol.Serialize(item));
                first = false;
            }
            sb.Append(']');
            WriteUtf8(sb.ToString(), resultJsonUtf8, resultJsonLen);
        });

    /// <summary>
    /// Returns the count, or -1 with the error stored, which cannot be mistaken for a count; an
    /// object that is neither counted nor enumerable gives 0.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_GetCount(int handle)
    {
        try
        {
            var obj = HandleTable.Get(handle);
            if (obj is ICollection coll) return coll.Count;
            // ICollection<T> has Count property
            var countProp = obj.GetType().GetProperty("Count");
            // The Count value is unboxed straight to int, so a Count of another type throws and
            // the call returns -1.
            if (countProp != null) return (int)countProp.GetValue(obj)!;
            // Fallback: enumerate and count
            int n = 0;
            if (obj is IEnumerable en) foreach (var item in en) n++;
            return n;
        }
        catch (Exception ex) { _lastError = JsonProtocol.SerializeError(ex); return -1; }
    }

    /// <summary>
    /// When this thread has no error the out pointer is set to zero and the length to 0; the stored
    /// error is copied, not cleared, so repeated calls return the same text.
    /// </summary>
    [UnmanagedCallersOnly]
    public static unsafe int Bridge_GetLastError(nint* errorJsonUtf8, int* errorJsonLen)
    {
        if (_lastError == null) { *errorJsonUtf8 = IntPtr.Zero; *errorJsonLen = 0; return 0; }
        try { WriteUtf8(_lastError, errorJsonUtf8, errorJsonLen); return 0; }
        catch { *errorJsonUtf8 = IntPtr.Zero; *errorJsonLen = 0; return -1; }
    }

    /// <summary>
    /// Number of entries HandleTable currently holds, e.g. to check that the host released what it
    /// created.
    /// </summary>
    [UnmanagedCallersOnly]
    public static int Bridge_GetHandleCount() => HandleTable.Count;

    // ---- Callback infrastructure ----

    [UnmanagedCallersOnly]
    public static int Bridge_RegisterCallbackInvoker(nint invokerFnPtr)
    {
        // Each registration replaces the previous pointer; no check is made, so zero is also
        // accepted.
        _callbackInvoker = invokerFnPtr;
        return 0;
    }

    [UnmanagedCallersOnly]
    public static int Bridge_CreateCallbackAdapter(nint interfaceNameUtf8, int interfaceNameLen, int callbackId)
    {
        // Handles the adapter so the host can pass it as an argument, where ConvertArgs turns it
        // into an interface proxy; returns -1 on failure, when the thread's last handle value is
        // not returned.
        if (TryCatch(() =>
        {
            var ifaceNameStr = ReadUtf8(interfaceNameUtf8, interfaceNameLen);
            _lastCallbackHandle = HandleTable.Allocate(
                new PythonCallbackAdapter(callbackId, ifaceNameStr));
        }) != 0) return -1;
        return _lastCallbackHandle;
    }
}
