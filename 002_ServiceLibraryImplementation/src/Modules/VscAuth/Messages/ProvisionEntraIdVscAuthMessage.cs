/*
 * Carries the data for provisioning Entra ID VSC authentication for one mobile device: the user,
 * domain, device names, a token and the CSP name.
 */
namespace ServiceLibrary.Implementation.Modules.VscAuth.Messages;

internal sealed class ProvisionEntraIdVscAuthMessage
{
    /// <summary>
    /// The only get-only property; all the others can be reassigned after construction.
    /// </summary>
    public string MobileDeviceId { get; }
    public string UserName { get; set; }
    public string MobileDeviceName { get; set; }
    public string PhysicalMobileDeviceId { get; set; }
    public string DomainName { get; set; }
    public string Token { get; set; }
    public string CspName { get; set; }

    public ProvisionEntraIdVscAuthMessage(string mobileDeviceId, string userName, string mobileDeviceName, string physicalMobileDeviceId, string domainName, string token, string cspName)
    {
        MobileDeviceId = mobileDeviceId;
        UserName = userName;
        MobileDeviceName = mobileDeviceName;
        PhysicalMobileDeviceId = physicalMobileDeviceId;
        DomainName = domainName;
        Token = token;
        CspName = cspName;
    }
}
