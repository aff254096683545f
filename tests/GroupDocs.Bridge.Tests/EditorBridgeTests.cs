/*
 * Drives the Editor bridge's exports the way a host would. A host callback answers an
 * HtmlSavingCallback, and a callback adapter plays the IHtmlResource argument the product would
 * pass. The tests check the request that reaches the host, how the host's answers become the
 * returned path, and that the licence and metered exports report status -1 along with the
 * product's error.
 */
using System.Text.Json;
using GroupDocs.Editor.Bridge;
using static GroupDocs.Bridge.Tests.Host;

namespace GroupDocs.Bridge.Tests;

public unsafe class EditorBridgeTests
{
    /// <summary>An IHtmlResource as the product would hand it over, answered by the host.</summary>
    static int Resource(string name, string file)
        => Adapter("GroupDocs.Editor.HtmlCss.Resources.IHtmlResource", Callback(json =>
            JsonDocument.Parse(json).RootElement.GetProperty("method").GetString() == "get_Name" ? $"\"{name}\"" : $"\"{file}\""));

    [Fact]
    public void HtmlSavingCallback_ReturnsThePathTheHostChose()
    {
        JsonElement request = default;
        int callback = HtmlSavingCallback(Callback(json =>
        {
            request = JsonDocument.Parse(json).RootElement;
            // The host answers with an object, and its path field becomes the string
            // SaveOneResource returns.
            return "{\"path\":\"/out/logo.png\"}";
        }));

        Assert.Equal("\"/out/logo.png\"", Call(callback, "SaveOneResource", $"[{Ref(Resource("logo", "logo.png"))}]"));
        Assert.Equal("SaveOneResource", request.GetProperty("method").GetString());
        // Name and FilenameWithExtension in the context come from the Resource adapter's answers,
        // so building the request asked the host twice more.
        Assert.Equal("logo", request.GetProperty("context").GetProperty("Name").GetString());
        Assert.Equal("logo.png", request.GetProperty("context").GetProperty("FilenameWithExtension").GetString());
    }

    [Fact]
    public void HtmlSavingCallback_TakesAPlainStringAnswer_AndEmptyWhenTheHostGivesNothing()
    {
        int resource = Resource("logo", "logo.png");
        Assert.Equal("\"images/logo.png\"", Call(HtmlSavingCallback(Callback(_ => "\"images/logo.png\"")), "SaveOneResource", $"[{Ref(resource)}]"));
        // A missing answer, a JSON null and an object without path each give an empty string,
        // never null.
        Assert.Equal("\"\"", Call(HtmlSavingCallback(Callback(_ => null)), "SaveOneResource", $"[{Ref(resource)}]"));
        Assert.Equal("\"\"", Call(HtmlSavingCallback(Callback(_ => "null")), "SaveOneResource", $"[{Ref(resource)}]"));
        Assert.Equal("\"\"", Call(HtmlSavingCallback(Callback(_ => "{\"name\":\"logo\"}")), "SaveOneResource", $"[{Ref(resource)}]"));
        // Serialized, so the backslashes reach the bridge escaped and come back unchanged.
        Assert.Equal(JsonSerializer.Serialize(@"C:\out\logo.png"),
            Call(HtmlSavingCallback(Callback(_ => JsonSerializer.Serialize(@"C:\out\logo.png"))), "SaveOneResource", $"[{Ref(resource)}]"));
    }

    [Fact]
    public void LicenseAndMeteredKey_AreRefused()
    {
        var licence = Assert.Throws<BridgeError>(() => SetLicense(&EditorBridge.Bridge_License_SetLicense, "GroupDocs.Editor.lic"));
        // The export reports failure as -1 and leaves the product's message in the last error.
        Assert.Equal(-1, licence.Status);
        Assert.Contains("License refused", licence.Message);
        var key = Assert.Throws<BridgeError>(() => SetMeteredKey(&EditorBridge.Bridge_Metered_SetMeteredKey, "public", "private"));
        Assert.Equal(-1, key.Status);
        Assert.Contains("Metered key refused", key.Message);
    }

    [Fact]
    public void Consumption_IsWrittenToTheResult()
    {
        // Consumption seeds its result with 42, so reading 0 shows that the export actually wrote
        // the value.
        Assert.Equal(0, Consumption(&EditorBridge.Bridge_Metered_GetConsumptionCredit));
        Assert.Equal(0, Consumption(&EditorBridge.Bridge_Metered_GetConsumptionQuantity));
    }
}
