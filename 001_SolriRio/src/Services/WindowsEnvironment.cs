namespace SolriRio.Services;

/// <summary>
/// Values are read from Environment on each access; nothing is cached.
/// </summary>
public sealed class WindowsEnvironment : IWindowsEnvironment
{
    public string MachineName => Environment.MachineName;
    public string UserDomainName => Environment.UserDomainName;
    public string UserName => Environment.UserName;
}
