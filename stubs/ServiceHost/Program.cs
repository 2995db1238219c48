// Stands in for the Windows service host's part when the service runs here: builds the host with
// 007's own code, then puts this machine's stand-ins at the seams - the workstation (sessions), the
// workstation id and certificate kept in files instead of the registry and the machine store, the app
// mode, the TPM key handle, the virtual smart card manager, the logon-screen pipe in byte mode, the
// Bluetooth peripheral with the phones around it and a radio that is on - and
// points the server address at the stand-in management server on 127.0.0.1. Then it runs the host.
// SOLRIRIO_DATA (default: solririo-service in the temp folder) holds the service's files;
// SOLRIRIO_SERVER (default http://127.0.0.1:5005/) is the management server.
using System.Security.Cryptography.X509Certificates;
using BlePhone;
using CredentialProvider;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ServiceLibrary.Implementation;
using ServiceLibrary.Implementation.Modules.VscAuth;
using ServiceLibrary.Implementation.NamedPipes;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;
using ServiceLibrary.Implementation.WorkstationSession;
using SolriRio.Common.AppMode;
using SolriRio.Common.Utils.WorkstationHelper;
using SolriRio.Common.Workstation;
using Valvavan.BLE.Windows.Helpers;
using Valvavan.BLE.Windows.Peripheral.Interface;
using Valvavan.VscManagement;
using VirtualSmartCard;
using Workstation;

var data = Environment.GetEnvironmentVariable("SOLRIRIO_DATA") ?? Path.Combine(Path.GetTempPath(), "solririo-service");
var builder = SolriRio.Service.Program.CreateBuilder(args);
var workstation = StandIns.Add(builder, data);
workstation.Logon(Environment.UserName, Environment.MachineName, UnlockAccountType.Local);
using var host = builder.Build();
StandIns.Join(host, workstation, Environment.GetEnvironmentVariable("SOLRIRIO_SERVER") ?? "http://127.0.0.1:5005/");
host.Run();

/// <summary>The host's part, shared by the launcher and the tests that run the service's own graph.</summary>
public static class StandIns
{
    /// <summary>Puts the stand-ins at the seams of the builder 007 made; the workstation is returned for the run to drive.</summary>
    public static SimulatedWorkstation Add(HostApplicationBuilder builder, string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        ServiceLibraryExtensions.DataFolder = dataFolder;
        var workstation = new SimulatedWorkstation();
        builder.Services.AddSingleton<IWorkstationHelper>(workstation);
        builder.Services.AddSingleton<IWorkstationIdProvider>(new FileWorkstationId(Path.Combine(dataFolder, "workstation-id")));
        builder.Services.AddSingleton<IAppModeProvider>(new AppModeStandIn(AppMode.Full));
        builder.Services.AddSingleton<IAuthCertificateProvider>(new FileCertificate(Path.Combine(dataFolder, "workstation.pfx")));
        builder.Services.AddSingleton<IPrimaryKeyHandleStore>(new FilePrimaryKeyHandleStore(Path.Combine(dataFolder, "nvkh")));
        builder.Services.AddSingleton<IVscManager, SimulatedVscManager>();
        builder.Services.AddSingleton<Func<string, ICommunicationServer>>(pipeName => new FramedPipeServer(pipeName));
        builder.Services.AddSingleton<PhoneBleManager>();
        builder.Services.AddSingleton<IBleManager>(sp => sp.GetRequiredService<PhoneBleManager>());
        builder.Services.AddSingleton<IBluetoothRadioMonitor, PoweredRadioMonitor>();
        return workstation;
    }

    /// <summary>Once the host is built: session changes go to the service, the server address to the stand-in server.</summary>
    public static void Join(IHost host, SimulatedWorkstation workstation, string serverAddress)
    {
        workstation.SessionChanged += host.Services.GetRequiredService<ISessionSwitchNotifier>().Notify;
        host.Services.GetRequiredService<ServerAddressProvider>().Update(serverAddress);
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
