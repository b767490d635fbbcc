using System.Xml;

namespace talnofen.tools.Publish;

internal class Project
{
    public string Path { get; }
    public XmlDocument Document { get; }

    public List<PropertyGroup> PropertyGroups { get; }
    public List<ItemGroup> ItemGroups { get; }

    private Project(string path, XmlDocument doc)
    {
        Path = path;
        Document = doc;

        // Only direct children of the root are read, so groups nested inside other elements are
        // not listed. Names are matched by local name, so a root that declares a default
        // namespace is read too.
        PropertyGroups = doc.DocumentElement.SelectNodes("./*[local-name()='PropertyGroup']")
            .OfType<XmlElement>()
            .Select(e => new PropertyGroup(e))
            .ToList();

        ItemGroups = doc.DocumentElement.SelectNodes("./*[local-name()='ItemGroup']")
            .OfType<XmlElement>()
            .Select(e => new ItemGroup(e))
            .ToList();

        // Always guarantees at least one ItemGroup, so callers can add items without checking; it
        // is written out on the next Save.
        if (ItemGroups.Count == 0)
        {
            // Uses the root's namespace so the new element matches files that declare one.
            var newEl = doc.CreateElement("ItemGroup", doc.DocumentElement.NamespaceURI);
            doc.DocumentElement.AppendChild(newEl);
            ItemGroups.Add(new ItemGroup(newEl));
        }
    }

    public static Project Load(string path)
    {
        var doc = new XmlDocument();
        doc.PreserveWhitespace = false; // leave it to the writer
        doc.Load(path);
        return new Project(path, doc);
    }

    public void Save()
    {
        // Whitespace was dropped on load, so the writer re-indents the whole file with four spaces
        // and the platform's line ending.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "    ",
            NewLineChars = Environment.NewLine,
            NewLineHandling = NewLineHandling.Replace
        };
        using var writer = XmlWriter.Create(Path, settings);
        Document.Save(writer);
    }
}
