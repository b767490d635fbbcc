/*
 * Reads and writes a package version held either in a Version attribute or a nested Version
 * element; the attribute is checked first, and an empty one falls through.
 */
using System.Xml;

namespace talnofen.tools.Publish;

internal sealed class PackageReference : Item
{
    public PackageReference(XmlElement node) : base(node)
    {
    }

    public string GetPackageVersion()
    {
        var attr = GetAttribute("Version");
        if (!string.IsNullOrEmpty(attr))
            return attr;

        if (Node.SelectSingleNode("./*[local-name()='Version']") is XmlElement v)
            return v.InnerText;

        return null;
    }

    public void SetPackageVersion(string version) => SetMetadata("Version", version);
}
