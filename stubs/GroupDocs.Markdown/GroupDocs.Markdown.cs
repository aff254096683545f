// Stand-in for the GroupDocs.Markdown product, which no registry here serves: only the members that
// GroupDocs.Bridge calls, and the getters the product reads back what a handler set with. Its licence
// checks refuse every licence and key; nothing is metered.

namespace GroupDocs.Markdown;

public class License
{
    public void SetLicense(string licensePath)
        => throw new InvalidOperationException($"License refused: this GroupDocs.Markdown stand-in accepts no licence ({licensePath}).");
}

public class Metered
{
    public void SetMeteredKey(string publicKey, string privateKey)
        => throw new InvalidOperationException("Metered key refused: this GroupDocs.Markdown stand-in accepts no key.");

    /// <summary>
    /// Always 0 here, while the product reports the usage of its metered key.
    /// </summary>
    public static decimal GetConsumptionCredit() => 0m;

    public static decimal GetConsumptionQuantity() => 0m;
}

public interface IImageSavingHandler
{
    void Handle(CustomImageSavingArgs args);
}

public class CustomImageSavingArgs(string imageFileName, string shapeType, string outputDirectory)
{
    public string ImageFileName { get; } = imageFileName;
    public string ShapeType { get; } = shapeType;
    public string OutputDirectory { get; } = outputDirectory;
    public string? OutputImageFileName { get; private set; }
    public Stream? ReplacementImage { get; private set; }
    public Stream? OutputStream { get; private set; }

    public void SetOutputImageFileName(string fileName) => OutputImageFileName = fileName;
    public void SetReplacementImage(Stream image) => ReplacementImage = image;
    public void SetOutputStream(Stream stream) => OutputStream = stream;
}

public interface IUriSavingHandler
{
    void Handle(UriSavingArgs args);
}

public class UriSavingArgs(string resourceFileName, string resourceFileUri)
{
    public string ResourceFileName { get; } = resourceFileName;
    public string ResourceFileUri { get; private set; } = resourceFileUri;

    public void SetResourceFileUri(string uri) => ResourceFileUri = uri;
}

public interface IImageExportStrategy
{
    string ImagesFolder { get; }
    Stream GetImageStream(ImageExportContext context);
}

public class ImageExportContext(string imageFileName)
{
    public string ImageFileName { get; } = imageFileName;
}

public interface IUriExportStrategy
{
    void UpdateResourceUri(UriExportContext context);
}

public class UriExportContext(string resourceFileName, string resourceFileUri)
{
    public string ResourceFileName { get; } = resourceFileName;
    public string ResourceFileUri { get; } = resourceFileUri;
}
