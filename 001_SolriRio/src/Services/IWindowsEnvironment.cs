/*
 * Supplies the machine name, user domain name and user name through an injectable interface.
 */
namespace SolriRio.Services;

public interface IWindowsEnvironment
{
    string MachineName { get; }
    string UserDomainName { get; }
    string UserName { get; }
}
