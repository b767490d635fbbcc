using System.Xml;

namespace talnofen.tools.Publish;

/// <summary>
/// Wraps a PropertyGroup element; its properties are the child elements, read as Items.
/// </summary>
internal class PropertyGroup : ItemGroup
{
    public PropertyGroup(XmlElement element) : base(element)
    {
    }
}
