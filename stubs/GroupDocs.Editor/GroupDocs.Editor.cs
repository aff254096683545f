// Stand-in for the GroupDocs.Editor product, which no registry here serves: only the members that
// GroupDocs.Bridge calls. Its licence checks refuse every licence and key; nothing is metered.

namespace GroupDocs.Editor
{
    public class License
    {
        public void SetLicense(string licensePath)
            => throw new InvalidOperationException($"License refused: this GroupDocs.Editor stand-in accepts no licence ({licensePath}).");
    }

    public class Metered
    {
        public void SetMeteredKey(string publicKey, string privateKey)
            => throw new InvalidOperationException("Metered key refused: this GroupDocs.Editor stand-in accepts no key.");

        /// <summary>
        /// Always 0 here; the product reports metered usage.
        /// </summary>
        public static decimal GetConsumptionCredit() => 0m;

        public static decimal GetConsumptionQuantity() => 0m;
    }
}

namespace GroupDocs.Editor.Options
{
    public interface IHtmlSavingCallback
    {
        string SaveOneResource(GroupDocs.Editor.HtmlCss.Resources.IHtmlResource resource);
    }
}

namespace GroupDocs.Editor.HtmlCss.Resources
{
    public interface IHtmlResource
    {
        string Name { get; }
        string FilenameWithExtension { get; }
    }
}
