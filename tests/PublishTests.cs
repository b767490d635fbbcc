using System.Xml.Linq;

namespace talnofen.tools.Publish.Tests;

public class PublishTests
{
    [Fact]
    public void Overwrite_WritesTheSamePackageToEveryFolder()
    {
        var project = new TestProject();

        var output = project.Run("overwrite", "../feed", "../feed2");

        Assert.Contains("Completed processing of all destinations.", output);
        // The project's folder, Demo, has a capital letter.
        Assert.Contains("Successfully created package", output);
        Assert.Contains("<Version>1.2.3</Version>", project.Text);
        Assert.Equal(File.ReadAllBytes(project.Package("Demo.1.2.3.nupkg")),
            File.ReadAllBytes(Path.Combine(project.Root, "feed2", "Demo.1.2.3.nupkg")));
    }

    [Fact]
    public void Increment_BumpsTheVersionByDelta_AndRejectsADeltaThatIsNoNumber()
    {
        var project = new TestProject();

        project.Run("increment", "minor", "../feed", "--delta", "2");

        Assert.Contains("<Version>1.4.0</Version>", project.Text);
        Assert.True(File.Exists(project.Package("Demo.1.4.0.nupkg")));

        var before = File.ReadAllBytes(project.File);
        var output = project.Run("increment", "minor", "../feed", "--delta", "x");

        Assert.Contains("Parameter 0 of flag --delta must be of type Int32, but was 'x'.", output);
        Assert.Equal(before, File.ReadAllBytes(project.File));

        // A root that declares MSBuild's namespace is read the same.
        var declared = new TestProject(TestProject.Csproj(items: TestProject.NewtonsoftJson)
            .Replace("Sdk\">", "Sdk\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">"));

        declared.Run("increment", "minor", "../feed");

        Assert.Contains("<Version>1.3.0</Version>", declared.Text);
        Assert.Contains("PrivateAssets=\"All\"", declared.Text);
        Assert.True(File.Exists(declared.Package("Demo.1.3.0.nupkg")));
    }

    [Fact]
    public void Simulate_LeavesVersionAndReferences_AndStillPublishes()
    {
        var project = new TestProject(TestProject.Csproj(items: TestProject.NewtonsoftJson));

        project.Run("increment", "patch", "../feed", "--simulate");

        Assert.Contains("<Version>1.2.3</Version>", project.Text);
        Assert.DoesNotContain("PrivateAssets", project.Text);
        Assert.True(File.Exists(project.Package("Demo.1.2.3.nupkg")));
    }

    [Fact]
    public void Repair_AddsTheDefaultVersion_UnlessSkipped()
    {
        var project = new TestProject(TestProject.Csproj(version: ""));
        var skipped = new TestProject(TestProject.Csproj(version: ""));

        project.Run("overwrite", "../feed");
        skipped.Run("overwrite", "../feed", "--skip-repair");

        Assert.Contains("<Version>1.0.0</Version>", project.Text);
        Assert.True(File.Exists(project.Package("Demo.1.0.0.nupkg")));
        Assert.DoesNotContain("Version", skipped.Text);
    }

    [Fact]
    public void ProjectReferences_ArePrivate_AndTheirPackagesHoistedOnce()
    {
        // Lib's reference to Core is relative to Lib's folder, not App's.
        var core = new TestProject(TestProject.Csproj(items: TestProject.NewtonsoftJson), "libs/Core");
        new TestProject(TestProject.Csproj(items: @"<ProjectReference Include=""..\Core\Core.csproj"" />"), "libs/Lib", core.Root);
        var app = new TestProject(TestProject.Csproj(items: @"<ProjectReference Include=""..\libs\Lib\Lib.csproj"" />"), "App", core.Root);

        app.Run("overwrite", "../feed");
        app.Run("overwrite", "../feed");

        var document = XDocument.Load(app.File);
        Assert.Equal("All", document.Descendants("ProjectReference").Single().Attribute("PrivateAssets")?.Value);
        var package = Assert.Single(document.Descendants("PackageReference"));
        Assert.Equal("Newtonsoft.Json", package.Attribute("Include")?.Value);
        Assert.Equal("true", package.Attribute("Transitive")?.Value);
        Assert.Equal("None", package.Attribute("PrivateAssets")?.Value);
        Assert.True(File.Exists(app.Package("App.1.2.3.nupkg")));
    }

    [Fact]
    public void AFolderWithoutProjectFile_IsRefused()
    {
        var project = new TestProject();
        File.Delete(project.File);

        var output = project.Run("overwrite", "../feed");

        Assert.Contains(string.Format(Exceptions.project_file_count_incorrect, project.Folder, 0), output);
        Assert.False(Directory.Exists(Path.Combine(project.Root, "feed")));
    }

    [Fact]
    public void NoValidDestination_RestoresTheProjectFile()
    {
        var project = new TestProject();
        var before = File.ReadAllBytes(project.File);

        foreach (var mode in new[] { new[] { "overwrite" }, ["increment", "patch"] })
        {
            var output = project.Run([.. mode, "ftp://host/x"]);

            Assert.Contains("No destinations were processed.", output);
            Assert.Equal(before, File.ReadAllBytes(project.File));
        }
    }
}
