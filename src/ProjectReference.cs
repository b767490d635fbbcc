/*
 * Typed wrapper that Item.FromElement returns for ProjectReference elements.
 */
using System.Xml;

namespace talnofen.tools.Publish;

internal sealed class ProjectReference : Item
{
    public ProjectReference(XmlElement node) : base(node)
    {
    }
}
