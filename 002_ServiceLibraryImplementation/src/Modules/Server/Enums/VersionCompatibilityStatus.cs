/*
 * How this client stands against the server's version policy: fine, update recommended, update
 * required, or unknown.
 */
namespace ServiceLibrary.Implementation.Modules.Server.Enums
{
    public enum VersionCompatibilityStatus
    {
        Ok = 0,
        Recommended = 1,
        Required = 2,

        Unknown = 3,
    }
}
