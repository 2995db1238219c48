using System.Resources;
using System.Text.RegularExpressions;
using SolriRio.Common.Localize;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Helpers;

namespace Security.Tests.App;

// The string source is the process's own; the service tests read the service's texts from it.
[Collection("service pipe")]
public class AppStringsTests
{
    [Fact]
    public void Every_key_the_client_localizes_has_a_text()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "001_SolriRio")))
            dir = dir.Parent!;
        var keys = Directory.EnumerateFiles(Path.Combine(dir.FullName, "001_SolriRio", "src"), "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"""(\w+)""\.Localize\(\)|Localize\(""(\w+)""\)"))
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Concat(Enum.GetValues<HwVaultHeldFailureDto>().Select(HwVaultHeldFailurePresentation.MessageKey).OfType<string>())
            .Distinct().ToList();

        TranslationSource.SetResourceManagers([new ResourceManager("SolriRio.Resources.Strings", typeof(LocalizationExtensions).Assembly)]);

        Assert.True(keys.Count > 100);
        var missing = keys.Where(k => string.IsNullOrWhiteSpace(k.Localize())).ToList();
        Assert.Empty(missing);
    }
}
