/*
 * A certificate enroller whose only member is an asynchronous initialization step.
 */
namespace SolriRio.Modules.VscLogon;

internal interface IVscLogonCertEnroller
{
    Task InitializeAsync();
}
