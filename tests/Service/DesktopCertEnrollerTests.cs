/*
 * Runs the service host and the desktop host side by side, then calls the service's three
 * certificate procedures over the service bus with 120-second timeouts. Each call must come back
 * with the desktop's own answer: the enrollment call and the install call throw a
 * CertificateEnrollmentException with UnknownError, and the CSR call returns an empty string. The
 * desktop's services are started before any procedure runs, so the desktop side is listening when
 * the requests arrive.
 */
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceLibrary.Implementation.Modules.VscAuth.Exceptions;
using ServiceLibrary.Implementation.Modules.VscAuth.Procedures;
using SolriRio.Common.Enums;

namespace Security.Tests.Service;

[Collection("service pipe")]
public class DesktopCertEnrollerTests
{
    [Fact]
    public async Task The_services_certificate_requests_get_the_desktops_answer_rather_than_a_time_out()
    {
        var builder = SolriRio.Service.Program.CreateBuilder([]);
        var workstation = StandIns.Add(builder, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        using var host = builder.Build();
        StandIns.Join(host, workstation, "");
        await host.StartAsync();
        var bus = host.Services.GetRequiredService<IMetaPubSub>();

        // The desktop as its start joins it: connected, its listeners and the enroller started.
        using var desktop = Security.Tests.App.DesktopHost.Build();
        // Started before the procedures run; without the desktop's listeners and enroller, the
        // requests would get no answer.
        await SolriRio.App.StartServicesAsync(desktop.Services);

        // CertEnroll's COM classes can't be made here; that failure is the desktop's answer.
        var enroll = await Assert.ThrowsAsync<CertificateEnrollmentException>(() => new EnrollCertificateProc(bus, NullLogger.Instance)
            .Run("ann", "Microsoft Smart Card Key Storage Provider", "Microsoft Virtual Smart Card 0", "12345678", "SmartcardLogon", @"ca.corp\Corp CA", 120_000));
        // The desktop's failure reaches the service as UnknownError and carries a message text,
        // checked on the next line.
        Assert.Equal(EnrollCertificateErrorCode.UnknownError, enroll.ErrorCode);
        Assert.False(string.IsNullOrEmpty(enroll.ErrorMessage));

        // The CSR procedure does not throw; the desktop's answer arrives as an empty string.
        Assert.Equal("", await new CreateEntraIdLogonCSRProc(bus, NullLogger.Instance)
            .Run("ann@corp.example", "Microsoft Smart Card Key Storage Provider", "Microsoft Virtual Smart Card 0", "12345678", 120_000));
        // Installing a certificate fails the same way, with the same error code as enrollment.
        var install = await Assert.ThrowsAsync<CertificateEnrollmentException>(() => new EntraIdEnrollCertificateProc(bus, NullLogger.Instance).Run("MIIB"));
        Assert.Equal(EnrollCertificateErrorCode.UnknownError, install.ErrorCode);

        await host.StopAsync();
    }
}
