/*
 * Wraps an ItemGroup element and keeps Items in step with its element children: the constructor
 * wraps each child through Item.FromElement, and Add imports a copy into the document before
 * wrapping that copy.
 */
using System.Xml;

namespace talnofen.tools.Publish;

internal class ItemGroup
{
    private readonly XmlElement _element;

    public List<Item> Items { get; }

    public void Remove() => _element.ParentNode.RemoveChild(_element);

    public ItemGroup(XmlElement element)
    {
        _element = element;
        Items = element.ChildNodes
            .OfType<XmlElement>()
            .Select(Item.FromElement)
            .ToList();
    }

    public void Add(Item item)
    {
        var imported = (XmlElement)_element.OwnerDocument.ImportNode(item.Node, true);
        _element.AppendChild(imported);
        Items.Add(Item.FromElement(imported));
    }
}
