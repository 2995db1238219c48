/*
 * Checks that every localization key the client uses has a text. Keys come from Localize calls in
 * the client's .cs files and from the held-failure message keys, and every x:Uid in its .xaml
 * files must name an entry of the en-us .resw file.
 */
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;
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
        var keys = Directory.EnumerateFiles(Source(), "*.cs", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"""(\w+)""\.Localize\(\)|Localize\(""(\w+)""\)"))
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Concat(Enum.GetValues<HwVaultHeldFailureDto>().Select(HwVaultHeldFailurePresentation.MessageKey).OfType<string>())
            .Distinct().ToList();

        TranslationSource.SetResourceManagers([new ResourceManager("SolriRio.Resources.Strings", typeof(LocalizationExtensions).Assembly)]);

        // Without this floor, a pattern that found no keys would leave missing empty and pass.
        Assert.True(keys.Count > 100);
        var missing = keys.Where(k => string.IsNullOrWhiteSpace(k.Localize())).ToList();
        Assert.Empty(missing);
    }

    [Fact]
    public void Every_x_Uid_has_a_text()
    {
        var names = XDocument.Load(Path.Combine(Source(), "Strings", "en-us", "Resources.resw")).Root!.Elements("data")
            .Select(d => ((string)d.Attribute("name")!).Split('.')[0]).ToHashSet();
        var missing = Directory.EnumerateFiles(Source(), "*.xaml", SearchOption.AllDirectories)
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"x:Uid=""(\w+)""")).Select(m => m.Groups[1].Value)
            .Where(uid => !names.Contains(uid)).ToList();
        Assert.Empty(missing);
    }

    private static string Source()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "001_SolriRio")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, "001_SolriRio", "src");
    }
}
