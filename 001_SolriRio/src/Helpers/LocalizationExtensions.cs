using SolriRio.Common.Localize;

namespace SolriRio.Helpers;

/// <summary>
/// Looks up the app's strings by resource key through the shared <see cref="TranslationSource"/>.
/// </summary>
public static class LocalizationExtensions
{
    /// <summary>A missing key yields an empty string.</summary>
    public static string Localize(this string key) => TranslationSource.Instance[key];
}
