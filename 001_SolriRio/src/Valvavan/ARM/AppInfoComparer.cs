namespace Valvavan.ARM;

/// <summary>
/// Two entries are the same site when their domains match, the same program when, without a
/// domain, their descriptions match; case is ignored.
/// </summary>
public sealed class AppInfoComparer : IEqualityComparer<AppInfo>
{
    public bool Equals(AppInfo? x, AppInfo? y)
    {
        if (ReferenceEquals(x, y))
            return true;
        if (x is null || y is null)
            return false;

        return string.IsNullOrEmpty(x.Domain) && string.IsNullOrEmpty(y.Domain)
            ? string.Equals(x.Description, y.Description, StringComparison.OrdinalIgnoreCase)
            : string.Equals(x.Domain, y.Domain, StringComparison.OrdinalIgnoreCase);
    }

    public int GetHashCode(AppInfo obj) =>
        StringComparer.OrdinalIgnoreCase.GetHashCode(
            (string.IsNullOrEmpty(obj.Domain) ? obj.Description : obj.Domain) ?? string.Empty);
}
