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

        // An empty Version attribute also falls through to a nested Version element.
        if (Node.SelectSingleNode("./Version") is XmlElement v)
            return v.InnerText;

        return null;
    }

    public void SetPackageVersion(string version)
    {
        // An existing attribute wins; a nested Version element is only updated when there is no
        // attribute, and with neither, an attribute is created.
        if (Node.HasAttribute("Version") || Node.SelectSingleNode("./Version") == null)
        {
            SetAttribute("Version", version);
        }
        else
        {
            ((XmlElement)Node.SelectSingleNode("./Version")).InnerText = version ?? "";
        }
    }
}
