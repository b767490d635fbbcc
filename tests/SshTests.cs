namespace talnofen.tools.Publish.Tests;

/// <summary>
/// Runs against the OpenSSH server that tests/run starts on 127.0.0.1.
/// </summary>
public class SshTests
{
    private static string Setting(string name) => Environment.GetEnvironmentVariable(name) ??
        throw new InvalidOperationException($"{name} is not set: run the tests with 'bash tests/run', which starts the SSH server.");

    private static string User => Setting("PUBLISH_TEST_SSH_USER");

    private static string Address(string path, bool password = false) =>
        $"ssh://{User}{(password ? ":" + Setting("PUBLISH_TEST_SSH_PASSWORD") : "")}@{Setting("PUBLISH_TEST_SSH")}/{path}";

    private static string Remote(string path) => Path.Combine("/home", User, path);

    [Fact]
    public void Password_CopiesThePackageToTheServer()
    {
        var project = new TestProject();
        var path = "packages-" + Path.GetFileName(project.Root);

        project.Run("overwrite", Address(path, password: true), "../feed");

        Assert.Equal(File.ReadAllBytes(project.Package("Demo.1.2.3.nupkg")),
            File.ReadAllBytes(Path.Combine(Remote(path), "Demo.1.2.3.nupkg")));
    }

    [Fact]
    public void KeyFile_CopiesThePackageToTheServer()
    {
        var project = new TestProject();
        var path = "keyed-" + Path.GetFileName(project.Root);

        project.Run("overwrite", Address(path), "--ssh-keyfile", Setting("PUBLISH_TEST_SSH_KEY"));

        Assert.NotEmpty(File.ReadAllBytes(Path.Combine(Remote(path), "Demo.1.2.3.nupkg")));
    }

    [Fact]
    public void AFailingServer_IsSkipped_AndTheProjectFileRestoredOnlyWhenNothingGotThePackage()
    {
        var project = new TestProject();
        var before = File.ReadAllBytes(project.File);
        var path = "refused-" + Path.GetFileName(project.Root);

        var noPassword = project.Run("increment", "patch", Address(path));
        var noKey = project.Run("increment", "patch", Address(path), "--ssh-keyfile", "missing_key");

        Assert.Contains(Exceptions.ssh_and_no_authentication, noPassword);
        Assert.Contains(string.Format(Exceptions.no_such_file, "missing_key"), noKey);
        Assert.False(Directory.Exists(Remote(path)));
        Assert.Equal(before, File.ReadAllBytes(project.File));

        // A server that can't be reached is skipped; the folder still gets the package, and the
        // new version stays.
        project.Run("increment", "patch", "ssh://me:secret@127.0.0.1:1/feed", "../feed");

        Assert.True(File.Exists(project.Package("Demo.1.2.4.nupkg")));
        Assert.Contains("<Version>1.2.4</Version>", project.Text);
    }

    [Fact]
    public void ParseDestination_ReadsTheAddress_WithTheHostRecordsDefaults()
    {
        var full = Assert.IsType<SshDestination>(DestinationExtensions.ParseDestination("ssh://me:secret@example.org:2200/feed/x"));
        var plain = Assert.IsType<SshDestination>(DestinationExtensions.ParseDestination("ssh://example.org/feed"));
        var fullHost = full.AsConnectionInfo().Host;

        Assert.Equal(("me", "secret", "/feed/x"), (full.Username, full.Password, full.Remote));
        Assert.Equal(("example.org", 2200, "me"), (fullHost.Hostname, fullHost.Port, fullHost.User));
        Assert.Equal(("root", null, 22), (plain.Username, plain.Password, plain.AsConnectionInfo().Host.Port));
        Assert.Null(DestinationExtensions.ParseDestination("ssh:///feed"));
    }
}
