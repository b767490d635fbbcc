namespace talnofen.tools.Publish;

using Renci.SshNet;

/// <summary>
/// Settings of one ssh config host section.
/// https://man7.org/linux/man-pages/man5/ssh_config.5.html
/// </summary>
public record Host(string Name,
  string Hostname,
  string User = "root",
  string Password = "root",
  int Port = 22,
  List<string> IdentityFiles = null,
  ProxyTypes? ProxyType = null,
  string ProxyHost = null,
  int? ProxyPort = null,
  string ProxyUser = null,
  string ProxyPassword = null);
