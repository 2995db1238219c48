namespace Valvavan.ARM;

/// <summary>
/// An application or website as the password manager binds accounts to it: the website's domain,
/// or the program's description and process name, and the window title.
/// </summary>
public sealed class AppInfo
{
    public string? Domain { get; set; }

    public string? Description { get; set; }

    public string? ProcessName { get; set; }

    public string? Title { get; set; }
}
