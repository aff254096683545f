/*
 * Tests NativeBridge's generic exports end to end through Host's unmanaged calls. The areas
 * covered are initialisation, creating objects and choosing overloads, property and static-field
 * access, enumeration, handle identity and lifetime, error reporting, argument conversion, and
 * host callbacks that become interface proxies or delegates.
 */
using System.Text.Json;
using static GroupDocs.Bridge.Tests.Host;

namespace GroupDocs.Bridge.Tests;

public class NativeBridgeTests
{
    /// <summary>
    /// The reflection name of List&lt;string&gt;, which the bridge resolves by name.
    /// </summary>
    const string StringList = "System.Collections.Generic.List`1[System.String]";

    [Fact]
    public void Initialize_LoadsTheProductsFromLibsAndSetsTheWrapperPlatform()
    {
        // Host's static constructor has already initialised the bridge, so this is a second call,
        // and it must still succeed.
        Assert.Equal(0, Initialize());
        Assert.Equal("python-net-wrapper", NativeBridge.GetWrapperPlatform());
        Assert.True(NativeBridge.IsWrappedPlatform());
        Assert.Equal("python-net-wrapper", Environment.GetEnvironmentVariable("GROUPDOCS_WRAPPER_PLATFORM"));
        // Both product assemblies must have been loaded from the libs folder next to the test
        // binaries.
        var libs = Path.Combine(AppContext.BaseDirectory, "libs");
        foreach (var product in new[] { "GroupDocs.Editor", "GroupDocs.Markdown" })
            Assert.Contains(AppDomain.CurrentDomain.GetAssemblies(),
                a => a.GetName().Name == product && Path.GetDirectoryName(a.Location) == libs);
    }

    /// <summary>
    /// Non-ASCII text checks that byte lengths, not character counts, travel with each string.
    /// </summary>
    [Fact]
    public void Echo_HandsTheSameTextBack() => Assert.Equal("héllo, wörld ✓", Echo("héllo, wörld ✓"));

    [Fact]
    public void CreateObject_WithNoPlainOrTypedArguments_AndMinusOneForAnUnknownTypeOrConstructor()
    {
        // Empty text, [] and {} all select the parameterless constructor.
        foreach (var none in new[] { "", "[]", "{}" })
            Assert.Equal("\"\"", Call(New("System.Text.StringBuilder", none), "ToString"));
        Assert.Equal("\"abc\"", Call(New("System.Text.StringBuilder", "[\"abc\"]"), "ToString"));
        // $ctor names the parameter types, which picks new string(char, int). The string "x"
        // becomes a char and 3 the count, giving "xxx".
        Assert.Equal("\"xxx\"", Call(New("System.String", "{\"$ctor\":[\"System.Char\",\"System.Int32\"],\"$args\":[\"x\",3]}"), "ToString"));

        var unknownType = Assert.Throws<BridgeError>(() => New("No.Such.Type"));
        // An unknown type fails with status -1 and a TypeLoadException.
        Assert.Equal((-1, "System.TypeLoadException"), (unknownType.Status, unknownType.Type));
        var unknownCtor = Assert.Throws<BridgeError>(() => New("System.Text.StringBuilder", "{\"$ctor\":[\"System.Guid\"],\"$args\":[\"x\"]}"));
        Assert.Equal((-1, "System.MissingMethodException"), (unknownCtor.Status, unknownCtor.Type));
    }

    [Fact]
    public void InvokeMethod_ChoosesTheOverloadByArgumentsOrDeclaredTypes_IgnoringCase()
    {
        int builder = New("System.Text.StringBuilder");
        // Method names match regardless of case, so "append" finds Append(string).
        Call(builder, "append", "[\"a\"]");
        // $method picks Append(char, int), which appends "b" twice.
        Call(builder, "APPEND", "{\"$method\":[\"System.Char\",\"System.Int32\"],\"$args\":[\"b\",2]}");
        Assert.Equal("\"abb\"", Call(builder, "ToString"));
    }

    /// <summary>
    /// "max" resolves to Math.Max regardless of case, and 7 comes back as bare JSON.
    /// </summary>
    [Fact]
    public void InvokeStaticMethod_CallsTheTypesStaticMethod() => Assert.Equal("7", CallStatic("System.Math", "max", "[3,7]"));

    [Fact]
    public void Properties_AreWrittenAndRead()
    {
        int format = New("System.Globalization.NumberFormatInfo");
        // The property name matches regardless of case, and the value is a JSON string.
        Set(format, "numberDecimalSeparator", "\",\"");
        Assert.Equal("\",\"", Get(format, "NumberDecimalSeparator"));
    }

    [Fact]
    public void GetStaticField_ReadsStaticFieldsAndProperties()
    {
        // MaxValue is a const field and comes back as a number. UTF8 is a static property whose
        // Encoding comes back as a handle.
        Assert.Equal("2147483647", StaticField("System.Int32", "MaxValue"));
        Assert.Equal("\"utf-8\"", Get(Handle(StaticField("System.Text.Encoding", "UTF8")), "WebName"));
    }

    [Fact]
    public void Enumerate_WritesValuesAndObjectsAsHandles_AndCountCounts()
    {
        // One argument, an array, fills the list through its collection constructor.
        int names = New(StringList, "[[\"a\",\"b\"]]");
        Assert.Equal("[\"a\",\"b\"]", Enumerate(names));
        Assert.Equal(2, Count(names));

        int builder = New("System.Text.StringBuilder");
        int builders = New("System.Collections.Generic.List`1[System.Text.StringBuilder]");
        Call(builders, "Add", $"[{Ref(builder)}]");
        // Objects in the list come back as new handles, so identity is checked with Equal.
        Assert.True(Equal(builder, Handle(JsonDocument.Parse(Enumerate(builders)).RootElement[0].GetRawText())));
    }

    [Fact]
    public void Handles_AreComparedReleasedAndDisposed()
    {
        int stream = New("System.IO.MemoryStream");
        int reader = New("System.IO.StreamReader", $"[{Ref(stream)}]");
        // BaseStream gives a new handle to the same MemoryStream.
        int baseStream = Handle(Get(reader, "BaseStream"));
        Assert.True(Equal(stream, baseStream));
        Assert.False(Equal(stream, reader));

        // Release only forgets the reader's handle, so the count drops by 1. Dispose forgets the
        // stream's handle and disposes the stream, so the count drops by 2 in total. The
        // baseStream handle still reaches the now disposed stream, which reports CanRead false.
        int count = HandleCount();
        Release(reader);
        Assert.Equal(count - 1, HandleCount());
        Dispose(stream);
        Assert.Equal(count - 2, HandleCount());
        Assert.Equal("false", Get(baseStream, "CanRead"));

        // The disposed handle is gone, so a second Dispose fails with the handle's number in the
        // message.
        var unknown = Assert.Throws<BridgeError>(() => Dispose(stream));
        Assert.Equal((-1, "System.InvalidOperationException"), (unknown.Status, unknown.Type));
        Assert.Contains($"Handle not found: {stream}", unknown.Message);
    }

    [Fact]
    public void GetLastError_GivesTheFailureOfTheLastFailedCall()
    {
        int builder = New("System.Text.StringBuilder", "[\"abc\"]");
        var missing = Assert.Throws<BridgeError>(() => Call(builder, "NoSuchMethod"));
        Assert.Equal((-1, "System.MissingMethodException"), (missing.Status, missing.Type));
        // Check has already read the error once, and it is still there, so reading the last error
        // does not clear it.
        Assert.Equal(missing.Message, LastError());

        // The called method's own exception, not the reflection wrapper around it.
        Assert.Equal("System.ArgumentOutOfRangeException", Assert.Throws<BridgeError>(() => Call(builder, "Remove", "[5,1]")).Type);
        // An unknown handle fails on property access just as on disposal.
        Assert.Contains("Handle not found: 999999", Assert.Throws<BridgeError>(() => Get(999999, "Length")).Message);
        // A missing property gives MissingMemberException, where a missing method gave
        // MissingMethodException.
        Assert.Equal("System.MissingMemberException", Assert.Throws<BridgeError>(() => Get(builder, "NoSuchProperty")).Type);
    }

    [Fact]
    public void CallbackAdapter_ImplementsTheInterfaceByAskingTheHost()
    {
        var requests = new List<JsonElement>();
        // The host compares y with x, which reverses the order. It answers with bare number text,
        // such as "-1", which is read as an int.
        int comparer = Adapter("System.Collections.Generic.IComparer`1[System.String]", Callback(json =>
        {
            var request = JsonDocument.Parse(json).RootElement;
            requests.Add(request);
            var context = request.GetProperty("context");
            return string.CompareOrdinal(context.GetProperty("y").GetString(), context.GetProperty("x").GetString()).ToString();
        }));
        int names = New(StringList, "[[\"b\",\"c\",\"a\"]]");
        // Sort expects IComparer<string>, so the adapter's handle arrives as a proxy that asks the
        // host on each comparison.
        Call(names, "Sort", $"[{Ref(comparer)}]");

        Assert.Equal("[\"c\",\"b\",\"a\"]", Enumerate(names));
        Assert.Equal("Compare", requests[0].GetProperty("method").GetString());
        Assert.Equal("System.Collections.Generic.IComparer`1[System.String]", requests[0].GetProperty("interface").GetString());

        // A constructor that expects the interface gets it too, chosen by the arguments or by "$ctor".
        const string sortedSet = "System.Collections.Generic.SortedSet`1[[System.String]], System.Collections";
        // The comparer is passed once as a plain argument and once with $ctor naming the interface
        // type. Both routes must give the reversed set.
        foreach (var args in new[] { $"[{Ref(comparer)}]", $"{{\"$ctor\":[\"System.Collections.Generic.IComparer`1[System.String]\"],\"$args\":[{Ref(comparer)}]}}" })
        {
            int set = New(sortedSet, args);
            // The JSON array becomes the IEnumerable<string> that UnionWith takes.
            Call(set, "UnionWith", "[[\"b\",\"c\",\"a\"]]");
            Assert.Equal("[\"c\",\"b\",\"a\"]", Enumerate(set));
        }
    }

    [Fact]
    public void CallbackReference_BecomesAPredicateThatAsksTheHost()
    {
        var asked = new List<string>();
        int predicate = Callback(json =>
        {
            // The context holds a handle. The host reads its ToString back through the bridge
            // while the bridge is still waiting on this callback, so the call re-enters the
            // bridge.
            var item = Call(Handle(JsonDocument.Parse(json).RootElement.GetProperty("context").GetRawText()), "ToString");
            asked.Add(item);
            return $"{{\"result\":{(item == "\"yes\"" ? "true" : "false")}}}";
        });
        // GetOrAdd takes the key and a factory, and {"$callback":N} becomes that factory. The
        // host's {"result":bool} answer is the value added.
        int flags = New("System.Collections.Concurrent.ConcurrentDictionary`2[System.String,System.Boolean], System.Collections.Concurrent");

        Assert.Equal("true", Call(flags, "GetOrAdd", $"[\"yes\",{{\"$callback\":{predicate}}}]"));
        Assert.Equal("false", Call(flags, "GetOrAdd", $"[\"no\",{{\"$callback\":{predicate}}}]"));
        // Each new key asked the host once, in call order.
        Assert.Equal(new[] { "\"yes\"", "\"no\"" }, asked);
    }

    [Fact]
    public void OverloadScoring_SkipsOverloadsTheArgumentsDoNotFit_AndDeclaredTypesMustExist()
    {
        // 2.5 does not fit the integral overloads, which score as well as Max(double, double).
        Assert.Equal("2.5", CallStatic("System.Math", "Max", "[1,2.5]"));

        int builder = New("System.Text.StringBuilder");
        // A $method signature that matches no overload fails with MissingMethodException, even
        // though the arguments would fit Remove(int, int).
        var noSuchSignature = Assert.Throws<BridgeError>(() => Call(builder, "Remove", "{\"$method\":[\"System.Guid\",\"System.Guid\"],\"$args\":[0,0]}"));
        Assert.Equal("System.MissingMethodException", noSuchSignature.Type);

        // CopyTo(Stream), not CopyTo(Stream, int) with its required buffer size left 0.
        int source = New("System.IO.MemoryStream", "[[1,2,3]]"), target = New("System.IO.MemoryStream");
        Call(source, "CopyTo", $"[{Ref(target)}]");
        // All 3 bytes were copied, so the one-argument overload ran.
        Assert.Equal("3", Get(target, "Length"));
    }

    [Fact]
    public void Arguments_AreConvertedToTheParameterTypes()
    {
        Assert.Equal("true", CallStatic("System.String", "Equals", "[\"a\",\"A\",5]"));                  // enum from a number
        Assert.Equal("true", CallStatic("System.String", "Equals", "[\"a\",\"A\",\"OrdinalIgnoreCase\"]")); // enum from its name
        // The colour object becomes a Color with alpha 255.
        Assert.Equal("\"#FF8000\"", CallStatic("System.Drawing.ColorTranslator, System.Drawing.Primitives", "ToHtml", "[{\"R\":255,\"G\":128,\"B\":0}]"));

        int numbers = New("System.Collections.Generic.List`1[System.Int32]");
        Call(numbers, "AddRange", "[[1,2]]");                                                             // array to IEnumerable<int>
        Assert.Equal("[1,2]", Enumerate(numbers));

        // The string becomes a 3-second TimeSpan. Period reads back as a handle, because TimeSpan
        // is not among the values written as plain JSON.
        int timer = New("System.Threading.PeriodicTimer", "[\"00:00:03\"]");                               // TimeSpan from a string
        Assert.Equal("\"00:00:03\"", Call(Handle(Get(timer, "Period")), "ToString"));

        // A path to a Stream: the file is written and closed when the call returns, and closed when an argument after it
        // or the constructor refuses the try.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var copy = Path.Combine(dir, "copy.bin");
        // A path given where a Stream is expected writes the 3 bytes to that file.
        Call(New("System.IO.MemoryStream", "[[1,2,3]]"), "WriteTo", $"[{JsonSerializer.Serialize(copy)}]");
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(copy));
        // "abc" cannot be the int buffer size, so the call fails after the path had already been
        // opened as a stream.
        Assert.Throws<BridgeError>(() => Call(New("System.IO.MemoryStream"), "CopyTo", $"[{JsonSerializer.Serialize(copy)},\"abc\"]"));
        // Opening with FileShare.None throws if the bridge still held the file, so this line
        // proves the file was closed.
        File.Open(copy, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        var notZip = Path.Combine(dir, "not.zip");
        File.WriteAllText(notZip, "not a zip");
        Assert.Throws<BridgeError>(() => New("System.IO.Compression.ZipArchive, System.IO.Compression", $"[{JsonSerializer.Serialize(notZip)}]"));
        // Same check after the ZipArchive constructor rejected a file that is not a zip.
        File.Open(notZip, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    [Fact]
    public void SetProperty_ConvertsEnumsArraysTimeSpansAndEncodings()
    {
        int start = New("System.Diagnostics.ProcessStartInfo, System.Diagnostics.Process");
        // The number 1 becomes a ProcessWindowStyle, and the enum reads back as its number.
        Set(start, "WindowStyle", "1");
        Assert.Equal("1", Get(start, "WindowStyle"));
        // An encoding is given by its web name, and the Encoding comes back as a handle.
        Set(start, "StandardOutputEncoding", "\"utf-16\"");
        Assert.Equal("\"utf-16\"", Get(Handle(Get(start, "StandardOutputEncoding")), "WebName"));

        int format = New("System.Globalization.NumberFormatInfo");
        // The JSON array is written into the int[] property.
        Set(format, "NumberGroupSizes", "[1,2]");
        Assert.Equal("[1,2]", Enumerate(Handle(Get(format, "NumberGroupSizes"))));

        int timer = New("System.Threading.PeriodicTimer", "[\"00:00:01\"]");
        // The string sets the TimeSpan property and reads back as "00:00:05".
        Set(timer, "Period", "\"00:00:05\"");
        Assert.Equal("\"00:00:05\"", Call(Handle(Get(timer, "Period")), "ToString"));
    }

    [Fact]
    public void GetCount_CountsByEnumeration_AndEnumerateRefusesWhatIsNotEnumerable()
    {
        // A string has no Count, so counting enumerates its 3 chars.
        Assert.Equal(3, Count(New("System.String", "{\"$ctor\":[\"System.Char\",\"System.Int32\"],\"$args\":[\"x\",3]}")));
        // A plain object cannot be enumerated, which gives InvalidOperationException.
        Assert.Equal("System.InvalidOperationException", Assert.Throws<BridgeError>(() => Enumerate(New("System.Object"))).Type);
    }

    [Fact]
    public void Callbacks_FailWhenTheInvokerFailsOrNoneIsRegistered()
    {
        // String.Format asks the provider through the adapter. A null answer leaves default
        // formatting, so "{0}" with 1 gives "1".
        string FormatWith(int provider) => CallStatic("System.String", "Format", $"[{Ref(provider)},\"{{0}}\",1]");
        Assert.Equal("\"1\"", FormatWith(Adapter("System.IFormatProvider", Callback(_ => "null"))));

        // The invoker returns 1 for an id it has no answer for, and the bridge reports that
        // status.
        var failed = Assert.Throws<BridgeError>(() => FormatWith(Adapter("System.IFormatProvider", FailingCallback())));
        Assert.Equal("System.InvalidOperationException", failed.Type);
        Assert.Contains("failed with status 1", failed.Message);

        // Registering 0 removes the invoker. The finally block restores Invoker so later tests'
        // callbacks work again.
        RegisterInvoker(0);
        try
        {
            var none = Assert.Throws<BridgeError>(() => FormatWith(Adapter("System.IFormatProvider", Callback(_ => "null"))));
            Assert.Contains("No callback invoker registered", none.Message);
        }
        finally { RegisterInvoker(InvokerPointer); }
    }
}
