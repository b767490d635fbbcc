using Renci.SshNet;

namespace talnofen.tools.Publish;

/// <summary>
/// Where a package is copied to.
/// </summary>
internal abstract class Destination
{
}

/// <summary>
/// A folder, absolute or relative to the current directory.
/// </summary>
internal sealed class FileDestination(string path) : Destination
{
    /// <summary>
    /// The package is written straight into the folder, which is created when missing.
    /// </summary>
    public string AsPath(string packageId, string version) => Directory.CreateDirectory(path).FullName;
}

/// <summary>
/// A folder on a server reached over SSH, as ssh://[user[:password]@]host[:port]/path.
/// </summary>
internal sealed class SshDestination(Host host, string password, string remote) : Destination
{
    public string Username => host.User;

    /// <summary>
    /// Null when the destination gives none.
    /// </summary>
    public string Password => password;

    /// <summary>
    /// The path, starting with '/'.
    /// </summary>
    public string Remote => remote;

    public SshConnectionInfo AsConnectionInfo() => new(host);
}

/// <summary>
/// The settings of a connection while its authentication methods are added; SSH.NET's own
/// ConnectionInfo takes them only at construction.
/// </summary>
internal sealed class SshConnectionInfo(Host host)
{
    public Host Host { get; } = host;

    public List<AuthenticationMethod> AuthenticationMethods { get; } = [];

    public static implicit operator ConnectionInfo(SshConnectionInfo info) =>
        new(info.Host.Hostname, info.Host.Port, info.Host.User, info.Host.ProxyType ?? ProxyTypes.None,
            info.Host.ProxyHost, info.Host.ProxyPort ?? 0, info.Host.ProxyUser, info.Host.ProxyPassword,
            info.AuthenticationMethods.ToArray());
}

internal static class DestinationExtensions
{
    /// <summary>
    /// Returns null for text that is no destination: an address of another scheme, or an ssh
    /// address without a host.
    /// </summary>
    public static Destination ParseDestination(this string text)
    {
        if (!text.Contains("://"))
        {
            return new FileDestination(text);
        }

        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != "ssh" || uri.Host == "")
        {
            return null;
        }

        var host = new Host(uri.Host, uri.Host);
        var userInfo = uri.UserInfo.Split(':', 2);
        if (userInfo[0] != "")
        {
            host = host with { User = Uri.UnescapeDataString(userInfo[0]) };
        }

        if (!uri.IsDefaultPort)
        {
            host = host with { Port = uri.Port };
        }

        var password = userInfo.Length == 2 ? Uri.UnescapeDataString(userInfo[1]) : null;
        return new SshDestination(host, password, Uri.UnescapeDataString(uri.AbsolutePath));
    }
}
