using System.Diagnostics;

namespace talnofen.tools.Publish.Tests;

/// <summary>
/// A small class library in a new temp folder, and the built publish program run in its folder.
/// </summary>
internal sealed class TestProject
{
    public const string NewtonsoftJson = "<PackageReference Include=\"Newtonsoft.Json\" Version=\"13.0.3\" />";

    public string Root { get; }
    public string Folder { get; }
    public string File { get; }

    public TestProject(string csproj = null, string name = "Demo", string root = null)
    {
        Root = root ?? Directory.CreateTempSubdirectory("publish-").FullName;
        Folder = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
        File = Path.Combine(Folder, Path.GetFileName(name) + ".csproj");
        System.IO.File.WriteAllText(File, csproj ?? Csproj());
        System.IO.File.WriteAllText(Path.Combine(Folder, "Class.cs"), "public class Class {}");
    }

    public static string Csproj(string version = "<Version>1.2.3</Version>", string items = "") => $"""
        <Project Sdk="Microsoft.NET.Sdk">
          <PropertyGroup>
            <TargetFramework>net10.0</TargetFramework>
            {version}
          </PropertyGroup>
          <ItemGroup>{items}</ItemGroup>
        </Project>
        """;

    public string Text => System.IO.File.ReadAllText(File);

    public string Package(string file) => Path.Combine(Root, "feed", file);

    /// <summary>
    /// Runs publish with the arguments and returns all it printed, with the line breaks that the
    /// console's 80 columns put in taken out again.
    /// </summary>
    public string Run(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "publish.dll"));
        args.ToList().ForEach(info.ArgumentList.Add);

        using var process = Process.Start(info);
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output + error.Result).Replace("\n", "");
    }
}
