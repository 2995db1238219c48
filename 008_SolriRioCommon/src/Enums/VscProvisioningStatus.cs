/*
 * Provisioning status values, with NotRunning as the default zero value.
 */
namespace SolriRio.Common.Enums;

public enum VscProvisioningStatus
{
    NotRunning,
    Enrolling,
    RequestingCertificate,
    SavingCredentials,
    Finished,
    Failed
}
