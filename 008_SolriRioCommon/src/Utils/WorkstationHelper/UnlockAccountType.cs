/*
 * Account kinds for unlocking a workstation, with None as the default zero value.
 */
namespace SolriRio.Common.Utils.WorkstationHelper
{
    public enum UnlockAccountType
    {
        None,
        Local,
        Domain,
        Microsoft,
        AzureAD
    }
}
