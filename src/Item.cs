/*
 * Wraps one XML element of a project file and reads or writes its attributes, text and nested
 * metadata elements straight on that node, so every change lands in the owning document.
 * FromElement picks a subclass by element name, and any other name becomes a plain Item.
 */
using System.Collections;
using System.Xml;

namespace talnofen.tools.Publish;

internal class Item
{
    public string ElementName { get; protected set; }

    public string Include
    {
        get => Node.GetAttribute("Include");
        set => Node.SetAttribute("Include", value);
    }

    public string Version
    {
        get => Node.GetAttribute("Version");
        set => Node.SetAttribute("Version", value);
    }

    public string Value
    {
        get => Node.InnerText;
        // Null is stored as empty text, so Value then reads back as an empty string.
        set => Node.InnerText = value ?? "";
    }

    public XmlElement Node { get; }

    protected Item(XmlElement node)
    {
        Node = node;
        ElementName = node.Name;
    }

    public static Item FromElement(XmlElement element) =>
        element.Name switch
        {
            "PackageReference" => new PackageReference(element),
            "ProjectReference" => new ProjectReference(element),
            "Content" => new Content(element),
            _ => new Item(element)
        };

    public void AddChild(Item child)
    {
        // ImportNode copies the child into this node's document, so later edits to the child's own
        // node do not reach the appended copy.
        var imported = (XmlElement)Node.OwnerDocument.ImportNode(child.Node, true);
        Node.AppendChild(imported);
    }

    /// <summary>
    /// Returns null for a missing attribute, where Node.GetAttribute would return an empty string.
    /// </summary>
    public string GetAttribute(string name) =>
        Node.HasAttribute(name) ? Node.GetAttribute(name) : null;

    public void SetAttribute(string name, string value)
    {
        // A null value removes the attribute instead of writing it.
        if (value == null)
        {
            if (Node.HasAttribute(name))
                Node.RemoveAttribute(name);
            return;
        }

        Node.SetAttribute(name, value);
    }

    public void SetMetadata(string name, string value)
    {
        // An existing attribute wins; a nested element is only updated when there is no
        // attribute, and with neither, an attribute is created.
        var element = Node.SelectSingleNode($"./*[local-name()='{name}']") as XmlElement;
        if (Node.HasAttribute(name) || element == null)
        {
            SetAttribute(name, value);
        }
        else
        {
            element.InnerText = value ?? "";
        }
    }

    public IEnumerable<Item> GetChildElements() =>
        Node.ChildNodes.OfType<XmlElement>().Select(child => new Item(child));

}
