using System.Xml;

namespace talnofen.tools.Publish;

public enum PrivateAssetsValue
{
    All,
    None
}

/// <summary>
/// The project file a run edits. Edits stay in memory until Save.
/// </summary>
internal sealed class ProjectFile
{
    private readonly Project _project;

    private ProjectFile(Project project)
    {
        _project = project;
    }

    /// <summary>
    /// A folder must hold exactly one *.csproj; any other path must be a project file.
    /// </summary>
    public static bool TryLoad(string path, out ProjectFile projectFile, out string errorMessage)
    {
        projectFile = null;
        errorMessage = null;

        if (Directory.Exists(path))
        {
            var files = Directory.GetFiles(path, "*.csproj");
            if (files.Length != 1)
            {
                errorMessage = string.Format(Exceptions.project_file_count_incorrect, path, files.Length);
                return false;
            }

            path = files[0];
        }
        else if (!File.Exists(path))
        {
            errorMessage = string.Format(Exceptions.no_such_file, path);
            return false;
        }

        projectFile = new ProjectFile(Project.Load(path));
        return true;
    }

    /// <summary>
    /// Falls back the way dotnet pack does: PackageId, then AssemblyName, then the file name.
    /// </summary>
    public string GetPackageId() =>
        GetProperty("PackageId")?.Value ?? GetProperty("AssemblyName")?.Value ??
        Path.GetFileNameWithoutExtension(_project.Path);

    public string GetDefaultBackupLocation() => _project.Path + ".bak";

    public void Backup() => File.Copy(_project.Path, GetDefaultBackupLocation(), true);

    /// <summary>
    /// Leaves the backup in place, since a run may restore more than once.
    /// </summary>
    public void Restore() => File.Copy(GetDefaultBackupLocation(), _project.Path, true);

    /// <summary>
    /// Gives a project without a Version the one dotnet pack would use, so it can be incremented.
    /// </summary>
    public bool TryRepair(out string errorMessage)
    {
        errorMessage = null;
        if (GetVersion() == null)
        {
            SetVersion("1.0.0");
        }

        return true;
    }

    public string GetVersion() => GetProperty("Version")?.Value;

    public void SetVersion(string version)
    {
        var property = GetProperty("Version");
        if (property != null)
        {
            property.Value = version;
            return;
        }

        var group = _project.PropertyGroups.FirstOrDefault();
        if (group == null)
        {
            group = new PropertyGroup((XmlElement)_project.Document.DocumentElement.PrependChild(CreateElement("PropertyGroup")));
            _project.PropertyGroups.Add(group);
        }

        var element = CreateElement("Version");
        element.InnerText = version;
        group.Add(Item.FromElement(element));
    }

    public List<PackageReference> GetPackageReferences() =>
        _project.ItemGroups.SelectMany(g => g.Items).OfType<PackageReference>().ToList();

    public List<ProjectReference> GetProjectReferences() =>
        _project.ItemGroups.SelectMany(g => g.Items).OfType<ProjectReference>().ToList();

    /// <summary>
    /// A package marked Transitive was hoisted from a referenced project by an earlier run.
    /// </summary>
    public bool IsTransitive(Item item) => item.GetAttribute("Transitive") == "true";

    public void SetTransitive(Item item, bool transitive) => item.SetAttribute("Transitive", transitive ? "true" : null);

    public void SetPrivateAssets(Item item, PrivateAssetsValue value) => item.SetMetadata("PrivateAssets", value.ToString());

    public void RemovePackage(Item item)
    {
        item.Node.ParentNode.RemoveChild(item.Node);
        _project.ItemGroups.ForEach(g => g.Items.Remove(item));
    }

    /// <summary>
    /// Copies a reference, possibly from another project file, into the first ItemGroup.
    /// </summary>
    public Item AddPackage(Item item)
    {
        var group = _project.ItemGroups[0];
        group.Add(item);
        return group.Items[^1];
    }

    /// <summary>
    /// The Include is relative to the project file that holds the item, which for references found
    /// in referenced projects is not this one.
    /// </summary>
    public string GetAbsoluteIncludePath(Item item) =>
        Path.GetFullPath(Path.Combine(
            Path.GetDirectoryName(new Uri(item.Node.OwnerDocument.BaseURI).LocalPath),
            item.Include.Replace('\\', '/')));

    public void Save() => _project.Save();

    private Item GetProperty(string name) =>
        _project.PropertyGroups.SelectMany(g => g.Items).LastOrDefault(i => i.ElementName == name);

    private XmlElement CreateElement(string name) =>
        _project.Document.CreateElement(name, _project.Document.DocumentElement.NamespaceURI);
}
