namespace talnofen.tools.Publish.Tests;

public class ArgumentTests
{
    [Fact]
    public void ArgumentErrors_ShowTheUsage_AndEndTheRun()
    {
        var project = new TestProject();
        var before = File.ReadAllBytes(project.File);

        foreach (var (args, message) in new[]
        {
            (new string[0], Exceptions.missing_mode),
            (["deploy", "../feed"], string.Format(Exceptions.could_not_parse_mode, "deploy")),
            (["increment"], Exceptions.missing_increment_target),
            (["increment", "foo", "../feed"], string.Format(Exceptions.could_not_parse_target, "foo")),
            (["overwrite"], Exceptions.missing_destinations),
        })
        {
            var output = project.Run(args);

            Assert.Contains(message, output);
            Assert.Contains("Usage: publish", output);
            Assert.DoesNotContain("dotnet pack", output);
            Assert.Equal(before, File.ReadAllBytes(project.File));
        }
    }

    [Fact]
    public void Increment_ResetsLowerParts_AndKeepsTheWholeSuffix()
    {
        var project = new TestProject(TestProject.Csproj(version: "<Version>1.2.3-rc-1</Version>"));

        project.Run("increment", "patch", "../feed");
        Assert.Contains("<Version>1.2.4-rc-1</Version>", project.Text);

        project.Run("increment", "major", "../feed");
        Assert.Contains("<Version>2.0.0-rc-1</Version>", project.Text);
        Assert.True(File.Exists(project.Package("Demo.2.0.0-rc-1.nupkg")));
    }

    [Fact]
    public void Increment_OfAVersionThatIsNotXYZ_RestoresTheProjectFile()
    {
        var project = new TestProject(TestProject.Csproj(version: "<Version>1.2</Version>"));
        var before = File.ReadAllBytes(project.File);

        var output = project.Run("increment", "patch", "../feed");

        Assert.Contains(string.Format(Exceptions.version_string_not_formatted_correctly, "1.2"), output);
        Assert.Equal(before, File.ReadAllBytes(project.File));
    }

    [Fact]
    public void ReadArgs_TakesEverythingFromTheFirstDashAsFlags()
    {
        Assert.True(Program.ReadArgs(["overwrite", "a", "b", "-v", "c", "--delta", "2", "--simulate"]));

        Assert.Equal(["a", "b"], Program.Destinations);
        Assert.Equal(["c"], Program.Flags["-v"]);
        Assert.Equal(["2"], Program.Flags["--delta"]);
        Assert.Empty(Program.Flags["--simulate"]);
    }
}
