/*
 * Typed wrapper that Item.FromElement returns for Content elements.
 */
using System.Xml;

namespace talnofen.tools.Publish;

internal sealed class Content : Item
{
    public Content(XmlElement node) : base(node)
    {
    }
}
