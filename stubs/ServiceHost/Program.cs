// Stands in for the Windows service host's part when the service runs here: builds the host with
// 007's own code, then puts this machine's stand-ins at the seams - the workstation (sessions), the
// workstation id, server address and certificate kept in files instead of the registry and the machine store, the app
// mode, the TPM key handle, the virtual smart card manager, the logon-screen pipe in byte mode, the
// Bluetooth peripheral with the phones around it and a radio that is on, a hardware vault in range (for
// the Windows Bluetooth watcher and GATT link, which are not written, and for the dongle's relay link) and
// the ranging dongle on the USB bus (with the plug watcher) and its serial port, the vault's firmware update
// (SMP over Bluetooth, and a USB bus its key can be plugged into), the root that issued the vault's certificate
// (its PEM in the data folder, named by HIDEZ_ZALNELIO_TRUSTED_ROOT_PEM) - and
// points the server address at the stand-in management server on 127.0.0.1. Then it runs the host.
// SOLRIRIO_DATA (default: solririo-service in the temp folder) holds the service's files;
// SOLRIRIO_SERVER (default http://127.0.0.1:5005/) is the management server; SOLRIRIO_APP_MODE (Standard or Full,
// the registry value app_mode's two meanings; default Full) is the tier.
using System.Security.Cryptography.X509Certificates;
using BlePhone;
using CredentialProvider;
using HwVaultSim;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Detection;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;
using ServiceLibrary.Implementation.Modules.PowerMonitoring.ModernStandby;
using ServiceLibrary.Implementation.Modules.VscAuth;
using ServiceLibrary.Implementation.NamedPipes;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;
using ServiceLibrary.Implementation.Settings.Registry;
using ServiceLibrary.Implementation.WorkstationSession;
using SolriRio.Common.AppMode;
using SolriRio.Common.QrFactories;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Common.Workstation;
using Valvavan.BLE.Windows.Helpers;
using Valvavan.BLE.Windows.Peripheral.Interface;
using Valvavan.VscManagement;
using VirtualSmartCard;
using Workstation;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Connection;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;
using ZALNELIO.SDK.Client.Discovery;

var data = Environment.GetEnvironmentVariable("SOLRIRIO_DATA") ?? Path.Combine(Path.GetTempPath(), "solririo-service");
var builder = SolriRio.Service.Program.CreateBuilder(args);
var workstation = StandIns.Add(builder, data, Enum.Parse<AppMode>(Environment.GetEnvironmentVariable("SOLRIRIO_APP_MODE") ?? nameof(AppMode.Full), ignoreCase: true));
workstation.Logon(Environment.UserName, Environment.MachineName, UnlockAccountType.Local);
using var host = builder.Build();
StandIns.Join(host, workstation, Environment.GetEnvironmentVariable("SOLRIRIO_SERVER") ?? "http://127.0.0.1:5005/");
// The run switches the Bluetooth radio: "radio off" or "radio on" on standard input; "suspend" and "resume" publish the
// power broadcasts Windows would send the service's power window.
var radio = (PoweredRadioMonitor)host.Services.GetRequiredService<IBluetoothRadioMonitor>();
var power = host.Services.GetRequiredService<IPowerEventPublisher>();
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
        if (line is "radio on" or "radio off") radio.SetPoweredOn(line == "radio on");
        else if (line is "suspend" or "resume") power.Publish(line == "suspend" ? PowerBroadcastStatus.Suspend : PowerBroadcastStatus.ResumeSuspend);
});
host.Run();

/// <summary>The host's part, shared by the launcher and the tests that run the service's own graph.</summary>
public static class StandIns
{
    /// <summary>The PUK the simulated vault is made with.</summary>
    public const string SimulatedVaultPuk = "13572468";

    /// <summary>
    /// Puts the stand-ins at the seams of the builder 007 made, with the vaults given in range (none given: one);
    /// the workstation is returned for the run to drive, and the first vault is in the container for it to move.
    /// </summary>
    public static SimulatedWorkstation Add(HostApplicationBuilder builder, string dataFolder, params SimulatedVault[] vaults) =>
        Add(builder, dataFolder, AppMode.Full, vaults);

    /// <summary>The same, in the tier given.</summary>
    public static SimulatedWorkstation Add(HostApplicationBuilder builder, string dataFolder, AppMode mode, params SimulatedVault[] vaults)
    {
        Directory.CreateDirectory(dataFolder);
        ServiceLibraryExtensions.DataFolder = dataFolder;
        var workstation = new SimulatedWorkstation();
        builder.Services.AddSingleton<IWorkstationHelper>(workstation);
        builder.Services.AddSingleton<IWorkstationIdProvider>(new FileWorkstationId(Path.Combine(dataFolder, "workstation-id")));
        builder.Services.AddSingleton<IAppModeProvider>(new AppModeStandIn(mode));
        builder.Services.AddSingleton<IAuthCertificateProvider>(new FileCertificate(Path.Combine(dataFolder, "workstation.pfx")));
        builder.Services.AddSingleton<IPrimaryKeyHandleStore>(new FilePrimaryKeyHandleStore(Path.Combine(dataFolder, "nvkh")));
        builder.Services.AddSingleton<IServerAddressSetting>(new FileServerAddressSetting(Path.Combine(dataFolder, "server-address")));
        builder.Services.AddSingleton<IVscManager>(new SimulatedVscManager(dataFolder));
        // No window for the power broadcasts can be made here: a run publishes them through IPowerEventPublisher.
        builder.Services.AddSingleton<Func<Action<PowerBroadcastStatus>, IDisposable?>>(_ => _ => null);
        builder.Services.AddSingleton<QrImageFactory, PngQrImageFactory>();
        builder.Services.AddSingleton<LogonScreenPipes>();
        builder.Services.AddSingleton<Func<string, ICommunicationServer>>(sp => sp.GetRequiredService<LogonScreenPipes>().Open);
        builder.Services.AddSingleton<PhoneBleManager>();
        builder.Services.AddSingleton<IBleManager>(sp => sp.GetRequiredService<PhoneBleManager>());
        builder.Services.AddSingleton<IBluetoothRadioMonitor, PoweredRadioMonitor>();
        // The machine's TPM keeps its state beside the rest of this machine's (the key handle, the smart cards).
        Environment.SetEnvironmentVariable("TPM2LIB_STATE_DIR", Path.Combine(dataFolder, "tpm"));
        // The root the service checks vault certificates against, where the anchors read it.
        File.WriteAllText(Path.Combine(dataFolder, "ca_cert.pem"), VaultRoot.StandIn.Pem);
        Environment.SetEnvironmentVariable("HIDEZ_ZALNELIO_TRUSTED_ROOT_PEM", Path.Combine(dataFolder, "ca_cert.pem"));
        if (vaults.Length == 0)
            vaults = [new SimulatedVault("HK5SIM0001", 0xC0FFEE000001) { Puk = SimulatedVaultPuk }];
        var vault = vaults[0];
        var dongleUsb = new SimulatedDongleUsb(new SimulatedDongle("RD1SIM0001", 4, vaults));
        builder.Services.AddKeyedSingleton<IHwVaultWatcher>("WindowsBluetooth", new SimulatedVaultWatcher(vaults));
        builder.Services.AddKeyedSingleton<IHwVaultConnectionFactory>("WindowsBluetooth", new SimulatedVaultConnectionFactory(vaults));
        builder.Services.AddKeyedSingleton<IHwVaultConnectionFactory>("Dongle", new SimulatedVaultConnectionFactory(vaults));
        builder.Services.AddSingleton<IUsbDeviceEnumerator>(dongleUsb);
        builder.Services.AddSingleton<IRangingDongleChangeTrigger>(new DonglePlugTrigger(dongleUsb));
        builder.Services.AddSingleton<IDongleSessionFactory>(sp => new SimulatedDongleSessions(dongleUsb, sp.GetRequiredService<ILogger<DongleSession>>()));
        // The vault's firmware update: its SMP over Bluetooth, and a USB bus its key (vendor 0x1915, product 0x520C) is plugged into.
        builder.Services.AddSingleton(vault);
        new ZalnelioDevice.SimulatedUsb().Install();
        BluetoothPorts.Connector = _ => new SimulatedVaultSmp(vault);
        return workstation;
    }

    /// <summary>Once the host is built: session changes go to the service; the server address, where none is saved yet, is saved.</summary>
    public static void Join(IHost host, SimulatedWorkstation workstation, string serverAddress)
    {
        workstation.SessionChanged += host.Services.GetRequiredService<ISessionSwitchNotifier>().Notify;
        ((FileServerAddressSetting)host.Services.GetRequiredService<IServerAddressSetting>()).Seed(serverAddress);
    }
}

/// <summary>
/// The logon screen's pipe instances; as a process that ends closes its pipes, they close when the container goes,
/// also where a run ends without stopping the host.
/// </summary>
sealed class LogonScreenPipes : IDisposable
{
    private readonly System.Collections.Concurrent.ConcurrentBag<FramedPipeServer> _opened = [];

    public ICommunicationServer Open(string pipeName)
    {
        var pipe = new FramedPipeServer(pipeName);
        _opened.Add(pipe);
        return pipe;
    }

    public void Dispose()
    {
        foreach (var pipe in _opened)
            pipe.Stop();
    }
}

/// <summary>The workstation id the service keeps in the registry, kept in a file: made once, then read.</summary>
sealed class FileWorkstationId(string path) : IWorkstationIdProvider
{
    public string LoadWorkstationId()
    {
        if (!File.Exists(path))
            File.WriteAllText(path, Guid.NewGuid().ToString());
        return File.ReadAllText(path).Trim();
    }
}

/// <summary>The dongle's serial ports, which Windows opens by name, opened on the simulated USB bus.</summary>
sealed class SimulatedDongleSessions(SimulatedDongleUsb usb, ILogger<DongleSession> logger) : IDongleSessionFactory
{
    public DongleSession Create(string portName) =>
        new(usb.Open(portName) ?? throw new IOException($"No port {portName} on the USB bus."), logger);
}

/// <summary>Windows' device watcher for the dongle's serial ports: the simulated bus's plugs and unplugs.</summary>
sealed class DonglePlugTrigger(SimulatedDongleUsb usb) : IRangingDongleChangeTrigger
{
    public event EventHandler? Changed;

    public void Start() => usb.PlugChanged += OnPlugChanged;

    public void Stop() => usb.PlugChanged -= OnPlugChanged;

    private void OnPlugChanged(object? sender, EventArgs e) => Changed?.Invoke(this, e);
}

sealed class AppModeStandIn(AppMode mode) : IAppModeProvider
{
    public AppMode Mode { get; } = mode;
    public bool IsHwVaultEnabled => Mode == AppMode.Full;
}

/// <summary>The workstation's sign-in certificate, which Windows keeps in the machine store, kept in a file: made once.</summary>
sealed class FileCertificate(string path) : IAuthCertificateProvider
{
    public X509Certificate2 GetAuthenticationCertificate()
    {
        if (!File.Exists(path))
        {
            using var rsa = System.Security.Cryptography.RSA.Create(2048);
            var request = new CertificateRequest("CN=SolriRio App Certificate", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(path, certificate.Export(X509ContentType.Pkcs12, ""));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, "", X509KeyStorageFlags.Exportable);
    }
}
