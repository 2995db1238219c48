// Stands in for: the host's part when `zalnelio` runs here. Puts the simulated USB bus at the
// library's seams and the stand-in catalog's 127.0.0.1 address in the catalog setting, then runs
// the CLI's own entry with the same arguments. The simulated devices are kept between runs in
// ZALNELIO_SIM_STATE (default: zalnelio-sim/state.json in the temp folder); sample images to install
// from a file are written beside it.
using System.Reflection;
using ZALNELIO.FwUpdate;
using ZalnelioDevice;

var folder = Path.Combine(Path.GetTempPath(), "zalnelio-sim");
Directory.CreateDirectory(folder);
var statePath = Environment.GetEnvironmentVariable("ZALNELIO_SIM_STATE") ?? Path.Combine(folder, "state.json");
foreach (var (variant, version) in new[] { ("SECKEY", "5.3.0"), ("DONGLE", "5.3.0") })
{
    var file = Path.Combine(folder, $"{variant.ToLowerInvariant()}-{version}.signed.bin");
    if (File.Exists(file)) continue;
    File.WriteAllBytes(file, McubootImageBuilder.Firmware(variant, version));
    File.WriteAllText(Path.ChangeExtension(file, ".metadata.json"), $"{{\"variant\":\"{variant}\"}}");
}

var usb = SimulatedUsb.Load(statePath);
usb.Install();
await using var catalog = await CatalogServer.StartAsync(
    from variant in new[] { "SECKEY", "DONGLE" }
    from version in new[] { "5.1.0", "5.2.0" }
    select ("ZALNELIO0", variant, McubootImageBuilder.Firmware(variant, version)));
ProductionServerCatalog.DefaultAddress = catalog.Address;
// ZALNELIO_SIM_RESET_AFTER=<s>: every device resets once after that many seconds (to watch `log --follow` pick up again).
if (int.TryParse(Environment.GetEnvironmentVariable("ZALNELIO_SIM_RESET_AFTER"), out var resetAfter))
    _ = Task.Delay(TimeSpan.FromSeconds(resetAfter)).ContinueWith(_ => usb.Devices.ForEach(d => d.ResetAsync()));

var entry = Assembly.Load("zalnelio").EntryPoint!;
var result = entry.Invoke(null, [args]);
var exit = result is Task<int> task ? await task : (int)result!;
// A reset may still be booting when the command ends; the state saved is the booted one.
while (usb.Devices.Any(d => !d.Online)) await Task.Delay(100);
usb.Save(statePath);
return exit;
