/*
 * Exercises the Markdown bridge's handler and strategy exports. Each one is built over a host
 * callback and called through Host.Call with argument objects made by Bridge_CreateObject. The
 * results are checked through those objects' properties read back over the bridge, or through the
 * request the host received. The host answers with snake_case keys (output_image_file_name,
 * replacement_image_path, output_stream_path, resource_file_uri) that the bridge applies to the
 * args.
 */
using System.Text.Json;
using GroupDocs.Markdown.Bridge;
using static GroupDocs.Bridge.Tests.Host;

namespace GroupDocs.Bridge.Tests;

public unsafe class MarkdownBridgeTests
{
    /// <summary>
    /// Constructor arguments in order: image file name, shape type, output directory.
    /// </summary>
    static int ImageArgs() => New("GroupDocs.Markdown.CustomImageSavingArgs", "[\"chart.png\",\"Picture\",\"/out\"]");

    [Fact]
    public void ImageSavingHandler_AppliesTheHostsAnswerToTheArgs()
    {
        // A real directory, so the replacement file exists and the output file can be created.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var replacement = Path.Combine(dir, "replacement.png");
        var output = Path.Combine(dir, "output.png");
        File.WriteAllBytes(replacement, new byte[] { 1, 2, 3 });
        JsonElement context = default;
        int handler = ImageSavingHandler(Callback(json =>
        {
            context = JsonDocument.Parse(json).RootElement.GetProperty("context");
            // The anonymous object is serialized with its member names as written, which gives the
            // snake_case keys.
            return JsonSerializer.Serialize(new { output_image_file_name = "renamed.png", replacement_image_path = replacement, output_stream_path = output });
        }));
        int args = ImageArgs();

        Call(handler, "Handle", $"[{Ref(args)}]");

        // Only the three constructor-set properties reach the host, in declaration order. The
        // settable outputs are not sent.
        Assert.Equal("{\"ImageFileName\":\"chart.png\",\"ShapeType\":\"Picture\",\"OutputDirectory\":\"/out\"}", context.GetRawText());
        Assert.Equal("\"renamed.png\"", Get(args, "OutputImageFileName"));
        // The replacement image is a stream over the 3-byte file, so its Length reads back as 3.
        Assert.Equal("3", Get(Handle(Get(args, "ReplacementImage")), "Length"));
        // The output stream's Name is the output path, and the file exists once Handle returns.
        Assert.Equal(JsonSerializer.Serialize(output), Get(Handle(Get(args, "OutputStream")), "Name"));
        Assert.True(File.Exists(output));
    }

    [Fact]
    public void ImageSavingHandler_AppliesNothingWithoutAnAnswer_AndNoMissingReplacement()
    {
        int args = ImageArgs();
        Call(ImageSavingHandler(Callback(_ => null)), "Handle", $"[{Ref(args)}]");
        // With no answer, nothing is set, so the property reads back as JSON null.
        Assert.Equal("null", Get(args, "OutputImageFileName"));

        // The same args are used again. A replacement path that does not exist is skipped rather
        // than failing the call.
        Call(ImageSavingHandler(Callback(_ => "{\"replacement_image_path\":\"/no/such/image.png\"}")), "Handle", $"[{Ref(args)}]");
        Assert.Equal("null", Get(args, "ReplacementImage"));
    }

    [Fact]
    public void UriSavingHandler_AppliesTheHostsUri()
    {
        // File name, then the initial URI, which the host's answer replaces.
        int args = New("GroupDocs.Markdown.UriSavingArgs", "[\"chart.png\",\"chart.png\"]");
        Call(UriSavingHandler(Callback(_ => "{\"resource_file_uri\":\"https://cdn.example/chart.png\"}")), "Handle", $"[{Ref(args)}]");
        Assert.Equal("\"https://cdn.example/chart.png\"", Get(args, "ResourceFileUri"));
    }

    [Fact]
    public void ImageExportStrategy_ReturnsTheStreamTheHostMadeThroughTheBridge()
    {
        int stream = New("System.IO.MemoryStream");
        // The host answers with a handle to a stream it created through the bridge. The bridge
        // returns that stream under a new handle, so the check uses Equal rather than comparing
        // numbers.
        int strategy = ImageExportStrategy(Callback(_ => Ref(stream)));
        int context = New("GroupDocs.Markdown.ImageExportContext", "[\"chart.png\"]");
        Assert.True(Equal(stream, Handle(Call(strategy, "GetImageStream", $"[{Ref(context)}]"))));
    }

    [Fact]
    public void ImageExportStrategy_RefusesAnAnswerWithoutHandle()
    {
        int context = New("GroupDocs.Markdown.ImageExportContext", "[\"chart.png\"]");
        // An answer without $handle cannot become a Stream and fails with
        // InvalidOperationException.
        var error = Assert.Throws<BridgeError>(() => Call(ImageExportStrategy(Callback(_ => "{\"path\":\"chart.png\"}")), "GetImageStream", $"[{Ref(context)}]"));
        Assert.Equal("System.InvalidOperationException", error.Type);
    }

    [Fact]
    public void UriExportStrategy_TellsTheHostTheResource()
    {
        JsonElement request = default;
        // Returning null gives no answer, which is enough for a void method.
        int strategy = UriExportStrategy(Callback(json => { request = JsonDocument.Parse(json).RootElement; return null; }));
        int context = New("GroupDocs.Markdown.UriExportContext", "[\"chart.png\",\"images/chart.png\"]");

        // A void method's result comes back as JSON null.
        Assert.Equal("null", Call(strategy, "UpdateResourceUri", $"[{Ref(context)}]"));
        Assert.Equal("UpdateResourceUri", request.GetProperty("method").GetString());
        // The context carries both UriExportContext properties, as read from the object.
        Assert.Equal("{\"ResourceFileName\":\"chart.png\",\"ResourceFileUri\":\"images/chart.png\"}", request.GetProperty("context").GetRawText());
    }

    [Fact]
    public void LicenseAndMeteredKey_AreRefused_AndConsumptionIsWritten()
    {
        // Same refusals and status -1 as the Editor bridge.
        var licence = Assert.Throws<BridgeError>(() => SetLicense(&MarkdownBridge.Bridge_License_SetLicense, "GroupDocs.Markdown.lic"));
        Assert.Equal(-1, licence.Status);
        Assert.Contains("License refused", licence.Message);
        var key = Assert.Throws<BridgeError>(() => SetMeteredKey(&MarkdownBridge.Bridge_Metered_SetMeteredKey, "public", "private"));
        Assert.Equal(-1, key.Status);
        Assert.Contains("Metered key refused", key.Message);
        Assert.Equal(0, Consumption(&MarkdownBridge.Bridge_Metered_GetConsumptionCredit));
        Assert.Equal(0, Consumption(&MarkdownBridge.Bridge_Metered_GetConsumptionQuantity));
    }
}
